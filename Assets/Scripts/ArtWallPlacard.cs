using UnityEngine;

// A museum placard for a picture mounted on a wall: a small bronze plate,
// engraved with the work's title, seated just beneath the card and travelling
// with it as it is moved.
//
// Only a pinned "painting" card with a screenshot, standing on a wall and
// supported there, earns a placard. The plate is built and attached from code.

public static class ArtWallPlacard
{
    static Material bronzeShared;

    // Does this card qualify as a picture on a wall?
    public static bool IsWallHung(CardData card)
    {
        // Only a pinned card with a screenshot can qualify; the type must then match "painting"
        // exactly, compared ordinally.
        if (card == null || !card.IsPinned() || !card.HasScreenshot) return false;
        if (!string.Equals(card.GetScrapType(), "painting")) return false;
        // Use the shared geometric predicate so only cards on a wall qualify.
        if (!CardPlacementGeometry.IsPinWall(card.transform.up)) return false;
        // Facing a wall is not enough. The card must also have support there, or it gets no
        // placard.
        return WallPinSupport.HasSupport(card);
    }

    // Builds the placard, seats it beneath the card and attaches the follower
    // that keeps it there. Returns null for cards that do not qualify.
    public static GameObject Create(CardData card)
    {
        // Callers must handle null, which is returned for every card that fails IsWallHung.
        if (!IsWallHung(card)) return null;

        var root = new GameObject("ArtWallPlacard");
        // The root is seated before any children are added. MeasureLocal reads the root's right
        // and up axes, so they must already face the room.
        Seat(root.transform, card);

        // The engraving is a TextMesh on its own child, set just in front of
        // the plate.
        var textObj = new GameObject("Engraving");
        textObj.transform.SetParent(root.transform, false);
        // LookRotation(-face) points the root's forward into the wall, so negative local Z faces
        // the room. The plate is 0.012 deep, so its face is at -0.006, and the text at -0.010 sits
        // 4 mm in front of it.
        textObj.transform.localPosition = new Vector3(0f, 0f, -0.010f);
        var tm = DorsatorUI.WorldText(textObj);
        tm.richText = false;
        tm.fontSize = 48;
        tm.characterSize = 0.0095f;
        tm.alignment = TextAlignment.Center;
        tm.anchor = TextAnchor.MiddleCenter;
        tm.color = new Color(0.93f, 0.85f, 0.60f, 0.95f);
        tm.text = ComposeLabel(card);

        // Measure the text in the placard's own frame. A long title reduces its
        // character size instead of running beyond the bronze plate.
        var bounds = MeasureLocal(textObj, root.transform);
        // The scale is proportional. A 0.84-wide title gets a factor of 0.56/0.84 ≈ 0.667, which
        // brings it back to the maximum width. The check for a width above zero guards the
        // division.
        if (bounds.x > PlaqueWidthMax && bounds.x > 0f)
        {
            tm.characterSize *= PlaqueWidthMax / bounds.x;
            // The bounds are measured again because the plate is sized from the shrunken text, not
            // the original.
            bounds = MeasureLocal(textObj, root.transform);
        }

        // A 0.30 × 0.05 engraving gives a 0.35 × 0.086 plate. Short titles fall back to the 0.16 ×
        // 0.07 minimum.
        float plateWidth = Mathf.Max(PlaqueWidthMinimum,
            bounds.x + PlaqueHorizontalPadding);
        float plateHeight = Mathf.Max(PlaqueHeightMinimum,
            bounds.y + PlaqueVerticalPadding);

        var plate = GameObject.CreatePrimitive(PrimitiveType.Cube);
        plate.name = "Plate";
        // The primitive's collider is removed so the plate adds no physics or raycast surface of
        // its own.
        Object.Destroy(plate.GetComponent<Collider>());
        plate.transform.SetParent(root.transform, false);
        plate.transform.localScale = new Vector3(plateWidth, plateHeight, 0.012f);
        plate.GetComponent<Renderer>().sharedMaterial = Bronze();

        // The follower is added last, so BeginReveal captures the seated position as the spot
        // where the reveal comes to rest.
        var follower = root.AddComponent<ArtWallPlacardFollower>();
        follower.Bind(card);
        follower.BeginReveal(tm);
        return root;
    }

