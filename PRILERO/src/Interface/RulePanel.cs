/*
 * Builds a popup panel and a toggle button under the same parent, and positions both beside the
 * container open in the inventory GUI. The constructor builds eight sections in array order and
 * hooks dragging to the header title. Each Show call applies the fold state to the sections. It
 * then updates them when the rule's revision changes or a timed tick comes due, and rebuilds
 * layout only if some section reported a change. Finally it places the panel. A drag builds up a
 * temporary offset that EndDrag rounds and writes into the rule's OffsetX and OffsetY settings.
 */
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using PRILERO.Core.Interface;
using PRILERO.Core.Messages;
using PanelFold = PRILERO.Core.Interface.PanelFold;
using PanelMarks = PRILERO.Core.Interface.PanelMarks;
using PanelPlacement = PRILERO.Core.Interface.PanelPlacement;
using PanelRect = PRILERO.Core.Interface.PanelRect;

namespace PRILERO.Interface;

/// <summary>
/// The popup. Opens only while the container whose rule it manages is the one on screen
/// (<c>RuleControls.PanelShown</c>), is re-fitted every frame, and loses every pending input when it closes.
/// </summary>
internal sealed class RulePanel
{
    internal const float Width = 430f;

    /// <summary>
    /// Seconds between timed refreshes while the rule's revision stays the same.
    /// </summary>
    private const float Tick = 0.25f;

    private readonly RuleControls rule;
    private readonly RectTransform parent;
    private readonly RectTransform root;
    private readonly PanelSection[] sections;
    private readonly JotunnWidgets.ScaleWatch scale = new();

    private float next;
    /// <summary>
    /// Offset from a drag still in progress, added on top of the stored offsets in Place; its y
    /// grows as the pointer moves down.
    /// </summary>
    private Vector2 drag;

    private PanelRect anchor;
    private PanelRect area;
    private PanelRect placed;
    /// <summary>
    /// Null until the first Show, so that first call always hands every section its Open state.
    /// </summary>
    private bool? folded;
    /// <summary>
    /// Last height measured while unfolded, handed to PanelFold.PlacedHeight when folded.
    /// </summary>
    private float unfoldedHeight;
    private Canvas? canvas;
    /// <summary>
    /// Revision last drawn; reset to -1 on reopen or fold change so the next update runs with
    /// structural set, unless the revision itself is -1.
    /// </summary>
    private int shown = -1;

    private readonly RectTransform toggle;
    private readonly Text toggleText;
    private readonly Image toggleBack;
    private readonly Color lit;
    private readonly Color dim;
    /// <summary>
    /// Shared buffer: Bounds fills it and Local reads from it, so Local is only meaningful right
    /// after a Bounds call.
    /// </summary>
    private readonly Vector3[] corners = new Vector3[4];

    internal RulePanel(JotunnWidgets ui, RectTransform parent, RuleControls rule)
    {
        this.rule = rule;
        this.parent = parent;

        root = ui.Panel(parent, Width, "PRILERO rule panel");
        root.gameObject.SetActive(false);

        const float ToggleWidth = 90f;
        var button = ui.Button(parent, "PRILERO", rule.TogglePanel, ToggleWidth);
        toggle = (RectTransform)button.transform;
        toggle.name = "PRILERO panel button";
        // Anchored at the parent's centre with a top-left pivot, so the position from ShowToggle
        // places the button's top-left corner.
        toggle.anchorMin = toggle.anchorMax = new Vector2(0.5f, 0.5f);
        toggle.pivot = new Vector2(0f, 1f);
        toggleText = button.GetComponentInChildren<Text>(true);
        // Falls back to any Image on the button and may still end up null, which is why ShowToggle
        // checks it.
        toggleBack = button.targetGraphic as Image ?? button.GetComponent<Image>();
        lit = ui.Orange;
        dim = ui.Faint;
        GameTooltip.Attach(button.gameObject, () => Texts.Get(PanelToggle.Tip(rule.PanelShown)));
        toggle.gameObject.SetActive(false);

        var header = new HeaderSection();
        var picker = new PickerSection();
        sections =
        [
            header,
            new StripSection(),
            new RuleSection(),
            picker,
            new FilterSection(),
            new TemplateSection(),
            new ChestSection(),
            new CleanupSection()
        ];
        try
        {
            foreach (var section in sections)
            {
                // The filter and template sections are nested in the picker's Body; the picker
                // comes earlier in the array, so it is built by then.
                section.Root = ui.Column(section is FilterSection or TemplateSection ? picker.Body : root, section.Name, 4f);
                section.Build(ui, rule);
            }

            var drag = header.Title.gameObject.AddComponent<PanelDrag>();
            drag.Moved = Drag;
            drag.Ended = EndDrag;
        }
        catch
        {
            // A failed build removes the half-made panel before the exception goes on.
            Object.Destroy(root.gameObject);
            throw;
        }
    }

