// Stand-in for the Unity post-processing stack v2: volumes, layers, profiles and effect settings with their parameters (values held; nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering.PostProcessing
{
    public abstract class ParameterOverride
    {
        public bool overrideState;
    }
    /// <summary>
    /// Unlike Unity's ParameterOverride&lt;T&gt;, this class has no implicit conversion to T and no
    /// interpolation between values, so callers must read value directly.
    /// </summary>
    public class ParameterOverride<T> : ParameterOverride
    {
        public T value;
        public ParameterOverride() : this(default) { }
        public ParameterOverride(T value) : this(value, false) { }
        public ParameterOverride(T value, bool overrideState) { this.value = value; this.overrideState = overrideState; }
        public void Override(T x) { overrideState = true; value = x; }
        public override string ToString() => $"{value} (override: {overrideState})";
    }
    [Serializable] public sealed class FloatParameter : ParameterOverride<float> { }
    [Serializable] public sealed class BoolParameter : ParameterOverride<bool> { }
    [Serializable] public sealed class ColorParameter : ParameterOverride<Color> { }
    [Serializable] public sealed class GradingModeParameter : ParameterOverride<GradingMode> { }
    [Serializable] public sealed class TonemapperParameter : ParameterOverride<Tonemapper> { }
    [Serializable] public sealed class KernelSizeParameter : ParameterOverride<KernelSize> { }
    [Serializable] public sealed class AmbientOcclusionModeParameter : ParameterOverride<AmbientOcclusionMode> { }

    /// <summary>
    /// These enums hold only some of the members of Unity's enums, though the numbers they do keep
    /// are the same as Unity's.
    /// </summary>
    public enum GradingMode { HighDefinitionRange = 1 }
    public enum Tonemapper { None = 0, ACES = 2 }
    public enum KernelSize { Medium = 1, VeryLarge = 3 }
    public enum AmbientOcclusionMode { ScalableAmbientObscurance = 0, MultiScaleVolumetricObscurance = 1 }

    static class P
    {
        public static FloatParameter F(float v) => new FloatParameter { value = v };
        public static BoolParameter B(bool v) => new BoolParameter { value = v };
        public static ColorParameter C(Color v) => new ColorParameter { value = v };
    }

    public abstract class PostProcessEffectSettings : ScriptableObject
    {
        public BoolParameter enabled = new BoolParameter { overrideState = true, value = false };
    }

    [Serializable] public sealed class ColorGrading : PostProcessEffectSettings
    {
        public GradingModeParameter gradingMode = new GradingModeParameter { value = GradingMode.HighDefinitionRange };
        public TonemapperParameter tonemapper = new TonemapperParameter { value = Tonemapper.None };
        public FloatParameter postExposure = P.F(0f), temperature = P.F(0f), tint = P.F(0f), hueShift = P.F(0f), saturation = P.F(0f),
            contrast = P.F(0f);
        public ColorParameter colorFilter = P.C(Color.white);
    }
    [Serializable] public sealed class Bloom : PostProcessEffectSettings
    {
        public FloatParameter intensity = P.F(0f), threshold = P.F(1f), diffusion = P.F(7f);
        public ColorParameter color = P.C(Color.white);
    }
    [Serializable] public sealed class DepthOfField : PostProcessEffectSettings
    {
        public FloatParameter focusDistance = P.F(10f), aperture = P.F(5.6f), focalLength = P.F(50f);
        public KernelSizeParameter kernelSize = new KernelSizeParameter { value = KernelSize.Medium };
    }
    [Serializable] public sealed class MotionBlur : PostProcessEffectSettings { }
    [Serializable] public sealed class Vignette : PostProcessEffectSettings
    {
        public ColorParameter color = P.C(new Color(0f, 0f, 0f, 1f));
        public FloatParameter intensity = P.F(0f), smoothness = P.F(.2f);
    }
    [Serializable] public sealed class Grain : PostProcessEffectSettings
    {
        public BoolParameter colored = P.B(true);
        public FloatParameter intensity = P.F(0f), size = P.F(1f);
    }
    [Serializable] public sealed class ChromaticAberration : PostProcessEffectSettings
    {
        public FloatParameter intensity = P.F(0f);
    }
    [Serializable] public sealed class LensDistortion : PostProcessEffectSettings
    {
        public FloatParameter intensity = P.F(0f), centerX = P.F(0f), centerY = P.F(0f);
    }
    [Serializable] public sealed class AmbientOcclusion : PostProcessEffectSettings
    {
        public AmbientOcclusionModeParameter mode = new AmbientOcclusionModeParameter { value = AmbientOcclusionMode.MultiScaleVolumetricObscurance };
        public FloatParameter intensity = P.F(0f), radius = P.F(.25f);
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public T AddSettings<T>() where T : PostProcessEffectSettings => (T)AddSettings(typeof(T));
        public PostProcessEffectSettings AddSettings(Type type)
        {
            if (HasSettings(type)) throw new InvalidOperationException("Effect already exists in the stack");
            var effect = (PostProcessEffectSettings)CreateInstance(type);
            effect.hideFlags = HideFlags.HideInInspector | HideFlags.HideInHierarchy;
            effect.name = type.Name;
            effect.enabled.value = true;
            settings.Add(effect);
            return effect;
        }
        public bool HasSettings(Type type) => settings.Any(s => s != null && s.GetType() == type);
        public T GetSetting<T>() where T : PostProcessEffectSettings => settings.OfType<T>().FirstOrDefault(s => s.GetType() == typeof(T));
        public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings
        {
            outSetting = GetSetting<T>();
            return outSetting != null;
        }
    }

    /// <summary>
    /// Unlike Unity's volume, enabling this component registers nothing, so its profile is never
    /// blended with other volumes or applied to any camera.
    /// </summary>
    public sealed class PostProcessVolume : MonoBehaviour
    {
        public PostProcessProfile sharedProfile;
        public bool isGlobal;
        public float priority;
    }

    public sealed class PostProcessResources : ScriptableObject { }

    [Serializable] public sealed class SubpixelMorphologicalAntialiasing
    {
        public enum Quality { High = 2 }
        public Quality quality = Quality.High;
    }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntialiasing = 2 }

        public LayerMask volumeLayer;
        public Antialiasing antialiasingMode = Antialiasing.None;
        public SubpixelMorphologicalAntialiasing subpixelMorphologicalAntialiasing = new SubpixelMorphologicalAntialiasing();

        /// <summary>
        /// Ignores the resources it is given and has an empty body, whereas Unity's
        /// PostProcessLayer keeps them to set up its effects.
        /// </summary>
        public void Init(PostProcessResources resources) { }
    }
}
