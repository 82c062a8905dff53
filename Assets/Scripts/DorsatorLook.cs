using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

/// <summary>
/// Gallery finishing, built once: a global post-process volume, a dark environment,
/// key and rim lights, dust motes and a reflection probe, plus the examine-time
/// components that go with them.
///
/// The post stack is built in code rather than taken from a scene; the profile is
/// created at runtime and attached to a global volume of high priority.
/// </summary>
public static class DorsatorLook
{
    // A restrained warm wash.
    static readonly Color GalleryFilter = new Color(1.00f, 0.99f, 0.97f);

    internal static void Install()
    {
        // The named root is the idempotence guard: a second call, including after a scene load,
        // finds the surviving object and builds nothing twice; it only reapplies the scene-level
        // render settings and the camera post layers.
        if (GameObject.Find("[DorsatorLook]") != null)
        {
            ApplyEnvironment();
            EnableCameraPost();
            return;
        }

        var go = new GameObject("[DorsatorLook]");
        // Lights, volume and probe are children of this root, so they persist across scene loads
        // with it.
        UnityEngine.Object.DontDestroyOnLoad(go);

        BuildVolume(go);
        BuildEnvironment(go);
        EnableCameraPost();

        // Each examine-time component is added only when no instance exists anywhere, so one
        // already placed in a scene is not duplicated.
        if (UnityEngine.Object.FindFirstObjectByType<ExamineFocusDriver>() == null)
            go.AddComponent<ExamineFocusDriver>();
        if (UnityEngine.Object.FindFirstObjectByType<DorsatorExamineLight>() == null)
            go.AddComponent<DorsatorExamineLight>();
        if (UnityEngine.Object.FindFirstObjectByType<DorsatorGlitch>() == null)
            go.AddComponent<DorsatorGlitch>();
        if (UnityEngine.Object.FindFirstObjectByType<DorsatorAudio>() == null)
            go.AddComponent<DorsatorAudio>();
        if (UnityEngine.Object.FindFirstObjectByType<DorsatorScreenshots>() == null)
            go.AddComponent<DorsatorScreenshots>();
        if (UnityEngine.Object.FindFirstObjectByType<DorsatorHints>() == null)
            go.AddComponent<DorsatorHints>();
        if (UnityEngine.Object.FindFirstObjectByType<DorsatorInspect>() == null)
            go.AddComponent<DorsatorInspect>();
        if (UnityEngine.Object.FindFirstObjectByType<DorsatorLookCloser>() == null)
            go.AddComponent<DorsatorLookCloser>();
    }

    static void BuildVolume(GameObject root)
    {
        var volumeGO = new GameObject("Global Volume");
        volumeGO.transform.SetParent(root.transform);
        // Layer 0 matters: EnableCameraPost ORs bit 1 (layer 0) into every camera's volume mask,
        // and a volume on another layer would be ignored.
        volumeGO.layer = 0;   // Default, which the camera volume mask selects.

        var vol = volumeGO.AddComponent<PostProcessVolume>();
        vol.isGlobal = true;
        // Priority 100 lets this global volume win over lower-priority global volumes, which
        // ResolveGlobalVolume relies on when picking the driving one.
        vol.priority = 100f;

        // The profile exists only in memory; it is never saved as an asset and lives as long as
        // the volume references it.
        var profile = ScriptableObject.CreateInstance<PostProcessProfile>();
        vol.sharedProfile = profile;

        // Color: warm, low contrast.
        var grade = profile.AddSettings<ColorGrading>();
        grade.enabled.Override(true);
        // HDR grading pairs with ACES and needs HDR cameras, which EnableCameraPost forces on.
        grade.gradingMode.Override(GradingMode.HighDefinitionRange);
        grade.tonemapper.Override(Tonemapper.ACES);
        grade.postExposure.Override(0.20f);
        grade.contrast.Override(18f);
        grade.colorFilter.Override(GalleryFilter);
        grade.saturation.Override(2f);
        grade.temperature.Override(2f);   // warm
        grade.tint.Override(0f);
        grade.hueShift.Override(0f);

        var bloom = profile.AddSettings<Bloom>();
        bloom.enabled.Override(true);
        // A threshold above 1 means only HDR values past white bloom, so ordinary lit surfaces
        // stay unbloomed.
        bloom.threshold.Override(1.15f);
        bloom.intensity.Override(0.7f);
        bloom.diffusion.Override(5f);
        bloom.color.Override(new Color(1f, 0.97f, 0.91f));

        var dof = profile.AddSettings<DepthOfField>();
        dof.enabled.Override(true);
        dof.focalLength.Override(55f);
        dof.aperture.Override(9f);
        // Focus distance 20 with aperture 9 gives a wide in-focus band; the focus driver added in
        // Install can move it at examine time.
        dof.focusDistance.Override(20f);
        dof.kernelSize.Override(KernelSize.VeryLarge);

        // Motion blur is not wanted.
        var blur = profile.AddSettings<MotionBlur>();
        blur.enabled.Override(false);

        var vignette = profile.AddSettings<Vignette>();
        vignette.enabled.Override(true);
        vignette.intensity.Override(0.12f);
        vignette.smoothness.Override(0.72f);
        vignette.color.Override(new Color(0.08f, 0.075f, 0.065f));

        var grain = profile.AddSettings<Grain>();
        grain.enabled.Override(true);
        grain.intensity.Override(0.025f);
        grain.size.Override(0.55f);
        grain.colored.Override(false);

        var ca = profile.AddSettings<ChromaticAberration>();
        // Enabled at zero intensity, so the override exists in the profile for other components to
        // raise without adding settings.
        ca.enabled.Override(true);
        ca.intensity.Override(0f);

        var distortion = profile.AddSettings<LensDistortion>();
        distortion.enabled.Override(true);
        distortion.intensity.Override(0f);

        var ao = profile.AddSettings<AmbientOcclusion>();
        ao.enabled.Override(true);
        ao.mode.Override(AmbientOcclusionMode.ScalableAmbientObscurance);
        ao.intensity.Override(0.42f);
        ao.radius.Override(0.48f);
    }

