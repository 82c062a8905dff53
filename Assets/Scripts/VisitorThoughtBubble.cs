using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds its whole UI in code on first use: a world-space canvas holding a bubble shape, tail
/// dots, a title and two rows, each row showing an icon badge, a plus or minus sign, a category
/// label and a line of text. Callers fill it with Show or ShowOffer, fade it with SetAlpha and
/// switch layouts with SetCompact.
/// </summary>
public sealed class VisitorThoughtBubble : MonoBehaviour
{
    static readonly Color Paper = new Color(1f, 0.975f, 0.900f);
    static readonly Color Ink = new Color(0.17f, 0.13f, 0.24f);
    /// <summary>
    /// Badge tints: Set picks Positive or Negative from the thought's Positive flag.
    /// </summary>
    static readonly Color Positive = new Color(0.58f, 0.88f, 0.70f);
    static readonly Color Negative = new Color(1f, 0.63f, 0.56f);

    /// <summary>
    /// Null until Initialize runs, so IsVisible, Alpha and SetAlpha all check for null and fall
    /// back to hidden, zero or doing nothing.
    /// </summary>
    CanvasGroup group;
    TMP_Text title;
    ThoughtRow art;
    ThoughtRow arrangement;
    VisitorThoughtGraphic outline, paper, tail, tailPaper, smallTail;

    public Canvas Canvas { get; private set; }
    /// <summary>
    /// These getters return empty strings before Initialize has built the texts.
    /// </summary>
    public string TitleText => title != null ? title.text : "";
    public string ArtText => art?.text.text ?? "";
    public string ArrangementText => arrangement?.text.text ?? "";
    public bool IsVisible => group != null && group.alpha > 0.01f;
    public bool IsCompact { get; private set; }
    public float Alpha => group != null ? group.alpha : 0f;

    /// <summary>
    /// Runs only once, because it returns early when Canvas is already set. Show, ShowOffer and
    /// SetCompact all call it, so any of them can be the first call on a fresh component.
    /// </summary>
    public void Initialize()
    {
        if (Canvas != null) return;
        Canvas = gameObject.AddComponent<Canvas>();
        Canvas.renderMode = RenderMode.WorldSpace;
        Canvas.sortingOrder = 15;
        // The cast needs a RectTransform here; adding the Canvas component above is what gives the
        // object one.
        RectTransform rt = (RectTransform)transform;
        // The size is in canvas units. At a scale of 0.0038 the bubble is about 420 × 0.0038 = 1.6
        // by 192 × 0.0038 = 0.73 world units, and with the pivot at bottom centre it grows upward
        // from the object's position.
        rt.sizeDelta = new Vector2(420, 192);
        rt.pivot = new Vector2(0.5f, 0);
        transform.localScale = Vector3.one * 0.0038f;
        group = gameObject.AddComponent<CanvasGroup>();
        // The bubble never catches pointer input. It starts at alpha 0, so nothing shows until a
        // caller raises the alpha.
        group.blocksRaycasts = false;
        group.interactable = false;
        group.alpha = 0;

        // Children draw in the order they are created. The ink outline is 8 units wider and taller
        // than the paper drawn over it, leaving a 4-unit border. Measured from the bottom-centre
        // anchor, the outline spans y 4 to 194 and x ±212, the same box TryGetFullViewportRect
        // projects.
        outline = Graphic("Outline", new Vector2(0, 99), new Vector2(424, 190), VisitorThoughtGraphic.Shape.Bubble, Ink);
        paper = Graphic("Paper", new Vector2(0, 100), new Vector2(416, 182), VisitorThoughtGraphic.Shape.Bubble, Paper);
        // The tail sits below the bubble, left of centre. A 19-unit ink disc with a 14-unit paper
        // disc on top gives a ringed dot, followed by a smaller plain paper dot further down.
        tail = Graphic("Thought dot", new Vector2(-108, -8), Vector2.one * 19, VisitorThoughtGraphic.Shape.Disc, Ink);
        tailPaper = Graphic("Thought dot paper", new Vector2(-108, -8), Vector2.one * 14, VisitorThoughtGraphic.Shape.Disc, Paper);
        smallTail = Graphic("Small thought dot", new Vector2(-89, -26), Vector2.one * 10, VisitorThoughtGraphic.Shape.Disc, Paper);
        title = Text("Looking at", new Vector2(0, 166), new Vector2(380, 25), 17, Ink);
        title.font = DorsatorUI.Display;
        title.overflowMode = TextOverflowModes.Ellipsis;
        art = Row("Art", 112);
        arrangement = Row("Hanging", 49);
    }

