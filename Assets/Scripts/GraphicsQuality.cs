/*
 * Turns saved graphics choices into engine quality settings, camera settings, post-process effect
 * switches and the dust particle state. SelectPreset fills every field from one of three presets:
 * 0, 1 or 2. NormalizeSettings repairs stored data, re-expanding the preset unless the player
 * chose custom values. Apply normalizes first and then pushes the result to QualitySettings, to
 * each camera, to the global volume's shared profile, and to particle systems named "Dust Motes".
 * LimitResolution derives a render size from the same settings.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

/// <summary>
/// Translates the Graphics menu into Unity/Post-processing settings. Presets define every
/// value; Custom keeps the same complete set editable.
/// </summary>
public static class GraphicsQuality
{
    /// <summary>
    /// Holds the depth-of-field choice from the most recent Apply.
    /// </summary>
    public static bool DepthOfFieldEnabled { get; private set; }

    public static int Normalize(int preset)
    {
        // Out-of-range values fall back to preset 0 rather than being clamped. Both 5 and -1
        // become 0.
        return preset < 0 || preset > 2 ? 0 : preset;
    }

    public static void SelectPreset(AppSettings s, int preset)
    {
        s.graphicsQuality = Normalize(preset);
        bool high = s.graphicsQuality == 2;
        bool balanced = s.graphicsQuality != 0;
        s.customGraphics = false;
        // A limit of 0 means no limit, as LimitResolution treats any value of 0 or below.
        s.resolutionLimit = high ? 0 : balanced ? 2560 : 1920;
        s.displayScale = 100;
        s.shadowQuality = high ? 2 : balanced ? 1 : 0;
        s.shadowDetail = high ? 3 : 0;
        s.shadowDistance = high ? 45 : 25;
        s.pixelLights = high ? 12 : balanced ? 4 : 2;
        s.edgeSmoothing = high ? 2 : balanced ? 1 : 0;
        s.detailedLighting = s.hdr = s.colorGrading = s.bloom = balanced;
        // Preset 1 turns on HDR, detailed lighting, grading and bloom. Only preset 2 adds the
        // heavier effects on this line.
        s.ambientOcclusion = s.depthOfField = s.filmGrain = s.crt = s.glitch = s.dust = high;
    }

    /// <summary>Fills partial/older local data and clamps every saved choice to its valid range.</summary>
    public static void NormalizeSettings(AppSettings s)
    {
        s.graphicsQuality = Normalize(s.graphicsQuality);
        // Non-custom settings are rebuilt from their preset, so stale per-field values from older
        // data cannot survive.
        if (!s.customGraphics)
        {
            SelectPreset(s, s.graphicsQuality);
        }
        // Only these widths, or 0 for unlimited, are accepted. Anything else becomes 1920.
        if (s.resolutionLimit != 0 && s.resolutionLimit != 1280 && s.resolutionLimit != 1600 &&
            s.resolutionLimit != 1920 && s.resolutionLimit != 2560 && s.resolutionLimit != 3840)
        {
            s.resolutionLimit = 1920;
        }
        s.displayScale = Mathf.Clamp(s.displayScale, 50, 100);
        s.shadowQuality = Mathf.Clamp(s.shadowQuality, 0, 2);
        s.shadowDetail = Mathf.Clamp(s.shadowDetail, 0, 3);
        // NaN and infinity are checked first, because Mathf.Clamp's comparisons would let NaN
        // through unchanged.
        s.shadowDistance = float.IsNaN(s.shadowDistance) || float.IsInfinity(s.shadowDistance) ? 25f : Mathf.Clamp(s.shadowDistance, 10f, 100f);
        s.pixelLights = Mathf.Clamp(s.pixelLights, 1, 12);
        s.edgeSmoothing = Mathf.Clamp(s.edgeSmoothing, 0, 2);
    }

    public static Vector2Int LimitResolution(int width, int height, int preset)
    {
        // Works on a throwaway settings object, so asking about a preset does not change saved
        // settings.
        AppSettings s = new AppSettings();
        SelectPreset(s, preset);
        return LimitResolution(width, height, s);
    }

    public static Vector2Int LimitResolution(int width, int height, AppSettings s)
    {
        width = Mathf.Max(1, width);
        height = Mathf.Max(1, height);
        int limit = s.resolutionLimit <= 0 ? int.MaxValue : s.resolutionLimit;
        // The longer side is capped at the limit, then display scale is applied. For 3840×2160
        // with a 1920 limit, the factor is 0.5. At 75% display scale it becomes 0.375, giving
        // 1440×810.
        float scale = Mathf.Min(1f, limit / (float)Mathf.Max(width, height)) * Mathf.Clamp(s.displayScale, 50, 100) / 100f;
        return new Vector2Int(Mathf.Max(1, Mathf.RoundToInt(width * scale)), Mathf.Max(1, Mathf.RoundToInt(height * scale)));
    }

    public static bool NeedsPostProcessing(AppSettings s)
    {
        // HDR, detailed lighting, CRT and dust are not counted, since they do not run through the
        // post-process layer.
        return s.colorGrading || s.bloom || s.ambientOcclusion || s.depthOfField || s.filmGrain || s.edgeSmoothing != 0 || s.glitch;
    }

    public static void ApplyProfile(PostProcessProfile profile, AppSettings s)
    {
        if (profile.TryGetSettings(out AmbientOcclusion ao)) ao.enabled.Override(s.ambientOcclusion);
        if (profile.TryGetSettings(out DepthOfField dof)) dof.enabled.Override(s.depthOfField);
        if (profile.TryGetSettings(out Grain grain)) grain.enabled.Override(s.filmGrain);
        if (profile.TryGetSettings(out Bloom bloom)) bloom.enabled.Override(s.bloom);
        if (profile.TryGetSettings(out ColorGrading grading)) grading.enabled.Override(s.colorGrading);
        // Vignette follows colour grading, and chromatic aberration and lens distortion follow the
        // glitch setting.
        if (profile.TryGetSettings(out Vignette vignette)) vignette.enabled.Override(s.colorGrading);
        if (profile.TryGetSettings(out ChromaticAberration chromatic)) chromatic.enabled.Override(s.glitch);
        if (profile.TryGetSettings(out LensDistortion distortion)) distortion.enabled.Override(s.glitch);
    }

    public static void Apply(AppSettings s)
    {
        NormalizeSettings(s);
        DepthOfFieldEnabled = s.depthOfField;
        QualitySettings.shadows = s.shadowQuality == 0 ? ShadowQuality.Disable : s.shadowQuality == 2 ? ShadowQuality.All : ShadowQuality.HardOnly;
        // The 0–3 detail value is cast straight onto the ShadowResolution enum's four levels.
        QualitySettings.shadowResolution = (ShadowResolution)s.shadowDetail;
        // Shadow distance is forced to 0 while shadows are disabled.
        QualitySettings.shadowDistance = s.shadowQuality == 0 ? 0f : s.shadowDistance;
        QualitySettings.pixelLightCount = s.pixelLights;
        // MSAA stays off. Edge smoothing is done by the post-process layer's FXAA or SMAA instead.
        QualitySettings.antiAliasing = 0;
        QualitySettings.anisotropicFiltering = AnisotropicFiltering.Enable;
        DorsatorScreenFX.CrtEnabled = s.crt;
        DorsatorScreenFX.MoshEnabled = s.glitch;
        bool postFx = NeedsPostProcessing(s);
        foreach (Camera cam in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
        {
            PostProcessLayer layer = cam.GetComponent<PostProcessLayer>();
            // Cameras without a post-process layer are skipped unless they are the main camera.
            if (layer == null && cam != Camera.main)
            {
                continue;
            }
            cam.allowHDR = s.hdr;
            cam.renderingPath = s.detailedLighting ? RenderingPath.DeferredShading : RenderingPath.Forward;
            if (layer != null)
            {
                layer.enabled = postFx;
                layer.antialiasingMode = s.edgeSmoothing == 2 ? PostProcessLayer.Antialiasing.SubpixelMorphologicalAntialiasing :
                    s.edgeSmoothing == 1 ? PostProcessLayer.Antialiasing.FastApproximateAntialiasing : PostProcessLayer.Antialiasing.None;
            }
            DorsatorScreenFX screenFx = cam.GetComponent<DorsatorScreenFX>();
            if (screenFx != null)
            {
                screenFx.enabled = s.crt || s.glitch;
            }
            if (s.glitch)
            {
                cam.depthTextureMode |= DepthTextureMode.Depth | DepthTextureMode.MotionVectors;
            }
            else
            {
                cam.depthTextureMode &= ~(DepthTextureMode.Depth | DepthTextureMode.MotionVectors);
            }
            if (!postFx && !s.glitch)
            {
                cam.depthTextureMode = DepthTextureMode.None;
            }
        }
        PostProcessVolume global = DorsatorLook.ResolveGlobalVolume();
        if (global != null && global.sharedProfile != null)
        {
            // Changes the shared profile asset itself, so every volume using that profile is
            // affected.
            ApplyProfile(global.sharedProfile, s);
        }
        foreach (ParticleSystem ps in Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
        {
            if (ps.name == "Dust Motes")
            {
                if (s.dust)
                {
                    ps.Play();
                }
                else
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
        }
    }
}