    static void ApplyEnvironment()
    {
        // An HDRI dome, where one is bundled; it supplies its own ambient light.
        var hdri = Resources.Load<Texture>("DorsatorHDRI");
        // Shader.Find is skipped when no texture is bundled, and either failure falls back to the
        // procedural sky.
        var panoramic = hdri != null ? Shader.Find("Skybox/Panoramic") : null;
        if (hdri != null && panoramic != null)
        {
            var hdriSky = new Material(panoramic);
            hdriSky.SetTexture("_MainTex", hdri);
            if (hdriSky.HasProperty("_Exposure")) hdriSky.SetFloat("_Exposure", 0.85f);
            RenderSettings.skybox = hdriSky;

            RenderSettings.ambientMode = AmbientMode.Skybox;
            RenderSettings.ambientIntensity = 0.6f;
            // Ambient from the skybox only takes effect after the environment is regenerated.
            DynamicGI.UpdateEnvironment();
        }
        else
        {
            // Otherwise a dedicated dark procedural skybox.
            var skyboxShader = Shader.Find("Skybox/Procedural");
            if (skyboxShader != null)
            {
                var sky = new Material(skyboxShader);
                // No visible sun.
                if (sky.HasProperty("_SunSize")) sky.SetFloat("_SunSize", 0f);
                if (sky.HasProperty("_AtmosphereThickness")) sky.SetFloat("_AtmosphereThickness", 0.62f);
                if (sky.HasProperty("_SkyTint")) sky.SetColor("_SkyTint", new Color(0.07f, 0.06f, 0.10f));
                if (sky.HasProperty("_GroundColor")) sky.SetColor("_GroundColor", new Color(0.045f, 0.032f, 0.03f));
                if (sky.HasProperty("_Exposure")) sky.SetFloat("_Exposure", 0.5f);
                RenderSettings.skybox = sky;
                // Regenerate the environment lighting and reflections from the new skybox.
                DynamicGI.UpdateEnvironment();
            }

            // Trilight ambient is set even when the procedural shader is missing, so the scene
            // never keeps the previous ambient source.
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = new Color(0.38f, 0.39f, 0.4f);
            RenderSettings.ambientEquatorColor = new Color(0.30f, 0.295f, 0.285f);
            RenderSettings.ambientGroundColor = new Color(0.16f, 0.15f, 0.14f);
        }

        // Fog: exponential and dark, so the space reads as a room.
        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.Exponential;
        RenderSettings.fogColor = new Color(0.14f, 0.135f, 0.125f);
        // At density 0.0008, exponential fog leaves about 1 - e^(-0.0008 × 100) ≈ 8% haze at 100
        // m, tinting only distant geometry.
        RenderSettings.fogDensity = 0.0008f;
    }

    static void BuildEnvironment(GameObject root)
    {
        ApplyEnvironment();

        // Key light from above; rim from the far side.
        QualitySettings.pixelLightCount = Mathf.Max(QualitySettings.pixelLightCount, 12);

        var key = MakeLight(root, "KeyLight", new Color(1.00f, 0.93f, 0.85f), 0.62f,
            LightShadows.Soft, Quaternion.Euler(55f, -32f, 0f));
        // Forced pixel rendering keeps the key light's soft shadows regardless of the pixel light
        // budget.
        key.renderMode = LightRenderMode.ForcePixel;
        key.shadowStrength = 0.85f;
        MakeLight(root, "RimLight", new Color(0.45f, 0.62f, 1f), 0.32f,
            LightShadows.None, Quaternion.Euler(-8f, 156f, 0f));

        BuildDust(root);

        // One realtime probe over the gallery, rendered once here.
        var probeGO = new GameObject("Reflection Probe");
        probeGO.transform.SetParent(root.transform);
        var probe = probeGO.AddComponent<ReflectionProbe>();
        probe.mode = UnityEngine.Rendering.ReflectionProbeMode.Realtime;
        // ViaScripting means the probe renders only on the explicit RenderProbe call, so it
        // captures the environment as it stands at install time.
        probe.refreshMode = UnityEngine.Rendering.ReflectionProbeRefreshMode.ViaScripting;
        probe.boxProjection = true;
        // A 50 × 25 × 50 box projects reflections as if inside a room of that size centred on the
        // root.
        probe.size = new Vector3(50f, 25f, 50f);
        probe.RenderProbe();
    }