    /// <summary>
    /// Only fills content; the alpha is left as it was, so a newly initialized bubble stays
    /// invisible until SetAlpha is called.
    /// </summary>
    public void Show(string artworkTitle, VisitorThought artThought, VisitorThought arrangementThought)
    {
        Initialize();
        title.text = CleanTitle(artworkTitle);
        Set(art, GameCopy.Get("VisitorThoughtBubble.art"), artThought);
        Set(arrangement, GameCopy.Get("VisitorThoughtBubble.hanging"), arrangementThought);
    }

    /// <summary>
    /// Reuses both thought rows as an offer card: both use the Offer icon and are marked positive.
    /// The amount is joined straight onto the looked-up suffix, so for 250 the text is "250"
    /// followed immediately by that string.
    /// </summary>
    public void ShowOffer(string artworkTitle, int amount)
    {
        Initialize();
        title.text = CleanTitle(artworkTitle);
        Set(art, GameCopy.Get("VisitorThoughtBubble.my_offer"),
            new VisitorThought(VisitorThoughtIcon.Offer, true,
                amount + GameCopy.Get("VisitorThoughtBubble.credits_for_this_work")));
        Set(arrangement, GameCopy.Get("VisitorThoughtBubble.your_choice"),
            new VisitorThought(VisitorThoughtIcon.Offer, true, GameCopy.Get("VisitorThoughtBubble.review_at_the_gallery_button")));
    }

    public void SetAlpha(float alpha)
    {
        if (group != null) group.alpha = Mathf.Clamp01(alpha);
    }

    /// <summary>
    /// IsCompact starts false and the early return skips calls that change nothing. So
    /// SetCompact(false) on a fresh bubble keeps the layout Initialize built. The full-size
    /// positions and sizes below repeat the ones used in Initialize and Row and must stay equal to
    /// them, or switching back from compact shifts the parts.
    /// </summary>
    public void SetCompact(bool compact)
    {
        Initialize();
        if (IsCompact == compact) return;
        IsCompact = compact;
        title.gameObject.SetActive(!compact);
        tail.gameObject.SetActive(!compact);
        tailPaper.gameObject.SetActive(!compact);
        smallTail.gameObject.SetActive(!compact);
        // Compact mode shrinks the bubble to a 158 by 60 pill centred 26 units below the pivot,
        // with the two badges side by side at x -38 and 38.
        Place(outline.rectTransform,
            compact ? new Vector2(0, -26) : new Vector2(0, 99),
            compact ? new Vector2(158, 60) : new Vector2(424, 190));
        Place(paper.rectTransform,
            compact ? new Vector2(0, -26) : new Vector2(0, 100),
            compact ? new Vector2(150, 52) : new Vector2(416, 182));
        LayoutRow(art, compact, compact ? new Vector2(-38, -24) : new Vector2(-168, 112));
        LayoutRow(arrangement, compact, compact ? new Vector2(38, -24) : new Vector2(-168, 49));
    }

    static void Place(RectTransform rect, Vector2 position, Vector2 size)
    {
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
    }

    /// <summary>
    /// Only the badge, icon and sign are moved. The sign keeps the (27, -18) offset Row gives it
    /// from the badge (-141 vs -168, y - 18). Category and text are hidden in compact mode rather
    /// than moved.
    /// </summary>
    static void LayoutRow(ThoughtRow row, bool compact, Vector2 position)
    {
        row.badge.rectTransform.anchoredPosition = position;
        row.icon.rectTransform.anchoredPosition = position;
        row.signBadge.rectTransform.anchoredPosition = position + new Vector2(27, -18);
        row.sign.rectTransform.anchoredPosition = position + new Vector2(27, -18);
        row.category.gameObject.SetActive(!compact);
        row.text.gameObject.SetActive(!compact);
    }

    /// <summary>
    /// Always measures the full-size bubble box, even in compact mode. Bits 0 and 1 of i choose the
    /// x and y edge, so the four loop passes visit all four corners. It returns false, leaving
    /// bounds empty, if there is no camera or any corner is at or behind the near clip plane.
    /// Otherwise it returns whether the projected box overlaps the 0–1 viewport square.
    /// </summary>
    internal bool TryGetFullViewportRect(Camera camera, out Rect bounds)
    {
        bounds = new Rect();
        if (camera == null) return false;
        Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
        Vector2 max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
        for (int i = 0; i < 4; i++)
        {
            Vector3 viewport = camera.WorldToViewportPoint(
                transform.TransformPoint(new Vector3((i & 1) == 0 ? -212f : 212f,
                                                     (i & 2) == 0 ? 4f : 194f, 0)));
            if (viewport.z <= camera.nearClipPlane) return false;
            // The Vector3 converts to Vector2, which drops the depth value.
            min = Vector2.Min(min, viewport);
            max = Vector2.Max(max, viewport);
        }
        bounds = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        return bounds.Overlaps(new Rect(0, 0, 1, 1));
    }