    /// <summary>False once the UI has been torn down.</summary>
    internal bool Alive => root && toggle;

    /// <summary>Shows the subwindow box's toggle button and places it by the storage container.</summary>
    internal void ShowToggle(bool shown, ToggleButtonPlace place, float offsetX, float offsetY)
    {
        var inventory = InventoryGui.instance;
        if (!inventory || !inventory.m_container)
        {
            HideToggle();
            return;
        }

        if (!toggle.gameObject.activeSelf)
        {
            toggle.gameObject.SetActive(true);
            // Brought to the front only when it turns on, not on every call.
            toggle.SetAsLastSibling();
        }

        if (toggleText)
        {
            toggleText.color = shown ? lit : dim;
        }

        if (toggleBack)
        {
            // Full white when the panel is shown, 55% alpha when it is not.
            toggleBack.color = new Color(1f, 1f, 1f, shown ? 1f : 0.55f);
        }

        var (x, y) = PanelToggle.Place(Bounds(inventory.m_container), toggle.rect.width, place, offsetX, offsetY);
        toggle.localPosition = new Vector3(x, y, 0f);
    }

    /// <summary>Hides the subwindow box's toggle button.</summary>
    internal void HideToggle()
    {
        if (toggle && toggle.gameObject.activeSelf)
        {
            toggle.gameObject.SetActive(false);
        }
    }

    /// <summary>Hides only the PRILERO subwindow box and drops an unfinished drag. The toggle button stays.</summary>
    internal void HidePanel()
    {
        if (root && root.gameObject.activeSelf)
        {
            root.gameObject.SetActive(false);
        }

        // Clearing the drag also means a later EndDrag sees zero and saves nothing.
        drag = Vector2.zero;
    }

    /// <summary>Shows the subwindow box and refreshes it. The box's toggle button stays independent.</summary>
    internal void Show()
    {
        if (!root.gameObject.activeSelf)
        {
            root.gameObject.SetActive(true);
            root.SetAsLastSibling();
            shown = -1;
        }

        var defer = rule.Folded.Value;

        if (defer != folded)
        {
            folded = defer;
            shown = -1;
            foreach (var section in sections)
            {
                section.Open = PanelFold.Shows(section.Part, defer);
            }
        }

        var changed = shown != rule.Revision;
        // changed is passed to each section as structural, so a revision change forces a full
        // settle rather than a timed one.
        if (changed || Time.unscaledTime >= next)
        {
            var mode = rule.Mode;
            var moved = false;
            foreach (var section in sections)
            {
                var cost = UiCost.Start();
                // Uses |= rather than ||, so every section still updates after one reports a
                // change.
                moved |= section.Update(rule, mode, changed);
                UiCost.Stop("section " + section.Name, cost);
            }

            shown = rule.Revision;
            // The timer restarts after every update, so a revision-driven update also pushes back
            // the next timed one.
            next = Time.unscaledTime + Tick;

            var layout = UiCost.Start();
            if (moved)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(root);
            }

            UiCost.Stop("panel layout", layout);
        }

