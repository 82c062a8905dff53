/*
 * Shows a floating label above a card for its art load state: animated "loading" dots, a failure
 * message, or a ready message for 1.4 seconds after a successful load. Each frame the label is
 * turned toward the main camera.
 */
using UnityEngine;

public class CardArtLoadIndicator : MonoBehaviour
{
    private CardData card; private TextMesh label; private float started;
    /// <summary>
    /// wasLoading starts true, so a card already loaded on the first frame still flashes the ready
    /// message.
    /// </summary>
    private bool wasLoading = true; private float readyUntil;
    void Awake()
    {
        card = GetComponent<CardData>();
        var go = new GameObject("Art Loading Label"); go.transform.SetParent(transform, false);
        go.transform.localPosition = new Vector3(0, 0.18f, 0);
        label = DorsatorUI.WorldText(go); label.fontSize = 30; label.characterSize = .042f;
        label.anchor = TextAnchor.MiddleCenter; label.alignment = TextAlignment.Center;
        started = Time.unscaledTime;
    }
    void LateUpdate()
    {
        if (card == null || label == null) return;
        bool loading = card.IsArtLoading, failed = card.ArtLoadFailed;
        // Catches the frame on which loading ends without failure and starts the 1.4-second ready
        // window.
        if (wasLoading && !loading && !failed) readyUntil = Time.unscaledTime + 1.4f;
        wasLoading = loading;
        bool ready = !loading && !failed && Time.unscaledTime < readyUntil;
        label.gameObject.SetActive(loading || failed || ready);
        if (!loading && !failed && !ready) return;
        // The dot count cycles 1, 2, 3 at three steps per second; at 0.5 s, (int)1.5 % 3 + 1 gives
        // 2 dots.
        label.text = failed ? GameCopy.Get("CardArtLoadIndicator.image_unavailable")
            : ready ? GameCopy.Get("CardArtLoadIndicator.art_ready")
            : GameCopy.Get("CardArtLoadIndicator.loading_art") +
                new string('.', 1 + (int)((Time.unscaledTime - started) * 3) % 3);
        label.color = failed ? new Color(1f, .38f, .25f, .96f)
            : ready ? new Color(.48f, 1f, .65f, .96f) : new Color(1f, .82f, .36f, .96f);
        var camera = Camera.main;
        // Aligns the label's forward axis with the camera-to-label direction.
        if (camera != null) label.transform.rotation = Quaternion.LookRotation(label.transform.position - camera.transform.position);
    }
}
