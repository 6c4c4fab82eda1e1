/*
 * Builds and updates the rule part of a panel: a header row of undo, copy, paste and clear
 * buttons, a two-line area of rule chips, and a line of suggestion chips. Build must run first; it
 * creates the objects and caches the canvas groups, flags and containers that Refresh later reads.
 * Refresh takes the current mode, shows or hides the section, sets each button's visibility and
 * interactivity, and rebuilds the chip flow and the suggestion line only when a string key made
 * from their content changes. Chip placement is worked out by Core helpers from measured widths;
 * this class creates, positions, trims and destroys the Unity objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

using PRILERO.Core.Classification;
using PRILERO.Core.Interface;
using PRILERO.Core.Messages;

namespace PRILERO.Interface
{
        /// <summary>
        /// The rule controls: a row of undo, copy, paste and clear buttons over a flow of
        /// rule chips, and under those a line of suggestions.
        /// </summary>
        internal sealed class RuleSection : PanelSection
        {
                public RuleSection() {}

                internal override string Name
                {
                        get
                        {
                                return "Rule";
                        }
                }

                internal override PanelPart Part
                {
                        get
                        {
                                return PanelPart.Rule;
                        }
                }

                /// <summary>
                /// Backgrounds and glyph tints for chips by kind; Back is the default for every
                /// kind without its own entry in Chip's switch.
                /// </summary>
                private static readonly Color Back = new Color(0f, 0f, 0f, 0.32f);
                private static readonly Color AlwaysBack = new Color(0.12f, 0.24f, 0.12f, 0.6f);
                private static readonly Color NeverBack = new Color(0.3f, 0.1f, 0.08f, 0.6f);
                private static readonly Color AlwaysMark = new Color(0.5f, 0.85f, 0.5f);
                private static readonly Color NeverMark = new Color(0.94f, 0.42f, 0.36f);
                private static readonly Color CautionBack = new Color(0.23f, 0.18f, 0.07f, 0.85f);
                private static readonly Color SuggestBack = new Color(0.24f, 0.18f, 0.07f, 0.9f);
                /// <summary>
                /// Horizontal spacing between header buttons and between chips; it is also passed
                /// to the Core layout helpers so their arithmetic matches the placement here.
                /// </summary>
                private const float Gap = 4f;

                /// <summary>
                /// Kept from Build so that Flow and Suggest can create chips later, outside Build.
                /// </summary>
                private JotunnWidgets ui;

                private Button clear;
                private CanvasGroup clearShown;
                private CanvasGroup copyShown;
                private CanvasGroup pasteShown;
                private CanvasGroup undoShown;
                private GameObject undoFlag;
                private GameObject pasteFlag;
                private GameObject clearFlag;
                private GameObject suggestFlag;
                private RectTransform flow;
                private RectTransform area;
                /// <summary>
                /// Content key of the last chip flow. A real key is either empty (no chips) or
                /// contains ':', so it never equals this initial value, and the first Refresh that
                /// reaches the comparison always calls Flow.
                /// </summary>
                private string key = "\0";
                private RectTransform undoArrow;
                private RectTransform suggestions;
                /// <summary>
                /// Same idea for the suggestion line: a computed key is empty or contains '|', so
                /// the first Suggest always rebuilds.
                /// </summary>
                private string suggestedKey = "\0";
                private TipFill undoTip;
                /// <summary>
                /// Null until the first Refresh, so the arrow's orientation and tooltip are set on
                /// that first pass whether or not redo applies.
                /// </summary>
                private bool? redoShown;

                /// <summary>
                /// Creates the children in order under Root, and that order is their sibling order:
                /// header row, chip area, suggestion line. Nothing is filled in yet; visibility and
                /// content come from Refresh.
                /// </summary>
                internal override void Build(JotunnWidgets ui, RuleControls rule)
                {
                        this.ui = ui;

                        RectTransform row = ui.Row(Root, Gap);
                        Tip(ui.Label(row, Texts.Get("prilero_rule_heading"), 17, ui.Orange, false),
                                rule.LabelTooltip);
                        Spacer(row);

                        // no text, an arrow: it shows what it does, and like Clear it
                        // does it at once.
                        Button undo = ui.Button(row, "", rule.Undo, 30f);
                        GameObject arrow = new GameObject("Arrow", typeof(RectTransform), typeof(Image));
                        undoArrow = (RectTransform)arrow.transform;
                        // Centred 16x16 child of the button. Its raycastTarget is turned off so
                        // clicks fall through to the button; Refresh mirrors it for redo by
                        // flipping localScale.x.
                        undoArrow.SetParent(undo.transform, false);
                        undoArrow.pivot = undoArrow.anchorMin = undoArrow.anchorMax =
                                new Vector2(0.5f, 0.5f);
                        undoArrow.sizeDelta = new Vector2(16f, 16f);
                        Image picture = arrow.GetComponent<Image>();
                        picture.sprite = PanelArt.Undo;
                        picture.color = ui.Beige;
                        picture.raycastTarget = false;
                        Tip(undo, () => rule.UndoTooltip());
                        // Cached so Refresh can refresh the tooltip text when the arrow flips;
                        // Refresh calls it with a null check.
                        undoTip = undo.GetComponent<TipFill>();
                        undoShown = undo.gameObject.AddComponent<CanvasGroup>();
                        undoFlag = Flag(undo);

                        Button copy = ui.Button(row, Texts.Get("prilero_copy_button"), rule.CopyRule, 64f);
                        // The tooltip is a lambda, so CanCopy and HiddenParts are read when it is
                        // shown, not when it is built.
                        Tip(copy, () => Core.Interface.RuleCopy.CopyTooltip(rule.CanCopy,
                                rule.HiddenParts));
                        copyShown = copy.gameObject.AddComponent<CanvasGroup>();

                        Button paste = ui.Button(row, Texts.Get("prilero_copy_paste_button"), rule.PasteRule, 64f);
                        Tip(paste, () => Core.Interface.RuleCopy.PasteTooltip(rule.Copied,
                                rule.Mode == RulePanelMode.Edit, rule.Stored));
                        pasteShown = paste.gameObject.AddComponent<CanvasGroup>();
                        pasteFlag = Flag(paste);

                        Message clearLabel = Message.Of("prilero_rule_clear");
                        // The same Message drives the label and the tooltip heading, so the two
                        // stay in step.
                        clear = ui.Button(row, Texts.Get(clearLabel), rule.ClearRule, 120f);
                        Tip(clear, Tooltip.Of(clearLabel, Message.Of("prilero_rule_clear_tip")));
                        clearShown = clear.gameObject.AddComponent<CanvasGroup>();
                        clearFlag = Flag(clear);

                        GameObject wrapper = new GameObject("Chips", typeof(RectTransform),
                                typeof(LayoutElement));
                        wrapper.transform.SetParent(Root, false);
                        area = (RectTransform)wrapper.transform;
                        LayoutElement height = wrapper.GetComponent<LayoutElement>();
                        height.flexibleWidth = 1f;
                        // Fixed 52 high: two chip rows 24 high, placed 28 apart by Place (24 + 28
                        // = 52).
                        height.minHeight = height.preferredHeight = 52f;

                        // A transparent, full-size image parented before the flow, so later
                        // siblings (the chips) sit above it. Hovering empty space in the area
                        // still shows the label tooltip, while a chip with its own tooltip takes
                        // the hover.
                        GameObject labelTip = new GameObject("Label tooltip", typeof(RectTransform),
                                typeof(Image));
                        Stretch((RectTransform)labelTip.transform, area);
                        Image labelHover = labelTip.GetComponent<Image>();
                        labelHover.color = Color.clear;
                        Tip(labelHover, rule.LabelTooltip);

                        GameObject flowObject = new GameObject("Flow",
                                typeof(RectTransform));
                        flow = (RectTransform)flowObject.transform;
                        Stretch(flow, area);

                        GameObject latest = new GameObject("Suggestions", typeof(RectTransform),
                                typeof(LayoutElement));
                        latest.transform.SetParent(Root, false);
                        suggestions = (RectTransform)latest.transform;
                        LayoutElement line = latest.GetComponent<LayoutElement>();
                        line.flexibleWidth = 1f;
                        line.minHeight = line.preferredHeight = 52f;
                        suggestFlag = Flag(suggestions);
                }

                /// <summary>
                /// Parents rect under parent, then anchors it to all four edges with zero offsets
                /// so it fills the parent exactly.
                /// </summary>
                private static void Stretch(RectTransform rect, Transform parent)
                {
                        rect.SetParent(parent, false);
                        rect.anchorMin = Vector2.zero;
                        rect.anchorMax = Vector2.one;
                        rect.offsetMin = rect.offsetMax = Vector2.zero;
                }

                /// <summary>
                /// Three states: hidden (alpha 0, no raycasts), shown but off (alpha 0.45, raycasts
                /// blocked but not interactable), and shown and on (alpha 1, interactable). Each
                /// property is written only when it differs, so calling this on every Refresh
                /// leaves unchanged groups alone.
                /// </summary>
                private static void Enable(CanvasGroup group, bool shown, bool on)
                {
                        float alpha = shown ? on ? 1f : 0.45f : 0f;
                        if (group.alpha != alpha)
                                group.alpha = alpha;
                        bool active = shown && on;
                        if (group.interactable != active)
                                group.interactable = active;
                        if (group.blocksRaycasts != shown)
                                group.blocksRaycasts = shown;
                }

                /// <summary>
                /// Rebuilds the suggestion line when what it suggests has changed: a category
                /// chip, a chip accepting the missed items, and a dismiss chip.
                /// </summary>
                private void Suggest(RuleControls rule)
                {
                        // The key covers the suggestion signature, the resolved category name,
                        // Texts.Generation and Stored, so a change in any of them rebuilds the
                        // line. When nothing is suggested the key is empty and the line is cleared
                        // once.
                        RuleSuggestions want = rule.Suggestions();
                        ClassificationTaxonomy categories = Plugin.Instance.RuleTaxonomy;
                        string name = want.Category == null
                                ? ""
                                : RuleControls.CategoryName(categories, want.Category);
                        string next = want.Any
                                ? want.Signature + "|" + name + "|" + Texts.Generation + "|" + rule.Stored
                                : "";
                        if (next == suggestedKey)
                                return;
                        suggestedKey = next;
                        // Cleared before the early return, so when suggestions go from some to
                        // none the old chips are removed.
                        JotunnWidgets.Clear(suggestions, suggestFlag);
                        Rebuilt();
                        if (!want.Any)
                                return;

                        // Line width shared with Flow; the dismiss chip is right-aligned against
                        // it.
                        const float Limit = 402f;
                        RectTransform setChip = null;
                        RectTransform itemsChip = null;
                        float setWidth = 0f;
                        float itemsWidth = 0f;

                        // Copied into locals so each click lambda captures the values of this
                        // build, not whatever the next want holds.
                        string category = want.Category;
                        if (category != null)
                        {
                                setChip = SuggestChip(Texts.Get(RuleSuggestion.SetText(name)),
                                        PanelArt.Sparkle, ui.Orange,
                                        RuleSuggestion.SetTip(name, want.Stacks, want.Total),
                                        () => rule.SuggestCategory(category), out setWidth);
                        }
                        if (want.Missed.Count > 0)
                        {
                                var items = want.Missed;
                                var names = items.Select(x => Texts.Escape(RuleControls.ItemName(x)))
                                        .ToList();
                                itemsChip = SuggestChip(Texts.Get(RuleSuggestion.AlwaysText),
                                        PanelArt.Check, AlwaysMark,
                                        RuleSuggestion.AlwaysTip(names, rule.Stored),
                                        () => rule.AcceptContents(items), out itemsWidth);
                        }
                        string signature = want.Signature;
                        RectTransform dismiss = SuggestChip("", PanelArt.Cross, ui.Faint,
                                RuleSuggestion.DismissTip, () => rule.DismissSuggestions(signature),
                                out float dismissWidth);

                        // RuleSuggestion.Rows gets the three measured widths and returns a trim
                        // width for the set and items chips plus a row count. The set chip stays
                        // at the origin, the items chip is pushed down that many 28-unit rows, and
                        // the dismiss chip sits at the right end of the top row.
                        var (setCut, itemsCut, rows) = RuleSuggestion.Rows(setWidth, itemsWidth, dismissWidth,
                                Limit, Gap);
                        if (setChip != null)
                                Cut(setChip, setCut);
                        if (itemsChip != null)
                        {
                                Cut(itemsChip, itemsCut);
                                itemsChip.anchoredPosition = new Vector2(0, -rows * 28f);
                        }
                        // Example: with a dismiss width of 30, its x is 402 - 30 = 372.
                        dismiss.anchoredPosition = new Vector2(Limit - dismissWidth, 0);
                }

                /// <summary>Builds one suggestion line's chip, accepted by its own button.</summary>
                private RectTransform SuggestChip(string text, Sprite icon, Color tint, Tooltip tip,
                        Action click, out float width)
                {
                        // Built by ui.Chip, then turned into a button over its background image.
                        // Raycasting is switched on so the image can take clicks, and the label is
                        // recoloured orange when one exists. Every chip starts at the origin;
                        // Suggest moves the ones that need it.
                        RectTransform rect = ui.Chip(suggestions, text, SuggestBack, icon, tint,
                                out width);
                        Text label = rect.GetComponentInChildren<Text>();
                        if (label) label.color = ui.Orange;
                        Image back = rect.GetComponent<Image>();
                        back.raycastTarget = true;
                        Button button = rect.gameObject.AddComponent<Button>();
                        button.targetGraphic = back;
                        button.onClick.AddListener(() => click());
                        Tip(back, tip);
                        rect.anchoredPosition = Vector2.zero;
                        return rect;
                }

                /// <summary>
                /// Only shrinks: a chip already at or under width is left alone. Otherwise the box
                /// is set to width x 24 and the label is fitted to one line of width - 32 units, at
                /// least 1. For example, width 200 leaves 168 for text.
                /// </summary>
                private static void Cut(RectTransform chip, float width)
                {
                        if (Mathf.Approximately(chip.sizeDelta.x, width) || chip.sizeDelta.x <= width)
                                return;
                        chip.sizeDelta = new Vector2(width, 24f);
                        Text label = chip.GetComponentInChildren<Text>();
                        if (!label)
                                return;
                        label.horizontalOverflow = HorizontalWrapMode.Wrap;
                        label.text = JotunnWidgets.Fit(label, label.text,
                                Mathf.Max(1f, width - 16f * 1.5f - 8f), 1);
                }

                /// <summary>
                /// Fills the flow from the Core's chips: measured, wrapped, and folded into a
                /// counted chip where two lines aren't enough. A chip whose tooltip is rule copy
                /// carries it; one without shows none.
                /// </summary>
                private void Flow(IReadOnlyList<RuleChip> chips)
                {
                        // The old chips are cleared before any new ones are built; the caller has
                        // already checked that the key changed.
                        JotunnWidgets.Clear(flow, null);
                        Rebuilt();

                        const float Limit = 402f;
                        List<(RectTransform rect, float size)> built = new List<(RectTransform rect, float size)>();

                        // Chips are built until the running total passes two full lines (804).
                        // Each chip counts at most 402 plus the gap. With 300-wide chips the total
                        // runs 304, 608, 912, so building stops after the third, and chips never
                        // built can only be counted by the folded chip.
                        float capped = 2f * Limit;
                        float used = 0f;
                        foreach (RuleChip chip in chips)
                        {
                                if (used > capped) break; // enough to fold the rest
                                RectTransform rect = Chip(chip, out float width);
                                built.Add((rect, width));
                                used += Mathf.Min(width, Limit) + Gap;
                        }

                        // RuleChips.Fit receives the measured sizes and a callback that measures a
                        // folded chip for a given count. It returns how many chips stay, each kept
                        // chip's x and line, and where a folded chip goes, if one is needed.
                        int shown = RuleChips.Fit(built.Select(x => x.size).ToList(), Limit, Gap,
                                n => { float measured; RectTransform extra = Chip(
                                        RuleChips.Folded(n), out measured);
                                // The measuring chip is deactivated as well as destroyed. Unity's
                                // Destroy takes effect later, and deactivating keeps the chip from
                                // showing in the meantime.
                                UnityEngine.Object.Destroy(extra.gameObject);
                                extra.gameObject.SetActive(false); return measured; },
                                out var whole, out var folded);

                        for (int i = 0; i < built.Count; i++)
                        {
                                // Built chips past the fitted count are hidden and destroyed the
                                // same way.
                                if (i >= shown)
                                {
                                        built[i].rect.gameObject.SetActive(false);
                                        UnityEngine.Object.Destroy(built[i].rect.gameObject);
                                        continue;
                                }
                                // Width is capped at the line limit, so a very long chip fills one
                                // line instead of running past it.
                                Place(built[i].rect, Mathf.Min(built[i].size, Limit), whole[i]);
                        }
                        // The remainder is named by its own chip, owning its own tooltip.
                        if (folded.HasValue)
                                Place(Chip(RuleChips.Folded(chips, shown), out float count),
                                        Mathf.Min(count, Limit), folded.Value);
                }

                /// <summary>The chip's text, localized where it says a message.</summary>
                internal static string ChipText(RuleChip chip)
                {
                        // A chip with no message shows its Name as is. A localized Category or
                        // Filter text is passed through RuleChips.Cut; other kinds show their full
                        // localized text.
                        Message said = chip.Said;
                        if (said is null)
                                return chip.Name;
                        string text = Texts.Get(said);
                        return chip.Kind is ChipKind.Category or ChipKind.Filter ? RuleChips.Cut(text) : text;
                }

                /// <summary>Builds one box, tinted by the part's meaning: amber for a caution.</summary>
                private RectTransform Chip(RuleChip chip, out float size)
                {
                        // Picks background, glyph and glyph tint by kind. Any kind not listed gets
                        // the default background and no glyph.
                        var kind = chip.Kind;
                        // Only Always and Never carry a glyph; Caution and all the others show
                        // text alone.
                        var (back, glyph, mark) = kind switch
                        {
                                ChipKind.Always => (AlwaysBack, PanelArt.Check, AlwaysMark),
                                ChipKind.Never => (NeverBack, PanelArt.Cross, NeverMark),
                                ChipKind.Caution => (CautionBack, null, Color.white),
                                _ => (Back, null, Color.white),
                        };
                        RectTransform rect = ui.Chip(flow, ChipText(chip), back, glyph,
                                mark, out size);
                        Text label = rect.GetComponentInChildren<Text>();
                        // Only these four kinds change the label colour: orange for Category and
                        // Filter, Amber for Caution, faint for Note. Always, Never and any other
                        // kind keep the colour ui.Chip gave them.
                        if (kind is ChipKind.Category or ChipKind.Filter or ChipKind.Note
                                or ChipKind.Caution)
                                label.color = kind is ChipKind.Category or ChipKind.Filter ? ui.Orange
                                        : kind == ChipKind.Caution ? Amber : ui.Faint;
                        // The tooltip goes on the chip's background image, and only when Tip holds
                        // a Tooltip.
                        if (chip.Tip is Tooltip tip)
                                Tip(rect.GetComponent<Image>(), tip);
                        return rect;
                }

                private static void Place(RectTransform rect, float size, (float x, int line) at)
                {
                        rect.sizeDelta = new Vector2(size, 24f);
                        rect.anchoredPosition = new Vector2(at.x, -at.line * 28f);
                }

                protected override void Refresh(RuleControls rule, RulePanelMode mode,
                        bool structural)
                {
                        // shown is true for Edit and ReadOnly. revert is true for Edit, or for
                        // Unreadable when rule.Owner() holds, so an owner can still undo or clear
                        // a rule the panel cannot show. The section is hidden only when neither is
                        // true.
                        bool edit = mode == RulePanelMode.Edit;
                        bool shown = edit || mode == RulePanelMode.ReadOnly;
                        bool revert = edit || (mode == RulePanelMode.Unreadable && rule.Owner());
                        Show(Root, shown || revert);
                        if (!shown && !revert)
                                return;
                        // Clear appears in Unreadable for the owner, and in Edit only for a
                        // stored, non-automatic rule. In ReadOnly revert is false, so Clear is
                        // hidden.
                        bool replaceable = revert && (!edit || rule.Stored && !rule.Automatic);
                        // Clear uses only two states, fully shown or fully hidden, with no dimmed
                        // state. It is keyed on interactable, which is written together with alpha
                        // and blocksRaycasts.
                        if (clearShown.interactable != replaceable)
                        {
                                clearShown.alpha = replaceable ? 1f : 0f;
                                clearShown.blocksRaycasts = clearShown.interactable = replaceable;
                        }
                        // One arrow: pointing back where there is a step back, mirrored where
                        // the next step is redo.
                        Core.Interface.RuleUndo step = rule.UndoRecord;
                        // Undo is visible whenever the section is, but works only when revert
                        // holds and an undo record exists.
                        Enable(undoShown, shown || revert, revert && step != null);
                        bool redo = step?.Redo ?? false;
                        // The arrow is flipped and its tooltip refreshed only when the redo state
                        // changes, or on the first pass, since redoShown starts as null.
                        if (redoShown != redo)
                        {
                                redoShown = redo;
                                undoArrow.localScale = new Vector3(redo ? -1f : 1f, 1f, 1f);
                                undoTip?.Refresh();
                        }
                        Enable(copyShown, shown, rule.CanCopy);
                        // Paste works only in Edit with something copied; in ReadOnly it is
                        // visible but dimmed.
                        Enable(pasteShown, shown, edit && rule.Copied != null);
                        Flagged(undoFlag, rule, PanelControl.Undo);
                        Flagged(pasteFlag, rule, PanelControl.Paste);
                        Flagged(clearFlag, rule, PanelControl.Clear);
                        Show(area, shown);
                        Show(suggestions, shown);
                        Flagged(suggestFlag, rule, PanelControl.Suggestions);
                        // In revert-only mode the chip list is empty, so the key becomes empty and
                        // any chips left from an earlier mode are cleared.
                        IReadOnlyList<RuleChip> chips = shown ? rule.Chips(Plugin.Instance.RuleTaxonomy)
                                : Array.Empty<RuleChip>();

                        // The key joins each chip's kind and displayed text, so a change in
                        // language or in text alone also triggers a rebuild.
                        string next = string.Join("\n", chips.Select(x => x.Kind + ":" + ChipText(x)));
                        if (next != key)
                        {
                                key = next;
                                Flow(chips);
                        }
                        // Suggestions are rebuilt only in modes that show the rule. In revert-only
                        // mode the line is hidden but not cleared.
                        if (shown)
                                Suggest(rule);
                }
        }
}