        // Placement runs on every Show, even when no section was updated.
        Place();
    }

    /// <summary>Hides the subwindow box and the subwindow toggle button.</summary>
    internal void Hide()
    {
        HidePanel();
        HideToggle();
    }

    /// <summary>Removes the whole interface.</summary>
    internal void Destroy()
    {
        if (root)
        {
            Object.Destroy(root.gameObject);
        }

        if (toggle)
        {
            Object.Destroy(toggle.gameObject);
        }
    }

    private void Place()
    {
        var inventory = InventoryGui.instance;
        if (!inventory || !inventory.m_container)
        {
            return;
        }

        anchor = Bounds(inventory.m_container);
        var grid = inventory.ContainerGrid ? inventory.ContainerGrid.m_gridRoot : null;
        if (grid)
        {
            if (grid.parent is RectTransform scroll)
            {
                // The container's bounds are widened to cover the grid's scroll area, and the grid
                // itself when it is rotated.
                anchor = anchor.Union(Bounds(scroll));
            }

            if (grid.rotation != Quaternion.identity)
            {
                anchor = anchor.Union(Bounds(grid));
            }
        }

        if (!canvas)
        {
            // Looked up once, inactive parents included, then kept.
            canvas = parent.GetComponentInParent<Canvas>(true);
        }

        scale.Check(root.gameObject, canvas);
        // Uses the root canvas's bounds as the screen area, falling back to the parent's own rect
        // when no canvas is found.
        area = canvas && canvas.rootCanvas.transform is RectTransform screen ? Bounds(screen) : Rect(parent.rect);

        var size = root.rect.size;
        // Height is recorded only while unfolded, so a folded panel can still be placed using the
        // unfolded size.
        if (folded == false)
        {
            unfoldedHeight = size.y;
        }

        placed = PanelPlacement.Beside(anchor, size.x, PanelFold.PlacedHeight(folded ?? false, size.y, unfoldedHeight), area, rule.OffsetX.Value + drag.x, rule.OffsetY.Value + drag.y);
        root.localPosition = new Vector3(placed.Left, placed.Top, 0f);
    }

    /// <summary>The target's four corners, in the local space of whatever this window is parented to.</summary>
    private PanelRect Bounds(RectTransform target)
    {
        target.GetWorldCorners(corners);
        return PanelRect.Around(Local(0), Local(1), Local(2), Local(3));
    }

    private (float X, float Y) Local(int corner)
    {
        var point = parent.InverseTransformPoint(corners[corner]);
        return (point.x, point.y);
    }

    /// <summary>
    /// Converts a Unity Rect to PanelRect, taking xMin and yMin as the origin.
    /// </summary>
    private static PanelRect Rect(Rect rect) => new(rect.xMin, rect.yMin, rect.width, rect.height);

    private void Drag(Vector2 from, Vector2 to, Camera? camera)
    {
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, from, camera, out var a)
            || !RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, to, camera, out var b))
        {
            return;
        }

        // Both points are converted into the parent's space. Example: a move from local (10, 20)
        // to (15, 12) adds (5, 8), since y is flipped.
        drag += new Vector2(b.x - a.x, a.y - b.y);
    }

    private void EndDrag()
    {
        // A press with no movement leaves the saved offsets unchanged.
        if (drag == Vector2.zero)
        {
            return;
        }

        // OffsetFor works out which offsets would give the current placement. The drag is then
        // cleared because those offsets already include it.
        var (x, y) = PanelPlacement.OffsetFor(anchor, placed.Width, placed.Height, area, placed);
        drag = Vector2.zero;
        rule.OffsetX.Value = Mathf.Round(x);
        rule.OffsetY.Value = Mathf.Round(y);
    }
}
