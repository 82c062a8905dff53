using UnityEngine;

/// <summary>
/// Rebuilds the Card Lab's preview card when the Inspector's serialized theme changes.
///
/// TradingCardTheme is a plain serialized class rather than a UnityEngine.Object, so Unity's
/// normal object-change callback can miss live edits. This bounded edit-mode poller compares the
/// serialized theme and rebuilds the preview only when it actually changes.
/// </summary>
[ExecuteAlways]
public class CardLabPreviewRefresher : MonoBehaviour
{
    [SerializeField] private TradingCardTheme theme;

    private string lastState;
    private float nextCheck;

    private void Update()
    {
        // Editor-only: in play mode or without a theme nothing is polled.
        if (Application.isPlaying || theme == null) return;
        if (Time.realtimeSinceStartup < nextCheck) return;

        // Polling every 0.25 s real time keeps serialising the theme cheap in edit mode.
        nextCheck = Time.realtimeSinceStartup + 0.25f;
        var state = JsonUtility.ToJson(theme);
        if (state == lastState) return;

        lastState = state;
        var scale = transform.localScale;
        // Width follows the theme aspect from the z scale, keeping any mirroring sign on x; an
        // aspect of 0 collapses the width.
        scale.x = Mathf.Sign(scale.x) * Mathf.Abs(scale.z) * theme.Layout.physicalAspectRatio;
        transform.localScale = scale;
        GetComponent<TradingCardView>()?.Rebuild();
    }
}
