// Stand-in for the Unity engine: Screen, Resolution, Cursor, QualitySettings, SystemInfo, GUIUtility (settings only).
using System;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FullScreenMode { FullScreenWindow = 1, Windowed = 3 }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }

    public static class Screen
    {
        internal const int kDefaultWidth = 1920, kDefaultHeight = 1080;
        static int s_Width = kDefaultWidth, s_Height = kDefaultHeight;
        public static int width => s_Width;
        public static int height => s_Height;
        /// <summary>As in a windowed player, the desktop's resolution, not the window's.</summary>
        public static Resolution currentResolution => new Resolution { width = kDefaultWidth, height = kDefaultHeight, refreshRate = 60 };
        public static void SetResolution(int width, int height, bool fullscreen) => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        /// <summary>
        /// The fullscreen mode is ignored here and only the size is stored, at least 1 pixel each
        /// way, whereas Unity also switches the window mode.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            s_Width = Math.Max(1, width); s_Height = Math.Max(1, height);
        }
        internal static void ResetAll()
        {
            s_Width = kDefaultWidth; s_Height = kDefaultHeight;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        }
    }

    public enum CursorLockMode { None = 0, Locked = 1 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }
    public enum ShadowResolution { Low = 0, Medium = 1, High = 2, VeryHigh = 3 }
    public enum AnisotropicFiltering { Enable = 1, ForceEnable = 2 }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int pixelLightCount { get; set; } = 4;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.Medium;
        public static float shadowDistance { get; set; } = 40f;
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static int antiAliasing { get; set; }
        public static int globalTextureMipmapLimit { get; set; }
    }

    public enum OperatingSystemFamily { MacOSX = 1, Windows = 2, Linux = 3 }

    public static class SystemInfo
    {
        public static OperatingSystemFamily operatingSystemFamily =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? OperatingSystemFamily.Windows :
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? OperatingSystemFamily.MacOSX : OperatingSystemFamily.Linux;
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public class GUIUtility
    {
        /// <summary>
        /// In this stub it is a plain in-memory string, while in Unity it reads and writes the
        /// system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}
