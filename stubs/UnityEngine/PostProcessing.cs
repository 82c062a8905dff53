// Stand-in for the Unity post-processing stack v2: volumes, layers, profiles and effect settings with their parameters (values held; nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering.PostProcessing
{
    public abstract class ParameterOverride
    {
        public bool overrideState;
        internal abstract void CopyFrom(ParameterOverride other);
    }
    public class ParameterOverride<T> : ParameterOverride
    {
        public T value;
        public ParameterOverride() : this(default) { }
        public ParameterOverride(T value) : this(value, false) { }
        public ParameterOverride(T value, bool overrideState) { this.value = value; this.overrideState = overrideState; }
        public void Override(T x) { overrideState = true; value = x; }
        public virtual void Interp(T from, T to, float t) => value = t > 0f ? to : from;
        internal override void CopyFrom(ParameterOverride other) { if (other is ParameterOverride<T> o) { value = o.value; overrideState = o.overrideState; } }
        public static implicit operator T(ParameterOverride<T> prop) => prop.value;
        public override string ToString() => $"{value} (override: {overrideState})";
    }
    [Serializable] public sealed class FloatParameter : ParameterOverride<float> { }
    [Serializable] public sealed class IntParameter : ParameterOverride<int> { }
    [Serializable] public sealed class BoolParameter : ParameterOverride<bool> { }
    [Serializable] public sealed class ColorParameter : ParameterOverride<Color> { }
    [Serializable] public sealed class Vector2Parameter : ParameterOverride<Vector2> { }
    [Serializable] public sealed class Vector3Parameter : ParameterOverride<Vector3> { }
    [Serializable] public sealed class Vector4Parameter : ParameterOverride<Vector4> { }
    [Serializable] public sealed class TextureParameter : ParameterOverride<Texture> { }
    [Serializable] public sealed class GradingModeParameter : ParameterOverride<GradingMode> { }
    [Serializable] public sealed class TonemapperParameter : ParameterOverride<Tonemapper> { }
    [Serializable] public sealed class KernelSizeParameter : ParameterOverride<KernelSize> { }
    [Serializable] public sealed class AmbientOcclusionModeParameter : ParameterOverride<AmbientOcclusionMode> { }
    [Serializable] public sealed class AmbientOcclusionQualityParameter : ParameterOverride<AmbientOcclusionQuality> { }
    [Serializable] public sealed class VignetteModeParameter : ParameterOverride<VignetteMode> { }
    [Serializable] public sealed class EyeAdaptationParameter : ParameterOverride<EyeAdaptation> { }

    public enum GradingMode { LowDefinitionRange = 0, HighDefinitionRange = 1, External = 2 }
    public enum Tonemapper { None = 0, Neutral = 1, ACES = 2, Custom = 3 }
    public enum KernelSize { Small = 0, Medium = 1, Large = 2, VeryLarge = 3 }
    public enum AmbientOcclusionMode { ScalableAmbientObscurance = 0, MultiScaleVolumetricObscurance = 1 }
    public enum AmbientOcclusionQuality { Lowest = 0, Low = 1, Medium = 2, High = 3, Ultra = 4 }
    public enum VignetteMode { Classic = 0, Masked = 1 }
    public enum EyeAdaptation { Progressive = 0, Fixed = 1 }

    static class P
    {
        public static FloatParameter F(float v) => new FloatParameter { value = v };
        public static BoolParameter B(bool v) => new BoolParameter { value = v };
        public static ColorParameter C(Color v) => new ColorParameter { value = v };
    }

    public abstract class PostProcessEffectSettings : ScriptableObject
    {
        public bool active = true;
        public BoolParameter enabled = new BoolParameter { overrideState = true, value = false };
        internal IEnumerable<ParameterOverride> Parameters() =>
            GetType().GetFields().Where(f => typeof(ParameterOverride).IsAssignableFrom(f.FieldType)).Select(f => (ParameterOverride)f.GetValue(this));
        public void SetAllOverridesTo(bool state, bool excludeEnabled = true)
        {
            foreach (var p in Parameters()) if (!(excludeEnabled && ReferenceEquals(p, enabled))) p.overrideState = state;
        }
        public virtual bool IsEnabledAndSupported(PostProcessRenderContext context) => enabled.value;
    }
    public sealed class PostProcessRenderContext { public Camera camera; }

    [Serializable] public sealed class ColorGrading : PostProcessEffectSettings
    {
        public GradingModeParameter gradingMode = new GradingModeParameter { value = GradingMode.HighDefinitionRange };
        public TextureParameter externalLut = new TextureParameter();
        public TonemapperParameter tonemapper = new TonemapperParameter { value = Tonemapper.None };
        public FloatParameter postExposure = P.F(0f), temperature = P.F(0f), tint = P.F(0f), hueShift = P.F(0f), saturation = P.F(0f),
            contrast = P.F(0f), brightness = P.F(0f), gamma = P.F(0f);
        public ColorParameter colorFilter = P.C(Color.white);
        public Vector4Parameter lift = new Vector4Parameter { value = new Vector4(1f, 1f, 1f, 0f) }, gammaVector = new Vector4Parameter { value = new Vector4(1f, 1f, 1f, 0f) },
            gain = new Vector4Parameter { value = new Vector4(1f, 1f, 1f, 0f) };
    }
    [Serializable] public sealed class Bloom : PostProcessEffectSettings
    {
        public FloatParameter intensity = P.F(0f), threshold = P.F(1f), softKnee = P.F(.5f), clamp = P.F(65472f), diffusion = P.F(7f),
            anamorphicRatio = P.F(0f), dirtIntensity = P.F(0f);
        public ColorParameter color = P.C(Color.white);
        public BoolParameter fastMode = P.B(false);
        public TextureParameter dirtTexture = new TextureParameter();
    }
    [Serializable] public sealed class DepthOfField : PostProcessEffectSettings
    {
        public FloatParameter focusDistance = P.F(10f), aperture = P.F(5.6f), focalLength = P.F(50f);
        public KernelSizeParameter kernelSize = new KernelSizeParameter { value = KernelSize.Medium };
    }
    [Serializable] public sealed class MotionBlur : PostProcessEffectSettings
    {
        public FloatParameter shutterAngle = P.F(270f);
        public IntParameter sampleCount = new IntParameter { value = 10 };
    }
    [Serializable] public sealed class Vignette : PostProcessEffectSettings
    {
        public VignetteModeParameter mode = new VignetteModeParameter { value = VignetteMode.Classic };
        public ColorParameter color = P.C(new Color(0f, 0f, 0f, 1f));
        public Vector2Parameter center = new Vector2Parameter { value = new Vector2(.5f, .5f) };
        public FloatParameter intensity = P.F(0f), smoothness = P.F(.2f), roundness = P.F(1f), opacity = P.F(1f);
        public BoolParameter rounded = P.B(false);
        public TextureParameter mask = new TextureParameter();
    }
    [Serializable] public sealed class Grain : PostProcessEffectSettings
    {
        public BoolParameter colored = P.B(true);
        public FloatParameter intensity = P.F(0f), size = P.F(1f), lumContrib = P.F(.8f);
    }
    [Serializable] public sealed class ChromaticAberration : PostProcessEffectSettings
    {
        public TextureParameter spectralLut = new TextureParameter();
        public FloatParameter intensity = P.F(0f);
        public BoolParameter fastMode = P.B(false);
    }
    [Serializable] public sealed class LensDistortion : PostProcessEffectSettings
    {
        public FloatParameter intensity = P.F(0f), intensityX = P.F(1f), intensityY = P.F(1f), centerX = P.F(0f), centerY = P.F(0f), scale = P.F(1f);
    }
    [Serializable] public sealed class AmbientOcclusion : PostProcessEffectSettings
    {
        public AmbientOcclusionModeParameter mode = new AmbientOcclusionModeParameter { value = AmbientOcclusionMode.MultiScaleVolumetricObscurance };
        public FloatParameter intensity = P.F(0f), thicknessModifier = P.F(1f), radius = P.F(.25f), directLightingStrength = P.F(0f);
        public ColorParameter color = P.C(Color.black);
        public BoolParameter ambientOnly = P.B(true);
        public AmbientOcclusionQualityParameter quality = new AmbientOcclusionQualityParameter { value = AmbientOcclusionQuality.Medium };
    }
    [Serializable] public sealed class AutoExposure : PostProcessEffectSettings
    {
        public Vector2Parameter filtering = new Vector2Parameter { value = new Vector2(50f, 95f) };
        public FloatParameter minLuminance = P.F(0f), maxLuminance = P.F(0f), keyValue = P.F(1f), speedUp = P.F(2f), speedDown = P.F(1f);
        public EyeAdaptationParameter eyeAdaptation = new EyeAdaptationParameter { value = EyeAdaptation.Progressive };
    }
    [Serializable] public sealed class ScreenSpaceReflections : PostProcessEffectSettings
    {
        public FloatParameter maximumMarchDistance = P.F(100f), distanceFade = P.F(.5f), vignette = P.F(.5f);
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();
        public bool isDirty = true;

        public T AddSettings<T>() where T : PostProcessEffectSettings => (T)AddSettings(typeof(T));
        public PostProcessEffectSettings AddSettings(Type type)
        {
            if (HasSettings(type)) throw new InvalidOperationException("Effect already exists in the stack");
            var effect = (PostProcessEffectSettings)CreateInstance(type);
            effect.hideFlags = HideFlags.HideInInspector | HideFlags.HideInHierarchy;
            effect.name = type.Name;
            effect.enabled.value = true;
            settings.Add(effect); isDirty = true;
            return effect;
        }
        public PostProcessEffectSettings AddSettings(PostProcessEffectSettings effect)
        {
            if (HasSettings(effect.GetType())) throw new InvalidOperationException("Effect already exists in the stack");
            settings.Add(effect); isDirty = true;
            return effect;
        }
        public void RemoveSettings<T>() where T : PostProcessEffectSettings => RemoveSettings(typeof(T));
        public void RemoveSettings(Type type)
        {
            int i = settings.FindIndex(s => s != null && s.GetType() == type);
            if (i < 0) throw new InvalidOperationException("Effect doesn't exist in the profile");
            settings.RemoveAt(i); isDirty = true;
        }
        public bool HasSettings<T>() where T : PostProcessEffectSettings => HasSettings(typeof(T));
        public bool HasSettings(Type type) => settings.Any(s => s != null && s.GetType() == type);
        public T GetSetting<T>() where T : PostProcessEffectSettings => settings.OfType<T>().FirstOrDefault(s => s.GetType() == typeof(T));
        public PostProcessEffectSettings GetSetting(Type type) => settings.FirstOrDefault(s => s != null && s.GetType() == type);
        public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings
        {
            outSetting = GetSetting<T>();
            return outSetting != null;
        }

        internal PostProcessProfile Clone()
        {
            var copy = CreateInstance<PostProcessProfile>();
            copy.name = name + " (Instance)";
            foreach (var s in settings)
            {
                if (s == null) continue;
                var e = (PostProcessEffectSettings)CreateInstance(s.GetType());
                e.name = s.name; e.active = s.active;
                foreach (var (from, to) in s.Parameters().Zip(e.Parameters())) to.CopyFrom(from);
                copy.settings.Add(e);
            }
            return copy;
        }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        PostProcessProfile instance;
        public PostProcessProfile sharedProfile;
        public bool isGlobal;
        public float blendDistance;
        public float weight = 1f;
        public float priority;
        /// <summary>Reading gives this volume its own copy of the shared profile, as the stack does.</summary>
        public PostProcessProfile profile
        {
            get
            {
                if (instance == null && sharedProfile != null) instance = sharedProfile.Clone();
                return instance;
            }
            set => instance = value;
        }
        internal PostProcessProfile profileRef => instance != null ? instance : sharedProfile;
        public bool HasInstantiatedProfile() => instance != null;
    }

    public sealed class PostProcessResources : ScriptableObject { }

    [Serializable] public sealed class SubpixelMorphologicalAntialiasing
    {
        public enum Quality { Low = 0, Medium = 1, High = 2 }
        public Quality quality = Quality.High;
    }
    [Serializable] public sealed class FastApproximateAntialiasing
    {
        public bool fastMode;
        public bool keepAlpha;
    }
    [Serializable] public sealed class TemporalAntialiasing
    {
        public float jitterSpread = .75f, sharpness = .25f, stationaryBlending = .95f, motionBlending = .85f;
    }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntialiasing = 2, TemporalAntialiasing = 3 }

        [SerializeField] PostProcessResources m_Resources;
        public Transform volumeTrigger;
        public LayerMask volumeLayer;
        public bool stopNaNPropagation = true;
        public bool finalBlitToCameraTarget;
        public Antialiasing antialiasingMode = Antialiasing.None;
        public SubpixelMorphologicalAntialiasing subpixelMorphologicalAntialiasing = new SubpixelMorphologicalAntialiasing();
        public FastApproximateAntialiasing fastApproximateAntialiasing = new FastApproximateAntialiasing();
        public TemporalAntialiasing temporalAntialiasing = new TemporalAntialiasing();
        public bool breakBeforeColorGrading;

        public void Init(PostProcessResources resources) { if (resources != null) m_Resources = resources; }
        public void ResetHistory() { }
    }
}
