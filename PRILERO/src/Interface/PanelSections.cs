using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using PRILERO.Core.Interface;
using PRILERO.Core.Messages;
using Message = PRILERO.Core.Messages.Message;

namespace PRILERO.Interface;

/// <summary>
/// One part of the panel, which owns its rows and nothing else. The panel calls <see cref="Update"/> on each
/// part, in order, every tick.
/// </summary>
internal abstract class PanelSection
{
    internal static readonly Color Amber = new(0.95f, 0.76f, 0.31f);

    internal abstract string Name { get; }

    /// <summary>Which of the panel's own parts this is, for the fold menu.</summary>
    internal abstract PanelPart Part { get; }

    /// <summary>False while the panel's fold menu has this part hidden.</summary>
    internal bool Open { get; set; } = true;

    internal RectTransform? Root;

    /// <summary>
    /// Cleared at the start of each Update. Set, Show and Rebuilt raise it, and Update returns it
    /// as "rebuild layout".
    /// </summary>
    private bool changed;

    /// <summary>Builds this part into <see cref="Root"/>.</summary>
    internal abstract void Build(JotunnWidgets ui, RuleControls rule);

    /// <summary>Shows or hides this part and settles its blanks. <c>structural</c> forces a rebuild.</summary>
    internal bool Update(RuleControls rule, RulePanelMode mode, bool structural)
    {
        changed = false;
        if (!Open)
        {
            // Remembers that the part was hidden, so reopening it forces a structural refresh.
            gated = true;
            // Root is assigned by the panel before Build, so it is set by now.
            Show(Root!, false);
            // A closed part skips Refresh and keeps its stale contents until reopened.
            return changed;
        }
        if (gated)
        {
            gated = false;
            Show(Root!, true);
            // The part may have changed while it was hidden, settle it again for this one frame.
            structural = true;
        }

        Refresh(rule, mode, structural);
        return changed;
    }

    protected abstract void Refresh(RuleControls rule, RulePanelMode mode, bool structural);

    private bool gated;


    /// <summary>Writes a text's words only when they differ, so a settled panel never dirties its layout.</summary>
    protected void Set(Text text, string value)
    {
        if (text.text != value)
        {
            text.text = value;
            changed = true;
        }
    }

    /// <summary>Writes a button's words only when they differ, so a settled panel never dirties its layout.</summary>
    protected void Set(Button button, string value)
    {
        // A button without a child Text is left alone.
        if (button.GetComponentInChildren<Text>(true) is { } text)
        {
            Set(text, value);
        }
    }

    protected void Show(Component part, bool on) => Show(part.gameObject, on);

    protected void Show(GameObject part, bool on)
    {
        // Toggled only on a real change, so a layout rebuild is requested only when needed.
        if (part.activeSelf != on)
        {
            part.SetActive(on);
            changed = true;
        }
    }

    /// <summary>Marks the panel's layout for a rebuild this tick even though no part changed shape.</summary>
    protected void Rebuilt() => changed = true;

    protected static void Tip(Component part, System.Func<(string Display, string Plain)?> fill)
    {
        if (part is Graphic graphic)
        {
            // Without a raycast target the hover never reaches the part and the tip never shows.
            graphic.raycastTarget = true;
        }

        GameTooltip.Attach(part.gameObject, fill);
    }

    /// <summary>Plain words as the source text and as the translated display.</summary>
    protected static void Tip(Component part, string topic, string text) => Tip(part, () => (topic, text));

    protected static void Tip(Component part, System.Func<Tooltip?> fill) =>
        Tip(part, () => fill() is { } tip ? Texts.Get(tip) : null);

    protected static void Tip(Component part, Tooltip tooltip) => Tip(part, () => tooltip);

    /// <summary>
    /// Empty text that a tip can still be attached to. <see cref="Tip(Component, System.Func{Tooltip?})"/> switches
    /// its raycast target on, so hovering the place hits and the tip shows.
    /// </summary>
    protected static Text Spot(JotunnWidgets ui, Transform parent, System.Func<Tooltip?> tooltip) =>
        Spot(ui, parent, () => tooltip() is { } tip ? Texts.Get(tip) : null);

    protected static Text Spot(JotunnWidgets ui, Transform parent, System.Func<(string Display, string Plain)?> tooltip)
    {
        var text = ui.Label(parent, "", 15, ui.Orange);
        // Text past the reserved lines is cut off rather than growing the row.
        text.verticalOverflow = VerticalWrapMode.Truncate;
        var layout = text.GetComponent<UnityEngine.UI.LayoutElement>();
        // Two lines of height are reserved even while empty, so the row does not jump when text
        // arrives.
        layout.minHeight = layout.preferredHeight = JotunnWidgets.LinesHeight(text, 2);
        // A preferred width of zero stops the text from widening its row.
        layout.preferredWidth = 0;
        Tip(text, tooltip);
        return text;
    }

