using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

/// <summary>
/// Rack-focus + aperture as a FUNCTION of card distance. Depth of field eases
/// toward targets derived from <see cref="CardPresentationContext"/> and
/// gameplay state:
///   A. Held card: focus distance = card distance (recomputed every frame),
///      with the aperture tightening as the card comes closer.
///   B. Capture / Director: the capture focus distance with the capture aperture.
///   C. Idle: deep aperture at the idle focus distance.
///   D. Macro: an aimed, unheld card inside macroRange pulls focus onto itself.
///   E. Focus, aperture and focal length ease exponentially (not snapped).
///
/// Depth of field is switched off while inspecting outside a cinematic, and
/// whenever the graphics setting disables it.
/// </summary>
[DisallowMultipleComponent]
public class ExamineFocusDriver : MonoBehaviour
{
    [Header("Focus")]
    [Tooltip("How fast FOCUS racks toward the card. Fast: text should be readable immediately.")]
    [SerializeField] private float focusResponsiveness = 14f;
    [Tooltip("How fast APERTURE eases. Slower than focus so the bokeh breathes in cinematically.")]
    [SerializeField] private float responsiveness = 8f;
    [Tooltip("Aperture (f-stop) while examining a card. f/1.6 blurred the card's own edges; f/3.2 keeps the whole face sharp with the background still creamy.")]
    [SerializeField] private float apertureExamining = 3.2f;
    [Tooltip("Aperture when nothing is held. Higher = deeper, more of the scene sharp.")]
    [SerializeField] private float apertureIdle = 9f;
    [Tooltip("Aperture for Capture/Director reading. Lower = more cinematic, but the reading surface must stay in focus.")]
    [SerializeField] private float apertureCapture = 1.8f;
    [Tooltip("Focus distance used when nothing is held.")]
    [SerializeField] private float idleFocusDistance = 20f;

    [Header("Macro (walk-up) focus")]
    [Tooltip("Start racking focus onto an aimed card inside this distance, even unheld.")]
    [SerializeField] private float macroRange = 2.5f;
    [Tooltip("Distance at which macro focus is fully committed.")]
    [SerializeField] private float macroFullDistance = 0.8f;
    [Tooltip("Aperture at point-blank range. Same f-stop as examining — close means focused.")]
    [SerializeField] private float apertureMacro = 3.2f;

    [Header("Wiring (auto-found if left empty)")]
    [SerializeField] private PostProcessVolume volume;
    [SerializeField] private CardInteraction interaction;
    [SerializeField] private Camera cam;

    private DepthOfField dof;

    private void OnEnable()
    {
        if (cam == null) cam = Camera.main;
        if (interaction == null) interaction = Object.FindFirstObjectByType<CardInteraction>();
        if (volume == null) volume = DorsatorLook.ResolveGlobalVolume();
        if (volume != null && volume.sharedProfile != null)
        {
            // Adds DepthOfField to the shared profile when it is missing, so every user of that
            // profile sees the new settings.
            if (!volume.sharedProfile.TryGetSettings(out dof))
                dof = volume.sharedProfile.AddSettings<DepthOfField>();
            dof.enabled.Override(true);
            dof.focusDistance.overrideState = true;
            dof.aperture.overrideState = true;
            dof.focalLength.overrideState = true;
            // A focal length under 40 is replaced with 55 once, so easing starts inside the 42 to
            // 55 lens band instead of climbing from a short value.
            if (dof.focalLength.value < 40f) dof.focalLength.value = 55f;
            dof.kernelSize.Override(KernelSize.VeryLarge);
        }
    }

    private void LateUpdate()
    {
        if (dof == null) return;
        // When the graphics setting turns depth of field off it stays off and no easing runs.
        if (!GraphicsQuality.DepthOfFieldEnabled)
        {
            dof.enabled.Override(false);
            return;
        }
        if (cam == null) cam = Camera.main;
        if (interaction == null) interaction = Object.FindFirstObjectByType<CardInteraction>();
        if (cam == null) return;

        var heldCard = interaction != null ? interaction.HeldCard : null;
        bool examining = heldCard != null;
        bool presenting = CardPresentationContext.IsCinematic && CardPresentationContext.CaptureFocusDistance > 0f;
        bool wantsDof = (examining && (DorsatorGate.InspectActive || CardPresentationContext.IsReading)) || presenting;
        // Holding or reading a card during a cinematic keeps depth of field on, and the aperture
        // is pinned to the capture value below.
        bool cinematicDof = wantsDof && CardPresentationContext.IsCinematic;
        if (cinematicDof)
        {
            if (!dof.enabled.value) dof.enabled.Override(true);
        }
        else
        {
            // Flip the enabled flag only when it differs from the wanted state, so the shared
            // profile is not rewritten every frame.
            if (dof.enabled.value == wantsDof) dof.enabled.Override(!wantsDof);
            // While inspecting outside a cinematic, depth of field stays off and the easing below
            // is skipped, so its values hold where they were.
            if (wantsDof) return;
        }

        float targetFocus = presenting
            ? CardPresentationContext.CaptureFocusDistance
            : (examining ? Vector3.Distance(cam.transform.position, heldCard.transform.position) : idleFocusDistance);
        float targetAperture = presenting ? apertureCapture : (examining ? apertureExamining : apertureIdle);
        if (cinematicDof) targetAperture = apertureCapture;
        // Closer reads tighter, even within the examining band (handoffs feel deliberate).
        if (examining && !presenting)
            targetAperture = Mathf.Lerp(8f, apertureExamining, Mathf.InverseLerp(0.45f, 1.4f, targetFocus));
        // Reapplied after the distance-based aperture, which would otherwise replace the capture
        // aperture.
        if (cinematicDof) targetAperture = apertureCapture;

        // Macro: unheld, pointing at a card inside macroRange.
        if (!examining && Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, macroRange))
        {
            var c = hit.collider.GetComponentInParent<CardData>();
            if (c != null)
            {
                // InverseLerp runs from macroRange down to macroFullDistance, so t is 0 at the
                // edge of the range and 1 at or inside the full distance.
                float t = Mathf.InverseLerp(macroRange, macroFullDistance, hit.distance);
                // The focus floor of 0.25 stops a hit almost at the lens from driving focus to
                // near zero.
                targetFocus = Mathf.Lerp(idleFocusDistance, Mathf.Max(hit.distance, 0.25f), t);
                targetAperture = Mathf.Lerp(apertureIdle, apertureMacro, t);
            }
        }

        // Farther subjects get a longer effective lens; closer ones a shorter one.
        float targetFocal = Mathf.Lerp(42f, 55f, Mathf.InverseLerp(0.6f, 3f, targetFocus));

        // Frame-rate independent easing: at 14 per second and 60 fps, k is about 0.21, so each
        // frame closes about 21% of the gap.
        float focusK = 1f - Mathf.Exp(-focusResponsiveness * Time.deltaTime);
        float apertureK = 1f - Mathf.Exp(-responsiveness * Time.deltaTime);

        dof.focusDistance.value = Mathf.Lerp(dof.focusDistance.value, targetFocus, focusK);
        dof.aperture.value = Mathf.Lerp(dof.aperture.value, targetAperture, apertureK);
        // Focal length shares the aperture rate, so lens and bokeh change together.
        dof.focalLength.value = Mathf.Lerp(dof.focalLength.value, targetFocal, apertureK);
    }
}
