/*
 * Shakes and smears the global post-processing for a moment after an impact, then returns it to
 * rest. On enable it takes chromatic aberration, lens distortion, grain and colour grading from
 * the global volume's profile, records their resting levels and turns on their overrides. The
 * static Trigger adds to a glitch level on the active instance. LateUpdate drains that level
 * linearly and, while it is positive, drives each effect and the global datamosh shader float from
 * Perlin noise scaled by it. Once the level hits zero, one reset restores rest, and later idle
 * frames write nothing.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

/// <summary>
/// Controlled datamosh: events inject "glitch" through Trigger; chromatic
/// aberration, lens distortion, grain, hue shift and the global datamosh amount
/// shake and smear for a beat, then cleanly return to rest.
/// </summary>
public class DorsatorGlitch : MonoBehaviour
{
    static readonly int DatamoshID = Shader.PropertyToID("_DatamoshAmount");
    /// <summary>
    /// Only the most recently enabled component; with none enabled, Trigger does nothing.
    /// </summary>
    static DorsatorGlitch instance;

    [Tooltip("How fast a glitch settles back to normal (higher = snappier, lower = longer melt).")]
    public float decay = 5f;
    [Tooltip("Ceiling so rapid impacts don't blow the screen out entirely.")]
    public float maxGlitch = 0.28f;
    [Tooltip("Scales how hard impacts feed the datamosh melt.")]
    public float datamoshScale = 0.12f;

    [HideInInspector] public float baseGrain;

    ChromaticAberration ca;
    LensDistortion lens;
    Grain grain;
    ColorGrading color;
    float baseCA;
    float glitch;
    // Skip the reset writes once we're back at rest.
    bool wasIdle;

    void OnEnable()
    {
        instance = this;
        var volume = DorsatorLook.ResolveGlobalVolume();
        if (volume != null && volume.sharedProfile != null)
        {
            volume.sharedProfile.TryGetSettings(out ca);
            volume.sharedProfile.TryGetSettings(out lens);
            volume.sharedProfile.TryGetSettings(out grain);
            volume.sharedProfile.TryGetSettings(out color);
        }
        // These rest values are what ResetToRest writes back after each glitch.
        baseCA = ca != null ? ca.intensity.value : 0f;
        baseGrain = grain != null ? grain.intensity.value : 0f;
        if (ca != null) ca.intensity.overrideState = true;
        if (grain != null) grain.intensity.overrideState = true;
        if (lens != null)
        {
            lens.intensity.overrideState = true;
            lens.centerX.overrideState = true;
            lens.centerY.overrideState = true;
        }
        if (color != null) color.hueShift.overrideState = true;
    }

    void OnDisable()
    {
        if (instance == this) instance = null;
        glitch = 0f;
        ResetToRest();
    }

    void ResetToRest()
    {
        if (ca != null) ca.intensity.value = baseCA;
        if (grain != null) grain.intensity.value = baseGrain;
        if (lens != null) { lens.intensity.value = 0f; lens.centerX.value = 0f; lens.centerY.value = 0f; }
        if (color != null) color.hueShift.value = 0f;
        Shader.SetGlobalFloat(DatamoshID, 0f);
    }

    /// <summary>Pump the glitch; negative strength is ignored and the total is capped at maxGlitch.</summary>
    public static void Trigger(float strength)
    {
        // Example: maxGlitch 0.28, glitch 0.2, Trigger(0.15) gives min(0.28, 0.35) = 0.28.
        if (instance != null) instance.glitch = Mathf.Min(instance.maxGlitch, instance.glitch + Mathf.Max(0f, strength));
    }

    void LateUpdate()
    {
        if (glitch <= 0f)
        {
            // wasIdle starts false, so the first idle frame still performs one reset.
            if (wasIdle) return;
            wasIdle = true;
            ResetToRest();
            return;
        }
        wasIdle = false;
        // The level falls linearly at decay per second; at the defaults a capped 0.28 empties in
        // 0.28 / 5 = 0.056 s.
        glitch = Mathf.Max(0f, glitch - decay * Time.deltaTime);
        float g = glitch;
        float t = Time.time;
        // This keeps the aberration boost at roughly half to all of g.
        float jitter = 0.5f + 0.5f * Mathf.PerlinNoise(t * 70f, 0f);
        if (ca != null) ca.intensity.value = Mathf.Clamp01(baseCA + g * jitter);
        if (lens != null)
        {
            // Centred noise of about ±g, clamped to ±1, then times 8; at g = 0.28 it peaks near
            // ±2.24.
            lens.intensity.value = Mathf.Clamp((Mathf.PerlinNoise(t * 60f, 3f) - 0.5f) * 2f * g, -1f, 1f) * 8f;
            lens.centerX.value = (Mathf.PerlinNoise(t * 80f, 11f) - 0.5f) * 0.04f * g;
            lens.centerY.value = (Mathf.PerlinNoise(t * 80f, 23f) - 0.5f) * 0.04f * g;
        }
        if (grain != null) grain.intensity.value = Mathf.Clamp01(baseGrain + g * 0.08f);
        if (color != null) color.hueShift.value = (Mathf.PerlinNoise(t * 90f, 7f) - 0.5f) * g * 3f;
        // At the cap with the default scale this is 0.28 × 0.12 = 0.0336.
        Shader.SetGlobalFloat(DatamoshID, Mathf.Clamp01(g * datamoshScale));
    }
}
