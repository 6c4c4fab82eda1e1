using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using PRILERO.Core.Interface;

namespace PRILERO.Interface;

/// A scrollable grid of items that only ever builds what is on screen.
///
/// The panel holds one row of cells per *visible* row plus a margin, and a scroll
/// just rebinds them: some texts and an icon, no allocation.
///
/// The grid takes icon, label, marks and the click as callbacks and knows none of
/// what they mean.
internal sealed class ItemGridView
{
    private readonly ScrollRect scroll;
    private readonly RectTransform content;
    private readonly Action<GridEntry> click;
    private readonly Func<string, Sprite> icon;
    private readonly Func<GridEntry, (string Label, string Detail)> tooltip;
    private readonly Func<GridEntry, bool> keptOut;
    private readonly List<CellView> cells = new();
    private readonly List<Text> headers = new();

    /// <summary>
    /// One entry per header or row band, in layout order with rising offsets. A title entry has
    /// Count 0 and Line set to its section's first entry; a row entry has a null title.
    /// </summary>
    private readonly List<(float Offset, string Title, int Line, int Count)> lines = new();
    private IReadOnlyList<GridEntry> entries = Array.Empty<GridEntry>();

    internal const int Columns = 8;
    private const float Cell = 46f;
    private const float Icon = 38f;
    private const float Header = 24f;
    private const float Pad = 4f;
    private static readonly Color Slot = new(0, 0, 0, 0.35f);
    private static readonly Color Dimmed = new(1, 1, 1, 0.35f);
    private static readonly Color KeptOutSlot = new(0.94f, 0.66f, 0.18f, 0.45f);
    private int firstShown = -1;
    private int lastShown = -1;
    private float viewportShown = -1f;

    internal ItemGridView(JotunnWidgets ui, Transform parent, float height,
        Action<GridEntry> click, Func<string, Sprite> icon,
        Func<GridEntry, (string Label, string Detail)> tooltip, Func<GridEntry, bool> keptOut)
    {
        this.click = click;
        this.icon = icon;
        this.tooltip = tooltip;
        this.keptOut = keptOut;
        (scroll, content) = ui.ScrollArea(parent, height);
        scroll.onValueChanged.AddListener(_ => Bind());
        WheelStep.Attach(scroll, Cell); // one row a notch

        // Enough cells for every row that can be on screen at once, plus two for rows cut at the
        // top and bottom edges. A 300-high panel gives ceil(300/46)+2 = 9 rows, 72 cells.
        int pool = Mathf.CeilToInt(height / Cell) + 2;
        for (int c = 0; c < pool * Columns; c++) cells.Add(new CellView(this, content));

        // Four title labels are pooled. Titles beyond the fourth in view are skipped, so the grid
        // relies on no more than four sections showing at once.
        for (int h = 0; h < 4; h++)
        {
            Text header = ui.Label(content, "", 15, ui.Orange);
            header.rectTransform.pivot = header.rectTransform.anchorMax
                = header.rectTransform.anchorMin = new Vector2(0, 1);
            header.rectTransform.sizeDelta = new Vector2(368f, Header);
            header.gameObject.SetActive(false);
            headers.Add(header);
        }
    }

    /// The scrolled area itself.
    internal RectTransform Frame => (RectTransform)scroll.transform;

    /// The grid most recently given its rows.
    internal static ItemGridView Last { get; private set; }

    internal int Count => entries.Count;
    internal int Pool => cells.Count;

