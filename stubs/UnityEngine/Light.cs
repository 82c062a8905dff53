// Stand-in for the Unity engine: Light, RenderSettings, ReflectionProbe, DynamicGI and their enums (settings only; nothing is lit).
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// RenderSettings starts from, and ResetAll returns it to, fixed ambient, fog and reflection
    /// values. Light, RenderSettings and ReflectionProbe only store settings, and no code here
    /// reads them to draw anything.
    /// </summary>
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1 }
    public enum FogMode { Exponential = 2, ExponentialSquared = 3 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.80208f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; } = -1;
    }

    public static class RenderSettings
    {
        static RenderSettings() => ResetAll();
        /// <summary>Back to a new scene's lighting settings (Engine.Reset).</summary>
        internal static void ResetAll()
        {
            skybox = null; ambientMode = AmbientMode.Skybox; ambientIntensity = 1f;
            ambientSkyColor = new Color(.212f, .227f, .259f, 1f); ambientEquatorColor = new Color(.114f, .125f, .133f, 1f); ambientGroundColor = new Color(.047f, .043f, .035f, 1f);
            fog = false; fogMode = FogMode.ExponentialSquared; fogColor = new Color(.5f, .5f, .5f, 1f); fogDensity = .01f; fogStartDistance = 0f; fogEndDistance = 300f;
            reflectionIntensity = 1f; reflectionBounces = 1; defaultReflectionMode = DefaultReflectionMode.Skybox; defaultReflectionResolution = 128;
            customReflectionTexture = null; sun = null; subtractiveShadowColor = new Color(.42f, .478f, .627f, 1f);
        }
        public static Material skybox { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static float ambientIntensity { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; }
        public static float reflectionIntensity { get; set; }
        public static int reflectionBounces { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static int defaultReflectionResolution { get; set; }
        public static Texture customReflectionTexture { get; set; }
        public static Light sun { get; set; }
        public static Color subtractiveShadowColor { get; set; }
    }

    public static class DynamicGI
    {
        /// <summary>
        /// This body is empty: Unity schedules an update of the ambient and reflection lighting
        /// from the current settings, while this stub does nothing.
        /// </summary>
        public static void UpdateEnvironment() { }
    }

    public sealed class ReflectionProbe : Behaviour
    {
        int renders;
        public ReflectionProbeMode mode { get; set; } = ReflectionProbeMode.Baked;
        public ReflectionProbeRefreshMode refreshMode { get; set; } = ReflectionProbeRefreshMode.OnAwake;
        public bool boxProjection { get; set; }
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        /// <summary>Returns a render id; the render finishes at once, since nothing is drawn.</summary>
        public int RenderProbe(RenderTexture targetTexture = null) => ++renders;
    }
}
