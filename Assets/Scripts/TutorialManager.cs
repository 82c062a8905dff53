using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The "Get started" walk through the core loop: order, unpack, hang, open a show. It is a small
/// card in the corner that never takes world input, movement, time or the cursor; Enter moves on
/// and Backspace skips.
/// </summary>
public sealed class TutorialManager : MonoBehaviour
{
    private static readonly string[] Steps =
    {
        "TutorialManager.step_order",
        "TutorialManager.step_unpack",
        "TutorialManager.step_hang",
        "TutorialManager.step_show",
    };

    public bool IsTutorialActive { get; private set; }
    private int step;
    private Canvas canvas;
    private TMP_Text counter;
    private TMP_Text body;
    private TMP_Text nextCaption;

    public void StartTutorial()
    {
        if (canvas == null) Build();
        step = 0;
        IsTutorialActive = true;
        canvas.gameObject.SetActive(true);
        Refresh();
        DorsatorAudio.PlayUi(DorsatorSfxCue.TutorialOpen);
    }

    public void EndTutorial()
    {
        if (!IsTutorialActive) return;
        IsTutorialActive = false;
        canvas.gameObject.SetActive(false);
    }

    private void Next()
    {
        if (!IsTutorialActive) return;
        if (step + 1 >= Steps.Length)
        {
            EndTutorial();
            DorsatorAudio.PlayUi(DorsatorSfxCue.TutorialComplete);
            return;
        }
        step++;
        Refresh();
        DorsatorAudio.PlayUi(DorsatorSfxCue.TutorialNext);
    }

    private void Skip()
    {
        if (!IsTutorialActive) return;
        EndTutorial();
        DorsatorAudio.PlayUi(DorsatorSfxCue.TutorialSkip);
    }

    private void Update()
    {
        // Keys are read only while the world has input, so typing in a menu never turns a page.
        if (!IsTutorialActive || DorsatorGate.WorldInputBlocked) return;
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) Next();
        else if (Input.GetKeyDown(KeyCode.Backspace)) Skip();
    }

    private void Refresh()
    {
        counter.text = GameCopy.Format("TutorialManager.counter", step + 1, Steps.Length);
        body.text = GameCopy.Get(Steps[step]);
        nextCaption.text = GameCopy.Get(step + 1 >= Steps.Length ? "TutorialManager.done" : "TutorialManager.next");
    }

    private void Build()
    {
        // Below every modal screen, and kept out of the screen centre where the crosshair aims. The
        // canvas is a root of its own, so a menu sharing this object never counts these buttons
        // among its own.
        canvas = DorsatorUI.OverlayCanvas("Tutorial canvas", 300);
        DontDestroyOnLoad(canvas.gameObject);
        var card = DorsatorUI.Panel(canvas.transform, "Tutorial card");
        card.raycastTarget = false;
        DorsatorUI.Place(card.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(32f, -32f), new Vector2(560f, 250f));
        var page = card.rectTransform;
        DorsatorUI.PageLabel(page, GameCopy.Get("TutorialManager.title"), 15, DorsatorUI.Pink, 24, 18, 300, 24, DorsatorUI.Display);
        counter = DorsatorUI.PageLabel(page, "", 15, DorsatorUI.MutedInk, 330, 18, 206, 24, null);
        counter.alignment = TextAlignmentOptions.TopRight;
        body = DorsatorUI.PageLabel(page, "", 19, Color.white, 24, 50, 512, 132, null);
        var next = DorsatorUI.Button(page, "", DorsatorUI.ButtonBg, Next, 16);
        next.name = "TutorialNext";
        DorsatorUI.PlaceTopLeft((RectTransform)next.transform, 24, 194, 250, 40);
        nextCaption = next.GetComponentInChildren<TMP_Text>();
        var skip = DorsatorUI.Button(page, GameCopy.Get("TutorialManager.skip"), DorsatorUI.ButtonBg, Skip, 16);
        skip.name = "TutorialSkip";
        DorsatorUI.PlaceTopLeft((RectTransform)skip.transform, 286, 194, 250, 40);
        canvas.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (canvas != null) Destroy(canvas.gameObject);
    }

}