    static Light MakeLight(GameObject root, string name, Color color, float intensity,
        LightShadows shadows, Quaternion rot)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform);
        go.transform.rotation = rot;
        var l = go.AddComponent<Light>();
        l.type = LightType.Directional;
        l.color = color;
        l.intensity = intensity;
        l.shadows = shadows;
        return l;
    }

    // Dust in the air, parented to the camera when there is one.
    static void BuildDust(GameObject root)
    {
        var go = new GameObject("Dust Motes");
        var cam = Camera.main;
        // Parenting with worldPositionStays false places the box at the camera's origin; if no
        // main camera exists yet, dust stays at the root.
        go.transform.SetParent(cam != null ? cam.transform : root.transform, false);

        var ps = go.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.loop = true;
        main.startLifetime = 16f;
        main.startSpeed = 0.02f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.008f, 0.03f);
        main.startColor = new Color(1f, 0.92f, 0.84f, 0.38f);
        // At 14 per second and 16 s lifetime, about 224 motes live at once, under the 320 cap.
        main.maxParticles = 320;
        // World simulation lets motes stay put in the air while the emitter follows the camera.
        main.simulationSpace = ParticleSystemSimulationSpace.World;

        var emission = ps.emission;
        emission.rateOverTime = 14f;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new Vector3(24f, 10f, 24f);

        var shader = Shader.Find("Sprites/Default");
        if (shader != null)
        {
            var mr = ps.GetComponent<ParticleSystemRenderer>();
            mr.material = new Material(shader) { color = new Color(1f, 0.92f, 0.84f, 0.38f) };
        }
    }

    // Post processing runs through a PostProcessLayer on every camera, whose volume
    // mask selects this volume.
    static void EnableCameraPost()
    {
        // Resources are resolved up front, taken from an existing layer when there is one.
        PostProcessResources resources = null;

        // The resources asset is read through a private field; if the field is not found,
        // resources stays null and new layers are added uninitialised.
        var resourcesField = typeof(PostProcessLayer).GetField(
            "m_Resources", BindingFlags.Instance | BindingFlags.NonPublic);
        foreach (var existingLayer in UnityEngine.Object.FindObjectsByType<PostProcessLayer>(FindObjectsSortMode.None))
        {
            resources = resourcesField != null
                ? resourcesField.GetValue(existingLayer) as PostProcessResources : null;
            // The first existing layer holding resources supplies them for every new layer.
            if (resources != null) break;
        }

        foreach (var cam in UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
        {
            cam.allowHDR = true;                            // HDR path carries exposure/ACES
            // Deferred shading is forced because scalable ambient obscurance in the profile needs
            // the depth and normals buffers.
            cam.renderingPath = RenderingPath.DeferredShading;
            var layer = cam.GetComponent<PostProcessLayer>();
            if (layer == null)
            {
                layer = cam.gameObject.AddComponent<PostProcessLayer>();
                // Init is only called on layers created here; existing layers keep their own
                // resources.
                if (resources != null) layer.Init(resources);
            }
            // The Default layer is added to whatever mask the layer already has.
            layer.volumeLayer = layer.volumeLayer.value | 1;
            layer.enabled = true;
            layer.antialiasingMode = PostProcessLayer.Antialiasing.SubpixelMorphologicalAntialiasing;
            layer.subpixelMorphologicalAntialiasing.quality =
                SubpixelMorphologicalAntialiasing.Quality.High;
        }

        QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
        QualitySettings.shadowResolution = ShadowResolution.VeryHigh;
        QualitySettings.shadowDistance = 45f;
    }

    /// <summary>
    /// The PostProcessVolume which is actually driving the camera: the highest-priority
    /// global one, built here or the base game's own. Resolved afresh on every call.
    /// </summary>
    internal static PostProcessVolume ResolveGlobalVolume()
    {
        PostProcessVolume best = null;
        foreach (var p in UnityEngine.Object.FindObjectsByType<PostProcessVolume>(FindObjectsSortMode.None))
        {
            if (!p.isGlobal) continue;
            // The >= means that on a priority tie the later-found volume wins, and find order is
            // unsorted.
            if (best == null || p.priority >= best.priority) best = p;
        }
        return best;
    }
}
