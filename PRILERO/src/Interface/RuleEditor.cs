/*
 * Builds and refreshes four parts of a chest's rule panel: the Edit tabs with the category tree
 * and item grid, the filter list, the ten-level priority bar, and the clean-up controls. Each
 * section's Build creates its widgets once and stores them in fields, so Build must run before
 * Refresh. Refresh hides the section outside Edit mode and otherwise redraws from the RuleControls
 * it is given. Costly parts (ignored list, category tree, item grid, filter list, priority bar)
 * are rebuilt only when a cached key or revision differs from the last one drawn. Other refreshes
 * only update text, colours and checkbox states.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using PRILERO.Cleanup;
using PRILERO.Configuration;
using PRILERO.Core;
using PRILERO.Core.Classification;
using PRILERO.Core.Interface;
using PRILERO.Transfers;
using Button = UnityEngine.UI.Button;
using Toggle = UnityEngine.UI.Toggle;

namespace PRILERO.Interface;

/// <summary>The Edit panel: tabs for categories, items and filters, with the category tree and the item grid.</summary>
internal sealed class PickerSection : PanelSection
{
	private const float Search = 30;
	private const float Spacing = 2;
	/// <summary>
	/// Height of both the category scroll list and the item grid.
	/// </summary>
	private const float Grid = 300;
	/// <summary>
	/// Matches Search + Spacing + Grid (30 + 2 + 300 = 332), so a search field above a 300-high
	/// list fills the body; FilterSection sizes its list to the same height.
	/// </summary>
	internal const float BodyHeight = 332;
	private const int Indent = 18;
	private const float ExpanderWidth = 24;

	private JotunnWidgets ui = null!;
	private Button categories = null!;
	private Button items = null!;
	private Button filters = null!;
	private RectTransform unknown = null!;
	private RectTransform tree = null!;
	private RectTransform categoryPart = null!;
	private RectTransform itemPart = null!;
	private Text status = null!;
	private Text gridEmpty = null!;
	private SearchBox search = null!;
	private SearchBox itemSearch = null!;
	private ItemGridView grid = null!;
	/// <summary>
	/// Computed keys always contain '|', so "\0" never equals one and the first refresh in Edit
	/// mode always builds the ignored list.
	/// </summary>
	private string unknownKey = "\0";
	private string treeKey = "\0";
	/// <summary>
	/// -1 means no grid has been drawn; it is set back to -1 whenever the Items tab is hidden.
	/// </summary>
	private int gridShown = -1;

	internal RectTransform Body { get; private set; } = null!;

	internal override string Name => "Picker";

	internal override void Build(JotunnWidgets ui, RuleControls rule)
	{
		this.ui = ui;
		ui.Label(Root, "Edit", 17, ui.Orange);
		RectTransform tabs = ui.Row(Root, 4);
		categories = ui.Button(tabs, "Categories", rule.ShowCategories);
		Tip(categories, "Categories",
			"Tick the kinds of item this chest takes. Search finds categories and items, and lights up nearby chests that take them.");
		items = ui.Button(tabs, "Items", rule.ShowItems);
		Tip(items, "Items",
			"Every item the rule takes. Click an icon to make it Always here, then Never here, then clear. Dimmed icons are not taken; "
			+ "an amber one is taken by the rule, but AzuAutoStore's config keeps it out of this chest type. Search adds any item.");
		filters = ui.Button(tabs, "Filters", rule.ShowFilters);
		Tip(filters, "Filters",
			"Narrow the ticked categories. An item must match every filter that has a ticked value; values within one filter are alternatives. Rarity, upgrade level, damaged and crafter are checked on each stack.");
		unknown = ui.Column(Root, "Ignored categories", Spacing);
		Body = ui.Column(Root, "Body", Spacing);
		// One editing tab at a time shares a body of fixed height.
		LayoutElement body = Body.gameObject.AddComponent<LayoutElement>();
		// Equal minimum and preferred heights keep the panel from changing size when the tabs swap
		// content.
		body.minHeight = body.preferredHeight = BodyHeight;

		categoryPart = ui.Column(Body, "Categories", Spacing);
		search = ui.Search(categoryPart, "Search categories and items…", rule.SearchFor);
		Tip(search.Field, "Search",
			"Search category and item names. The tree shows only what matches; point at a row to light up the nearby chests that take it.");
		tree = ui.ScrollList(categoryPart, Grid);

		itemPart = ui.Column(Body, "Items", Spacing);
		itemSearch = ui.Search(itemPart, "Search all items…", rule.SearchItems);
		Tip(itemSearch.Field, "Search",
			"Search every item. Matching items show in the grid; the nearby chests that take them light up.");
		grid = new ItemGridView(ui, itemPart, Grid, rule.CycleMark, rule.GridIcon, rule.GridTooltip,
			rule.KeptOut);
		gridEmpty = ui.Label(grid.Frame,
			"Nothing here yet: tick categories, or search to add items.", 15, ui.Faint);
		// ignoreLayout takes the message out of the grid's layout, so it overlays the frame,
		// stretched to it with 16 units of inset on each side.
		gridEmpty.GetComponent<LayoutElement>().ignoreLayout = true;
		gridEmpty.alignment = TextAnchor.MiddleCenter;
		RectTransform emptyRect = gridEmpty.rectTransform;
		emptyRect.anchorMin = Vector2.zero;
		emptyRect.anchorMax = Vector2.one;
		emptyRect.offsetMin = new Vector2(16, 0);
		emptyRect.offsetMax = new Vector2(-16, 0);

		// A message for the tab wins the line's tooltip over the highlight's.
		status = Spot(ui, Root, () => Whole(rule, MessageSpot.Tab)() ?? rule.HighlightTooltip());
		status.color = ui.Faint;
	}

	protected override void Refresh(RuleControls rule, RulePanelMode mode, bool structural)
	{
		// The section is hidden before the early return, so leaving Edit mode leaves nothing stale
		// on screen.
		Show(Root, mode == RulePanelMode.Edit);
		if (mode != RulePanelMode.Edit) return;

		Tab(categories, rule.PickingCategories);
		Tab(items, rule.PickingItems);
		Tab(filters, rule.PickingFilters);

		// The ignored-category list depends only on the rule, so it is rebuilt only when those parts change.
		string unkKey = string.Join("\n", rule.Unknown) + "|" + string.Join("\n", rule.UnknownFilters) + "|"
		                + string.Join("\n", rule.UnknownFilterValues.Select(x => x.Item1 + "=" + x.Item2)) + "|"
		                + rule.HiddenParts;
		// The lists are joined with "\n" and separated by "|", so any change to them or to the
		// hidden count gives a new key. For example, one ignored category "a" with nothing else
		// and no hidden parts gives "a|||0".
		if (unkKey != unknownKey)
		{
			unknownKey = unkKey;
			Unknown(rule);
		}

		Show(categoryPart, rule.PickingCategories);
		Show(itemPart, rule.PickingItems);

		// This local holds the highlight text; the status field is reached through this.status
		// further down.
		string status = "";
		if (rule.PickingCategories)
		{
			// The field follows the rule's query only while it isn't being typed in.
			if (!search.Field.isFocused && search.Field.text != rule.Typed)
				search.Field.SetTextWithoutNotify(rule.Typed);
			// Rebuilt() is called when search.Refresh() returns true, as it is after every
			// clear-and-refill here.
			if (search.Refresh()) Rebuilt();
			ClassificationTaxonomy taxonomy = Plugin.Instance!.RuleTaxonomy;
			// RuntimeHelpers.GetHashCode is the reference identity hash, so a new taxonomy object
			// forces a rebuild even when both revisions are unchanged.
			string treeNow = rule.Revision + "|" + rule.SearchRevision + "|"
			                 + Plugin.Instance!.ClassificationEvidenceReady + "|"
			                 + RuntimeHelpers.GetHashCode(taxonomy);
			if (treeNow != treeKey)
			{
				treeKey = treeNow;
				Tree(rule, taxonomy);
			}

			// "Nothing found." appears only while a search is active with zero hits; otherwise the
			// highlight status is used.
			status = rule.Search.Active && rule.Search.Hits.Count == 0 ? "Nothing found." : rule.HighlightStatus();
		}
		else
		{
			// Resetting the key makes the tree rebuild when the Categories tab is shown again.
			treeKey = "\0";
		}

		if (!rule.PickingItems)
		{
			gridShown = -1;
			// While the grid is hidden, the rule is given null in place of a hovered tile.
			rule.GridPointer(null);
		}
		else
		{
			// Follow the rule while the caret is elsewhere.
			if (!itemSearch.Field.isFocused && itemSearch.Field.text != rule.GridQuery)
				itemSearch.Field.SetTextWithoutNotify(rule.GridQuery);
			if (itemSearch.Refresh()) Rebuilt();
			IReadOnlyList<GridEntry> entries = rule.GridEntries();
			// The hovered tile is passed on every refresh, whether or not the grid is rebuilt.
			rule.GridPointer(grid.Hovered);
			// A query of only spaces counts as empty and leaves the status blank.
			status = rule.GridQuery.Trim().Length != 0 ? rule.HighlightStatus() : "";
			// The grid is rebuilt only when the rule's grid changed; otherwise its tiles are refreshed in place.
			if (gridShown != rule.GridRevision)
			{
				gridShown = rule.GridRevision;
				grid.Set(entries, RuleControls.GridTitle);
			}
			else
				grid.Refresh();
			// The empty-grid message shows only when the rule yields zero entries.
			Show(gridEmpty, entries.Count == 0);
		}

		// The status line shows the tab's message when there is one, else the highlight status.
		if (rule.Messages.At(MessageSpot.Tab).Length != 0)
			Say(this.status, rule, MessageSpot.Tab, Amber, ui.Faint);
		else
		{
			// Say is given Amber as well as Faint, so the colour is set back to Faint before the
			// plain status is written.
			if (this.status.color != ui.Faint)
				this.status.color = ui.Faint;
			Set(this.status, status);
		}
	}

	/// <summary>An editing tab's header, lit while it is the one the body below shows.</summary>
	private void Tab(Button tab, bool active)
	{
		// Passing true also finds the label when it sits on an inactive child.
		Text? text = tab.GetComponentInChildren<Text>(true);
		Color want = active ? Color.white : ui.Orange;
		// Unity's bool conversion on text skips tabs that have no label.
		if (text && text.color != want) text.color = want;
	}

	private void Unknown(RuleControls rule)
	{
		// The whole list is cleared and refilled each time the key changes.
		JotunnWidgets.Clear(unknown);
		Rebuilt();
		foreach (string id in rule.Unknown)
		{
			RectTransform row = ui.Row(unknown, 4);
			ui.Label(row, "Ignored category '" + id + "' (removed or from another version)", 15);
			ui.Button(row, "Remove", () => rule.RemoveUnknown(id), 80);
		}
		// Filters as well as categories: a rule other versions or add-ons wrote can carry both at once.
		foreach (string dimension in rule.UnknownFilters)
		{
			RectTransform row = ui.Row(unknown, 4);
			ui.Label(row, "Ignored filter '" + dimension + "' (another version or add-on; takes nothing)", 15);
			string id = dimension;
			ui.Button(row, "Remove", () => rule.RemoveFilter(id), 80);
		}
		foreach ((string dimension, string value) in rule.UnknownFilterValues)
		{
			RectTransform row = ui.Row(unknown, 4);
			ui.Label(row, "Ignored filter value '" + dimension + ": " + value + "' (another version; takes nothing)", 15);
			string d = dimension;
			string v = value;
			ui.Button(row, "Remove", () => rule.RemoveFilterValue(d, v), 80);
		}

		// Parts this version can't show are counted, so the rule doesn't read as empty.
		if (rule.HiddenParts != 0)
			ui.Label(ui.Row(unknown, 4), rule.HiddenParts == 1
				? "This rule has 1 more part this version can't show or edit. It is kept; Clear rule removes it."
				: string.Format("This rule has {0} more parts this version can't show or edit. They are kept; Clear rule removes them.",
					rule.HiddenParts), 15);
		// The block shows only when the four counts sum to non-zero. For example, one ignored
		// category plus two hidden parts gives 3, so it shows.
		Show(unknown, rule.Unknown.Count + rule.UnknownFilters.Count + rule.UnknownFilterValues.Count
		              + rule.HiddenParts != 0);
	}

	private void Tree(RuleControls rule, ClassificationTaxonomy taxonomy)
	{
		// The tree is cleared and rebuilt in full; rows are never updated in place.
		JotunnWidgets.Clear(tree);
		Rebuilt();
		CategorySearchResult result = rule.Search;
		foreach (CategoryTreeRow row in rule.CategoryRows(taxonomy))
		{
			RectTransform line = ui.Row(tree, Spacing);
			// Each depth step indents by 18; a row at depth 2 gets 36 units of space before its
			// expander.
			if (row.Depth > 0) ui.Space(line, row.Depth * Indent);
			string id = row.Id;
			// open is captured when the row is built, so Fold gets the state the row showed when
			// clicked.
			bool open = row.Expanded;
			// A row without children gets a gap as wide as the expander, so the names line up.
			if (row.HasChildren) ui.Button(line, open ? "−" : "+", () => rule.Fold(id, open), ExpanderWidth);
			else ui.Space(line, ExpanderWidth);
			(CheckboxState shown, bool inherited) = CategoryCheckbox.Of(row.State);
			// on is true only when this category itself is a search hit, not just something under
			// it.
			bool on = result.Hits.Contains(id);
			TriStateToggle check = ui.Check(line, row.Name, () => rule.ToggleCategory(taxonomy, id));
			check.Set(shown, inherited, on);
			if (result.Active)
			{
				IReadOnlyList<string> hits = result.Names(id);
				// The matching names follow the category's own, shortened until they fit the row.
				if (hits.Count != 0)
				{
					Text? label = check.Label;
					if (label is not null)
					{
						// Room left for the label after indent, expander, spacing and 26 units
						// more. At depth 1 that is 380 − 18 − 24 − 2 − 26 = 310.
						float width = 380 - row.Depth * Indent - ExpanderWidth - Spacing - 26;
						string note = "";
						// Tries note levels 2, then 1, then 0, and stops at the first that fits.
						// If none fits, the level 0 note is kept anyway.
						for (int level = 2; level >= 0; level--)
						{
							note = " · " + CategorySearch.Note(hits, level);
							if (JotunnWidgets.LineWidth(label, row.Name + note) <= width) break;
						}
						// Angle brackets are swapped out first so rich text doesn't read them as tags.
						label.supportRichText = true;
						label.text = Plain(row.Name) + "<color=#A0957F>" + Plain(note) + "</color>";
					}
				}
				// With hits, the tooltip lists them. If the row is only a hit itself, no extra
				// line is added. Otherwise it explains that a descendant matched.
				Tip(check.Root.GetComponent<Toggle>(), row.Name,
					(hits.Count != 0
						 ? "Has " + string.Join(", ", hits) + ".\n"
						 : on ? "" : "Shown because something under it matches.\n")
					+ "Tick to take the whole category. Point at a row to light up the nearby chests that take it.");
				// Pointer reports are attached only while a search is active. They send the row id
				// and the lit flag to the rule.
				check.Root.AddComponent<PointerReport>().Changed = lit => rule.RowPointer(id, lit);
			}
		}
	}

	/// <summary>Text with its angle brackets shown instead of read as rich-text tags.</summary>
	private static string Plain(string text) => text.Replace("<", "‹").Replace(">", "›");
}

/// <summary>Filters: the dimensions that apply to the ticked categories, their values, and which ticked
/// values none of these items has.</summary>
internal sealed class FilterSection : PanelSection
{
	/// <summary>
	/// Width of each value checkbox; values are laid out three per row.
	/// </summary>
	private const float Cell = 112;
	private const float StarSize = 18;
	private static readonly Color LevelOn = new(0.45f, 0.32f, 0.12f, 0.95f);
	private static readonly Color LevelOff = new(0, 0, 0, 0.35f);

	private JotunnWidgets ui = null!;
	/// <summary>
	/// Same "\0" convention as PickerSection: reset on hide, so the list rebuilds when shown again.
	/// </summary>
	private string key = "\0";
	private RectTransform list = null!;

	internal override string Name => "Filters";

	internal override void Build(JotunnWidgets ui, RuleControls rule)
	{
		this.ui = ui;
		list = ui.ScrollList(Root, PickerSection.BodyHeight);
	}

	protected override void Refresh(RuleControls rule, RulePanelMode mode, bool structural)
	{
		bool shown = mode == RulePanelMode.Edit && rule.PickingFilters;
		Show(Root, shown);
		if (!shown)
		{
			key = "\0";
			return;
		}

		IReadOnlyList<FilterChoice> options = rule.FilterOptions();
		// The key joins the rule revision with the options list's reference identity. A new list
		// instance rebuilds even when its contents are the same.
		string now = rule.Revision + "|" + RuntimeHelpers.GetHashCode(options);
		if (now == key) return;
		key = now;

		JotunnWidgets.Clear(list);
		Rebuilt();

		// The message is added above an otherwise empty list; the loop below then adds nothing.
		if (options.Count == 0)
			ui.Label(list, "No filter applies to these categories.", 15, ui.Faint);

		foreach (FilterChoice choice in options)
		{
			string dimension = choice.Dimension;
			// Dimensions in InstanceDimensions get an extra tooltip line saying they are checked
			// on each stack.
			Tip(ui.Label(list,
					RuleText.FilterName(dimension)
					+ (choice.Applies ? "" : " (doesn't apply to these categories)"), 15,
					choice.Applies ? ui.Orange : ui.Faint), RuleText.FilterName(dimension),
				"Tick values to narrow the ticked categories. Values within one filter are alternatives; an item must "
				+ "match every filter that has a ticked value." + (ClassificationFilters.InstanceDimensions.Contains(dimension)
					? " Checked on each stack as it moves."
					: ""));
			// ticked stays null when the rule has nothing saved for this dimension; the checks
			// below treat that as nothing ticked.
			rule.Filters.TryGetValue(dimension, out SortedSet<string>? ticked);
			// Quality gets star swatches only when it applies; otherwise it falls through to plain
			// checkboxes like any other dimension.
			if (dimension == "quality" && choice.Applies)
			{
				Levels(rule, choice, ticked);
				continue;
			}

			RectTransform? row = null;
			for (int i = 0; i < choice.Values.Count; i++)
			{
				// A new row starts at i = 0, 3, 6 and so on; seven values make three rows of 3, 3
				// and 1.
				if (i % 3 == 0) row = ui.Row(list, 2);
				string value = choice.Values[i];
				string dim = dimension;
				// Values of a dimension without a fixed value list get an open name; the rest are named from the list.
				string label = value != "unknown" && ClassificationFilters.Values(dimension) == null
					? RuleControls.OpenValueName(dimension, value)
					: RuleText.ValueName(dimension, value);
				// Stale values are marked only for dimensions that apply to the ticked categories.
				if (choice.Applies && choice.Stale.Contains(value)) label += " (none here)";
				ui.Check(row!, label, () => rule.ToggleFilter(dim, value), Cell)
					.Set(ticked != null && ticked.Contains(value) ? CheckboxState.Checked : CheckboxState.Unticked,
						false, false);
			}
		}
	}

	private void Levels(RuleControls rule, FilterChoice choice, SortedSet<string>? ticked)
	{
		// One swatch per level, drawn as stars; the top one reads 5+.
		RectTransform grid = ui.Row(list, 4);
		foreach (string value in choice.Values)
		{
			// The "unknown" value has no swatch in the level row.
			if (value == "unknown") continue;
			bool on = ticked != null && ticked.Contains(value);
			string level = value;
			// The swatch is assembled from plain components so the frame image can serve as the
			// button's target graphic.
			GameObject swatch = new("Level " + value, typeof(RectTransform), typeof(Image), typeof(Button),
				typeof(HorizontalLayoutGroup), typeof(LayoutElement));
			swatch.transform.SetParent(grid, false);
			Image frame = swatch.GetComponent<Image>();
			frame.color = on ? LevelOn : LevelOff;
			Button click = swatch.GetComponent<Button>();
			click.targetGraphic = frame;
			click.onClick.AddListener(() => rule.ToggleFilter("quality", level));
			HorizontalLayoutGroup pick = swatch.GetComponent<HorizontalLayoutGroup>();
			pick.childAlignment = TextAnchor.MiddleCenter;
			pick.spacing = 1;
			pick.padding = new RectOffset(2, 2, 5, 5);
			pick.childControlWidth = pick.childControlHeight = true;
			pick.childForceExpandWidth = pick.childForceExpandHeight = false;
			// "5+" is drawn as five stars; every other value is read as an integer with the
			// invariant culture.
			int stars = value == "5+" ? 5 : int.Parse(value, CultureInfo.InvariantCulture);
			LayoutElement size = swatch.GetComponent<LayoutElement>();
			// The flexible width follows the star count, plus one for "5+" to make room for its
			// "+" label. Level 3 gets 3 and a minimum of 3 × 18 + 6 = 60; "5+" gets 6 and a
			// minimum of 96.
			size.flexibleWidth = stars + (value == "5+" ? 1 : 0);
			size.minWidth = stars * StarSize + 6;
			size.minHeight = size.preferredHeight = 28;
			for (int i = 0; i < stars; i++)
			{
				RectTransform star = PanelArt.StarImage(swatch.transform, StarSize);
				// Stars of a level that isn't ticked are dimmed.
				if (on) continue;
				foreach (Graphic graphic in star.GetComponentsInChildren<Graphic>())
					graphic.color = new Color(graphic.color.r, graphic.color.g, graphic.color.b, graphic.color.a * 0.45f);
			}
			if (value == "5+")
				ui.Label(swatch.transform, "+", 15, on ? Color.white : ui.Faint, false);
		}
		// Stale levels are listed below the row, because swatches have no room for a note.
		if (choice.Stale.Count != 0)
			ui.Label(list, "Saved levels none of these items reach: " + string.Join(", ", choice.Stale), 15,
				ui.Faint);
	}
}

/// <summary>Where the rule stores: the priority bar and the spot line.</summary>
internal sealed class ChestSection : PanelSection
{
	/// <summary>The colour bands of the priority bar.</summary>
	private static readonly Color[] Bands =
		{ new Color32(122, 43, 34, 255), new Color32(122, 74, 34, 255), new Color32(95, 90, 42, 255),
			new Color32(63, 90, 51, 255), new Color32(51, 74, 90, 255), new Color32(60, 60, 72, 255) };

	/// <summary>
	/// Entry i holds the swatch for level i + 1.
	/// </summary>
	private readonly List<(Image Image, Text Text, Outline Outline)> levels = new();
	private JotunnWidgets ui = null!;
	private Text heading = null!;
	private Text spot = null!;
	private CanvasGroup bar = null!;
	/// <summary>
	/// -1 forces the bar to be styled on the first refresh.
	/// </summary>
	private int shownLevel = -1;
	private bool shownRuled;

	internal override string Name => "This chest";

	internal override void Build(JotunnWidgets ui, RuleControls rule)
	{
		this.ui = ui;
		RectTransform head = ui.Row(Root, 4);
		heading = ui.Label(head, "This chest", 17, ui.Orange, false);
		// Heading and spot on one line.
		spot = Spot(ui, head, Whole(rule, MessageSpot.Level));
		spot.alignment = TextAnchor.MiddleRight;

		// Ten numbered swatches in one row.
		RectTransform bands = ui.Row(Root, 2);
		// A CanvasGroup lets the whole bar be dimmed and disabled in one step.
		bar = bands.gameObject.AddComponent<CanvasGroup>();
		for (int level = 1; level <= 10; level++)
		{
			int chosen = level;
			(Button button, Image image, Text text) =
				ui.Swatch(bands, level.ToString(), Bands[ChestPriority.Band(level)],
					() => rule.SetLevel(chosen));
			Outline outline = image.gameObject.AddComponent<Outline>();
			outline.effectColor = ui.Orange;
			outline.effectDistance = new Vector2(2, -2);
			outline.enabled = false;
			levels.Add((image, text, outline));
			// The tooltip is built when shown, so it compares this level with the rule's priority
			// at that moment.
			Tip(button, () => ChestPriority.Tooltip(chosen, ChestPriority.Level(rule.Priority), rule.Stored));
		}
	}

	protected override void Refresh(RuleControls rule, RulePanelMode mode, bool structural)
	{
		bool shown = mode == RulePanelMode.Edit;
		Show(Root, shown);
		if (!shown) return;

		// The bar applies only to a stored rule that takes something.
		bool ruled = rule.Stored && rule.Categories.Count + rule.Includes.Count + rule.Unknown.Count
		                   + rule.Filters.Count + rule.HiddenParts != 0;
		// The heading and the level message are updated on every refresh; only the bar's styling
		// is cached.
		Set(heading, ChestPriority.Heading(rule.Priority, ruled));
		Say(spot, rule, MessageSpot.Level, Amber, ui.Orange);
		int level = ChestPriority.Level(rule.Priority);
		// Bar styling is redone only when the level or the ruled flag differs from what was last
		// drawn.
		if (level != shownLevel || ruled != shownRuled)
		{
			shownLevel = level;
			shownRuled = ruled;
			// A rule that takes nothing shows the bar at 40% opacity and ignores clicks.
			bar.alpha = ruled ? 1 : 0.4f;
			bar.interactable = ruled;
			for (int i = 0; i < levels.Count; i++)
			{
				// The chosen level gets an outline and white bold text.
				bool on = ruled && i + 1 == level;
				levels[i].Outline.enabled = on;
				levels[i].Text.color = on ? Color.white : new Color(0.8f, 0.76f, 0.68f);
				levels[i].Text.fontStyle = on ? FontStyle.Bold : FontStyle.Normal;
			}
		}
	}
}

/// <summary>Clean up: this chest's opt-out and the nearby trigger.</summary>
internal sealed class CleanupSection : PanelSection
{
	private JotunnWidgets ui = null!;
	private Button cleanup = null!;
	private Text spot = null!;
	private TriStateToggle optOut = null!;

	internal override string Name => "Cleanup";

	internal override void Build(JotunnWidgets ui, RuleControls rule)
	{
		this.ui = ui;
		RectTransform row = ui.Row(Root, 4);
		// The checkbox's callback toggles the opt-out. Its shown state is set on each refresh from
		// the chest store.
		optOut = ui.Check(row, "Don't clean up this chest", rule.ToggleCleanupOptOut);
		Tip(optOut.Root.GetComponent<Toggle>(), "Don't clean up this chest",
			"Clean up nearby leaves this chest's items where they are. Items can still be stashed here.");
		cleanup = ui.Button(row, "Clean up nearby", rule.CleanUpNearby, 170);
		// The tooltip reads settings when shown. With no plugin settings, the key is left out and
		// the range reads 0. The range is rounded to whole metres.
		Tip(cleanup, () =>
		{
			PluginSettings? settings = Plugin.Instance?.Settings;
			string key = settings == null ? "" : CleanupTriggers.KeyName(settings.CleanupShortcut);
			return ("Clean up nearby" + (key.Length == 0 ? "" : " [" + key + "]"),
				"Moves misplaced items from chests within " + (settings?.EffectiveCleanupRange ?? 0).ToString("0", CultureInfo.InvariantCulture)
				+ " m to the chests whose rules take them. A result panel lists what went where.");
		});
		spot = Spot(ui, Root, Whole(rule, MessageSpot.Cleanup));
	}

	protected override void Refresh(RuleControls rule, RulePanelMode mode, bool structural)
	{
		bool shown = mode == RulePanelMode.Edit;
		Show(Root, shown);
		if (!shown) return;

		// The button label shows that a clean-up is running.
		Set(cleanup, rule.Cleanup.Running ? "Cleaning up…" : "Clean up nearby");
		// The tick comes from the stored opt-out for this chest, not from the toggle's own state.
		optOut.Set(ChestRuleStore.CleanupOptOut(rule.Chest) ? CheckboxState.Checked : CheckboxState.Unticked,
			false, false);
		Say(spot, rule, MessageSpot.Cleanup, Amber, ui.Orange);
	}
}