    /// <summary>The outline a moved setting is marked with.</summary>
    protected static GameObject Flag(Component control) => JotunnWidgets.Frame((RectTransform)control.transform, Amber);

    /// <summary>Shows or hides a flag by whether this setting is on its default or moved off it.</summary>
    protected void Flagged(GameObject flag, RuleControls rule, PanelControl control) => Show(flag, rule.Messages.Flagged(control));

    /// <summary>An expanding gap in a row, so what is after it goes to the right edge instead of hugging the text.</summary>
    protected static void Spacer(Transform row)
    {
        var gap = new GameObject("Gap", typeof(RectTransform), typeof(LayoutElement));
        gap.transform.SetParent(row, false);
        var layout = gap.GetComponent<LayoutElement>();
        layout.flexibleWidth = 1f;
        layout.minWidth = 0f;
    }
}

/// <summary>The title row, the fold arrow, and the marks that say which integrations are running.</summary>
internal sealed class HeaderSection : PanelSection
{
    private static readonly Color Ok = new(0.5f, 0.83f, 0.5f);
    private static readonly Color Bad = new(0.94f, 0.42f, 0.36f);
    private static readonly Color Off = new(0.6f, 0.58f, 0.54f);
    private static readonly Color Caution = new(0.94f, 0.75f, 0.31f);

    internal Text Title { get; private set; } = null!;

    internal override string Name => "Header";

    internal override PanelPart Part => PanelPart.Header;

    private JotunnWidgets ui = null!;
    private RectTransform row = null!;
    private RectTransform arrow = null!;
    private TipFill? foldTip;
    /// <summary>
    /// The marks key last drawn. The row is rebuilt only when PanelMarks.Key gives a different one.
    /// </summary>
    private string key = "\0";

    internal override void Build(JotunnWidgets ui, RuleControls rule)
    {
        this.ui = ui;
        var header = ui.Row(Root!, 6f);

        var foldButton = ui.Button(header, "", rule.ToggleFold, 24f);
        var arrowPart = new GameObject("Arrow", typeof(RectTransform), typeof(Image));
        arrow = (RectTransform)arrowPart.transform;
        arrow.SetParent(foldButton.transform, false);
        arrow.anchorMin = arrow.anchorMax = arrow.pivot = new Vector2(0.5f, 0.5f);
        arrow.sizeDelta = new Vector2(12f, 12f);
        var chevron = arrowPart.GetComponent<Image>();
        chevron.sprite = PanelArt.Down;
        chevron.color = ui.Beige;
        // The arrow must not swallow the click meant for the fold button.
        chevron.raycastTarget = false;
        Tip(foldButton, () => PanelFold.ButtonTooltip(rule.Folded.Value));
        foldTip = foldButton.GetComponent<TipFill>();
        Title = ui.Label(header, "PRILERO", 21, ui.Orange);
        Tip(Title, PRILERO.Core.Messages.Tooltip.Of(
            Message.Of("prilero_panel_title_heading").With("version", "1.3.0"),
            Message.Of("prilero_panel_title_tip").With("name", "Yet Another Valheim Storage Organization System")));
        row = ui.Row(header, 4f);
        row.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleRight;
    }

    protected override void Refresh(RuleControls rule, RulePanelMode mode, bool structural)
    {
        // 90 degrees while folded, 0 unfolded. Approximately keeps float drift in the stored angle
        // from rewriting it every tick.
        var turned = rule.Folded.Value ? 90f : 0f;
        if (!Mathf.Approximately(arrow.localEulerAngles.z, turned))
        {
            arrow.localEulerAngles = new Vector3(0f, 0f, turned);
            // The fold button's tip reads differently folded and unfolded.
            foldTip?.Refresh();
        }

        var marks = rule.Marks();
        var same = PanelMarks.Key(marks);
        if (same == key)
        {
            return;
        }

        key = same;
        JotunnWidgets.Clear(row);
        // The marks are replaced outright, so the layout must be rebuilt even though no Set or
        // Show ran.
        Rebuilt();
        foreach (var mark in marks)
        {
            Mark(mark);
        }
    }