    /// Lays out every section's title and every row of eight. Heights are computed up
    /// front, so the content is already the right size when the panel first opens.
    internal void Set(IReadOnlyList<GridEntry> rows, Func<GridSection, int, string> title)
    {
        entries = rows;
        lines.Clear();
        Last = this;

        float y = 0f;
        // Sections are taken as runs of equal Section, so rows must arrive grouped by section. A
        // section that appears again later gets a second title.
        for (int start = 0; start < rows.Count;)
        {
            GridSection section = rows[start].Section;
            int end = start;
            while (end < rows.Count && rows[end].Section == section) end++;
            // The count passed to the title is the section's entry count, not its row count.
            lines.Add((y, title(section, end - start), start, 0));
            y += Header;
            for (int i = start; i < end; i += Columns)
            {
                // The last row of a section may be short; 19 entries give rows of 8, 8 and 3.
                lines.Add((y, null, i, Math.Min(Columns, end - i)));
                y += Cell;
            }
            start = end;
        }
        // The Pad adds a little space below the last row so it is not flush with the bottom edge.
        content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, y + Pad);
        // Forced, because a new list with the same visible band indexes would otherwise keep old
        // rows bound.
        Bind(force: true);
    }

    /// Rebinds what is on screen — presses and recolours change the cells, never the
    /// layout.
    internal void Refresh()
    {
        Bind();
    }

    /// The row the pointer is over, if any.
    internal GridEntry Hovered
    {
        get
        {
            foreach (CellView cell in cells)
                if (cell.Hovered is { } row) return row;
            return null;
        }
    }

    /// Scrolls to a position in the content, 0 top to 1 bottom.
    internal void ScrollTo(float fraction)
    {
        scroll.verticalNormalizedPosition = 1f - Mathf.Clamp01(fraction);
        Bind();
    }

    // ── Virtualisation ───────────────────────────────────────────────────

    /// The row whose band contains `y` — a binary search over the row offsets.
    private int Find(float y)
    {
        int lo = 0, hi = lines.Count - 1;
        while (lo < hi)
        {
            // Rounds up, so lo always moves and the search cannot stall when hi = lo + 1.
            int mid = (lo + hi + 1) / 2;
            if (lines[mid].Offset <= y) lo = mid; else hi = mid - 1;
        }
        return Math.Max(0, lo);
    }

    private void Bind(bool force = false)
    {
        float viewport = scroll.viewport ? scroll.viewport.rect.height : 0f;
        // Clamped at zero, because an elastic overscroll above the top gives a negative position.
        float top = Mathf.Max(0f, content.anchoredPosition.y);
        int first = Find(top);
        // Inclusive. The band holding the bottom pixel is also bound, even when only partly in
        // view.
        int last = Find(top + viewport);
        // With both ends and the viewport unchanged there is nothing to rebind.
        if (!force && first == firstShown && last == lastShown
            && Mathf.Approximately(viewport, viewportShown)) return;
        firstShown = first; lastShown = last; viewportShown = viewport;
        long start = UiCost.Start();

        int used = 0, header = 0;
        for (int l = first; l <= last && l < lines.Count; l++)
        {
            (float offset, string title, int entry, int count) = lines[l];
            if (title != null)
            {
                if (header == headers.Count) continue;
                Text text = headers[header++];
                text.text = title;
                text.rectTransform.anchoredPosition = new Vector2(Pad, -offset);
                if (!text.gameObject.activeSelf) text.gameObject.SetActive(true);
                continue;
            }
            // The `used` bound guards against more rows in view than the pool was sized for; the
            // surplus stays unshown.
            for (int c = 0; c < count && used < cells.Count; c++)
                cells[used++].Show(entries[entry + c], new Vector2(Pad + c * Cell, -offset));
        }
        // Cells and headers past what this band used are hidden, so nothing from the previous
        // position lingers.
        for (; used < cells.Count; used++) cells[used].Hide();
        for (; header < headers.Count; header++)
            if (headers[header].gameObject.activeSelf) headers[header].gameObject.SetActive(false);

        UiCost.Stop("item grid rows", start);
    }

    /// One recycled slot: icon on a dark frame, a condition mark over it, and the
    /// hover/click names.
    private sealed class CellView
    {
        private readonly RectTransform root;
        private readonly Image slot, image, mark;
        private readonly UITooltip tip;
        private readonly TipFill fill;
        private GridEntry entry;

        private readonly ItemGridView owner;

        internal CellView(ItemGridView owner, RectTransform parent)
        {
            var go = new GameObject("Item", typeof(RectTransform), typeof(Image),
                typeof(Button), typeof(TipFill));
            root = (RectTransform)go.transform;
            root.SetParent(parent, false);
            root.anchorMax = root.anchorMin = new Vector2(0, 1);
            root.pivot = new Vector2(0, 1);
            root.sizeDelta = new Vector2(Cell - 4f, Cell - 4f);
            slot = go.GetComponent<Image>();
            slot.color = Slot;
            image = Child("Icon", Icon);
            image.preserveAspect = true;
            mark = Child("Mark", 30f);
            fill = go.GetComponent<TipFill>();

            // The same hover popup the inventory's own item slots use.
            GameObject prefab = InventoryGui.instance && InventoryGui.instance.m_playerGrid
                && InventoryGui.instance.m_playerGrid.m_elementPrefab
                    ? InventoryGui.instance.m_playerGrid.m_elementPrefab.GetComponent<UITooltip>()?.m_tooltipPrefab
                    : null;
            if (prefab)
            {
                tip = go.AddComponent<UITooltip>();
                tip.m_tooltipPrefab = prefab;
            }
            // Filled when the pointer arrives, not on rebind.
            fill.Fill = () =>
            {
                if (entry != null && tip)
                {
                    (string label, string detail) = owner.tooltip(entry);
                    tip.Set(label, detail, null, default);
                }
            };

            go.GetComponent<Button>().onClick.AddListener(() => { if (entry != null) owner.click(entry); });
            this.owner = owner;
            go.SetActive(false);
        }

        private Image Child(string name, float size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(root, false);
            rt.anchorMax = rt.anchorMin = rt.pivot = new Vector2(.5f, .5f);
            rt.sizeDelta = new Vector2(size, size);
            var image = go.GetComponent<Image>();
            image.raycastTarget = false;
            return image;
        }

        internal void Show(GridEntry row, Vector2 at)
        {
            if (!root.gameObject.activeSelf) root.gameObject.SetActive(true);
            root.anchoredPosition = at;
            // Same row object as before: only the position changed, so icon, colours and mark are
            // kept. Row equality here is by reference.
            if (entry == row) return;
            entry = row;

            Sprite sprite = owner.icon(row.Prefab);
            image.sprite = sprite;
            // Hides the icon image when there is no sprite, instead of showing a blank white
            // square.
            image.enabled = sprite;
            bool kept = owner.keptOut(row);
            // A kept-out row is always dimmed, even when taken. Its slot is tinted instead.
            image.color = row.Taken && !kept ? Color.white : ItemGridView.Dimmed;
            slot.color = kept ? KeptOutSlot : ItemGridView.Slot;

            if (row.Mark == GridMark.None) mark.enabled = false;
            else
            {
                mark.sprite = row.Mark == GridMark.Check ? PanelArt.Check : PanelArt.Cross;
                mark.color = row.Mark == GridMark.Check
                    ? new Color(0.35f, 0.9f, 0.35f, 0.7f) : new Color(0.95f, 0.3f, 0.25f, 0.7f);
                mark.enabled = true;
            }
            // Only matters if the pointer is already there as the row arrives — otherwise
            // a stale text is cleared.
            if (fill.Hovered) fill.Fill?.Invoke();
            else if (tip && tip.m_text.Length > 0) tip.Set("", "", null, default);
        }

        /// The row the pointer is over, while its cell is shown.
        internal GridEntry Hovered => fill.Hovered && root.gameObject.activeSelf ? entry : null;

        internal void Hide()
        {
            if (root.gameObject.activeSelf) root.gameObject.SetActive(false);
            // Cleared so the next Show on this cell rebinds fully, even for the row it held
            // before.
            entry = null;
        }
    }
}
