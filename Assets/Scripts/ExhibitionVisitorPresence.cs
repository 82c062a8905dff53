/*
 * Gives each gallery visitor a floating name label and a timed thought bubble, and runs one shared
 * layout pass that decides which visible bubbles stay full-size. Initialize places the label and
 * bubble just above the tallest renderer. Observe or ShowOffer start a thought window, and
 * StopObserving ends it. Each LateUpdate drops expired or invalid thoughts, runs
 * RefreshCrowdLayout, then fades the bubble and toggles the label. The static Active list and
 * layout fields are shared by all instances; setting layoutFrame to -1 forces the next LateUpdate
 * to redo the layout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

/// Popup thoughts and name labels for the gallery visitor figures. Bubbles
/// fade in and out, face the camera, and collapse to a compact form when they
/// would overlap a bubble nearer the centre of the view.
public class ExhibitionVisitorPresence : MonoBehaviour
{
    /// <summary>
    /// Length of both the fade-in and fade-out ramps, so a thought shorter than 0.36 seconds never
    /// reaches full alpha.
    /// </summary>
    private const float FadeSeconds = 0.18f;
    /// <summary>
    /// CanSee compares squared distance against this, so the limit is 100 in squared units.
    /// </summary>
    private const float MaximumDistance = 10f;
    /// <summary>
    /// Subtracted from the aim distance of bubbles already expanded, so a compact rival must be
    /// more than 0.012 closer to the view centre to take their place.
    /// </summary>
    private const float FocusTolerance = 0.012f;
    /// <summary>
    /// Every enabled instance registers here in OnEnable and leaves in OnDisable or OnDestroy;
    /// destroyed entries that remain are pruned during layout.
    /// </summary>
    private static readonly List<ExhibitionVisitorPresence> Active = new List<ExhibitionVisitorPresence>();
    private static readonly List<ThoughtCandidate> Candidates =
        new List<ThoughtCandidate>();
    /// <summary>
    /// Full-size rects already claimed during the current layout pass, in viewport space.
    /// </summary>
    private static readonly List<Rect> ExpandedBounds = new List<Rect>();
    /// <summary>
    /// -1 never equals Time.frameCount, so assigning it forces a recompute.
    /// </summary>
    private static int layoutFrame = -1;
    private static Camera layoutCamera;
    /// <summary>
    /// StyleName indexes this 16-entry table with seed % 16.
    /// </summary>
    private static readonly string[] FirstNames = {
        GameCopy.Get("ExhibitionVisitorPresence.ari"),
        GameCopy.Get("ExhibitionVisitorPresence.kai"),
        GameCopy.Get("ExhibitionVisitorPresence.milo"),
        GameCopy.Get("ExhibitionVisitorPresence.sable"),
        GameCopy.Get("ExhibitionVisitorPresence.iris"),
        GameCopy.Get("ExhibitionVisitorPresence.noor"),
        GameCopy.Get("ExhibitionVisitorPresence.sol"),
        GameCopy.Get("ExhibitionVisitorPresence.rue"),
        GameCopy.Get("ExhibitionVisitorPresence.vale"),
        GameCopy.Get("ExhibitionVisitorPresence.echo"),
        GameCopy.Get("ExhibitionVisitorPresence.jun"),
        GameCopy.Get("ExhibitionVisitorPresence.lina"),
        GameCopy.Get("ExhibitionVisitorPresence.dane"),
        GameCopy.Get("ExhibitionVisitorPresence.pip"),
        GameCopy.Get("ExhibitionVisitorPresence.wren"),
        GameCopy.Get("ExhibitionVisitorPresence.rei")
    };
    /// <summary>
    /// Fifteen entries, indexed with (seed * 2) % 15.
    /// </summary>
    private static readonly string[] Surnames = {
        GameCopy.Get("ExhibitionVisitorPresence.rivers"),
        GameCopy.Get("ExhibitionVisitorPresence.moss"),
        GameCopy.Get("ExhibitionVisitorPresence.cairo"),
        GameCopy.Get("ExhibitionVisitorPresence.glass"),
        GameCopy.Get("ExhibitionVisitorPresence.fenn"),
        GameCopy.Get("ExhibitionVisitorPresence.vale_2"),
        GameCopy.Get("ExhibitionVisitorPresence.north"),
        GameCopy.Get("ExhibitionVisitorPresence.bright"),
        GameCopy.Get("ExhibitionVisitorPresence.quill"),
        GameCopy.Get("ExhibitionVisitorPresence.harbor"),
        GameCopy.Get("ExhibitionVisitorPresence.noctis"),
        GameCopy.Get("ExhibitionVisitorPresence.stone"),
        GameCopy.Get("ExhibitionVisitorPresence.wilde"),
        GameCopy.Get("ExhibitionVisitorPresence.sage"),
        GameCopy.Get("ExhibitionVisitorPresence.rowan")
    };

    public CardData CurrentArtwork { get; private set; }
    public VisitorReaction CurrentReaction { get; private set; }
    public VisitorThoughtBubble Bubble { get; private set; }
    public bool IsVisible { get { return Bubble != null && Bubble.IsVisible; } }
    public bool IsCompact { get { return Bubble != null && Bubble.IsCompact; } }
    private Transform body;
    private TextMesh label;
    private Material material;
    private NavMeshAgent agent;
    private ToyVisitorVisual toy;
    private string fullDisplayName;
    /// <summary>
    /// Starting height; Initialize only ever raises it.
    /// </summary>
    private float bubbleHeight = 1.45f;
    /// <summary>
    /// The thought is live while Time.time is before thoughtUntil; setting it to 0 ends the thought
    /// at once.
    /// </summary>
    private float thoughtUntil, thoughtStarted;
    private Color baseColor;
    /// <summary>
    /// The walking bob is always added to this value, so the offset never builds up over frames.
    /// </summary>
    private Vector3 bodyRestPosition;

    private struct ThoughtCandidate
    {
        public ExhibitionVisitorPresence visitor;
        public Rect bounds;
        public float aimDistance;
    }

    /// <summary>
    /// The figure may be null, which disables the bob. This component takes ownership of the
    /// material and destroys it in OnDestroy.
    /// </summary>
    public void Initialize(
        int number, Transform figure, Material ownedMaterial,
        bool likesLarge, bool isBuyer, float engagement)
    {
        body = figure;
        material = ownedMaterial;
        if (body != null) bodyRestPosition = body.localPosition;
        agent = GetComponent<NavMeshAgent>();
        toy = GetComponentInChildren<ToyVisitorVisual>();
        fullDisplayName = StyleName(number, likesLarge, isBuyer, engagement);

        // Real visitor geometry is much taller than a capsule presentation.
        foreach (Renderer bodyRenderer in GetComponentsInChildren<Renderer>())
            bubbleHeight = Mathf.Max(
                bubbleHeight,
                bodyRenderer.bounds.max.y - transform.position.y + 0.22f);

        // Presentational-only name label.
        GameObject labelObject = new GameObject("Visitor comment");
        labelObject.transform.SetParent(transform, false);
        // bubbleHeight comes from the highest renderer top plus 0.22, relative to the root. For
        // example, a top 1.6 above the root gives 1.82, which beats the 1.45 default.
        labelObject.transform.localPosition = Vector3.up * bubbleHeight;
        label = DorsatorUI.WorldText(labelObject);
        label.richText = false;
        label.fontSize = 30;
        label.characterSize = 0.018f;
        label.anchor = TextAnchor.LowerCenter;
        label.alignment = TextAlignment.Center;
        baseColor = new Color(
            0.95f, 0.92f, 0.83f);
        label.color = baseColor;
        label.text = fullDisplayName;

        // Created last, so the bubble uses the final computed height.
        EnsureBubble();
    }

    private void EnsureBubble()
    {
        // Safe to call repeatedly; Observe and ShowOffer call it in case the bubble does not exist
        // yet.
        if (Bubble != null) return;
        GameObject bubbleObject = new GameObject("Visitor thoughts", typeof(RectTransform));
        bubbleObject.transform.SetParent(transform, false);
        bubbleObject.transform.localPosition = Vector3.up * bubbleHeight;
        Bubble = bubbleObject.AddComponent<VisitorThoughtBubble>();
        Bubble.Initialize();
    }

    /// Observation only: shows the visitor's reaction to an artwork.
    public void Observe(
        CardData card, VisitorReaction reaction, float duration)
    {
        // A figure holds only one observation at a time.
        StopObserving();
        // StopObserving has already run, so an invalid call still clears any previous thought.
        if (!isActiveAndEnabled || card == null || reaction == null ||
            duration <= 0f) return;
        EnsureBubble();
        CurrentArtwork = card;
        CurrentReaction = reaction;
        thoughtStarted = Time.time;
        thoughtUntil = Time.time + duration;
        Bubble.Show(
            card.GetTitle(), reaction.Art, reaction.Arrangement);
        // Show() resets reading progress to the artwork title; force the crowd
        // layout to refresh so the change is picked up.
        layoutFrame = -1;
    }

    /// Transient offer feedback using the same thought bubble. It does not
    /// record a reaction.
    public void ShowOffer(CardData card, int amount, float duration = 4f)
    {
        StopObserving();
        if (!isActiveAndEnabled || card == null || duration <= 0f) return;
        EnsureBubble();
        CurrentArtwork = card;
        thoughtStarted = Time.time;
        thoughtUntil = Time.time + duration;
        // CurrentReaction stays null here because StopObserving cleared it.
        Bubble.ShowOffer(card.GetTitle(), amount);
        layoutFrame = -1;
    }

    public void StopObserving()
    {
        // Forces a relayout only when a thought is actually being removed.
        if (CurrentArtwork != null) layoutFrame = -1;
        CurrentArtwork = null; CurrentReaction = null; thoughtUntil = 0;
        // Hides the bubble instantly, with no fade-out.
        if (Bubble != null) Bubble.SetAlpha(0);
    }

    private void LateUpdate()
    {
        Camera cam = Camera.main;
        // Ends the thought if the artwork was unpinned, left the gallery, or the window expired.
        if (CurrentArtwork == null || !CurrentArtwork.IsPinned() ||
            !ArtWorldLayout.InGallery(CurrentArtwork.transform.position) ||
            Time.time >= thoughtUntil)
            StopObserving();

        // Other visitors may not have run their own expiry checks yet this frame, so the layout
        // repeats those checks through HasLiveThought.
        RefreshCrowdLayout(cam);
        bool visible = cam != null && CanSee(cam);

        // Face the camera; visibility is a transient line-of-sight decision.
        if (Bubble != null)
        {
            if (cam != null)
                Bubble.transform.rotation = cam.transform.rotation;
            // Uses the smaller of the two ramps. For a 4-second thought with 0.09 seconds left,
            // this is min(1, 0.5) = 0.5.
            float alpha = CurrentArtwork != null && visible
                ? Mathf.Min(
                    Mathf.Clamp01((Time.time - thoughtStarted) / FadeSeconds),
                    Mathf.Clamp01((thoughtUntil - Time.time) / FadeSeconds))
                : 0;
            Bubble.SetAlpha(alpha);
        }

        if (label != null)
        {
            // The name label shows only while no thought is active and the visitor is in line of
            // sight.
            label.gameObject.SetActive(CurrentArtwork == null && visible);
            if (cam != null) label.transform.rotation = cam.transform.rotation;
        }

        // Animated walking posture. The simulation/navigation is untouched.
        float speed = agent != null
            ? Mathf.Clamp01(agent.velocity.magnitude) : 0;
        // Bob of ±0.025 at 9 radians per second, scaled by agent speed clamped to 1, so a standing
        // agent stays still.
        if (body != null)
            body.localPosition = bodyRestPosition +
                Vector3.up * (Mathf.Sin(Time.time * 9f) * 0.025f * speed);
    }

    private bool CanSee(Camera camera)
    {
        // Aims at the toy figure's eye position when one exists, otherwise 1.4 above the root.
        Vector3 target = toy != null
            ? toy.EyePosition
            : transform.position + Vector3.up * 1.4f;
        Vector3 to = target - camera.transform.position;
        // A dot product of zero or less means the target is beside or behind the camera.
        if (to.sqrMagnitude > MaximumDistance * MaximumDistance ||
            Vector3.Dot(camera.transform.forward, to) <= 0f)
            return false;
        RaycastHit hit;
        // A blocked line still counts as visible when the first hit belongs to this visitor's own
        // hierarchy. Trigger colliders are ignored.
        return !Physics.Linecast(camera.transform.position, target,
            out hit, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) ||
            hit.transform.IsChildOf(transform);
    }


    private static void RefreshCrowdLayout(Camera camera)
    {
        // The first visitor to call this each frame lays out everyone, and later calls return
        // early. A different camera forces a recompute.
        if (layoutFrame == Time.frameCount && layoutCamera == camera) return;
        layoutFrame = Time.frameCount;
        layoutCamera = camera;
        Candidates.Clear();
        ExpandedBounds.Clear();
        // Iterates backwards so RemoveAt does not skip the next entry.
        for (int i = Active.Count - 1; i >= 0; i--)
        {
            ExhibitionVisitorPresence visitor = Active[i];
            if (visitor == null) { Active.RemoveAt(i); continue; }
            if (visitor.Bubble == null) continue;
            // Visitors without a visible live thought are reset to full size and take no part in
            // the layout.
            if (camera == null || !visitor.HasLiveThought() || !visitor.CanSee(camera))
            {
                visitor.Bubble.SetCompact(false);
                continue;
            }
            // The rotation is set before measuring, because the viewport rect depends on which way
            // the bubble faces.
            visitor.Bubble.transform.rotation = camera.transform.rotation;
            Rect full;
            if (!visitor.Bubble.TryGetFullViewportRect(camera, out full))
            {
                visitor.Bubble.SetCompact(false);
                continue;
            }
            Vector3 viewport = camera.WorldToViewportPoint(
                visitor.Bubble.transform.position);
            // x is scaled by the aspect ratio so both axes are measured in view heights. At
            // viewport (0.75, 0.5) with a 16:9 aspect, the offset is 0.444.
            Vector2 centerOffset = new Vector2(
                (viewport.x - 0.5f) * camera.aspect, viewport.y - 0.5f);
            Candidates.Add(new ThoughtCandidate {
                visitor = visitor, bounds = full,
                aimDistance = centerOffset.magnitude -
                    (visitor.IsCompact ? 0 : FocusTolerance)
            });
        }

        // Bubbles nearest the view centre claim space first.
        Candidates.Sort(CompareCandidates);
        foreach (ThoughtCandidate candidate in Candidates)
        {
            bool overlaps = false;
            foreach (Rect used in ExpandedBounds)
                if (candidate.bounds.Overlaps(used))
                { overlaps = true; break; }
            // Compact bubbles do not add their rect, so they never block later candidates.
            candidate.visitor.Bubble.SetCompact(overlaps);
            if (!overlaps) ExpandedBounds.Add(candidate.bounds);
        }
    }

    private bool HasLiveThought()
    {
        return isActiveAndEnabled && CurrentArtwork != null &&
            CurrentArtwork.IsPinned() &&
            ArtWorldLayout.InGallery(CurrentArtwork.transform.position) &&
            Time.time < thoughtUntil;
    }

    /// <summary>
    /// The instance ID breaks ties, keeping the order stable from frame to frame.
    /// </summary>
    private static int CompareCandidates(
        ThoughtCandidate left, ThoughtCandidate right)
    {
        int result = left.aimDistance.CompareTo(right.aimDistance);
        return result != 0
            ? result
            : left.visitor.GetInstanceID().CompareTo(right.visitor.GetInstanceID());
    }

    private string StyleName(
        int number, bool likesLarge, bool isBuyer, float engagement)
    {
        // For example, number 2 with likesLarge true and isBuyer false gives 82 + 17 + 11 = 110.
        // That selects FirstNames index 110 % 16 = 14 and Surnames index 220 % 15 = 10.
        int seed = Math.Abs(number * 41 +
            (likesLarge ? 17 : 3) + (isBuyer ? 53 : 11));
        return GameCopy.Format(
            "ExhibitionVisitorPresence.firstnames_seed_firstnames_length_surnames_seed_2_surnames_length",
            FirstNames[seed % FirstNames.Length],
            Surnames[(seed * 2) % Surnames.Length]);
    }
    private void OnEnable()
    {
        // Prevents duplicate entries if OnEnable runs again while this instance is still listed.
        if (!Active.Contains(this)) Active.Add(this);
        layoutFrame = -1;
    }
    /// <summary>
    /// Disabling a visitor also clears its thought and hides its bubble.
    /// </summary>
    private void OnDisable() { Active.Remove(this); layoutFrame = -1; StopObserving(); }
    private void OnDestroy()
    {
        Active.Remove(this);
        layoutFrame = -1;
        // Destroys the material that Initialize handed over to this component.
        if (material != null) Object.Destroy(material);
    }
}
