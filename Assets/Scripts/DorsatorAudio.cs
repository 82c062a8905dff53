/*
 * Plays sound effects through one scene-wide instance that owns a rotating pool of 12 spatial
 * AudioSources. Static entry points forward to that instance and do nothing when none exists. A
 * cue is looked up under Resources/Audio by its stem and cached statically, misses included. A
 * missing clip falls back to one of two generated clips or to silence. Card interaction events are
 * subscribed in Awake and mapped to cues with their own volume and pitch.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class DorsatorAudio : MonoBehaviour
{
    /// <summary>
    /// Stems are loaded as "Audio/&lt;stem&gt;". A cue without an entry here resolves to null and
    /// goes to the procedural fallback.
    /// </summary>
    private static readonly Dictionary<DorsatorSfxCue, string> ClipStems = new()
    {
        { DorsatorSfxCue.CardBounce, "card-bounce" },
        { DorsatorSfxCue.CardPickup, "card-pickup" },
        { DorsatorSfxCue.Plop, "plop" },
        { DorsatorSfxCue.Drop, "drop" },
        { DorsatorSfxCue.CardReturn, "card-return" },
        { DorsatorSfxCue.PinStart, "pin-start" },
        { DorsatorSfxCue.Pin, "pin" },
        { DorsatorSfxCue.Rotate, "rotate" },
        { DorsatorSfxCue.FrameSwitch, "frame-switch" },
        { DorsatorSfxCue.PlacementPreview, "placement-preview" },
        { DorsatorSfxCue.InspectStart, "inspect-start" },
        { DorsatorSfxCue.InspectZoom, "inspect-zoom" },
        { DorsatorSfxCue.InspectFlip, "inspect-flip" },
        { DorsatorSfxCue.InspectLeave, "inspect-leave" },
        { DorsatorSfxCue.DeliveryInbound, "delivery-inbound" },
        { DorsatorSfxCue.DeliveryAirbrake, "delivery-airbrake" },
        { DorsatorSfxCue.DeliveryDump, "delivery-dump" },
        { DorsatorSfxCue.DeliveryComplete, "delivery-complete" },
        { DorsatorSfxCue.CartSend, "cart-send" },
        { DorsatorSfxCue.CartArrive, "cart-arrive" },
        { DorsatorSfxCue.LampSpawn, "lamp-spawn" },
        { DorsatorSfxCue.LampPickup, "lamp-pickup" },
        { DorsatorSfxCue.LampPlace, "lamp-place" },
        { DorsatorSfxCue.LampRemove, "lamp-remove" },
        { DorsatorSfxCue.LampAdjust, "lamp-adjust" },
        { DorsatorSfxCue.LookCloserStart, "look-closer-start" },
        { DorsatorSfxCue.LookCloserLeave, "look-closer-leave" },
        { DorsatorSfxCue.Screenshot, "screenshot" },
        { DorsatorSfxCue.Redeal, "redeal" },
        { DorsatorSfxCue.SourceOpen, "source-open" },
        { DorsatorSfxCue.PauseOpen, "pause-open" },
        { DorsatorSfxCue.PauseClose, "pause-close" },
        { DorsatorSfxCue.SettingsOpen, "settings-open" },
        { DorsatorSfxCue.SettingsClose, "settings-close" },
        { DorsatorSfxCue.SettingsSave, "settings-save" },
        { DorsatorSfxCue.SettingsReset, "settings-reset" },
        { DorsatorSfxCue.SettingsCancel, "settings-cancel" },
        { DorsatorSfxCue.TutorialOpen, "tutorial-open" },
        { DorsatorSfxCue.TutorialNext, "tutorial-next" },
        { DorsatorSfxCue.TutorialComplete, "tutorial-complete" },
        { DorsatorSfxCue.TutorialSkip, "tutorial-skip" },
        { DorsatorSfxCue.UiConfirm, "ui-confirm" },
        { DorsatorSfxCue.UiBack, "ui-back" },
        { DorsatorSfxCue.UiToggleOn, "ui-toggle-on" },
        { DorsatorSfxCue.UiToggleOff, "ui-toggle-off" },
        { DorsatorSfxCue.UiError, "ui-error" }
    };

    [Header("World SFX spatialization")]
    [Tooltip("Within this distance a sound plays at its authored volume.")]
    [SerializeField, Min(0.1f)] private float minimumDistance = 1.6f;
    [Tooltip("Beyond this distance a sound becomes inaudible.")]
    [SerializeField, Min(1f)] private float maximumDistance = 32f;
    [Tooltip("How much of each world sound uses 3D positioning.")]
    [SerializeField, Range(0f, 1f)] private float spatialBlend = 1f;
    [Tooltip("Useful while recording/debugging; off keeps missing optional clips quiet.")]
    [SerializeField] private bool logMissingClips;
    /// <summary>
    /// Limits the missing-clip warning to one per cue.
    /// </summary>
    private readonly HashSet<DorsatorSfxCue> missingClips = new();

    /// <summary>
    /// Static, and it stores null for missing clips, so each cue hits Resources at most once for
    /// the lifetime of the field.
    /// </summary>
    private static readonly Dictionary<DorsatorSfxCue, AudioClip> loadedClips = new();
    private static DorsatorAudio instance;
    /// <summary>
    /// next is the pool slot for the next sound. lastImpact throttles bounce sounds.
    /// </summary>
    private AudioSource[] pool; private int next; private AudioClip zap, chunk; private float lastImpact;

    private void Awake()
    {
        // A duplicate destroys its whole GameObject and returns before subscribing, so it never
        // plays anything.
        if (instance != null && instance != this) { Destroy(gameObject); return; }
        instance = this;
        pool = new AudioSource[12];
        for (int i = 0; i < pool.Length; i++)
        {
            var child = new GameObject("SFX" + i); child.transform.SetParent(transform);
            var source = child.AddComponent<AudioSource>(); source.playOnAwake = false;
            // The serialized distance and blend values are applied only here, so changing them
            // after Awake leaves the pool as it was.
            ConfigureSpatialSource(source, minimumDistance, maximumDistance, spatialBlend);
            pool[i] = source;
        }
        zap = MakeZap(); chunk = MakeChunk();
        // Paired with the unsubscribe in OnDestroy so a destroyed instance stops receiving events.
        CardInteractionEvents.Raised += OnCardInteraction;
    }
    private void OnDestroy()
    {
        CardInteractionEvents.Raised -= OnCardInteraction;
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Unity's bool conversion treats a destroyed instance as absent.
    /// </summary>
    public static void Impact(Vector3 pos, float strength) { if (instance) instance.PlayImpact(pos, strength); }
    public static void Pin(Vector3 pos) => PlayCue(DorsatorSfxCue.Pin, pos);

    public static void PlayCue(DorsatorSfxCue cue, Vector3 position, float volume = 0.65f, float pitch = 1f)
    {
        if (instance) instance.PlayResolved(cue, position, volume, pitch);
    }

    /// <summary>
    /// Places the sound at the main camera, or at the world origin when there is none.
    /// </summary>
    public static void PlayUi(DorsatorSfxCue cue, float volume = 0.55f, float pitch = 1f)
    {
        var camera = Camera.main;
        PlayCue(cue, camera != null ? camera.transform.position : Vector3.zero, volume, pitch);
    }

    private void PlayImpact(Vector3 position, float strength)
    {
        // Allows at most one impact every 0.03 s of unscaled time; extra impacts are dropped.
        if (Time.unscaledTime - lastImpact < 0.03f) return;
        lastImpact = Time.unscaledTime;
        // Strength 0 gives volume 0.16 and pitch 1.5. Strength 0.5 gives 0.47 and 1.15. Strength 1
        // gives 0.78 and 0.8.
        float volume = Mathf.Clamp01(0.16f + strength * 0.62f);
        float pitch = Mathf.Lerp(1.5f, 0.8f, Mathf.Clamp01(strength));
        PlayResolved(DorsatorSfxCue.CardBounce, position, volume, pitch);
    }

    /// <summary>
    /// Event types without a case play nothing.
    /// </summary>
    private void OnCardInteraction(CardInteractionEventData data)
    {
        switch (data.type)
        {
            case CardInteractionEventType.PickupCompleted:
                PlayResolved(DorsatorSfxCue.CardPickup, data.position, 0.55f);
                break;
            case CardInteractionEventType.Placed:
                PlayResolved(data.surface == CardPlacementSurface.Wall
                        ? DorsatorSfxCue.Pin
                        : DorsatorSfxCue.Plop,
                    data.position, 0.62f);
                break;
            case CardInteractionEventType.PlacementPreviewChanged:
                // Only previews with an amount above 0.5 make a sound; wall previews are pitched
                // lower than others.
                if (data.amount > 0.5f)
                {
                    PlayResolved(DorsatorSfxCue.PlacementPreview, data.position, 0.22f,
                        data.surface == CardPlacementSurface.Wall ? 0.92f : 1.04f);
                }
                break;
            case CardInteractionEventType.Dropped:
                PlayResolved(DorsatorSfxCue.Drop, data.position, 0.55f);
                break;
            case CardInteractionEventType.Returned:
                PlayResolved(DorsatorSfxCue.CardReturn, data.position, 0.5f);
                break;
            case CardInteractionEventType.InspectStarted:
                PlayResolved(DorsatorSfxCue.InspectStart, data.position, 0.5f);
                break;
            case CardInteractionEventType.InspectFinished:
                PlayResolved(DorsatorSfxCue.InspectLeave, data.position, 0.48f);
                break;
            case CardInteractionEventType.PinStarted:
                PlayResolved(DorsatorSfxCue.PinStart, data.position, 0.38f);
                break;
        }
    }

    /// <summary>
    /// A loaded clip takes priority, then the procedural fallback; a null result is silently
    /// skipped in Play.
    /// </summary>
    private void PlayResolved(DorsatorSfxCue cue, Vector3 position, float volume, float pitch = 1f)
    {
        AudioClip clip = Resolve(cue);
        if (clip == null) clip = ProceduralFallback(cue);
        Play(clip, position, volume, pitch);
    }

    private AudioClip Resolve(DorsatorSfxCue cue)
    {
        if (loadedClips.TryGetValue(cue, out AudioClip cached)) return cached;
        if (!ClipStems.TryGetValue(cue, out string path)) return null;
        AudioClip clip = Resources.Load<AudioClip>("Audio/" + path);
        loadedClips[cue] = clip;
        if (clip == null && logMissingClips && missingClips.Add(cue))
            Debug.LogWarning("DorsatorAudio: optional clip missing: " + path + ".mp3/.wav");
        return clip;
    }

    private AudioClip ProceduralFallback(DorsatorSfxCue cue)
    {
        switch (cue)
        {
            case DorsatorSfxCue.CardBounce:
            case DorsatorSfxCue.DeliveryDump:
                return zap;
            case DorsatorSfxCue.CardPickup:
            case DorsatorSfxCue.Plop:
            case DorsatorSfxCue.Drop:
            case DorsatorSfxCue.Pin:
            case DorsatorSfxCue.CartArrive:
                return chunk;
            default:
                return null;
        }
    }

    /// <summary>
    /// Round-robin: when all 12 sources are busy, the next slot is reused and its current sound is
    /// cut off. Pitch is clamped to 0.1–3.
    /// </summary>
    private void Play(AudioClip clip, Vector3 position, float volume, float pitch)
    {
        if (clip == null || pool == null || pool.Length == 0) return;
        AudioSource source = pool[next];
        next = (next + 1) % pool.Length;
        source.transform.position = position;
        source.pitch = Mathf.Clamp(pitch, 0.1f, 3f);
        source.volume = Mathf.Clamp01(volume);
        source.clip = clip; source.Play();
    }

    /// <summary>
    /// Public so other AudioSources can share these settings. Max distance is kept at least 0.1
    /// beyond min, so min 5 with max 2 gives max 5.1. Doppler, spread and stereo pan are zeroed.
    /// </summary>
    public static void ConfigureSpatialSource(
        AudioSource source,
        float minDistance = 1.6f,
        float maxDistance = 32f,
        float blend = 1f)
    {
        if (source == null) return;
        source.spatialBlend = Mathf.Clamp01(blend);
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.minDistance = Mathf.Max(0.1f, minDistance);
        source.maxDistance = Mathf.Max(source.minDistance + 0.1f, maxDistance);
        source.dopplerLevel = 0f;
        source.spread = 0f;
        source.panStereo = 0f;
        source.reverbZoneMix = 0.35f;
    }

    /// <summary>
    /// 0.12 s of mono at 44100 Hz, 5292 samples: a sine sweeping from 900 to 180 Hz mixed with
    /// Perlin noise, decaying as e^(-35t).
    /// </summary>
    private AudioClip MakeZap()
    {
        int n = 44100 * 12 / 100; var d = new float[n];
        for (int i = 0; i < n; i++) { float t = i / 44100f; float env = Mathf.Exp(-t * 35f); float f = Mathf.Lerp(900, 180, t / 0.12f); d[i] = (Mathf.Sin(2 * Mathf.PI * f * t) * 0.7f + (Mathf.PerlinNoise(i * 0.37f, 0) - 0.5f) * 0.6f) * env; }
        var clip = AudioClip.Create("fallback-zap", n, 1, 44100, false); clip.SetData(d, 0); return clip;
    }
    /// <summary>
    /// 0.18 s, 7938 samples: a 120 Hz tone plus a click that fades linearly over the first 200
    /// samples, decaying as e^(-22t).
    /// </summary>
    private AudioClip MakeChunk()
    {
        int n = 44100 * 18 / 100; var d = new float[n];
        for (int i = 0; i < n; i++) { float t = i / 44100f; float env = Mathf.Exp(-t * 22f); float tone = Mathf.Sin(2 * Mathf.PI * 120 * t); float tick = i < 200 ? 1f - i / 200f : 0; d[i] = (tone * 0.8f + tick) * env; }
        var clip = AudioClip.Create("fallback-chunk", n, 1, 44100, false); clip.SetData(d, 0); return clip;
    }
}
