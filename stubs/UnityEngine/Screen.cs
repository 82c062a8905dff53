// Stand-in for the Unity engine: Screen, Resolution, Cursor, QualitySettings, SystemInfo, GUIUtility (settings only).
using System;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }

    public struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public static class Screen
    {
        internal const int kDefaultWidth = 1920, kDefaultHeight = 1080;
        static int s_Width = kDefaultWidth, s_Height = kDefaultHeight;
        public static int width => s_Width;
        public static int height => s_Height;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static int sleepTimeout { get; set; }
        public static Rect safeArea => new Rect(0, 0, s_Width, s_Height);
        /// <summary>As in a windowed player, the desktop's resolution, not the window's.</summary>
        public static Resolution currentResolution => new Resolution { width = kDefaultWidth, height = kDefaultHeight, refreshRate = 60, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720, refreshRate = 60, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } },
            new Resolution { width = 1920, height = 1080, refreshRate = 60, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } },
        };
        public static void SetResolution(int width, int height, bool fullscreen) => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            s_Width = Math.Max(1, width); s_Height = Math.Max(1, height);
            fullScreenMode = fullscreenMode; fullScreen = fullscreenMode != FullScreenMode.Windowed;
        }
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate) => SetResolution(width, height, fullscreenMode);
        internal static void ResetAll()
        {
            s_Width = kDefaultWidth; s_Height = kDefaultHeight; fullScreen = false; fullScreenMode = FullScreenMode.Windowed;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        }
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum CursorMode { Auto = 0, ForceSoftware = 1 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }

    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }
    public enum ShadowResolution { Low = 0, Medium = 1, High = 2, VeryHigh = 3 }
    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }
    public enum ShadowProjection { CloseFit = 0, StableFit = 1 }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int pixelLightCount { get; set; } = 4;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.Medium;
        public static ShadowProjection shadowProjection { get; set; } = ShadowProjection.StableFit;
        public static float shadowDistance { get; set; } = 40f;
        public static int shadowCascades { get; set; } = 2;
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static int antiAliasing { get; set; }
        public static int globalTextureMipmapLimit { get; set; }
        public static float lodBias { get; set; } = 1f;
        public static bool softParticles { get; set; }
        public static bool realtimeReflectionProbes { get; set; } = true;
        public static int GetQualityLevel() => s_Level;
        public static void SetQualityLevel(int index) => s_Level = index;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => s_Level = index;
        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        static int s_Level = 3;
    }

    public enum OperatingSystemFamily { Other = 0, MacOSX = 1, Windows = 2, Linux = 3 }
    public enum DeviceType { Unknown = 0, Handheld = 1, Console = 2, Desktop = 3 }

    public static class SystemInfo
    {
        public static OperatingSystemFamily operatingSystemFamily =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? OperatingSystemFamily.Windows :
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? OperatingSystemFamily.MacOSX : OperatingSystemFamily.Linux;
        public static string operatingSystem => RuntimeInformation.OSDescription;
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static string graphicsDeviceName => "Null Device";
        public static int graphicsMemorySize => 0;
        public static int maxTextureSize => 16384;
        public static int systemMemorySize => 8192;
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();
        public static string deviceModel => "Stand-in";
        public static string deviceName => Environment.MachineName;
        public static string deviceUniqueIdentifier => "00000000000000000000000000000000";
        public static DeviceType deviceType => DeviceType.Desktop;
        public static bool supportsComputeShaders => false;
        public static bool supportsInstancing => false;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }

    public class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
    }
}