    static Material Bronze()
    {
        // One material is created lazily and shared by every placard. Editing it changes all of
        // them.
        if (bronzeShared != null) return bronzeShared;
        bronzeShared = new Material(Shader.Find("Standard")) { name = "ArtWallPlacardBronze",
            color = new Color(0.44f, 0.31f, 0.16f, 1f) };
        bronzeShared.SetFloat("_Metallic", 0.5f);
        bronzeShared.SetFloat("_Glossiness", 0.42f);
        bronzeShared.EnableKeyword("_EMISSION");
        bronzeShared.SetColor("_EmissionColor", new Color(0.075f, 0.05f, 0.022f));
        return bronzeShared;
    }

    // The placard's ground rule — sit it just proud of the wall beneath the
    // card, its face turned out toward the room — shared so a card that has
    // been moved can be re-seated in the same way.
    public static void Seat(Transform placard, CardData card)
    {
        if (placard == null || card == null) return;
        var face = card.transform.up;
        float halfH = 0.7f; // fallback half height when the card has no renderer
        var r = card.GetComponent<Renderer>();
        // The renderer's world-space extents are used, so a card that is scaled or tilted changes
        // the drop below it.
        if (r != null) halfH = r.bounds.extents.y;
        // The plate sits halfH + 0.11 below the card's centre and 0.022 out along the card's
        // facing direction.
        placard.SetPositionAndRotation(
            card.transform.position + Vector3.down * (halfH + GapBelowCard) + face * PlateOutsetFromWall,
            Quaternion.LookRotation(-face));
    }

    // The engraving's footprint in the plate's own frame, measured by
    // projecting the rendered bounds onto the placard's right and up axes.
    static Vector2 MeasureLocal(GameObject text, Transform root)
    {
        var r = text.GetComponent<Renderer>();
        if (r == null) return Vector2.zero;
        var b = r.bounds;
        Vector3 ext = b.extents;
        // The text bounds are world-axis-aligned. Projecting their extents onto the root's axes
        // gives the footprint as seen on the plate. When the root is rotated, this is larger than
        // the tight size.
        float width = 2f * (
            Mathf.Abs(Vector3.Dot(root.right, Vector3.right)) * ext.x +
            Mathf.Abs(Vector3.Dot(root.right, Vector3.up)) * ext.y +
            Mathf.Abs(Vector3.Dot(root.right, Vector3.forward)) * ext.z);
        float height = 2f * (
            Mathf.Abs(Vector3.Dot(root.up, Vector3.right)) * ext.x +
            Mathf.Abs(Vector3.Dot(root.up, Vector3.up)) * ext.y +
            Mathf.Abs(Vector3.Dot(root.up, Vector3.forward)) * ext.z);
        return new Vector2(width, height);
    }

    // The record's title, set cleanly on the bronze. Truncation keeps it
    // proportioned on the plate.
    public static string ComposeLabel(CardData card)
    {
        string title = (card.GetTitle() ?? GameCopy.Get("ArtWallPlacard.untitled")).Trim();
        // Titles over 30 characters keep 29 characters plus an ellipsis, so the label is 30 long.
        if (title.Length > 30) title = title.Substring(0, 29) + "…";
        var facts = new System.Collections.Generic.List<string>();
        // A painting's placard names whoever made it; the source stays as the
        // fallback for a record with no author on file. The year comes from
        // the record's creation stamp.
        string author = !string.IsNullOrEmpty(card.GetAuthor()) ? card.GetAuthor() : card.GetSource();
        if (!string.IsNullOrEmpty(author)) facts.Add(author);
        string stamp = card.GetCreatedAt();
        // The year is the stamp's first four characters, which is only valid for stamps that start
        // with a year.
        if (!string.IsNullOrEmpty(stamp) && stamp.Length >= 4) facts.Add(stamp.Substring(0, 4));
        return facts.Count > 0 ? title + System.Environment.NewLine + string.Join("  ·  ", facts) : title;
    }

    private const float PlaqueWidthMax = 0.56f;
    private const float PlaqueHorizontalPadding = 0.05f;
    private const float PlaqueVerticalPadding = 0.036f;
    private const float PlaqueWidthMinimum = 0.16f;
    private const float PlaqueHeightMinimum = 0.07f;
    private const float GapBelowCard = 0.11f;
    private const float PlateOutsetFromWall = 0.022f;
}
