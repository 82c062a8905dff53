/*
 * Poses a toy from a ToyVisitorEmotion by rotating its head and arm pivots away from their rest
 * rotations and showing the matching eye object. In play mode a change eases in over BlendSeconds
 * with SmoothStep, starting from wherever the pivots currently are. Outside play mode, and on
 * Awake, the pose snaps at once. Update also watches the public emotion field, so assigning it
 * directly starts the same blend as calling SetEmotion.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>Thin dot-eye toy with cardboard arms. It reacts but never decides.</summary>
public sealed class DotEyeToyExpression : MonoBehaviour
{
    private const float BlendSeconds = 0.125f;

    public Transform headPivot;
    public Transform leftArmPivot;
    public Transform rightArmPivot;
    public GameObject neutralEyes;
    public GameObject curiousEyes;
    public GameObject pleasedEyes;
    public GameObject displeasedEyes;
    public ToyVisitorEmotion emotion;

    /// <summary>
    /// Records which transform each rest rotation came from. A rest pose is captured once per
    /// pivot, survives serialization, and is taken again only when a different pivot is assigned.
    /// </summary>
    [SerializeField, HideInInspector] private Transform capturedHead;
    [SerializeField, HideInInspector] private Transform capturedLeftArm;
    [SerializeField, HideInInspector] private Transform capturedRightArm;
    [SerializeField, HideInInspector] private Quaternion restHead = Quaternion.identity;
    [SerializeField, HideInInspector] private Quaternion restLeftArm = Quaternion.identity;
    [SerializeField, HideInInspector] private Quaternion restRightArm = Quaternion.identity;
    private Quaternion fromHead, fromLeftArm, fromRightArm, toHead, toLeftArm, toRightArm;
    private ToyVisitorEmotion targetEmotion;
    private float elapsed;
    private bool hasTarget;

    private void Awake() { ApplyEmotion(emotion); }
    private void Update()
    {
        // Picks up a direct change to the emotion field and starts a blend toward it.
        if (!hasTarget || emotion != targetEmotion) { SetEmotion(emotion); }
        if (elapsed >= BlendSeconds) { return; }
        // Elapsed is capped at BlendSeconds, so the last frame lands exactly on the target and
        // later frames return early.
        elapsed = Mathf.Min(BlendSeconds, elapsed + Time.deltaTime);
        ApplyPose(Mathf.SmoothStep(0f, 1f, elapsed / BlendSeconds));
    }

    public void SetEmotion(ToyVisitorEmotion value)
    {
        if (!Application.isPlaying) { ApplyEmotion(value); return; }
        emotion = value;
        if (hasTarget && targetEmotion == value) { return; }
        CaptureRestPose();
        // Blending from the current rotation instead of the rest pose lets an interrupted blend
        // continue without a jump. A missing pivot falls back to its rest rotation.
        fromHead = headPivot ? headPivot.localRotation : restHead;
        fromLeftArm = leftArmPivot ? leftArmPivot.localRotation : restLeftArm;
        fromRightArm = rightArmPivot ? rightArmPivot.localRotation : restRightArm;
        SetTargets(value);
        elapsed = 0f;
    }

    public void ApplyEmotion(ToyVisitorEmotion value)
    {
        emotion = value;
        CaptureRestPose();
        SetTargets(value);
        // Setting from to the target and elapsed to BlendSeconds stops Update from re-blending a
        // pose that was snapped.
        fromHead = toHead;
        fromLeftArm = toLeftArm;
        fromRightArm = toRightArm;
        elapsed = BlendSeconds;
        ApplyPose(1f);
    }

    public static ToyVisitorEmotion ResolveReaction(bool hasOpinion, bool artPositive, bool arrangementPositive)
    {
        if (!hasOpinion) { return ToyVisitorEmotion.Neutral; }
        // Mixed signals read as Curious: liking the art but not the arrangement, or the reverse,
        // gives Curious.
        if (artPositive != arrangementPositive) { return ToyVisitorEmotion.Curious; }
        return artPositive ? ToyVisitorEmotion.Pleased : ToyVisitorEmotion.Displeased;
    }

    private void CaptureRestPose()
    {
        Capture(headPivot, ref capturedHead, ref restHead);
        Capture(leftArmPivot, ref capturedLeftArm, ref restLeftArm);
        Capture(rightArmPivot, ref capturedRightArm, ref restRightArm);
    }

    private static void Capture(Transform pivot, ref Transform captured, ref Quaternion rest)
    {
        // Skips a missing pivot, and skips one already captured so a posed rotation is never
        // stored as its rest.
        if (pivot == null || captured == pivot) { return; }
        captured = pivot;
        rest = pivot.localRotation;
    }

    private void SetTargets(ToyVisitorEmotion value)
    {
        targetEmotion = value;
        hasTarget = true;
        Vector3 head = Vector3.zero;
        float arms = 0f;
        // Neutral keeps zero offsets, so it returns every pivot to rest. Pleased tilts the head 4°
        // on z and sets the left arm to -12° and the right to +12°. The two arms always get
        // opposite z angles.
        switch (value)
        {
            case ToyVisitorEmotion.Curious: head.z = -8f; arms = -3f; break;
            case ToyVisitorEmotion.Pleased: head.z = 4f; arms = -12f; break;
            case ToyVisitorEmotion.Displeased: head.x = 10f; arms = 6f; break;
        }
        toHead = restHead * Quaternion.Euler(head);
        toLeftArm = restLeftArm * Quaternion.Euler(0f, 0f, arms);
        toRightArm = restRightArm * Quaternion.Euler(0f, 0f, -arms);
        // Each of the four eye groups is shown only for its own emotion.
        Show(neutralEyes, value == ToyVisitorEmotion.Neutral);
        Show(curiousEyes, value == ToyVisitorEmotion.Curious);
        Show(pleasedEyes, value == ToyVisitorEmotion.Pleased);
        Show(displeasedEyes, value == ToyVisitorEmotion.Displeased);
    }

    private void ApplyPose(float amount)
    {
        if (headPivot) { headPivot.localRotation = Quaternion.Slerp(fromHead, toHead, amount); }
        if (leftArmPivot) { leftArmPivot.localRotation = Quaternion.Slerp(fromLeftArm, toLeftArm, amount); }
        if (rightArmPivot) { rightArmPivot.localRotation = Quaternion.Slerp(fromRightArm, toRightArm, amount); }
    }

    private static void Show(GameObject group, bool visible)
    {
        // SetActive is called only when the state would change.
        if (group != null && group.activeSelf != visible) { group.SetActive(visible); }
    }
}