    /// <summary>
    /// Null or blank titles become the localized untitled text. Line breaks become spaces because
    /// the title is a single unwrapped line cut with an ellipsis. For example, "Night\r\nSea "
    /// becomes "Night  Sea": each break character turns into its own space, so a CRLF leaves two
    /// spaces that are not merged.
    /// </summary>
    static string CleanTitle(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return GameCopy.Get("VisitorThoughtBubble.untitled_work");
        return value.Replace('\n', ' ').Replace('\r', ' ').Trim();
    }

    /// <summary>
    /// Creation order layers each row: the badge under the icon, and the sign badge under the sign
    /// glyph at its lower right. The thought text shrinks from 21 down to 17 points to fit its 307
    /// by 36 box.
    /// </summary>
    ThoughtRow Row(string name, float y)
    {
        ThoughtRow row = new ThoughtRow();
        row.badge = Graphic(name + " badge", new Vector2(-168, y), Vector2.one * 48, VisitorThoughtGraphic.Shape.Disc, Positive);
        row.icon = Graphic(name + " icon", new Vector2(-168, y), Vector2.one * 36, VisitorThoughtGraphic.Shape.Thought, Ink);
        row.signBadge = Graphic(name + " sign badge", new Vector2(-141, y - 18), Vector2.one * 19, VisitorThoughtGraphic.Shape.Disc, Ink);
        row.sign = Text(name + " positive or negative", new Vector2(-141, y - 18), new Vector2(19, 22), 20, Paper);
        row.sign.alignment = TextAlignmentOptions.Center;
        row.category = Text(name + " category", new Vector2(30, y + 17), new Vector2(307, 18), 12, Ink);
        row.category.font = DorsatorUI.Display;
        row.text = Text(name + " thought", new Vector2(30, y - 5), new Vector2(307, 36), 21, Ink);
        row.text.enableAutoSizing = true;
        row.text.fontSizeMin = 17;
        row.text.fontSizeMax = 21;
        return row;
    }

    /// <summary>
    /// The icon needs SetVerticesDirty because Icon is a plain field and changing it does not
    /// rebuild the mesh, while changing the color does. The negative sign is a typographic minus,
    /// not a hyphen.
    /// </summary>
    static void Set(ThoughtRow row, string category, VisitorThought thought)
    {
        row.badge.color = thought.Positive ? Positive : Negative;
        row.icon.Icon = thought.Icon;
        row.icon.SetVerticesDirty();
        row.category.text = category;
        row.text.text = thought.Text;
        row.sign.text = thought.Positive ? "+" : "−";
    }

    /// <summary>
    /// Anchors every child at the parent's bottom centre, so positions are offsets from the
    /// bubble's pivot. The graphic ignores raycasts so it cannot take pointer events.
    /// </summary>
    VisitorThoughtGraphic Graphic(string name, Vector2 position, Vector2 size, VisitorThoughtGraphic.Shape shape, Color tint)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        RectTransform rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0);
        rt.anchoredPosition = position;
        rt.sizeDelta = size;
        VisitorThoughtGraphic g = go.AddComponent<VisitorThoughtGraphic>();
        g.Drawing = shape;
        g.color = tint;
        g.raycastTarget = false;
        return g;
    }

    /// <summary>
    /// Rich text is off, so titles containing angle brackets print as typed. Text is left-aligned
    /// on its midline and never wraps.
    /// </summary>
    TMP_Text Text(string name, Vector2 position, Vector2 size, float fontSize, Color tint)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
        text.font = DorsatorUI.Body;
        text.fontSize = fontSize;
        text.color = tint;
        text.richText = false;
        text.raycastTarget = false;
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        RectTransform rt = text.rectTransform;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0);
        rt.anchoredPosition = position;
        rt.sizeDelta = size;
        return text;
    }

    sealed class ThoughtRow
    {
        public VisitorThoughtGraphic badge, icon, signBadge;
        public TMP_Text category, text, sign;
    }
}

