/*
 * Hosts the rule panel: a root under the given parent, holding seven sections built in a fixed
 * order, with the filter section nested inside the picker's body. Show is meant to be called
 * repeatedly while the panel is open. It refreshes every section when the rule's revision has
 * changed, and otherwise at most once per tick. It rebuilds the layout only when a section reports
 * a visible change, and then places the panel beside the container grid. Dragging the title
 * collects an unsaved offset that Place adds to the stored one. When the drag ends, the final
 * placed position is written back to the rule as whole-unit offsets.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using PRILERO.Core.Interface;

namespace PRILERO.Interface
{
    internal sealed class RulePanel
    {
        internal const float Width = 430f;
        /// <summary>
        /// Seconds of unscaled time between periodic refreshes while the revision stays the same.
        /// </summary>
        private const float Tick = .25f;
        private readonly RuleControls rule;
        private readonly RectTransform parent, root;
        private readonly PanelSection[] sections;
        private float next;
        /// <summary>
        /// Unsaved drag offset since the drag began, added to the stored offsets in Place. Its y
        /// part is start minus end, so dragging downward adds a positive amount.
        /// </summary>
        private Vector2 drag;
        /// <summary>
        /// Anchor, area and placed hold the last values Place computed, and EndDrag reuses them.
        /// </summary>
        private PanelRect anchor;
        private PanelRect area;
        private PanelRect placed;
        private Canvas canvas;
        private readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Revision last shown. Opening the panel resets it to -1, so the first refresh after
        /// opening counts as fresh unless the revision is itself -1.
        /// </summary>
        private int shown = -1;
        private readonly JotunnWidgets.ScaleWatch scale = new JotunnWidgets.ScaleWatch();

        internal RulePanel(JotunnWidgets ui, RectTransform parent, RuleControls rule)
        {
            this.rule = rule;
            this.parent = parent;
            this.root = ui.Panel(parent, Width, "PRILERO rule panel");
            this.root.gameObject.SetActive(false);

            var header = new HeaderSection();
            var search = new PickerSection();
            this.sections = new PanelSection[]
            {
                header, new BannerSection(), new RuleSection(), search,
                new FilterSection(), new ChestSection(), new CleanupSection()
            };
            // If any section's Build or the drag hookup throws, the half-built root is destroyed
            // before the exception goes on, so no partial panel stays under the parent.
            try {
                foreach (var section in this.sections) {
                    // The picker comes before the filter in the array, so its Body already exists
                    // when the filter's column is created inside it.
                    section.Root = ui.Column(section is FilterSection ? search.Body : this.root, section.Name, 4f);
                    section.Build(ui, rule);
                }
                var drag = header.Title.gameObject.AddComponent<PanelDrag>();
                drag.Moved = Drag;
                drag.Ended = EndDrag;
            } catch {
                UnityEngine.Object.Destroy(this.root.gameObject);
                throw;
            }
        }

        /// <summary>
        /// A destroyed Unity object converts to false, so this turns false once the root is gone.
        /// </summary>
        internal bool Alive { get { return this.root; } }

        internal void Show()
        {
            if (!this.root.gameObject.activeSelf) {
                this.root.gameObject.SetActive(true);
                // Moving the root to the last sibling draws it above the parent's other children.
                this.root.SetAsLastSibling();
                this.shown = -1;
            }
            var fresh = this.shown != this.rule.Revision;
            // For example, with the revision unchanged and next at 10.25, calls at 10.1 skip the
            // refresh but still run Place.
            if (fresh || Time.unscaledTime >= this.next) {
                var mode = this.rule.Mode;
                var structural = false;
                foreach (var section in this.sections) {
                    var part = UiCost.Start();
                    // The compound |= still calls Update on every section, because its right side
                    // is always evaluated. Any one section reporting a change is enough.
                    structural |= section.Update(this.rule, mode, fresh);
                    UiCost.Stop("section " + section.Name, part);
                }
                this.shown = this.rule.Revision;
                this.next = Time.unscaledTime + Tick;
                var layout = UiCost.Start();
                // The layout is rebuilt at once so the root's size is current before Place reads
                // it below.
                if (structural) LayoutRebuilder.ForceRebuildLayoutImmediate(this.root);
                UiCost.Stop("panel layout", layout);
            }
            // Placement runs on every call, so the panel follows the container even between
            // refreshes.
            Place();
        }

        internal void Hide()
        {
            if (Alive && this.root.gameObject.activeSelf) this.root.gameObject.SetActive(false);
            // Hiding mid-drag throws the unsaved offset away, so the EndDrag that follows sees
            // zero and stores nothing.
            this.drag = Vector2.zero;
        }

        internal void Destroy()
        {
            if (Alive) UnityEngine.Object.Destroy(this.root.gameObject);
        }

        private void Place()
        {
            var vault = InventoryGui.instance;
            // With no inventory or container open, the panel keeps its last position.
            if (!vault || !vault.m_container) return;
            this.anchor = Bounds(vault.m_container);
            var slots = vault.ContainerGrid ? vault.ContainerGrid.m_gridRoot : null;
            if (slots) {
                var surface = slots.parent as RectTransform;
                if (surface != null) this.anchor = this.anchor.Union(Bounds(surface));
                // A rotated grid's corners can reach past its surface's bounds, so they are added
                // to the anchor as well.
                if (slots.rotation != Quaternion.identity) this.anchor = this.anchor.Union(Bounds(slots));
            }
            // The canvas is looked up only until one is found, inactive parents included.
            if (!this.canvas) this.canvas = this.parent.GetComponentInParent<Canvas>(true);
            this.scale.Check(this.root.gameObject, this.canvas);
            var top = this.canvas ? this.canvas.rootCanvas.transform as RectTransform : null;
            // The root canvas's bounds, in parent space, are the area to fit in; without a canvas
            // the parent's own rect is used.
            this.area = top != null ? Bounds(top) : Rect(this.parent.rect);
            var size = this.root.rect.size;
            this.placed = PanelPlacement.Beside(
                this.anchor, size.x, size.y, this.area,
                this.rule.OffsetX.Value + this.drag.x, this.rule.OffsetY.Value + this.drag.y);
            this.root.localPosition = new Vector3(this.placed.Left, this.placed.Top, 0);
        }

        private PanelRect Bounds(RectTransform target)
        {
            // Each world corner goes into the shared buffer and is then converted to parent-local
            // space, so every rect Place compares is in one coordinate system.
            target.GetWorldCorners(this.corners);
            return PanelRect.Around(Local(0), Local(1), Local(2), Local(3));
        }

        private (float, float) Local(int corner)
        {
            var point = this.parent.InverseTransformPoint(this.corners[corner]);
            return (point.x, point.y);
        }

        private static PanelRect Rect(Rect rect) { return new PanelRect(rect.xMin, rect.yMin, rect.width, rect.height); }

        private void Drag(Vector2 from, Vector2 to, Camera camera)
        {
            // Both screen points are mapped into parent-local space. If either mapping fails, this
            // drag step is ignored.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(this.parent, from, camera, out var a) ||
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(this.parent, to, camera, out var b)) return;
            this.drag += new Vector2(b.x - a.x, a.y - b.y);
        }

        private void EndDrag()
        {
            if (this.drag == Vector2.zero) return;
            // The offset is derived from the rect actually placed rather than the raw drag sum, so
            // what is stored reproduces the position on screen.
            var (x, y) = PanelPlacement.OffsetFor(this.anchor, this.placed.Width, this.placed.Height, this.area, this.placed);
            // Clearing the drag before the stored offsets change keeps the next Place from adding
            // the same movement twice. The rounding stores, for example, 12.6 as 13.
            this.drag = Vector2.zero;
            this.rule.OffsetX.Value = Mathf.Round(x);
            this.rule.OffsetY.Value = Mathf.Round(y);
        }
    }

    // One part of the panel.
    internal abstract class PanelSection
    {
        /// <summary>
        /// Set by RulePanel before Build is called; every section builds inside it.
        /// </summary>
        internal RectTransform Root;

        private bool changed;

        internal abstract string Name { get; }

        internal abstract void Build(JotunnWidgets ui, RuleControls rule);

        protected abstract void Refresh(RuleControls rule, RulePanelMode mode, bool structural);

        // True when anything visible changed, so the caller rebuilds the layout.
        internal bool Update(RuleControls rule, RulePanelMode mode, bool structural)
        {
            this.changed = false;
            Refresh(rule, mode, structural);
            return this.changed;
        }

        /// <summary>
        /// Assigning only when the text differs keeps an unchanged refresh from forcing a layout
        /// rebuild.
        /// </summary>
        protected void Set(Text text, string value) { if (text.text != value) { text.text = value; this.changed = true; } }

        protected void Set(Button button, string value)
        {
            var text = button.GetComponentInChildren<Text>(true);
            if (text) Set(text, value);
        }

        protected void Show(Component part, bool on)
        {
            Show(part.gameObject, on);
        }

        protected void Show(GameObject part, bool on)
        {
            if (part.activeSelf != on) { part.SetActive(on); this.changed = true; }
        }

        // A section that drops and recreates its pieces must say so, so the layout is rebuilt.
        protected void Rebuilt() { this.changed = true; }

        protected static void Tip(Component part, Func<(string Topic, string Text)?> fill)
        {
            // Graphics are made raycast targets so the pointer can reach them and raise the
            // tooltip.
            if (part is Graphic graphic) graphic.raycastTarget = true;
            GameTooltip.Attach(part.gameObject, fill);
        }

        protected static void Tip(Component part, string topic, string text)
        {
            Tip(part, () => (topic, text));
        }

        protected static Text Spot(JotunnWidgets ui, Transform parent, Func<(string Topic, string Text)?> tooltip)
        {
            var spot = ui.Label(parent, "", 15, ui.Orange, true);
            spot.verticalOverflow = VerticalWrapMode.Truncate;
            var size = spot.GetComponent<LayoutElement>();
            // The height is fixed at two lines and overflow is truncated, and a preferred width of
            // zero keeps the spot from claiming width from its row.
            size.minHeight = size.preferredHeight = JotunnWidgets.LinesHeight(spot, 2);
            size.preferredWidth = 0f;
            Tip(spot, tooltip);
            return spot;
        }

        protected static Func<(string Topic, string Text)?> Whole(RuleControls rule, MessageSpot at)
        {
            return () => {
                var text = rule.Messages.At(at);
                // The tooltip has an empty topic and the full message. It is null when there is no
                // message.
                return text != null && text.Length > 0 ? ((string, string)?)("", text) : null;
            };
        }

        protected void Say(Text spot, RuleControls rule, MessageSpot at, Color refusal, Color summary)
        {
            var text = rule.Messages.At(at);
            var color = rule.Messages.Kind == MessageKind.Refusal ? refusal : summary;
            // Color is assigned outside Set, so a color change alone does not mark the section
            // changed.
            if (spot.color != color) spot.color = color;
            var width = spot.rectTransform.rect.width;
            // Before the first layout the rect's width is zero, so 402 is used for fitting the
            // text into two lines.
            Set(spot, text.Length == 0 ? "" : JotunnWidgets.Fit(spot, text, width > 0 ? width : 402f, 2));
        }

        internal static readonly Color Amber = new Color(.95f, .76f, .31f);
    }
}
