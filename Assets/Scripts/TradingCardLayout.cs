/*
 * Holds the serialized placement of every front, back and edge element of a card, as CardRegion
 * values and scalar sizes in local card units. Field initializers supply the defaults. Sanitize
 * restores any null region from a freshly built default instance, clamps the aspect ratio and the
 * art padding, and then has each region sanitize itself. TradingCardTheme calls Sanitize whenever
 * its layout is read or validated, so code reading the layout through the theme sees complete
 * regions.
 */
using System;
using UnityEngine;

/// <summary>Authored collectible-card layout. All coordinates are local card-unit offsets.</summary>
[Serializable]
public sealed class TradingCardLayout
{
    [Header("Physical card")]
    [Range(0.5f, 0.8f)] public float physicalAspectRatio = 2f / 3f;
    [Range(0f, 0.04f)] public float edgeBandInset = 0.01f;
    [Range(0.005f, 0.06f)] public float faceFrameWidth = 0.026f;
    [Range(0f, 0.04f)] public float faceFrameInset = 0.013f;
    [Range(0.004f, 0.04f)] public float artKeylineWidth = 0.016f;
    /// <summary>
    /// Per-axis padding inside artWindow; Sanitize caps each axis at 45% of the window's size on
    /// that axis and raises negatives to 0.
    /// </summary>
    public Vector2 artContentPadding = new Vector2(0.015f, 0.008f);
    [Range(0.01f, 0.12f)] public float panelDepth = 0.05f;
    [Range(0.01f, 0.12f)] public float frontTextLift = 0.062f;
    [Range(0.01f, 0.12f)] public float backTextLift = 0.06f;

    [Header("Front structure")]
    public CardRegion nameRail = new CardRegion(0f, -0.415f, 0.92f, 0.13f);
    public CardRegion artWindow = new CardRegion(0f, -0.1175f, 0.89f, 0.445f);
    public CardRegion knowledgeBox = new CardRegion(0f, 0.245f, 0.92f, 0.25f);
    public CardRegion statsRail = new CardRegion(0f, 0.425f, 0.92f, 0.09f);
    public CardRegion statsRule = new CardRegion(0f, 0.374f, 0.89f, 0.012f);

    [Header("Front content")]
    public CardRegion title = new CardRegion(0.012f, -0.438f, 0.62f, 0.072f);
    public CardRegion typeLine = new CardRegion(0.012f, -0.378f, 0.62f, 0.050f);
    public CardRegion sourceBadge = new CardRegion(-0.394f, -0.415f, 0.075f, 0.085f);
    public CardRegion typeBadge = new CardRegion(0.394f, -0.415f, 0.075f, 0.085f);
    public CardRegion sourceIcon = new CardRegion(-0.394f, -0.415f, 0.065f, 0.065f);
    public CardRegion typeIcon = new CardRegion(0.394f, -0.415f, 0.065f, 0.065f);
    public CardRegion artMark = new CardRegion(0f, -0.145f, 0.72f, 0.280f);
    public CardRegion artCaption = new CardRegion(0f, 0.055f, 0.72f, 0.090f);
    public CardRegion topicLine = new CardRegion(0f, 0.145f, 0.84f, 0.050f);
    public CardRegion knowledgeBody = new CardRegion(0f, 0.255f, 0.84f, 0.170f);
    public CardRegion statsText = new CardRegion(0f, 0.427f, 0.84f, 0.050f);

    [Header("Back content")]
    public CardRegion backPlate = new CardRegion(0f, 0f, 0.99f, 0.99f);
    public CardRegion backTitle = new CardRegion(0f, 0.33f, 0.84f, 0.24f);
    public CardRegion backBody = new CardRegion(0f, -0.02f, 0.84f, 0.400f);
    public CardRegion backStamp = new CardRegion(0f, -0.285f, 0.84f, 0.120f);
    public CardRegion backMeta = new CardRegion(0f, -0.41f, 0.84f, 0.12f);

    [Header("Edge text")]
    [Range(0.5f, 1f)] public float edgeTextWidth = 0.9f;
    [Range(0.005f, 0.08f)] public float edgeTextHeight = 0.02f;
    [Range(0f, 0.03f)] public float edgeTextLift = 0.002f;

    /// <summary>
    /// Replaces only null regions, so authored values survive. The fallback is built fresh on each
    /// call, so restored regions are new objects and are not shared with any other layout.
    /// </summary>
    public void Sanitize()
    {
        TradingCardLayout fallback = new TradingCardLayout();
        if (nameRail == null) nameRail = fallback.nameRail;
        if (artWindow == null) artWindow = fallback.artWindow;
        if (knowledgeBox == null) knowledgeBox = fallback.knowledgeBox;
        if (statsRail == null) statsRail = fallback.statsRail;
        if (statsRule == null) statsRule = fallback.statsRule;
        if (title == null) title = fallback.title;
        if (typeLine == null) typeLine = fallback.typeLine;
        if (sourceBadge == null) sourceBadge = fallback.sourceBadge;
        if (typeBadge == null) typeBadge = fallback.typeBadge;
        if (sourceIcon == null) sourceIcon = fallback.sourceIcon;
        if (typeIcon == null) typeIcon = fallback.typeIcon;
        if (artMark == null) artMark = fallback.artMark;
        if (artCaption == null) artCaption = fallback.artCaption;
        if (topicLine == null) topicLine = fallback.topicLine;
        if (knowledgeBody == null) knowledgeBody = fallback.knowledgeBody;
        if (statsText == null) statsText = fallback.statsText;
        if (backPlate == null) backPlate = fallback.backPlate;
        if (backTitle == null) backTitle = fallback.backTitle;
        if (backBody == null) backBody = fallback.backBody;
        if (backStamp == null) backStamp = fallback.backStamp;
        if (backMeta == null) backMeta = fallback.backMeta;
        // Repeats the Range bounds on the field, since the attribute constrains only the
        // inspector.
        physicalAspectRatio = Mathf.Clamp(physicalAspectRatio, 0.5f, 0.8f);
        // Clamped against the art window size before artWindow itself is sanitized below. With the
        // default width of 0.89, x padding may be at most 0.4005, so padding on both sides still
        // leaves 10% of the window.
        artContentPadding.x = Mathf.Clamp(artContentPadding.x, 0f, artWindow.size.x * 0.45f);
        artContentPadding.y = Mathf.Clamp(artContentPadding.y, 0f, artWindow.size.y * 0.45f);

        foreach (CardRegion region in new[] {
            nameRail, artWindow, knowledgeBox, statsRail, statsRule, title, typeLine,
            sourceBadge, typeBadge, sourceIcon, typeIcon, artMark, artCaption,
            topicLine, knowledgeBody, statsText, backPlate, backTitle, backBody, backStamp, backMeta })
        {
            // Every entry is non-null after the restores above; ?. only guards the call.
            region?.Sanitize();
        }
    }
}