    private void Mark(IntegrationMark mark)
    {
        var dot = new GameObject("Mark " + mark.Kind, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        dot.transform.SetParent(row, false);
        var size = dot.GetComponent<LayoutElement>();
        size.minWidth = size.preferredWidth = size.minHeight = size.preferredHeight = 24f;

        var backing = dot.GetComponent<Image>();
        backing.sprite = PanelArt.Disc;
        backing.color = new Color(0f, 0f, 0f, 0.5f);

        var symbolObject = new GameObject("Symbol", typeof(RectTransform), typeof(Image));
        var symbolPart = (RectTransform)symbolObject.transform;
        symbolPart.SetParent(dot.transform, false);
        symbolPart.anchorMin = symbolPart.anchorMax = symbolPart.pivot = new Vector2(0.5f, 0.5f);
        symbolPart.sizeDelta = new Vector2(15f, 15f);
        var symbol = symbolObject.GetComponent<Image>();
        // Hovering must land on the dot, which carries the tooltip.
        symbol.raycastTarget = false;
        // States not listed here get a dash in the Off colour.
        symbol.sprite = mark.State switch
        {
            MarkState.Working => PanelArt.Check,
            MarkState.Limited or MarkState.Caution => PanelArt.Bang,
            MarkState.Broken => PanelArt.Cross,
            _ => PanelArt.Dash
        };
        symbol.color = mark.State switch
        {
            MarkState.Working => Ok,
            MarkState.Broken => Bad,
            MarkState.Limited or MarkState.Caution => Caution,
            _ => Off
        };

        var tip = mark.Tooltip;
        GameTooltip.Attach(dot, () => Texts.Get(tip));
    }
}

/// <summary>
/// The status strip: a tinted band with a line of text whose colours and words follow the rule's current state.
/// </summary>
internal sealed class StripSection : PanelSection
{
    private static readonly Color Tint = new(0.23f, 0.18f, 0.07f, 0.85f);
    private static readonly Color Quiet = new(0f, 0f, 0f, 0.12f);
    private static readonly Color Plain = new(0f, 0f, 0f, 0.19f);
    private static readonly Color LabelColor = new Color32(232, 176, 74, 255);

    internal override string Name => "Strip";

    internal override PanelPart Part => PanelPart.Strip;

    private JotunnWidgets ui = null!;
    private Image band = null!;
    private Text line = null!;
    private UnityEngine.UI.LayoutElement size = null!;
    /// <summary>
    /// Starts at zero so the Lines(2) call in Build always sets the height.
    /// </summary>
    private int lines;

    internal override void Build(JotunnWidgets ui, RuleControls rule)
    {
        this.ui = ui;
        var bandObject = new GameObject("Strip", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        bandObject.transform.SetParent(Root!, false);
        band = bandObject.GetComponent<Image>();
        band.color = Quiet;

        // Stretches to the panel, so every inset below is a distance from the panel edge rather than a width.
        size = bandObject.GetComponent<LayoutElement>();
        size.flexibleWidth = 1f;

        line = ui.Label(bandObject.transform, "", 15, ui.Faint);
        // Placed by its own anchors below, outside the band's layout.
        line.GetComponent<LayoutElement>().ignoreLayout = true;
        line.verticalOverflow = VerticalWrapMode.Overflow;
        line.alignment = TextAnchor.MiddleLeft;
        var rect = line.rectTransform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // Insets of 7 on each side and 1 top and bottom from the band's edges.
        rect.offsetMin = new Vector2(7f, 1f);
        rect.offsetMax = new Vector2(-7f, -1f);
        Lines(2);
        Tip(band, () => rule.Strip(rule.Mode).Tip);
    }

    private void Lines(int count)
    {
        if (lines == count)
        {
            return;
        }

        lines = count;
        // The 2 extra covers the 1-unit top and bottom insets. For a text line height h and two
        // lines, the band is 2h + 2.
        size.minHeight = size.preferredHeight = JotunnWidgets.LinesHeight(line, count) + 2f;
        Rebuilt();
    }

    protected override void Refresh(RuleControls rule, RulePanelMode mode, bool structural)
    {
        var strip = rule.Strip(mode);
        Lines(strip.Lines);

        var (tile, text) = strip.Kind switch
        {
            StripKind.Resting or StripKind.Subfolder => (Tint, Amber),
            StripKind.Picking => (Plain, ui.Orange),
            StripKind.Folded => (Quiet, rule.Folded.Value ? LabelColor : new Color(LabelColor.r, LabelColor.g, LabelColor.b, 0.7f)),
            _ => (Quiet, ui.Faint)
        };
        // Colours are compared first, like Set, so a settled strip writes nothing.
        if (band.color != tile)
        {
            band.color = tile;
        }

        if (line.color != text)
        {
            line.color = text;
        }

        // A ready label takes priority over the message. The result is empty when neither is set.
        var words = strip.Label ?? (strip.Text is { } message ? Texts.Plain(message) : "");
        if (strip.Kind == StripKind.Folded)
        {
            // In the folded kind, the rule's own label replaces the words when it has one.
            words = rule.Label() ?? words;
        }

        var width = line.rectTransform.rect.width;
        // Before the first layout pass the line has no width, so a fixed width stands in for
        // fitting.
        Set(line, JotunnWidgets.Fit(line, words, width > 0 ? width : 388f, strip.Lines));
    }
}
