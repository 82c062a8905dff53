/*
 * Defines a ScriptableObject of colours, sizes and foil settings for the card visuals, along with
 * an authored TradingCardLayout. SourceAccent maps a source or painter name to an accent colour.
 * Listed keys return set colours, and any other non-empty key is hashed into a twelve-colour
 * palette, so a given name always gets the same colour. Active lazily loads the shared theme from
 * Resources, or builds an unsaved default when none exists, and caches it in a static field. The
 * Layout property and OnValidate keep the layout non-null and sanitized.
 */
using UnityEngine;

/// <summary>Editable presentation values for the trading-card visualization.</summary>
[CreateAssetMenu(menuName = "Dorsator/Trading Card Theme", fileName = "TradingCardTheme")]
public class TradingCardTheme : ScriptableObject
{
    [Header("Vulpes Palette (warm archive)")]
    public Color cardBack = new Color(0.09f, 0.075f, 0.082f, 1f);
    public Color ink = new Color(0.91f, 0.867f, 0.835f, 1f);
    public Color mutedInk = new Color(0.66f, 0.6f, 0.56f, 1f);

    [Header("Source accents")]
    public Color sourcePinboard = new Color(0.9f, 0.76f, 0.42f, 1f);
    public Color sourceArena = new Color(1f, 0.33f, 0.47f, 1f);
    public Color sourceMastodon = new Color(0.84f, 0.55f, 1f, 1f);
    public Color sourceGithub = new Color(0.47f, 1f, 0.6f, 1f);
    public Color sourceOther = new Color(0.42f, 0.36f, 0.38f, 1f);

    [Header("Geometry")]
    [Range(0.015f, 0.12f)] public float frameWidth = 0.045f;
    [Range(0.005f, 0.08f)] public float surfaceLift = 0.018f;
    /// <summary>
    /// The material factory multiplies accent colours by this for _EmissionColor.
    /// </summary>
    [Range(0f, 4f)] public float emission = 0.55f;

    [Header("Authored layout")]
    public TradingCardLayout layout = new TradingCardLayout();

    [Header("Archive foil (material, never rarity)")]
    public bool foilEnabled = true;
    public Color foilGold = new Color(1f, 0.72f, 0.26f, 1f);
    [Range(0f, 1f)] public float foilMetallic = 0.82f;
    [Range(0f, 1f)] public float foilSmoothness = 0.86f;
    [Range(0f, 1f)] public float foilStrength = 0.38f;
    [Range(0f, 1f)] public float foilPrism = 0.42f;
    [Range(0.25f, 20f)] public float foilScale = 6f;
    /// <summary>
    /// Written to _FoilSpeed unless reduced motion is on, in which case 0 is written.
    /// </summary>
    [Range(0f, 2f)] public float foilSpeed = 0.12f;
    [Range(0f, 2f)] public float foilEmission = 0.18f;

    // A restrained palette for unknown painters without assigning one colour per page.
    private static readonly Color[] PainterPalette = new[]
    {
        new Color(0.86f, 0.62f, 0.28f, 1f), new Color(0.62f, 0.73f, 0.87f, 1f),
        new Color(0.8f, 0.42f, 0.34f, 1f), new Color(0.58f, 0.66f, 0.44f, 1f),
        new Color(0.9f, 0.78f, 0.52f, 1f), new Color(0.52f, 0.44f, 0.68f, 1f),
        new Color(0.36f, 0.58f, 0.56f, 1f), new Color(0.88f, 0.55f, 0.55f, 1f),
        new Color(0.7f, 0.58f, 0.38f, 1f), new Color(0.46f, 0.56f, 0.78f, 1f),
        new Color(0.78f, 0.68f, 0.58f, 1f), new Color(0.55f, 0.36f, 0.3f, 1f)
    };

    /// <summary>
    /// Trims and lower-cases the source, so surrounding spaces and letter case do not change the
    /// match; null stays null and, like whitespace-only input, ends at sourceOther.
    /// </summary>
    public Color SourceAccent(string source)
    {
        return SourceAccentByKey(source?.Trim().ToLowerInvariant());
    }

