// Stand-in for the Unity engine: Camera (real view maths from its transform and the Screen size), Graphics, ScreenCapture (blank images) and the camera enums.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum RenderingPath { UsePlayerSettings = -1, Forward = 1, DeferredShading = 3 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, MotionVectors = 4 }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float focusDistance { get; set; } = 10f;
        public float nearClipPlane { get; set; } = .3f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(.19215687f, .3019608f, .4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        /// <summary>
        /// depth has no setter and is always 0 here, so allCameras keeps registry order. Unity's
        /// depth can be set and orders rendering.
        /// </summary>
        public float depth { get; }
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;

        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                // The last answer is kept while it still qualifies, so frequent calls do not rescan every component.
                if (IsMain(s_Main)) return s_Main;
                return s_Main = SceneRegistry.Components<Camera>().FirstOrDefault(IsMain);
            }
        }
        static Camera s_Main;
        internal static void ResetMain() => s_Main = null;
        static bool IsMain(Camera c) => !(c is null) && c && c.isActiveAndEnabled && c.CompareTag("MainCamera");
        public static Camera[] allCameras => SceneRegistry.Components<Camera>().Where(c => !(c is null) && c && c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray();

        /// <summary>The whole screen, or the whole target texture.</summary>
        public Rect pixelRect => targetTexture is null ? new Rect(0f, 0f, Screen.width, Screen.height) : new Rect(0f, 0f, targetTexture.width, targetTexture.height);
        /// <summary>
        /// No viewport rect is applied here. Unity's pixelRect is the camera's rect scaled to the
        /// screen or target, while this one always spans all of it.
        /// </summary>
        public int pixelWidth => Mathf.RoundToInt(pixelRect.width);
        public int pixelHeight => Mathf.RoundToInt(pixelRect.height);
        public float aspect => pixelHeight > 0 ? pixelWidth / (float)pixelHeight : 1f;

        // Half the view height at the given distance in front of the camera.
        float HalfHeight(float distance) => orthographic ? orthographicSize : Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad) * distance;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float z = local.z, h = HalfHeight(Mathf.Abs(z) < 1e-7f ? 1e-7f : z);
            return new Vector3(local.x / (h * aspect) * .5f + .5f, local.y / h * .5f + .5f, z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float z = position.z, h = HalfHeight(z);
            var local = new Vector3((position.x - .5f) * 2f * h * aspect, (position.y - .5f) * 2f * h, z);
            return transform.position + transform.rotation * local;
        }
        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
        }
        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3((position.x - r.x) / Mathf.Max(1e-7f, r.width), (position.y - r.y) / Mathf.Max(1e-7f, r.height), position.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 origin = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            Vector3 direction = orthographic ? transform.forward : (origin - transform.position).normalized;
            return new Ray(origin, direction);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));

        /// <summary>What the undrawn screen holds: the clear colour of the camera that draws it when that is a solid colour, else black.</summary>
        internal static Color BlankColor()
        {
            Camera cam = main ?? allCameras.LastOrDefault(c => c.targetTexture is null);
            return !(cam is null) && cam.clearFlags == CameraClearFlags.SolidColor ? cam.backgroundColor : Color.black;
        }
    }

    /// <summary>Stand-in only: puts the static graphics state back as at start-up. For Engine.Reset (core).</summary>
    internal static class GraphicsReset
    {
        internal static void ResetAll()
        {
            RenderSettings.ResetAll();
            Shader.ResetGlobals();
            Camera.ResetMain();
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Both Blit overloads leave dest untouched. Unity copies source into dest, through the
        /// given material pass when one is passed.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) { }
        /// <summary>
        /// Nothing is queued or drawn here; Unity's DrawMesh submits the mesh for rendering in the
        /// current frame.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0,
            MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true,
            Transform probeAnchor = null, bool useLightProbes = true) { }
    }

    public static class ScreenCapture
    {
        /// <summary>Writes a blank PNG of the screen size (times superSize) filled with the main camera's clear colour.</summary>
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
        public static void CaptureScreenshot(string filename, int superSize)
        {
            var texture = CaptureScreenshotAsTexture(superSize);
            try
            {
                // The PNG is written at once, before this returns. Unity's CaptureScreenshot
                // writes the file only after the frame has rendered.
                string path = Path.GetFullPath(filename);
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllBytes(path, texture.EncodeToPNG());
            }
            catch (Exception e) { Debug.LogError("Failed to store screen shot (" + filename + "): " + e.Message); }
            finally { Object.Destroy(texture); }
        }
        public static Texture2D CaptureScreenshotAsTexture() => CaptureScreenshotAsTexture(1);
        public static Texture2D CaptureScreenshotAsTexture(int superSize)
        {
            superSize = Math.Max(1, superSize);
            var texture = new Texture2D(Math.Max(1, Screen.width) * superSize, Math.Max(1, Screen.height) * superSize, TextureFormat.RGB24, false) { name = "Screenshot" };
            Color c = Camera.BlankColor(); c.a = 1f;
            texture.Fill(c);
            return texture;
        }
    }
}
