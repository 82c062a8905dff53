// Stand-in for the Unity engine: namespace UnityEngine.Rendering (the enums and GraphicsSettings the game uses; settings only).
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum AmbientMode { Skybox = 0, Trilight = 1 }
    public enum DefaultReflectionMode { Skybox = 0 }
    public enum ReflectionProbeMode { Baked = 0, Realtime = 1 }
    public enum ReflectionProbeRefreshMode { OnAwake = 0, ViaScripting = 2 }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    /// <summary>The built-in pipeline: no render pipeline asset is assigned.</summary>
    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline => null;
    }

    public enum GraphicsDeviceType { Null = 4 }
}
