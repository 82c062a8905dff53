// Stand-in for the Unity engine: Camera (real view maths from its transform and the Screen size), Graphics, ScreenCapture (blank images) and the camera enums.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }

    public class Camera : Behaviour
    {
        float? aspectOverride;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(.19215687f, .3019608f, .4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public int targetDisplay { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public float[] layerCullDistances { get; set; } = new float[32];
        public bool layerCullSpherical { get; set; }

        public static Camera current => null;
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
        public static int allCamerasCount => allCameras.Length;
        public static int GetAllCameras(Camera[] cameras)
        {
            var all = allCameras; int n = Math.Min(all.Length, cameras.Length);
            Array.Copy(all, cameras, n); return n;
        }

        public Rect pixelRect
        {
            get
            {
                float w = targetTexture is null ? Screen.width : targetTexture.width, h = targetTexture is null ? Screen.height : targetTexture.height;
                Rect r = rect;
                return new Rect(r.x * w, r.y * h, r.width * w, r.height * h);
            }
            set
            {
                float w = targetTexture is null ? Screen.width : targetTexture.width, h = targetTexture is null ? Screen.height : targetTexture.height;
                rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }
        public int pixelWidth => Mathf.RoundToInt(pixelRect.width);
        public int pixelHeight => Mathf.RoundToInt(pixelRect.height);
        public int scaledPixelWidth => pixelWidth;
        public int scaledPixelHeight => pixelHeight;
        public float aspect
        {
            get => aspectOverride ?? (pixelHeight > 0 ? pixelWidth / (float)pixelHeight : 1f);
            set => aspectOverride = value;
        }
        public void ResetAspect() => aspectOverride = null;

        public Matrix4x4 worldToCameraMatrix
        {
            // Camera space looks down -Z, as in the engine.
            get => Matrix4x4.Scale(new Vector3(1, 1, -1)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set { }
        }
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (!orthographic) return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
                float h = orthographicSize, w = h * aspect;
                return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
            }
            set { }
        }
        public void ResetProjectionMatrix() { }
        public void ResetWorldToCameraMatrix() { }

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
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 origin = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            Vector3 direction = orthographic ? transform.forward : (origin - transform.position).normalized;
            return new Ray(origin, direction);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));

        public void Render() { }
        public void RenderWithShader(Shader shader, string replacementTag) { }
        public void SetReplacementShader(Shader shader, string replacementTag) { }
        public void ResetReplacementShader() { }
        public void CopyFrom(Camera other)
        {
            if (other is null) return;
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor; cullingMask = other.cullingMask; depth = other.depth; rect = other.rect;
            targetTexture = other.targetTexture; allowHDR = other.allowHDR; allowMSAA = other.allowMSAA; renderingPath = other.renderingPath;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        /// <summary>What an undrawn target holds: the clear colour of the camera that renders to it.</summary>
        internal static Color BlankColor(RenderTexture target)
        {
            Camera cam = target is null
                ? (main ?? allCameras.LastOrDefault(c => c.targetTexture is null))
                : SceneRegistry.Components<Camera>().FirstOrDefault(c => !(c is null) && c && c.targetTexture == target);
            if (cam is null) return target is null ? Color.black : Color.clear;
            if (cam.clearFlags == CameraClearFlags.SolidColor) return cam.backgroundColor;
            return target is null ? Color.black : Color.clear;
        }
    }

    /// <summary>Stand-in only: puts the static graphics/audio state back as at start-up. For Engine.Reset (core).</summary>
    internal static class GraphicsReset
    {
        internal static void ResetAll()
        {
            RenderSettings.ResetAll();
            Shader.ResetGlobals();
            RenderTexture.active = null;
            Camera.ResetMain();
            AudioListener.volume = 1f; AudioListener.pause = false;
            GraphicsSettings.renderPipelineAsset = null;
        }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) { }
        public static void Blit(Texture source, Material mat, int pass = -1) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0,
            MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true,
            Transform probeAnchor = null, bool useLightProbes = true) { }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera = null,
            int submeshIndex = 0, MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat = null) { }
        public static void CopyTexture(Texture src, Texture dst) { }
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
            Color c = Camera.BlankColor(null); c.a = 1f;
            texture.Fill(c);
            return texture;
        }
    }
}