    private Color SourceAccentByKey(string key)
    {
        // The first four keys return colours editable on the theme; the named painters return
        // fixed colours the theme cannot change.
        switch (key)
        {
            case "pinboard": return sourcePinboard;
            case "arena": return sourceArena;
            case "mastodon": return sourceMastodon;
            case "github": return sourceGithub;
            case "van gogh": return new Color(0.95f, 0.68f, 0.12f, 1f);
            case "vermeer": return new Color(0.55f, 0.72f, 0.9f, 1f);
            case "rembrandt": return new Color(0.72f, 0.53f, 0.3f, 1f);
            case "monet": return new Color(0.55f, 0.78f, 0.62f, 1f);
            case "degas": return new Color(0.95f, 0.62f, 0.71f, 1f);
            case "botticelli": return new Color(0.98f, 0.8f, 0.62f, 1f);
            case "da vinci": return new Color(0.66f, 0.7f, 0.52f, 1f);
            case "bruegel": return new Color(0.82f, 0.66f, 0.34f, 1f);
            case "bosch": return new Color(0.95f, 0.4f, 0.22f, 1f);
            case "turner": return new Color(0.98f, 0.72f, 0.45f, 1f);
            case "klimt": return new Color(1f, 0.86f, 0.45f, 1f);
            case "hokusai": return new Color(0.25f, 0.45f, 0.8f, 1f);
            case "caravaggio": return new Color(0.85f, 0.25f, 0.3f, 1f);
            default: return PainterAccent(key);
        }
    }

    /// <summary>
    /// Null or empty keys get sourceOther; others index the palette by StableHash modulo its
    /// length.
    /// </summary>
    private Color PainterAccent(string key)
    {
        if (string.IsNullOrEmpty(key)) return sourceOther;
        int index = StableHash(key) % PainterPalette.Length;
        // StableHash can be negative, and C#'s % keeps the dividend's sign, so a remainder of -5
        // becomes 7 with the twelve palette entries.
        if (index < 0) index += PainterPalette.Length;
        return PainterPalette[index];
    }

    /// <summary>
    /// Starts at 17, then for each character multiplies by 31 and adds the character code, wrapping
    /// on overflow. For example "a" gives 17 × 31 + 97 = 624, which is palette index 0. Enumerating
    /// a null value throws, which is why PainterAccent checks first.
    /// </summary>
    public static int StableHash(string value)
    {
        unchecked
        {
            int hash = 17;
            foreach (char character in value) hash = hash * 31 + character;
            return hash;
        }
    }

    [Header("Collectible-card front")]
    [Range(3f, 34f)] public float titleSize = 17f;
    [Range(0.7f, 0.95f)] public float titleAutoSizeFloor = 0.72f;
    [Range(1.5f, 16f)] public float labelSize = 6.8f;
    [Range(0f, 24f)] public float labelTracking = 1f;
    [Range(-6f, 8f)] public float titleTracking = 0f;
    [Range(1.5f, 14f)] public float serialSize = 9f;

    [Header("Art fallback and knowledge box")]
    [Range(4f, 72f)] public float textCardTitleSize = 64f;
    [Range(0.7f, 0.95f)] public float textCardTitleAutoSizeFloor = 0.72f;
    [Range(2f, 22f)] public float textCardMetaSize = 9.2f;
    [Range(-10f, 30f)] public float bodyLineSpacing = 8f;
    [Range(0f, 1f)] public float textCardPlateAlpha = 0.72f;
    public bool textCardShowTags = true;

    [Header("Back and edge type")]
    [Range(6f, 22f)] public float backTitleSize = 13f;
    [Range(4f, 14f)] public float detailSize = 7.5f;
    [Range(-10f, 30f)] public float detailLineSpacing = 12f;
    [Range(1.5f, 8f)] public float edgeSize = 2.4f;

    /// <summary>
    /// Creates a default layout if the serialized one is null and sanitizes it on every read. The
    /// theme's own object is returned, so edits to it change the theme.
    /// </summary>
    public TradingCardLayout Layout
    {
        get
        {
            if (layout == null) layout = new TradingCardLayout();
            layout.Sanitize();
            return layout;
        }
    }

    /// <summary>
    /// Backs Active. Unity's == null is also true once the cached object is destroyed, so Active
    /// then loads again.
    /// </summary>
    private static TradingCardTheme active;

    /// <summary>
    /// The editor calls this when the asset loads or changes in the inspector, so inspector edits
    /// are sanitized immediately.
    /// </summary>
    private void OnValidate()
    {
        Layout.Sanitize();
    }

    public static TradingCardTheme Active
    {
        get
        {
            if (active == null)
            {
                // Loads an asset named TradingCardTheme from any Resources folder.
                TradingCardTheme asset = Resources.Load<TradingCardTheme>("TradingCardTheme");
                active = asset != null ? asset : CreateInstance<TradingCardTheme>();
                // Only the in-memory default is marked DontSave so it is never written to a scene;
                // a loaded asset keeps its own flags.
                if (asset == null) active.hideFlags = HideFlags.DontSave;
            }
            return active;
        }
    }
}
