/*
 * Builds and runs the paused curator skills screen. The canvas is built once, on the first Open,
 * with one Row per GalleryProgression node, placed in the column of its branch. Open raises the
 * ProgressionActive flag, takes a ModalHold, then calls Refresh; Close undoes these in the reverse
 * order. Refresh rebuilds each row's state text, colour and button from ExhibitionState.Current,
 * so it runs on open and after every unlock attempt. Update polls the pad and Esc, both to close
 * the screen and to open it from play.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The curator skills screen: every GalleryProgression node with its cost, prerequisite and state,
/// unlocked with curator points. Opens from the pad's Select, the exhibition desk and the pause
/// menu; it pauses play while open, and East or Esc closes it.
/// </summary>
[DefaultExecutionOrder(-100)]
public sealed class GalleryProgressionView : MonoBehaviour
{
    /// <summary>The branches in the order of their columns.</summary>
    private static readonly (string branch, string key)[] Branches =
    {
        ("Studio", "GalleryProgressionView.studio"),
        ("Movement", "GalleryProgressionView.movement"),
        ("Deliveries", "GalleryProgressionView.deliveries"),
        ("Collection", "GalleryProgressionView.collection"),
    };

    /// <summary>
    /// One node's widgets, kept so Refresh can update them in place; caption is the text inside the
    /// unlock button.
    /// </summary>
    private sealed class Row
    {
        public SkillNode node;
        public Button unlock;
        public TMP_Text state;
        public TMP_Text caption;
    }

    /// <summary>
    /// Pairs Open with Close, so ModalHold.Take and Release each run once per visit.
    /// </summary>
    public bool IsOpen { get; private set; }
    private Canvas canvas;
    private TMP_Text points;
    private TMP_Text message;
    private Button back;
    private readonly List<Row> rows = new List<Row>();
    /// <summary>
    /// Holds the clock, cursor and player state that Take captured in Open. Close gives them back,
    /// so it is only meaningful while IsOpen.
    /// </summary>
    private DorsatorGate.ModalHold hold;

    public static void Install()
    {
        // One screen per process; it survives scene loads like the playtest desk.
        if (FindFirstObjectByType<GalleryProgressionView>() != null) return;
        var owner = new GameObject("Curator skills");
        DontDestroyOnLoad(owner);
        owner.AddComponent<GalleryProgressionView>();
    }

    public static void Show()
    {
        // Install runs first, so the find below always has a screen to return.
        Install();
        FindFirstObjectByType<GalleryProgressionView>().Open();
    }

    private void Open()
    {
        // A second open must not capture the paused clock as the one to restore.
        if (IsOpen) return;
        // A null canvas means the screen was never built, so building is deferred to the first
        // open.
        if (canvas == null) Build();
        IsOpen = true;
        DorsatorGate.ProgressionActive = true;
        hold = DorsatorGate.ModalHold.Take();
        canvas.gameObject.SetActive(true);
        message.text = "";
        Refresh();
        // Unowned skills stay pressable even when locked, so this picks the first unowned skill in
        // column order. When every skill is owned, the Close button is selected instead.
        Row first = rows.FirstOrDefault(row => row.unlock.interactable);
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject((first != null ? first.unlock : back).gameObject);
        DorsatorAudio.PlayUi(DorsatorSfxCue.UiConfirm);
    }

    public void Close()
    {
        if (!IsOpen) return;
        IsOpen = false;
        // This flag is lowered before Release because SetPlayerFrozen(false) does nothing while
        // any freezing flag is still up. With the flag still raised, the player would stay frozen.
        DorsatorGate.ProgressionActive = false;
        canvas.gameObject.SetActive(false);
        hold.Release();
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        DorsatorAudio.PlayUi(DorsatorSfxCue.UiBack);
    }

    private void Update()
    {
        if (IsOpen)
        {
            // Claimed first, so the same press neither opens the pause menu nor reaches the world.
            if (Input.GetKeyDown(KeyCode.Escape) || GamepadInput.CancelPressed || GamepadInput.SkillsPressed)
            {
                DorsatorGate.ClaimEsc();
                Close();
            }
            // While open, the screen returns here so the Skills press that closed it cannot reopen
            // it in the same frame.
            return;
        }
        // WorldInputBlocked keeps the pad from opening this screen over another modal. It also
        // blocks it in the frame a modal closed.
        if (GamepadInput.SkillsPressed && !DorsatorGate.WorldInputBlocked) Open();
    }

    /// <summary>
    /// Close does nothing when the screen is not open. Otherwise, disabling the screen would leave
    /// the clock stopped and the flag raised.
    /// </summary>
    private void OnDisable() => Close();

    private void Unlock(Row row)
    {
        // TryUnlock hands back a message for both outcomes, so a refusal is shown too.
        bool unlocked = GalleryProgression.TryUnlock(ExhibitionState.Current, row.node.Id, out string result);
        message.text = result;
        DorsatorAudio.PlayUi(unlocked ? DorsatorSfxCue.UiConfirm : DorsatorSfxCue.UiError);
        // Progression is saved with the exhibition state in the card layout file.
        if (unlocked) CardManager.Instance?.SaveCardPositions();
        Refresh();
        // The owned skill's button is no longer pressable and gave up the selection; the pad moves
        // on to the next skill that is.
        if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == null)
        {
            // The search runs from this row to the end, then wraps to the start. For example, with
            // ten rows and row 7 unlocked, it checks rows 7 to 9 and then 0 to 9. Row 7 is no
            // longer pressable, so a later row wins before any earlier one.
            Row next = rows.Skip(rows.IndexOf(row)).Concat(rows).FirstOrDefault(other => other.unlock.interactable);
            EventSystem.current.SetSelectedGameObject((next != null ? next.unlock : back).gameObject);
        }
    }

    private void Refresh()
    {
        var state = ExhibitionState.Current;
        // The points are read once, and every row compares its cost against this same figure.
        int available = GalleryProgression.Points(state);
        points.text = GameCopy.Format("GalleryProgressionView.points", available);
        foreach (var row in rows)
        {
            bool owned = GalleryProgression.Has(state, row.node.Id);
            bool ready = row.node.Prerequisite == null || GalleryProgression.Has(state, row.node.Prerequisite);
            // The state is picked in order: owned, then prerequisite missing, then points. For
            // example, with 2 points, a cost of 3 and the prerequisite owned, the row shows
            // need_points.
            row.state.text = GameCopy.Get(owned ? "GalleryProgressionView.unlocked"
                : !ready ? "GalleryProgressionView.locked"
                : available >= row.node.Cost ? "GalleryProgressionView.available" : "GalleryProgressionView.need_points");
            // Pink marks a skill whose prerequisite is owned and whose cost the current points
            // cover.
            row.state.color = owned ? new Color(0.64f, 0.92f, 0.72f, 1f) : ready && available >= row.node.Cost ? DorsatorUI.Pink : DorsatorUI.MutedInk;
            // A locked skill stays pressable so its refusal explains what is missing.
            row.unlock.interactable = !owned;
            row.caption.text = GameCopy.Get(owned ? "GalleryProgressionView.owned" : "GalleryProgressionView.unlock");
        }
    }

    private void Build()
    {
        canvas = DorsatorUI.OverlayCanvas("Curator skills canvas", 1100);
        canvas.transform.SetParent(transform, false);
        var backdrop = DorsatorUI.Panel(canvas.transform, "Skills backdrop");
        DorsatorUI.Stretch(backdrop.rectTransform);
        backdrop.color = new Color(0.015f, 0.015f, 0.02f, 0.97f);
        var content = new GameObject("Skills content", typeof(RectTransform)).GetComponent<RectTransform>();
        content.SetParent(canvas.transform, false);
        DorsatorUI.Place(content, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1800f, 1000f));

        Label(content, GameCopy.Get("GalleryProgressionView.title"), 42, Color.white, 30, 24, 1200, 60, DorsatorUI.Display);
        points = Label(content, "", 22, DorsatorUI.Pink, 30, 88, 1200, 32, null);
        Label(content, GameCopy.Get("GalleryProgressionView.how_to_earn"), 17, DorsatorUI.MutedInk, 30, 124, 1400, 28, null);
        back = DorsatorUI.Button(content, GameCopy.Get("GalleryProgressionView.close"), DorsatorUI.ButtonBg, Close, 21);
        back.name = "Close skills";
        DorsatorUI.PlaceTopLeft((RectTransform)back.transform, 1570, 30, 200, 54);
        DorsatorUI.PlaceTopLeft(DorsatorUI.Rule(content, DorsatorUI.Pink).rectTransform, 30, 162, 1740, 2);

        // Columns start at x = 30 + column × 440, that is 30, 470, 910 and 1350, so the last one
        // ends at 1770 inside the 1800-wide content. Rows start at 224 and step by 174 with
        // 160-high plates, so a fourth row ends at 906, above the message at 940.
        const float columnWidth = 420f, gap = 20f, top = 186f, rowHeight = 174f;
        for (int column = 0; column < Branches.Length; column++)
        {
            float x = 30 + column * (columnWidth + gap);
            Label(content, GameCopy.Get(Branches[column].key), 18, DorsatorUI.Pink, x, top, columnWidth, 28, DorsatorUI.Display);
            int index = 0;
            // A node whose Branch matches none of the Branches entries gets no row.
            foreach (var node in GalleryProgression.Nodes.Where(candidate => candidate.Branch == Branches[column].branch))
                rows.Add(BuildRow(content, node, x, top + 38 + index++ * rowHeight, columnWidth, rowHeight - 14));
        }
        message = Label(content, "", 20, Color.white, 30, 940, 1740, 40, null);
        canvas.gameObject.SetActive(false);
    }

    private Row BuildRow(RectTransform parent, SkillNode node, float x, float y, float width, float height)
    {
        var plate = DorsatorUI.Panel(parent, "Skill " + node.Id);
        plate.raycastTarget = false;
        DorsatorUI.PlaceTopLeft(plate.rectTransform, x, y, width, height);
        var row = new Row { node = node };
        Transform card = plate.transform;
        // The Unlock button stands beside the name, so the longest column (four skills) ends above
        // the message line and every button stays on a 1080-high screen.
        Label(card, node.Name, 21, Color.white, 18, 14, width - 234, 30, DorsatorUI.Display);
        Label(card, node.Description, 16, DorsatorUI.MutedInk, 18, 54, width - 36, 44, null);
        // If no node carries the prerequisite's Id, the raw Id is printed in its place.
        var required = GalleryProgression.Nodes.FirstOrDefault(other => other.Id == node.Prerequisite);
        string terms = node.Prerequisite == null ? GameCopy.Format("GalleryProgressionView.cost", node.Cost)
            : GameCopy.Format("GalleryProgressionView.cost_after", node.Cost, required != null ? required.Name : node.Prerequisite);
        Label(card, terms, 16, Color.white, 18, 100, width - 36, 24, null);
        row.state = Label(card, "", 15, DorsatorUI.MutedInk, 18, 128, width - 36, 22, DorsatorUI.Display);
        // The lambda captures this row, so each button unlocks its own node.
        row.unlock = DorsatorUI.Button(card, "", DorsatorUI.ButtonBg, () => Unlock(row), 17);
        row.unlock.name = "Unlock " + node.Id;
        // The button spans x = 222 to 402 of the 420-wide plate. The name label spans 18 to 204,
        // so the two never overlap.
        DorsatorUI.PlaceTopLeft((RectTransform)row.unlock.transform, width - 198, 12, 180, 40);
        // Refresh rewrites this caption to relabel the button between unlock and owned.
        row.caption = row.unlock.GetComponentInChildren<TMP_Text>();
        return row;
    }

    private static TextMeshProUGUI Label(Transform parent, string text, float size, Color color, float x, float y, float w, float h, TMP_FontAsset font)
    {
        var label = DorsatorUI.PageLabel(parent, text, size, color, x, y, w, h, font);
        label.overflowMode = TextOverflowModes.Ellipsis;
        return label;
    }
}
