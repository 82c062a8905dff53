/*
 * Creates per-card Material instances and fills their foil inputs from a theme and a
 * TradingCardFoilData snapshot. Create picks a shader through several fallbacks. For accent
 * surfaces it runs ConfigureFoil. ApplyAccent, ScaleFoil and SetReducedMotion later rewrite
 * properties on those same materials, and they recognise the foil shader by its _FoilStrength
 * property. StablePhase, CalculateArchiveAge and TypeDirection turn bookmark data into the numbers
 * the shader reads. Every created material carries a shared name prefix, and DestroyOwnedMaterials
 * relies on it to find and destroy only these instances.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>Dynamic foil inputs. These describe content, not a declared rarity tier.</summary>
public readonly struct TradingCardFoilData
{
    /// <summary>
    /// Angle in radians, normally from StablePhase and so in [0, 2π); ConfigureFoil writes it
    /// unchanged to _FoilPhase.
    /// </summary>
    public readonly float phase;
    /// <summary>
    /// TypeDirection matches this case-insensitively; null or unlisted values get its 45° default.
    /// </summary>
    public readonly string contentType;
    /// <summary>
    /// ConfigureFoil maps this to _DataDensity as topicCount / 10 clamped to 0–1, so 5 topics give
    /// 0.5 and 10 or more saturate at 1.
    /// </summary>
    public readonly int topicCount;
    /// <summary>
    /// ConfigureFoil maps this to _NetworkStrength as relationshipCount / 8 clamped to 0–1, so 4
    /// relationships give 0.5.
    /// </summary>
    public readonly int relationshipCount;
    /// <summary>
    /// Expected in 0–1, as CalculateArchiveAge produces; ConfigureFoil clamps it again before
    /// writing.
    /// </summary>
    public readonly float archiveAge;
    public readonly bool readLater;
    public readonly bool hasLocation;
    public readonly bool reducedMotion;

    public TradingCardFoilData(float phase, string contentType, int topicCount,
        int relationshipCount, float archiveAge, bool readLater, bool hasLocation, bool reducedMotion)
    {
        this.phase = phase;
        this.contentType = contentType;
        this.topicCount = topicCount;
        this.relationshipCount = relationshipCount;
        this.archiveAge = archiveAge;
        this.readLater = readLater;
        this.hasLocation = hasLocation;
        this.reducedMotion = reducedMotion;
    }
}

/// <summary>Builds and updates owned, deterministic card material instances.</summary>
public static class TradingCardMaterialFactory
{
    /// <summary>
    /// Marks a material as created here. DestroyOwnedMaterials matches it with an ordinal
    /// StartsWith, so a created material that gets renamed is no longer cleaned up.
    /// </summary>
    private const string OwnedMaterialPrefix = "Dorsator Card Surface";

    /// <summary>
    /// Tries the custom foil shader only for an accent surface, and only when the theme enables
    /// foil and no render pipeline asset is assigned. Otherwise it uses the pipeline's lit shader.
    /// If that is missing or unsupported it uses Unlit/Color, and as a last resort the internal
    /// error shader. The caller owns the returned instance.
    /// </summary>
    public static Material Create(TradingCardTheme theme, Color color, bool foilSurface, TradingCardFoilData foilData)
    {
        // Any assigned render pipeline asset, such as URP, counts as scriptable and rules out the
        // custom foil shader.
        bool scriptable = GraphicsSettings.currentRenderPipeline != null;
        bool useFoil = foilSurface && theme.foilEnabled && !scriptable;
        Shader shader = useFoil ? Shader.Find("Dorsator/Archive Foil") : null;
        if (shader == null)
        {
            // Cleared when the foil shader was wanted but not found, so the material takes the
            // plain accent branch below instead of ConfigureFoil.
            useFoil = false;
            shader = scriptable ? Shader.Find("Universal Render Pipeline/Lit") : Shader.Find("Standard");
        }
        if (shader == null || !shader.isSupported)
        {
            Shader fallback = Shader.Find("Unlit/Color");
            if (fallback != null) shader = fallback;
        }
        if (shader == null)
        {
            shader = Shader.Find("Hidden/InternalErrorShader");
        }

        // The name always begins with the owned prefix followed by Accent or Plate. DontSave keeps
        // the instance out of saved scenes and assets, so it has to be destroyed explicitly.
        Material material = new Material(shader)
        {
            name = $"{OwnedMaterialPrefix} ({(foilSurface ? "Accent" : "Plate")})",
            color = color,
            hideFlags = HideFlags.DontSave
        };
        if (useFoil)
        {
            ConfigureFoil(material, theme, color, foilData);
        }
        else if (foilSurface)
        {
            // Non-custom fallback still reads as an accent surface.
            material.EnableKeyword("_EMISSION");
            // Emission is the colour times theme.emission; the default of 0.55 makes the glow a
            // little dimmer than the base colour.
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", color * theme.emission);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", theme.foilMetallic);
            // _Glossiness is the Standard shader's smoothness name and _Smoothness the URP Lit
            // one; setting whichever exists covers both fallbacks.
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", theme.foilSmoothness);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", theme.foilSmoothness);
        }
        return material;
    }

    /// <summary>
    /// Foil materials get a full ConfigureFoil pass followed by scaling. Any other material only
    /// gets a new base colour and emission, and keeps the metallic and smoothness that Create set.
    /// </summary>
    public static void ApplyAccent(Material material, TradingCardTheme theme, Color accent, float strengthScale, TradingCardFoilData foilData)
    {
        if (material == null) return;
        if (material.HasProperty("_FoilStrength"))
        {
            ConfigureFoil(material, theme, accent, foilData);
            // Must come after ConfigureFoil, because that call writes unscaled theme values. Lerp
            // clamps and maps strengthScale 0..1 onto 0.58..1, so 0.5 gives 0.79 and metallic
            // never falls below 58% of the theme value.
            ScaleFoil(material, theme, strengthScale, Mathf.Lerp(0.58f, 1f, strengthScale));
            return;
        }
        material.color = accent;
        material.EnableKeyword("_EMISSION");
        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", accent * theme.emission);
    }

    /// <summary>
    /// Every value is the theme value times a scale, not the current value, so repeated calls do
    /// not compound. Materials without _FoilStrength are left untouched.
    /// </summary>
    public static void ScaleFoil(Material material, TradingCardTheme theme, float strengthScale, float metalScale)
    {
        if (material == null || !material.HasProperty("_FoilStrength")) return;
        material.SetFloat("_FoilStrength", theme.foilStrength * strengthScale);
        material.SetFloat("_Metallic", theme.foilMetallic * metalScale);
        material.SetFloat("_FoilEmission", theme.foilEmission * strengthScale);
    }

    /// <summary>
    /// Changes animation without rebuilding the material; turning motion back on restores
    /// theme.foilSpeed.
    /// </summary>
    public static void SetReducedMotion(Material material, TradingCardTheme theme, bool reduced)
    {
        if (material != null && material.HasProperty("_FoilSpeed")) material.SetFloat("_FoilSpeed", reduced ? 0f : theme.foilSpeed);
    }

    /// <summary>Stable pseudo-random phase derived from an identifier such as a URL.</summary>
    public static float StablePhase(string identity, string fallback)
    {
        // Uses identity first, then fallback, then a fixed literal, so empty input still gives a
        // valid phase and the same string always maps to the same phase.
        string input = string.IsNullOrEmpty(identity) ? (string.IsNullOrEmpty(fallback) ? "scrap" : fallback) : identity;
        // unchecked lets the multiply wrap around 32 bits instead of throwing when overflow
        // checking is on.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char character in input)
            {
                hash ^= character;
                hash *= 16777619;
            }
            // hash % 10000 gives 0..9999, which maps to [0, 2π) in steps of 2π/10000; for example
            // a remainder of 2500 gives 0.25 × 2π ≈ 1.571.
            return (hash % 10000) / 10000f * Mathf.PI * 2f;
        }
    }

    /// <summary>Years from publication to the bookmark's save date, normalized over twenty years and clamped.</summary>
    public static float CalculateArchiveAge(string savedAt, string publishedAt)
    {
        // Both strings are parsed with the invariant culture and adjusted to UTC. A failed parse,
        // or a save date not after publication, gives 0. Otherwise the day span is divided by
        // 365.2425 and by 20, so ten years gives 0.5 and 20 years or more clamp to 1.
        return !System.DateTime.TryParse(savedAt, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal, out System.DateTime saved)
            || !System.DateTime.TryParse(publishedAt, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out System.DateTime published)
            || saved <= published
                ? 0f
                : Mathf.Clamp01((float)((saved - published).TotalDays / 365.2425 / 20d));
    }

    /// <summary>Canonical content-type vector used by foil tangent and iconography.</summary>
    public static Vector2 TypeDirection(string contentType)
    {
        // Null passes through ?. and falls to the discard arm, as any unlisted type does, giving
        // 45°. Types with equal angles, such as image and block, share a direction.
        float degrees = contentType?.ToLowerInvariant() switch
        {
            "image" => 0f,
            "video" => -18f,
            "article" => 32f,
            "bookmark" => 32f,
            "news" => 90f,
            "post" => -35f,
            "discussion" => 55f,
            "code" => 135f,
            "game" => 68f,
            "job" => 15f,
            "note" => 110f,
            "block" => 0f,
            _ => 45f
        };
        float radians = degrees * Mathf.Deg2Rad;
        // Returns a unit vector: 90° ("news") gives (0, 1), and the 45° default gives about
        // (0.707, 0.707).
        return new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
    }

    /// <summary>
    /// Searches renderers under visualRoot, inactive ones included, and destroys only prefixed
    /// materials; other materials, such as project assets, are left alone.
    /// </summary>
    public static void DestroyOwnedMaterials(Transform visualRoot)
    {
        if (visualRoot == null) return;
        // A set, so a material used by several renderers or slots is destroyed once.
        HashSet<Material> materials = new HashSet<Material>();
        foreach (Renderer renderer in visualRoot.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null) continue;
            // sharedMaterials returns the assigned instances; reading the materials property would
            // create new copies instead.
            foreach (Material material in renderer.sharedMaterials)
            {
                if (material != null && material.name.StartsWith(OwnedMaterialPrefix, System.StringComparison.Ordinal)) materials.Add(material);
            }
        }
        foreach (Material material in materials)
        {
            // In play mode Destroy is deferred to the end of the frame; edit mode needs
            // DestroyImmediate.
            if (Application.isPlaying) Object.Destroy(material);
            else Object.DestroyImmediate(material);
        }
    }

    /// <summary>
    /// Guards every write with HasProperty, so the same call works on shaders that lack some
    /// inputs. Theme values are written unscaled, which is why ScaleFoil must follow when a scale
    /// is wanted.
    /// </summary>
    private static void ConfigureFoil(Material material, TradingCardTheme theme, Color color, TradingCardFoilData data)
    {
        if (material == null) return;
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        if (material.HasProperty("_GoldColor")) material.SetColor("_GoldColor", theme.foilGold);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", theme.foilMetallic);
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", theme.foilSmoothness);
        if (material.HasProperty("_FoilStrength")) material.SetFloat("_FoilStrength", theme.foilStrength);
        if (material.HasProperty("_PrismStrength")) material.SetFloat("_PrismStrength", theme.foilPrism);
        if (material.HasProperty("_FoilScale")) material.SetFloat("_FoilScale", theme.foilScale);
        if (material.HasProperty("_FoilSpeed")) material.SetFloat("_FoilSpeed", data.reducedMotion ? 0f : theme.foilSpeed);
        if (material.HasProperty("_FoilPhase")) material.SetFloat("_FoilPhase", data.phase);
        if (material.HasProperty("_FoilEmission")) material.SetFloat("_FoilEmission", theme.foilEmission);
        Vector2 direction = TypeDirection(data.contentType);
        if (material.HasProperty("_TypeDirection")) material.SetVector("_TypeDirection", new Vector4(direction.x, direction.y, 0f, 0f));
        if (material.HasProperty("_DataDensity")) material.SetFloat("_DataDensity", Mathf.Clamp01(data.topicCount / 10f));
        if (material.HasProperty("_NetworkStrength")) material.SetFloat("_NetworkStrength", Mathf.Clamp01(data.relationshipCount / 8f));
        if (material.HasProperty("_ArchiveAge")) material.SetFloat("_ArchiveAge", Mathf.Clamp01(data.archiveAge));
        if (material.HasProperty("_ReadLater")) material.SetFloat("_ReadLater", data.readLater ? 1f : 0f);
        if (material.HasProperty("_Location")) material.SetFloat("_Location", data.hasLocation ? 1f : 0f);
    }
}