/// <summary>
/// Draws untextured shapes as mesh triangles, with every UV set to zero. Bubble and Disc fill the
/// whole rect. Thought draws the line-art icon chosen by Icon.
/// </summary>
public sealed class VisitorThoughtGraphic : MaskableGraphic
{
    public enum Shape { Bubble, Disc, Thought }
    public Shape Drawing = Shape.Bubble;
    public VisitorThoughtIcon Icon;

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        if (Drawing == Shape.Bubble) { Rounded(mesh, rectTransform.rect, 18, color); return; }
        if (Drawing == Shape.Disc) { Ellipse(mesh, Vector2.zero, rectTransform.rect.size * 0.5f, color); return; }

        // Icons are drawn on a 40 by 40 grid, mapped by At. An Icon value with no case here leaves
        // the mesh empty.
        switch (Icon)
        {
            case VisitorThoughtIcon.Artist: Circle(mesh, 20, 22, 12); Dot(mesh, 15, 28, 2); Dot(mesh, 24, 29, 2); Dot(mesh, 29, 22, 2); Line(mesh, 10, 5, 21, 20, 3); Line(mesh, 10, 5, 8, 12, 3); break;
            case VisitorThoughtIcon.LargeWork: Frame(mesh, 5, 5, 30, 30); Line(mesh, 10, 12, 18, 22, 2.4f); Line(mesh, 18, 22, 28, 12, 2.4f); Dot(mesh, 27, 27, 2); break;
            case VisitorThoughtIcon.SmallWork: Frame(mesh, 12, 12, 16, 16); Line(mesh, 15, 15, 20, 21, 2.4f); Line(mesh, 20, 21, 25, 15, 2.4f); break;
            case VisitorThoughtIcon.Overlap: Frame(mesh, 5, 13, 19, 22); Frame(mesh, 16, 5, 19, 22); Line(mesh, 6, 5, 34, 35, 3); break;
            case VisitorThoughtIcon.Spacing: Frame(mesh, 3, 9, 10, 23); Frame(mesh, 27, 9, 10, 23); Line(mesh, 15, 20, 25, 20); Line(mesh, 15, 20, 18, 23); Line(mesh, 15, 20, 18, 17); Line(mesh, 25, 20, 22, 23); Line(mesh, 25, 20, 22, 17); break;
            case VisitorThoughtIcon.HeightHigh: Frame(mesh, 6, 21, 19, 15); HeightArrow(mesh, true); break;
            case VisitorThoughtIcon.HeightLow: Frame(mesh, 6, 5, 19, 15); HeightArrow(mesh, false); break;
            case VisitorThoughtIcon.Light: Circle(mesh, 20, 24, 8); Line(mesh, 16, 10, 24, 10, 3); Line(mesh, 17, 5, 23, 5, 3); Line(mesh, 20, 35, 20, 39); Line(mesh, 5, 24, 1, 24); Line(mesh, 35, 24, 39, 24); Line(mesh, 9, 34, 6, 37); Line(mesh, 31, 34, 34, 37); break;
            case VisitorThoughtIcon.Offer: Circle(mesh, 20, 20, 15); Line(mesh, 20, 8, 20, 32); Line(mesh, 27, 28, 15, 28); Line(mesh, 15, 28, 13, 21); Line(mesh, 13, 21, 27, 18); Line(mesh, 27, 18, 25, 12); Line(mesh, 25, 12, 13, 12); break;
        }
    }

    /// <summary>
    /// Draws a vertical shaft at x 33 with the arrowhead at the top for high and at the bottom for
    /// low. The thin line at y 20 marks the middle height the frame sits above or below.
    /// </summary>
    void HeightArrow(VertexHelper mesh, bool high)
    {
        Line(mesh, 33, 7, 33, 33);
        float tip = high ? 33 : 7, joint = high ? 28 : 12;
        Line(mesh, 33, tip, 28, joint);
        Line(mesh, 33, tip, 38, joint);
        Line(mesh, 3, 20, 26, 20, 1);
    }

    /// <summary>
    /// Maps grid units to local space, with the origin at the rect's bottom left and y pointing up.
    /// For a 36-unit icon with the default centred pivot, xMin is -18, so grid x 20 gives -18 + 20
    /// × 36 / 40 = 0, the centre.
    /// </summary>
    Vector2 At(float x, float y)
    {
        Rect r = rectTransform.rect;
        return new Vector2(r.xMin + x * r.width / 40f, r.yMin + y * r.height / 40f);
    }

    void Frame(VertexHelper mesh, float x, float y, float w, float h)
    {
        Line(mesh, x, y, x + w, y); Line(mesh, x + w, y, x + w, y + h); Line(mesh, x + w, y + h, x, y + h); Line(mesh, x, y + h, x, y);
    }

    /// <summary>
    /// Builds each segment as a quad pushed out by the perpendicular n on both sides. Half the
    /// thickness is width × rect.width / 80, so the total equals width grid units. For example, 2.4
    /// on a 36-unit icon gives 1.08 on each side.
    /// </summary>
    void Line(VertexHelper mesh, float x1, float y1, float x2, float y2, float width = 2.4f)
    {
        Vector2 a = At(x1, y1), b = At(x2, y2);
        Vector2 d = b - a;
        Vector2 n = new Vector2(-d.y, d.x).normalized * width * rectTransform.rect.width / 80f;
        int i = mesh.currentVertCount;
        mesh.AddVert(a - n, color, Vector2.zero);
        mesh.AddVert(a + n, color, Vector2.zero);
        mesh.AddVert(b + n, color, Vector2.zero);
        mesh.AddVert(b - n, color, Vector2.zero);
        mesh.AddTriangle(i, i + 1, i + 2);
        mesh.AddTriangle(i, i + 2, i + 3);
    }

    /// <summary>
    /// The radius is in grid units and is scaled by the rect width only.
    /// </summary>
    void Dot(VertexHelper mesh, float x, float y, float r)
    {
        Ellipse(mesh, At(x, y), Vector2.one * (r * rectTransform.rect.width / 40f), color);
    }

    /// <summary>
    /// Approximates the ring with 24 straight segments. Each is its own quad, and neighbouring
    /// quads overlap at their joints.
    /// </summary>
    void Circle(VertexHelper mesh, float x, float y, float r)
    {
        const int n = 24;
        for (int i = 0; i < n; i++)
        {
            float a0 = i * Mathf.PI * 2 / n, a1 = (i + 1) * Mathf.PI * 2 / n;
            Line(mesh, x + Mathf.Cos(a0) * r, y + Mathf.Sin(a0) * r, x + Mathf.Cos(a1) * r, y + Mathf.Sin(a1) * r);
        }
    }

    /// <summary>
    /// A triangle fan: one centre vertex plus 33 rim vertices at steps of π/16. The last rim vertex
    /// lands at 2π, on top of the first, so the 32 triangles close the shape.
    /// </summary>
    static void Ellipse(VertexHelper mesh, Vector2 centre, Vector2 radius, Color tint)
    {
        int start = mesh.currentVertCount;
        mesh.AddVert(centre, tint, Vector2.zero);
        for (int i = 0; i <= 32; i++)
        {
            float a = i * Mathf.PI / 16;
            mesh.AddVert(centre + new Vector2(Mathf.Cos(a) * radius.x, Mathf.Sin(a) * radius.y), tint, Vector2.zero);
            if (i > 0) mesh.AddTriangle(start, start + i, start + i + 1);
        }
    }

    /// <summary>
    /// A fan from the rect centre through 9 arc vertices per corner, 36 in all. Corners run
    /// clockwise: top-right, bottom-right, bottom-left, top-left. The straight edges come from the
    /// triangles that bridge one corner's last vertex to the next corner's first.
    /// </summary>
    static void Rounded(VertexHelper mesh, Rect rect, float radius, Color tint)
    {
        int start = mesh.currentVertCount;
        mesh.AddVert(rect.center, tint, Vector2.zero);
        for (int corner = 0; corner < 4; corner++)
        {
            float x = corner < 2 ? rect.xMax - radius : rect.xMin + radius;
            float y = corner == 0 || corner == 3 ? rect.yMax - radius : rect.yMin + radius;
            Vector2 centre = new Vector2(x, y);
            for (int step = 0; step <= 8; step++)
            {
                // For corner 1 the angle goes from 90 - 90 - 0 = 0° at step 0 down to -90° at step
                // 8, sweeping the bottom-right arc.
                float a = (90 - corner * 90 - step * 90f / 8) * Mathf.Deg2Rad;
                mesh.AddVert(centre + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius, tint, Vector2.zero);
            }
        }
        // The modulo joins the last rim vertex back to the first, closing the outline.
        for (int i = 0; i < 36; i++)
            mesh.AddTriangle(start, start + 1 + i, start + 1 + (i + 1) % 36);
    }
}
