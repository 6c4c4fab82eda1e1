/*
 * A virtualized grid of item cells inside a Unity UI scroll area. Set turns the flat entry list
 * into a precomputed list of lines, each either a group heading or a row of up to eight cells,
 * with each line's top offset. Bind binary-searches the lines that cover the viewport and hands
 * them to fixed pools of CellView and HeaderView objects, hiding whatever is left over. Bind runs
 * on every scroll change, on Refresh and ScrollTo, and forced at the end of Set. A group ends at
 * the first change of Section or Group, so each group's entries must already be contiguous.
 * TipFill, RightClick and WheelStep attach to the cells and scroll rect to handle hovering, right
 * clicks and fixed-step wheel scrolling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using PRILERO.Core.Interface;

namespace PRILERO.Interface;

/// <summary>One scrolling list of item cells in rows of eight, with a group heading where a category changes.
/// Only the cells the view can hold exist, and their contents follow the row they sit on, so a list of any
/// size costs only what fits in view. The scroll wheel steps one row at a time.</summary>
internal sealed class ItemGridView
{
    internal const int Columns = 8;
    /// <summary>
    /// Height of a cell row and horizontal pitch between columns; each cell is drawn Cell - Pad
    /// square, which leaves a Pad-wide gap.
    /// </summary>
    const float Cell = 46;
    const float Icon = 38;
    const float Header = 24;
    /// <summary>
    /// Left inset of every line and cell gap, also added once below the last line when sizing the
    /// content.
    /// </summary>
    const float Pad = 4;

    readonly ScrollRect scroll;
    readonly RectTransform content;
    readonly Action<GridEntry, bool> click;
    readonly Func<string, Sprite> icon;
    readonly Func<GridEntry, (string title, string body)> tooltip;
    readonly Func<GridEntry, bool> keptOut;
    /// <summary>
    /// May hold null; it is only ever called through ?.Invoke, so a null delegate counts as "can
    /// hold".
    /// </summary>
    readonly Func<GridEntry, bool> cannotHold;
    readonly Action<IReadOnlyList<GridEntry>, GridButton> sectionClick;
    readonly Func<IReadOnlyList<GridEntry>, GridButton, (string title, string body)?> sectionTip;
    /// <summary>
    /// Starts empty so Count, Section and Bind work before the first Set.
    /// </summary>
    IReadOnlyList<GridEntry> entries = Array.Empty<GridEntry>();

    /// <summary>The view that was filled most recently.</summary>
    internal static ItemGridView? Last { get; private set; }

    readonly List<CellView> cells = new();
    readonly List<HeaderView> headers = new();
    /// <summary>
    /// Lines in ascending y, measured downward from the content top. A heading line has a non-null
    /// header, and first/count span its whole group. A row line has a null header, covers at most
    /// Columns entries, and always stores true for usable. Find relies on the ascending order.
    /// </summary>
    readonly List<(float y, string? header, int first, int count, bool headerUsable)> lines = new();
    static readonly Color Slot = new(0, 0, 0, 0.35f);
    static readonly Color Dimmed = new(1, 1, 1, 0.35f);
    static readonly Color KeptOutSlot = new(0.94f, 0.66f, 0.18f, 0.45f);
    /// <summary>
    /// -1 never matches a real line index, so the first unforced Bind always draws.
    /// </summary>
    int firstShown = -1, lastShown = -1;
    float viewportShown = -1;

    internal ItemGridView(JotunnWidgets ui, Transform parent, float height,
        Action<GridEntry, bool> click,
        Func<string, Sprite> icon,
        Func<GridEntry, (string title, string body)> tooltip,
        Func<GridEntry, bool> keptOut,
        Action<IReadOnlyList<GridEntry>, GridButton> sectionClick,
        Func<IReadOnlyList<GridEntry>, GridButton, (string title, string body)?> sectionTip,
        Func<GridEntry, bool>? cannotHold = null)
    {
        this.cannotHold = cannotHold!;
        this.click = click;
        this.icon = icon;
        this.tooltip = tooltip;
        this.keptOut = keptOut;
        this.sectionClick = sectionClick;
        this.sectionTip = sectionTip;
        (scroll, content) = ui.ScrollArea(parent, height);
        // Every scroll change rebinds; the cached range check in Bind makes unchanged frames
        // return early.
        scroll.onValueChanged.AddListener(_ => Bind());
        WheelStep.Attach(scroll, Cell);

        // Two spare rows cover partly visible rows at the top and bottom. For example, height 300
        // gives ceil(6.52)+2 = 9 rows, which is 72 pooled cells; headings get ceil(12.5)+2 = 15.
        int rows = Mathf.CeilToInt(height / Cell) + 2;
        for (int i = 0; i < rows * Columns; i++) cells.Add(new CellView(this, content));
        int headersSeen = Mathf.CeilToInt(height / Header) + 2;
        for (int i = 0; i < headersSeen; i++) headers.Add(new HeaderView(this, ui, content));
    }

    /// <summary>The entries of one group, copied out of the list.</summary>
    IReadOnlyList<GridEntry> Section(int first, int count)
    {
        // The range is clipped to the current list, so a range kept from a longer list gives a
        // shorter copy rather than an index error.
        List<GridEntry> part = new(count);
        for (int i = first; i < first + count && i < entries.Count; i++) part.Add(entries[i]);
        return part;
    }

    internal RectTransform Frame => (RectTransform)scroll.transform;

    internal int Count => entries.Count;

    internal int Pool => cells.Count;

    /// <summary>Replaces the list and lays its geometry out as plain arithmetic, so what is shown is known
    /// without ever measuring the objects that show it.</summary>
    internal void Set(IReadOnlyList<GridEntry> rows, Func<GridEntry, int, string> title)
    {
        // Keeps the caller's list itself; header buttons later copy sections out of this same
        // reference.
        entries = rows;
        lines.Clear();
        Last = this;

        float y = 0;
        int start = 0;
        while (start < rows.Count)
        {
            GridSection section = rows[start].Section;
            string group = rows[start].Group;
            int end = start;
            while (end < rows.Count && rows[end].Section == section && string.Equals(rows[end].Group, group, StringComparison.Ordinal)) end++;
            // Stored per heading and later decides whether its NeverAll button is interactable and
            // in full color.
            bool usable = ItemGrid.Usable(GridButton.NeverAll, ItemGrid.ToMark(rows, start, end - start, GridButton.NeverAll));
            lines.Add((y, title(rows[start], end - start), start, end - start, usable));
            y += Header;
            // A group of 19 entries gives rows of 8, 8 and 3. The heading adds 24 and the rows add
            // 3 × 46, so the next group starts at y = 162.
            for (int i = start; i < end; i += Columns)
            {
                lines.Add((y, null, i, Math.Min(Columns, end - i), true));
                y += Cell;
            }
            start = end;
        }
        content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, y + Pad);
        // Forced because the lines changed even if the visible indices happen to match the old
        // ones.
        Bind(force: true);
    }

    /// <summary>Redraws what is already in the view without asking for the list again.</summary>
    internal void Refresh() => Bind();

    /// <summary>The entry under the pointer, if the pointer is over this list.</summary>
    internal GridEntry? Hovered
    {
        get
        {
            // Returns the first cell that is both active and under the pointer.
            foreach (CellView cell in cells)
            {
                GridEntry? entry = cell.Hovered;
                if (entry != null) return entry;
            }
            return null;
        }
    }

    /// <summary>Moves to a fraction of the way down the list and redraws at once, without waiting for the frame
    /// that would otherwise move it.</summary>
    internal void ScrollTo(float fraction)
    {
        // A normalized position of 1 is the top, so a fraction of 0 shows the start of the list;
        // fractions outside 0..1 are clamped.
        scroll.verticalNormalizedPosition = 1 - Mathf.Clamp01(fraction);
        Bind();
    }

    void Bind(bool force = false)
    {
        // With no viewport the height is zero, so only the line at the top is bound.
        float height = scroll.viewport ? scroll.viewport.rect.height : 0;
        // The content's y offset is how far it has scrolled down; it is clamped at zero so
        // overscroll past the top still starts at the first line.
        float top = Mathf.Max(0, content.anchoredPosition.y);
        // first is the line holding the top edge and last the line holding the bottom edge. With
        // lines at 0, 24, 70 and 116 and top 100, first is the line at 70.
        int first = Find(top), last = Find(top + height);
        // Skips the work when the same lines and viewport height are still in view.
        if (!force && first == firstShown && last == lastShown && Mathf.Approximately(height, viewportShown)) return;
        firstShown = first;
        lastShown = last;
        viewportShown = height;

        long mark = UiCost.Start();
        int cell = 0, title = 0;
        for (int line = first; line <= last && line < lines.Count; line++)
        {
            (float y, string? header, int at, int count, bool usable) = lines[line];
            if (header != null)
            {
                // When the heading pool runs out, further headings in view stay undrawn but their
                // rows still bind.
                if (title == headers.Count) continue;
                // The position is negative because anchors and pivots are top-left while y grows
                // downward.
                headers[title++].Show(header, entries[at].Section, at, count, new Vector2(Pad, -y), usable);
                continue;
            }

            // Cells are handed out in order, so one CellView can hold a different entry after each
            // scroll; the bound on cells.Count stops binding when the pool is used up.
            for (int column = 0; column < count && cell < cells.Count; column++)
                cells[cell++].Show(entries[at + column], new Vector2(Pad + column * Cell, -y));
        }
        while (cell < cells.Count) cells[cell++].Hide();
        while (title < headers.Count) headers[title++].Hide();
        UiCost.Stop("item grid rows", mark);
    }

    /// <summary>The last line that begins at or above the point.</summary>
    int Find(float y)
    {
        // Binary search that rounds mid upward so that low = mid always makes progress. With no
        // lines, high is -1, the loop is skipped and the result is 0.
        int low = 0, high = lines.Count - 1;
        while (low < high)
        {
            int mid = (low + high + 1) / 2;
            if (lines[mid].y <= y) low = mid; else high = mid - 1;
        }
        return Math.Max(0, low);
    }

    /// <summary>A group heading with its title and the group's buttons, which are made once and shown or hidden
    /// by section.</summary>
    sealed class HeaderView
    {
        const float Gap = 4;
        static readonly Color Back = new(0, 0, 0, 0.32f);
        static readonly Color Cross = new(0.95f, 0.3f, 0.25f, 0.85f);
        readonly RectTransform root;
        readonly Text title;
        readonly (GridButton kind, RectTransform button, float width)[] buttons;
        readonly Button neverAll;
        readonly Text neverAllLabel;
        readonly Image neverAllCross;
        readonly Color label;
        readonly Color faint;
        (int first, int count) shown;
        /// <summary>
        /// Null until the first Show, so that call always applies the NeverAll state.
        /// </summary>
        bool? shownUsable;
        string shownTitle = "";
        /// <summary>
        /// Cached with shownTitle so that Show skips button layout and text fitting while both stay
        /// the same.
        /// </summary>
        GridSection shownSection = (GridSection)(-1);

        internal HeaderView(ItemGridView owner, JotunnWidgets ui, RectTransform parent)
        {
            GameObject header = new("Section", typeof(RectTransform));
            root = (RectTransform)header.transform;
            root.SetParent(parent, false);
            root.anchorMin = root.anchorMax = root.pivot = new Vector2(0, 1);
            // As wide as a full row of cells.
            root.sizeDelta = new Vector2(Cell * Columns, Header);

            title = ui.Label(root, "", 15, ui.Orange, flexible: false);
            RectTransform tr = title.rectTransform;
            tr.pivot = new Vector2(0, 1);
            tr.anchorMin = tr.anchorMax = new Vector2(0, 1);
            tr.anchoredPosition = Vector2.zero;
            title.horizontalOverflow = HorizontalWrapMode.Wrap;
            title.verticalOverflow = VerticalWrapMode.Truncate;
            label = ui.Orange;
            faint = ui.Faint;

            Button? never = null;
            Text? neverText = null;
            Image? cross = null;
            // One chip per kind, NeverAll then Clear; Show later lays them out from the right in
            // reverse of this order.
            buttons = new[] { GridButton.NeverAll, GridButton.Clear }.Select(kind =>
            {
                float width;
                RectTransform chip = ui.Chip(root, Texts.Get(ItemGrid.ButtonLabel(kind)), Back,
                    kind == GridButton.NeverAll ? PanelArt.Cross : null, Cross, out width);
                Text face = chip.GetComponentInChildren<Text>();
                if (face) face.color = ui.Orange;
                Image backing = chip.GetComponent<Image>();
                backing.raycastTarget = true;
                Button button = chip.gameObject.AddComponent<Button>();
                button.targetGraphic = backing;
                // A zero count means the heading is hidden or not yet shown, so the click is
                // ignored.
                button.onClick.AddListener(() => { if (shown.count > 0) owner.sectionClick(owner.Section(shown.first, shown.count), kind); });
                // Returns no tooltip while the heading shows no group.
                GameTooltip.Attach(chip.gameObject, () => shown.count > 0 ? owner.sectionTip(owner.Section(shown.first, shown.count), kind) : null);
                if (kind == GridButton.NeverAll)
                {
                    never = button;
                    neverText = face;
                    cross = chip.Find("Icon")?.GetComponent<Image>();
                }
                return (kind, chip, width);
            }).ToArray();
            // ToArray above has already run the Select lambda, so these locals are set by the time
            // they are read here.
            neverAll = never!;
            neverAllLabel = neverText!;
            neverAllCross = cross!;
            // Stays hidden until Bind gives it a heading line.
            header.SetActive(false);
        }

        internal void Show(string text, GridSection section, int first, int count, Vector2 at, bool neverAllUsable)
        {
            if (!root.gameObject.activeSelf) root.gameObject.SetActive(true);
            root.anchoredPosition = at;
            shown = (first, count);
            // Touches interactable and the colors only when usability actually changes.
            if (shownUsable != neverAllUsable)
            {
                shownUsable = neverAllUsable;
                neverAll.interactable = neverAllUsable;
                if (neverAllLabel) neverAllLabel.color = neverAllUsable ? label : faint;
                if (neverAllCross) neverAllCross.color = neverAllUsable ? Cross : faint;
            }
            if (text == shownTitle && section == shownSection) return;
            shownTitle = text;
            shownSection = section;

            IReadOnlyList<GridButton> wanted = ItemGrid.Buttons(section);
            // Lays the buttons out right to left from 364. With widths 60 for Clear and 80 for
            // NeverAll, the right edge steps 364 → 304 → 300 → 220 → 216, and the title gets the
            // remaining 216.
            float right = Cell * Columns - Pad;
            for (int i = buttons.Length - 1; i >= 0; i--)
            {
                (GridButton kind, RectTransform button, float width) = buttons[i];
                bool on = wanted.Contains(kind);
                if (button.gameObject.activeSelf != on) button.gameObject.SetActive(on);
                if (!on) continue;
                right -= width;
                button.anchoredPosition = new Vector2(right, 0);
                right -= Gap;
            }
            // The title takes whatever width the visible buttons leave, never less than 1.
            title.rectTransform.sizeDelta = new Vector2(Mathf.Max(1, right), Header);
            title.text = JotunnWidgets.Fit(title, text, Mathf.Max(1, right), 1);
        }

        /// <summary>Switches itself off and forgets the group it showed.</summary>
        internal void Hide()
        {
            if (root.gameObject.activeSelf) root.gameObject.SetActive(false);
            // Clearing the range makes clicks or tooltips on a hidden heading do nothing.
            shown = (0, 0);
        }
    }

    /// <summary>
    /// One pooled cell: a slot background, an item icon, an optional check or cross mark, a
    /// tooltip, and left and right click handling.
    /// </summary>
    sealed class CellView
    {
        readonly RectTransform root;
        readonly Image slot;
        readonly Image image;
        readonly Image mark;
        readonly UITooltip? tip;
        readonly TipFill fill;
        GridEntry? entry;
        readonly ItemGridView owner;

        internal CellView(ItemGridView owner, RectTransform parent)
        {
            GameObject cell = new("Item", typeof(RectTransform), typeof(Image), typeof(Button), typeof(TipFill), typeof(RightClick));
            root = (RectTransform)cell.transform;
            root.SetParent(parent, false);
            root.anchorMin = root.anchorMax = root.pivot = new Vector2(0, 1);
            // 46 - 4 = 42 square; the icon is 38 and the mark 38 - 8 = 30, both centered.
            root.sizeDelta = new Vector2(Cell - Pad, Cell - Pad);

            slot = cell.GetComponent<Image>();
            slot.color = Slot;
            image = Child("Icon", Icon);
            image.preserveAspect = true;
            mark = Child("Mark", Icon - 2 * Pad);

            fill = cell.GetComponent<TipFill>();
            // Borrows the game's inventory grid tooltip prefab. If any link in the chain is
            // missing, tip stays null and Fill does nothing.
            GameObject? prefab = InventoryGui.instance && InventoryGui.instance.m_playerGrid && InventoryGui.instance.m_playerGrid.m_elementPrefab
                ? InventoryGui.instance.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>()?.m_tooltipPrefab
                : null;
            if (prefab)
            {
                tip = cell.AddComponent<UITooltip>();
                tip.m_tooltipPrefab = prefab;
            }
            // Fills the tooltip for whichever entry the cell holds at the moment it runs, not the
            // one it held when this was set up.
            fill.Fill = () =>
            {
                if (entry != null && tip)
                {
                    (string title, string body) = owner.tooltip(entry);
                    tip.Set(title, body);
                }
            };

            // Left click reports false and right click true; an empty cell reports nothing.
            cell.GetComponent<Button>().onClick.AddListener(() => { if (entry != null) owner.click(entry, false); });
            cell.GetComponent<RightClick>().Click = () => { if (entry != null) owner.click(entry, true); };
            this.owner = owner;
            cell.SetActive(false);
        }

        Image Child(string name, float size)
        {
            GameObject go = new(name, typeof(RectTransform), typeof(Image));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(root, false);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(size, size);
            Image image = go.GetComponent<Image>();
            // Child images ignore the pointer so clicks and hovers land on the cell's own slot
            // image.
            image.raycastTarget = false;
            return image;
        }

        internal void Show(GridEntry row, Vector2 at)
        {
            if (!root.gameObject.activeSelf) root.gameObject.SetActive(true);
            root.anchoredPosition = at;
            // Styling is recomputed only when a different entry object arrives; the same object
            // keeps its earlier icon, colors and mark.
            if (entry == row) return;
            entry = row;
            Sprite? art = owner.icon(row.Prefab);
            image.sprite = art;
            image.enabled = art;
            bool kept = owner.keptOut(row);
            // Full color only when the entry is taken, not kept out, and cannotHold does not
            // return true; every other case is dimmed.
            image.color = row.Taken && !kept && owner.cannotHold?.Invoke(row) != true ? Color.white : Dimmed;
            slot.color = kept ? KeptOutSlot : Slot;
            if (row.Mark == GridMark.None) mark.enabled = false;
            else
            {
                mark.sprite = row.Mark == GridMark.Always ? PanelArt.Check : PanelArt.Cross;
                mark.color = row.Mark == GridMark.Always ? new Color(0.35f, 0.9f, 0.35f, 0.7f) : new Color(0.95f, 0.3f, 0.25f, 0.7f);
                mark.enabled = true;
            }
            // Under a still pointer, the tooltip is refilled for the new entry; otherwise any
            // leftover text is cleared.
            if (fill.Hovered) fill.Fill?.Invoke();
            else if (tip && tip.m_text.Length > 0) tip.Set("", "");
        }

        internal GridEntry? Hovered
        {
            // A hidden cell never reports a hovered entry, even if the pointer is still over it.
            get => fill.Hovered && root.gameObject.activeSelf ? entry : null;
        }

        /// <summary>Switches itself off and forgets its row.</summary>
        internal void Hide()
        {
            if (root.gameObject.activeSelf) root.gameObject.SetActive(false);
            // Forgetting the entry makes the next Show restyle the cell even if it gets the same
            // entry back.
            entry = null;
        }
    }
}

/// <summary>Reports a right-click on a cell.</summary>
internal sealed class RightClick : MonoBehaviour, IPointerClickHandler
{
    internal Action? Click;
    /// <summary>
    /// Only right clicks are reported here; left clicks go through the cell's Button.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Right) Click?.Invoke(); }
}

/// <summary>Remembers that the pointer is over a cell and fills the cell's tooltip when it enters, or when the cell
/// changes contents under a pointer that stands still.</summary>
internal sealed class TipFill : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    internal Action? Fill;
    bool hovered;

    /// <summary>The shared tooltip object last moved to the top of its canvas.</summary>
    static GameObject? passive;

    internal bool Hovered => hovered;

    public void OnPointerEnter(PointerEventData eventData)
    {
        hovered = true;
        Fill?.Invoke();
    }

    /// <summary>Redraws the tip the pointer is already on without waiting for another Enter.</summary>
    internal void Refresh()
    {
        if (hovered) Fill?.Invoke();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        hovered = false;
    }

    /// <summary>
    /// Clears the hover flag because a cell switched off under the pointer may get no exit event.
    /// </summary>
    void OnDisable() => hovered = false;

    /// <summary>The tooltip object that UITooltip shares between all its instances.</summary>
    static readonly System.Reflection.FieldInfo? Shared = HarmonyLib.AccessTools.DeclaredField(typeof(UITooltip), "m_tooltip");

    /// <summary>While hovered, moves a newly shown shared tooltip onto its root canvas, draws it last and makes it
    /// ignore the pointer.</summary>
    void LateUpdate()
    {
        if (!hovered) return;
        if (Shared?.GetValue(null) is not GameObject tip || !tip) return;
        // A tooltip object that was already moved is left alone.
        if (tip == passive) return;
        passive = tip;

        Canvas? canvas = tip.transform.parent ? tip.transform.parent.GetComponentInParent<Canvas>()?.rootCanvas : null;
        // Reparents to the root canvas while keeping its world position, then draws it after its
        // siblings so it sits on top.
        if (canvas && tip.transform.parent != canvas.transform) tip.transform.SetParent(canvas.transform, true);
        tip.transform.SetAsLastSibling();

        if (!tip.GetComponent<CanvasGroup>()) tip.AddComponent<CanvasGroup>();
        foreach (CanvasGroup group in tip.GetComponentsInChildren<CanvasGroup>(true))
        {
            // Pointer events pass through the tooltip and its children to the UI beneath.
            group.blocksRaycasts = false;
            group.interactable = false;
        }
        foreach (Graphic graphic in tip.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
    }
}

/// <summary>Scrolls by a fixed step per wheel notch. ScrollRect's own sensitivity is set to zero so it does not
/// move the list as well.</summary>
internal sealed class WheelStep : MonoBehaviour, IScrollHandler
{
    ScrollRect scroll = null!;
    float step;

    internal static void Attach(ScrollRect scroll, float step)
    {
        // Zero sensitivity stops ScrollRect's own wheel handling from moving the list as well.
        scroll.scrollSensitivity = 0;
        WheelStep wheel = scroll.gameObject.AddComponent<WheelStep>();
        wheel.scroll = scroll;
        wheel.step = step;
    }

    public void OnScroll(PointerEventData eventData)
    {
        float notches = eventData.scrollDelta.y;
        if (notches == 0 || !scroll || !scroll.content || !scroll.viewport) return;
        // Rounds the notch count and uses at least one: 0.3 gives 1 and 2.6 gives 3.
        float amount = Mathf.Max(1, Mathf.Round(Mathf.Abs(notches)));
        RectTransform content = scroll.content;
        float travel = Mathf.Max(0, content.rect.height - scroll.viewport.rect.height);
        // Positive notches lower y and move toward the top. For example, y 100 with one notch and
        // step 46 gives 54, clamped to 0..travel.
        float y = Mathf.Clamp(content.anchoredPosition.y - Mathf.Sign(notches) * amount * step, 0, travel);
        // Stops any remaining inertia so it does not carry on from the new position.
        scroll.velocity = Vector2.zero;
        content.anchoredPosition = new Vector2(content.anchoredPosition.x, y);
    }
}
