/*
 * Celebrates an opened art parcel by granting a packing stamp, flashing a hint, playing a cue and
 * spawning a short-lived object with an overlay card and a one-shot confetti burst. Stamps persist
 * in PlayerPrefs except during smoke tests. Only the most recent overlay canvas is tracked in a
 * static field, so a new reveal disposes the previous card first. Each spawned instance owns its
 * particle material and disposes it when destroyed.
 */
using UnityEngine;
using UnityEngine.UI;

public sealed class ArtParcelReveal : MonoBehaviour
{
    static GameObject activeNotice;
    Material paper;

    public static void Celebrate(ArtParcel parcel, bool sliced)
    {
        if (!Application.isPlaying) return;
        var personality = parcel.Personality;
        var reveals = ArtParcelConfig.Reveals;
        // Smoke tests start from zero stamps and never read or write the saved value.
        int before = DorsatorSystems.IsSmokeTest ? 0 : PlayerPrefs.GetInt("ArtArtArt.PackingStamps.v1", 0);
        // AddStamp returning the unchanged value means the stamp was already owned, which selects
        // the duplicate text below.
        int after = reveals.collectStamps ? ArtParcelPersonality.AddStamp(before, personality.Stamp) : before;
        if (!DorsatorSystems.IsSmokeTest && before != after)
        {
            PlayerPrefs.SetInt("ArtArtArt.PackingStamps.v1", after);
            PlayerPrefs.Save();
        }
        // Cuts take precedence: a parcel with one cut reads as damaged even when sliced is true;
        // otherwise sliced beats gentle.
        string kind = parcel.Cuts.Count > 0 ? reveals.damaged : sliced ? reveals.sliced : reveals.gentle;
        // Empty when stamps are off; otherwise new-stamp text with the owned count, or duplicate
        // text when nothing was added.
        string stamp = !reveals.collectStamps ? "" :
            before != after ? ArtParcelConfig.Count(reveals.newStamp, ArtParcelPersonality.StampCount(after)) : reveals.duplicateStamp;
        DorsatorHints.Flash(GameCopy.Format("ArtParcelPersonality.reveal_recipe_name_n_stamp",
            new object[] { kind, personality.Name, stamp }), reveals.hintSeconds);
        DorsatorAudio.PlayCue(DorsatorSfxCue.DeliveryComplete, parcel.transform.position, reveals.volume, personality.Pitch);

        var go = new GameObject("A tiny packing celebration");
        go.transform.position = parcel.transform.position + parcel.transform.up * 0.1f;
        var celebration = go.AddComponent<ArtParcelReveal>();
        // Replacing the static reference keeps at most one reveal card on screen when reveals
        // overlap.
        ArtParcel.Dispose(activeNotice);
        Canvas canvas = DorsatorUI.OverlayCanvas("Packing stamp earned", 190);
        activeNotice = canvas.gameObject;
        canvas.transform.SetParent(go.transform, false);
        // With the raycaster and both graphics excluded from raycasts, the card never captures
        // pointer input.
        canvas.GetComponent<GraphicRaycaster>().enabled = false;
        var card = DorsatorUI.Panel(canvas.transform, "Reveal card");
        card.raycastTarget = false;
        // Anchored at top centre, 95 pixels below the edge, 640 by 100 in size.
        DorsatorUI.Place(card.rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -95), new Vector2(640, 100));
        var label = DorsatorUI.Label(card.transform, GameCopy.Format("ArtParcelPersonality.recipe_name_reveal_n_stamp",
            new object[] { personality.Name, kind, stamp }),
            24, personality.Color, TMPro.TextAlignmentOptions.Center);
        label.raycastTarget = false;
        DorsatorUI.Stretch(label.rectTransform);
        celebration.paper = new Material(Shader.Find("Sprites/Default"));
        var particles = go.AddComponent<ParticleSystem>();
        var main = particles.main;
        main.loop = false;
        main.startLifetime = reveals.particleLifetime;
        main.startSpeed = reveals.particleSpeed;
        main.startSize = reveals.particleSize;
        main.startColor = personality.Color;
        main.gravityModifier = reveals.particleGravity;
        main.maxParticles = Mathf.Max(1, reveals.confettiCount);
        var emission = particles.emission;
        // Zero rate means the only particles are those from the explicit Emit call.
        emission.rateOverTime = 0;
        var shape = particles.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = reveals.burstRadius;
        particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = celebration.paper;
        if (reveals.confettiEnabled) particles.Emit(reveals.confettiCount);
        Destroy(canvas.gameObject, reveals.noticeSeconds);
        // The object outlives the card until the last confetti expires, e.g. notice 2 s and
        // lifetime 3 s keep it for 3 s.
        Destroy(go, Mathf.Max(reveals.noticeSeconds, reveals.particleLifetime));
    }

    void OnDestroy() => ArtParcel.Dispose(paper);
}
