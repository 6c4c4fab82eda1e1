/*
 * Builds Valheim-styled uGUI controls for the mod's interface, mostly by asking Jotunn's
 * GUIManager for the game's own wood panel, buttons, toggles, input fields, scroll views and text
 * style, then adding LayoutElement sizes so each control fits into vertical or horizontal layout
 * groups. Panel makes the root: a clear, layout-driven box drawn as a dark backing, tiled grain
 * and a sliced wood frame, with its own Canvas and raycaster. Column, Row, ScrollList and
 * ScrollArea give containers, and the other builders fill them. The static helpers measure or
 * shorten text at scale factor 1 using a label's layout text generator, so results are in layout
 * units and do not depend on canvas scale.
 */
using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Component = UnityEngine.Component;
using GUIManager = Jotunn.Managers.GUIManager;
using Image = UnityEngine.UI.Image;
using Text = UnityEngine.UI.Text;

namespace PRILERO.Interface;

/// <summary>
/// Jotunn/Valheim-control widget set. GUIManager loads the game's own assets into mod-owned canvases,
/// so every control is a real game control: genuine Valheim typeface, game button art and focus states.
/// </summary>
internal sealed class JotunnWidgets
{
    /// <summary>
    /// TextSize and SmallSize are font sizes for labels; RowHeight is the minimum height that rows,
    /// swatches and check rows reserve.
    /// </summary>
    internal const int TextSize = 17;
    internal const int SmallSize = 15;
    internal const int RowHeight = 26;
    internal Color Orange => gui.ValheimOrange;
    internal Color Beige => gui.ValheimBeige;
    /// <summary>
    /// Faint exposes the private Dim colour, which is also passed to every TriStateToggle.
    /// </summary>
    internal Color Faint => Dim;
    /// <summary>
    /// True once GUIManager's Valheim control resources hold a standard sprite, which the scroll
    /// views built below take from those resources.
    /// </summary>
    internal bool Ready => gui.ValheimControlResources.standard != null;

    /// <summary>
    /// Null while Jotunn's front custom GUI object does not exist, so callers must handle a null
    /// parent.
    /// </summary>
    internal static Transform Front => GUIManager.CustomGUIFront ? GUIManager.CustomGUIFront.transform : null;

	//  ROOT  --  A REAL WOODPANEL
	//  GUIManager.CreateWoodpanel builds the game's own wooden panel; the mod owns the canvas and sizes the
	//  panel to its content.
	private const float BackingInset = 6f;
	/// <summary>
	/// Shared by chips and by the square clear button of the search box.
	/// </summary>
	internal const float ChipHeight = 24f;

    /// <summary>
    /// Captured once when the widget set is constructed.
    /// </summary>
    private readonly GUIManager gui = GUIManager.Instance;

	// When the canvas scale changes, the panel is toggled off and on so it is rebuilt at the new scale.
	internal sealed class ScaleWatch
	{
		/// <summary>
		/// Starts negative so the first Check only records the scale and never toggles the panel.
		/// </summary>
		private float seen = -1f;

		internal void Check(GameObject panel, Canvas canvas)
		{
			// A missing canvas or hidden panel leaves seen unchanged, so a scale change made while
			// hidden is caught on the first check after the panel shows again.
			if (!canvas || !panel.activeSelf)
			{
				return;
			}

			float scale = canvas.rootCanvas.scaleFactor;
			// Approximately ignores float noise. For example, seen 1.0 and scale 1.25 toggles the
			// panel, then seen becomes 1.25 and later checks at 1.25 do nothing.
			if (seen > 0f && !Mathf.Approximately(scale, seen))
			{
				// Turning the panel off and then on runs OnDisable and OnEnable on all its
				// components, and the rebuild at the new scale depends on that.
				panel.SetActive(false);
				panel.SetActive(true);
			}

			seen = scale;
		}
	}

	/// <summary>
	/// Backing is the dark fill behind the frame; Dim is the muted colour exposed as Faint.
	/// </summary>
	private static readonly Color Backing = new Color(0.11f, 0.08f, 0.05f, 1f);
	private static readonly Color Dim = new Color(0.62f, 0.58f, 0.5f, 1f);
	/// <summary>
	/// The pivot is the top-left corner and the anchors are at the parent's centre, so
	/// anchoredPosition places the panel's top-left corner relative to the parent's centre. Width
	/// is fixed; the content size fitter sets the height.
	/// </summary>
	internal RectTransform Panel(Transform parent, float width, string name = "PRILERO rule panel")
	{
		GameObject root = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
		// Layer 5 is Unity's built-in UI layer.
		root.layer = 5;
		RectTransform tr = (RectTransform)root.transform;
		tr.SetParent(parent, false);
		tr.anchorMin = tr.anchorMax = new Vector2(0.5f, 0.5f);
		tr.pivot = new Vector2(0f, 1f);
		tr.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);

		// The root's own image is invisible; what shows comes from the backing, grain and wood
		// children added below.
		root.GetComponent<Image>().color = Color.clear;

		// Frame: the game's own 9-sliced wooden panel, built by GUIManager. Being layout-ignored it neither
		// limits nor pushes the fit. Behind it stands a backing inset from the panel's edges.
		GameObject wood = gui.CreateWoodpanel(tr, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, false);
		RectTransform fr = (RectTransform)wood.transform;
		fr.anchorMin = Vector2.zero;
		fr.anchorMax = Vector2.one;
		// Stretches the frame over the whole root, so it grows with the fitted height.
		fr.offsetMax = fr.offsetMin = Vector2.zero;
		wood.AddComponent<LayoutElement>().ignoreLayout = true;
		// Order matters: the frame goes to index 0 now, and the backing is moved to index 0
		// afterwards, so the backing draws first and sits behind the frame.
		fr.SetAsFirstSibling();

		GameObject back = new GameObject("Backing", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
		RectTransform br = (RectTransform)back.transform;
		br.SetParent(tr, false);
		br.anchorMin = Vector2.zero;
		br.anchorMax = Vector2.one;
		br.offsetMin = new Vector2(BackingInset, BackingInset);
		br.offsetMax = new Vector2(-BackingInset, -BackingInset);
		back.GetComponent<LayoutElement>().ignoreLayout = true;
		br.SetAsFirstSibling();
		Image bi = back.GetComponent<Image>();
		bi.color = Backing;
		bi.raycastTarget = false;

		// The backing takes the frame's own sliced sprite, tinted dark; the frame's centre is then redrawn as tiled grain.
		Image art = wood.GetComponent<Image>();
		// Without a sprite, the backing stays a plain dark rectangle and no grain layer is made.
		if (art && art.sprite)
		{
			bi.sprite = art.sprite;
			bi.type = Image.Type.Sliced;
			bi.pixelsPerUnitMultiplier = art.pixelsPerUnitMultiplier;
			// Grain puts its layer at the frame's sibling index, pushing the frame up one, so the
			// draw order becomes backing, grain, frame, then content.
			Grain(tr, art);
		}

		VerticalLayoutGroup layout = root.GetComponent<VerticalLayoutGroup>();
		// Padding is left 14, right 14, top 12, bottom 12, keeping children inside the frame's
		// border.
		layout.padding = new RectOffset(14, 14, 12, 12);
		layout.spacing = 6f;
		Controls(layout);
		// Only the height is fitted; the width stays at the value passed in.
		root.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

		// The nested Canvas renders the panel pixel-perfect. The GraphicRaycaster is needed
		// because a nested canvas needs its own raycaster before its controls can receive clicks.
		Canvas canvas = root.AddComponent<Canvas>();
		canvas.overridePixelPerfect = true;
		canvas.pixelPerfect = true;
		root.AddComponent<GraphicRaycaster>();
		return tr;
	}

	// The centre slice of the wood sprite as its own tiled layer, so its fibres repeat at native scale instead of
	// stretching; the frame itself keeps only its sliced border.
	private static void Grain(RectTransform panel, Image wood)
	{
		// Sprite borders are in pixels, in the order left (x), bottom (y), right (z), top (w).
		Sprite sprite = wood.sprite;
		Vector4 border = sprite.border;
		// A sprite with no border has no centre slice to cut, so the whole frame is tiled instead.
		if (border == Vector4.zero)
		{
			wood.type = Image.Type.Tiled;
			return;
		}

		Rect source;
		// When textureRect throws, the sprite's rect is used as the source area instead.
		try
		{
			source = sprite.textureRect;
		}
		catch (Exception)
		{
			source = sprite.rect;
		}

		// Cuts the centre out of the source area. For example, a 128 by 128 source at (0,0) with
		// 16-pixel borders gives a centre at (16,16) that is 96 by 96.
		Rect centre = new Rect(source.x + border.x, source.y + border.y, source.width - border.x - border.z, source.height - border.y - border.w);
		// A centre narrower than 4 pixels either way would tile into slivers, so the frame is
		// tiled as a whole instead.
		if (centre.width < 4f || centre.height < 4f)
		{
			wood.type = Image.Type.Tiled;
			return;
		}

		Sprite tile = Sprite.Create(sprite.texture, centre, new Vector2(0.5f, 0.5f), sprite.pixelsPerUnit, 0u, SpriteMeshType.FullRect);

		GameObject obj = new GameObject("Grain", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
		RectTransform rect = (RectTransform)obj.transform;
		rect.SetParent(panel, false);
		obj.GetComponent<LayoutElement>().ignoreLayout = true;

		Image grain = obj.GetComponent<Image>();
		grain.sprite = tile;
		grain.type = Image.Type.Tiled;
		grain.raycastTarget = false;
		grain.color = wood.color;
		grain.material = wood.material;
		grain.pixelsPerUnitMultiplier = wood.pixelsPerUnitMultiplier;

		// Converts sprite pixels into UI units, clamped above zero to avoid dividing by zero.
		float scale = System.Math.Max(0.0001f, wood.pixelsPerUnit * wood.pixelsPerUnitMultiplier);
		rect.anchorMin = Vector2.zero;
		rect.anchorMax = Vector2.one;
		// Insets the grain by the border size less 2 units, so it slides a little under the
		// frame's border. For example, with pixelsPerUnit 1, multiplier 2 and a border of 16,
		// scale is 2 and each inset is 16 / 2 - 2 = 6.
		rect.offsetMin = new Vector2(border.x / scale - 2f, border.y / scale - 2f);
		rect.offsetMax = new Vector2(-(border.z / scale - 2f), -(border.w / scale - 2f));
		rect.SetSiblingIndex(wood.transform.GetSiblingIndex());

		// With fillCenter off, the frame draws only its border, and the tiled grain shows through
		// the middle.
		wood.type = Image.Type.Sliced;
		wood.fillCenter = false;
	}

	//  LAYOUT  --  ROWS, LIKE THE GAME USES THEM EVERYWHERE

	internal RectTransform Column(Transform parent, string name, float spacing = 4f)
	{
		// Through Controls, children are stretched to the column's width and take their preferred
		// heights.
		GameObject obj = new GameObject(name, typeof(RectTransform), typeof(VerticalLayoutGroup));
		obj.transform.SetParent(parent, false);
		VerticalLayoutGroup layout = obj.GetComponent<VerticalLayoutGroup>();
		layout.spacing = spacing;
		Controls(layout);
		return (RectTransform)obj.transform;
	}

	internal RectTransform Row(Transform parent, float spacing = 4f)
	{
		GameObject obj = new GameObject("Row", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
		obj.transform.SetParent(parent, false);
		HorizontalLayoutGroup layout = obj.GetComponent<HorizontalLayoutGroup>();
		layout.spacing = spacing;
		layout.childAlignment = TextAnchor.MiddleLeft;
		// The row sets its children's sizes but does not force them to expand, so only children
		// with a flexible width, such as flexible labels and buttons, take the spare width.
		layout.childControlWidth = layout.childControlHeight = true;
		layout.childForceExpandWidth = layout.childForceExpandHeight = false;
		obj.GetComponent<LayoutElement>().minHeight = RowHeight;
		return (RectTransform)obj.transform;
	}

	internal Text Label(Transform parent, string text, int size = TextSize, Color? color = null, bool flexible = true)
	{
		GameObject obj = new GameObject("Text", typeof(RectTransform), typeof(Text), typeof(LayoutElement));
		obj.transform.SetParent(parent, false);
		Text label = obj.GetComponent<Text>();
		// The game's own text style with its outline, so beige text holds up over the parchment and the dark wood.
		gui.ApplyTextStyle(label, color ?? Beige, size, stroke: true);
		// Rich text is off, so any markup characters in the text are shown as typed.
		label.supportRichText = false;
		label.raycastTarget = false;
		label.alignment = TextAnchor.MiddleLeft;
		// Text wraps at the given width and grows downward, so a long label raises its row's
		// height when the parent controls child heights.
		label.horizontalOverflow = HorizontalWrapMode.Wrap;
		label.verticalOverflow = VerticalWrapMode.Overflow;
		label.text = text;
		// A flexible label takes whatever width is left in a row; a non-flexible one keeps its
		// preferred width.
		if (flexible)
		{
			obj.GetComponent<LayoutElement>().flexibleWidth = 1f;
		}

		return label;
	}

	internal void Space(Transform parent, float width)
	{
		GameObject obj = new GameObject("Space", typeof(RectTransform), typeof(LayoutElement));
		obj.transform.SetParent(parent, false);
		LayoutElement layout = obj.GetComponent<LayoutElement>();
		// Min and preferred widths are equal and there is no flexible width, so the gap stays the
		// same size.
		layout.minWidth = layout.preferredWidth = width;
	}

	internal Button Button(Transform parent, string text, Action click, float width = 0f)
	{
		// With no width given, the button is created 100 wide, but the flexible width set below
		// lets the layout stretch it.
		GameObject go = gui.CreateButton(text, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width > 0f ? width : 100f, 30f);
		Text label = go.GetComponentInChildren<Text>(true);
		if (label)
		{
			label.fontSize = TextSize;
			label.supportRichText = false;
		}

		LayoutElement size = go.AddComponent<LayoutElement>();
		size.minHeight = size.preferredHeight = 30;
		if (width > 0f)
		{
			size.minWidth = size.preferredWidth = width;
		}
		else
		{
			size.flexibleWidth = 1f;
		}

		Button button = go.GetComponent<Button>();
		// The lambda calls click when the button is pressed, not when this method runs.
		button.onClick.AddListener(() => click());
		return button;
	}

	// A clickable colour block with its label centred on it
	internal (Button button, Image swatch, Text label) Swatch(Transform parent, string text, Color color, Action click)
	{
		// The plain Image here is both the colour block and the button's target graphic, so press
		// and hover tints apply to it.
		GameObject go = new GameObject("Swatch", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
		go.transform.SetParent(parent, false);

		Image painted = go.GetComponent<Image>();
		painted.color = color;

		LayoutElement size = go.GetComponent<LayoutElement>();
		size.minHeight = size.preferredHeight = RowHeight;
		size.minWidth = 20f;
		size.flexibleWidth = 1f;

		Button button = go.GetComponent<Button>();
		button.targetGraphic = painted;
		button.onClick.AddListener(() => click());
		// The label is stretched over the whole swatch and centred, so it does not change the
		// swatch's size.
		Text label = Label(go.transform, text, SmallSize, Beige, flexible: false);
		label.alignment = TextAnchor.MiddleCenter;
		Fill(label.rectTransform, 0f, 0f);
		return (button, painted, label);
	}

	// A small tinted tag with an optional icon, sized to its text
	internal RectTransform Chip(Transform parent, string text, Color back, Sprite icon, Color iconColor, out float width)
	{
		// A chip has no LayoutElement, so it is placed by hand: top-left pivot and anchors, with
		// its size set directly below.
		GameObject obj = new GameObject("Chip", typeof(RectTransform), typeof(Image));
		RectTransform chip = (RectTransform)obj.transform;
		chip.SetParent(parent, false);
		chip.pivot = chip.anchorMin = chip.anchorMax = new Vector2(0f, 1f);

		Image plate = obj.GetComponent<Image>();
		plate.color = back;
		plate.raycastTarget = false;

		// Without an icon, the text starts 8 units from the left. With an icon, the 14-unit mark
		// sits at x 6, and the text starts at ChipHeight, 24 units from the left.
		float iconWidth = 8f;
		if (icon != null)
		{
			GameObject build = new GameObject("Icon", typeof(RectTransform), typeof(Image));
			RectTransform mark = (RectTransform)build.transform;
			mark.SetParent(chip, false);
			mark.pivot = mark.anchorMin = mark.anchorMax = new Vector2(0f, 0.5f);
			mark.anchoredPosition = new Vector2(6f, 0f);
			mark.sizeDelta = new Vector2(14f, 14f);

			Image art = build.GetComponent<Image>();
			art.sprite = icon;
			art.color = iconColor;
			art.raycastTarget = false;

			iconWidth = ChipHeight;
		}

		Text label = Label(chip, text, SmallSize, Beige, flexible: false);
		// Measure the label's natural single-line width
		label.horizontalOverflow = HorizontalWrapMode.Overflow;
		// For example, with an icon and text whose preferred width is 40.3, the width is 24 + 41 +
		// 8 = 73. The caller receives this through the out parameter.
		width = iconWidth + Mathf.Ceil(label.preferredWidth) + 8f;
		Fill(label.rectTransform, iconWidth, 8f);
		chip.sizeDelta = new Vector2(width, ChipHeight);
		return chip;
	}

	/// <summary>
	/// Returns the inner label, not the banner object; the tint box wraps the label with 8 units of
	/// padding on each side and 4 above and below.
	/// </summary>
	internal Text Banner(Transform parent, string text, Color tint, Color color)
	{
		GameObject obj = new GameObject("Banner", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
		obj.transform.SetParent(parent, false);
		Image back = obj.GetComponent<Image>();
		back.color = tint;
		back.raycastTarget = false;

		VerticalLayoutGroup layout = obj.GetComponent<VerticalLayoutGroup>();
		layout.padding = new RectOffset(8, 8, 4, 4);
		Controls(layout);
		return Label(obj.transform, text, SmallSize, color);
	}

	/// <summary>
	/// Stretches a rect over its parent, keeping left and right insets and no vertical inset.
	/// </summary>
	private static void Fill(RectTransform rect, float left, float right)
	{
		rect.anchorMin = Vector2.zero;
		rect.anchorMax = Vector2.one;
		rect.pivot = new Vector2(0.5f, 0.5f);
		rect.offsetMin = new Vector2(left, 0f);
		rect.offsetMax = new Vector2(-right, 0f);
	}

	internal TriStateToggle Check(Transform parent, string text, Action click, float width = 0f)
	{
		// The toggle is parented again and its scale reset to one, so it keeps a scale of one
		// under the layout.
		GameObject go = gui.CreateToggle(parent, 20f, 20f);
		go.transform.SetParent(parent, false);
		go.transform.localScale = Vector3.one;
		Toggle button = go.GetComponent<Toggle>();
		button.toggleTransition = Toggle.ToggleTransition.None;

		RectTransform backing = go.transform.Find("Background") as RectTransform;
		if (backing)
		{
			// Moves the 20-unit box to the left edge, centred vertically, with its centre 10 units
			// in, so its left side meets the edge.
			backing.anchorMin = backing.anchorMax = new Vector2(0f, 0.5f);
			backing.anchoredPosition = new Vector2(10f, 0f);
		}

		Text label = go.transform.Find("Label")?.GetComponent<Text>();
		if (label)
		{
			gui.ApplyTextStyle(label, Beige, TextSize, stroke: true);
			label.supportRichText = false;
			label.alignment = TextAnchor.MiddleLeft;
			label.text = text;
			label.horizontalOverflow = HorizontalWrapMode.Wrap;
			label.verticalOverflow = VerticalWrapMode.Overflow;

			// The label sits right of the box; with a given width it wraps and grows the row.
			RectTransform box = label.rectTransform;
			// The 26-unit left offset matches the width - 26f passed to TextHeight below.
			box.offsetMin = new Vector2(26f, 0f);
			box.offsetMax = Vector2.zero;
		}

		LayoutElement size = go.AddComponent<LayoutElement>();
		// For example, with width 200 and text that wraps to three 20-unit lines at 174, the
		// height is max(26, 64) = 64. Without a width or a label, the height is RowHeight.
		size.minHeight = size.preferredHeight = width > 0f && label ? System.Math.Max(RowHeight, TextHeight(label, width - 26f) + 4f) : RowHeight;
		if (width > 0f)
		{
			size.minWidth = size.preferredWidth = width;
		}
		else
		{
			size.flexibleWidth = 1f;
		}

		// Partial-state mark inside the box
		Image partial = null;
		// The partial mark is a 12 by 4 orange bar that starts hidden; the returned TriStateToggle
		// receives it.
		if (backing)
		{
			GameObject build = new GameObject("Partial", typeof(RectTransform), typeof(Image));
			build.transform.SetParent(backing, false);
			RectTransform mark = (RectTransform)build.transform;
			mark.anchorMin = mark.anchorMax = new Vector2(0.5f, 0.5f);
			mark.sizeDelta = new Vector2(12f, 4f);
			partial = build.GetComponent<Image>();
			partial.color = Orange;
			partial.raycastTarget = false;
			partial.enabled = false;
		}

		// The new value is ignored and click runs on every change. In Unity, setting isOn from
		// code also fires this event.
		button.onValueChanged.AddListener(_ => click());
		return new TriStateToggle(button, partial, label, Beige, Dim, Orange);
	}

	// Height of the label's text when wrapped at the given width.
	private static float TextHeight(Text label, float width)
	{
		TextGenerationSettings settings = label.GetGenerationSettings(new Vector2(width, 0f));
		// A scale factor of 1 gives the height in layout units, whatever the canvas scale is.
		settings.scaleFactor = 1f;
		return label.cachedTextGeneratorForLayout.GetPreferredHeight(label.text, settings);
	}

	internal RectTransform ScrollList(Transform parent, float height)
	{
		// Both scroll builders start from Unity's default scroll view, built with the game's
		// control resources.
		GameObject scroll = DefaultControls.CreateScrollView(gui.ValheimControlResources);
		scroll.transform.SetParent(parent, false);
		ScrollRect rect = scroll.GetComponent<ScrollRect>();
		if (rect.horizontalScrollbar)
		{
			// Only vertical scrolling is used, so the horizontal bar is destroyed and its
			// reference cleared.
			UnityEngine.Object.Destroy(rect.horizontalScrollbar.gameObject);
		}

		rect.horizontalScrollbar = null;
		rect.horizontal = false;
		rect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
		rect.movementType = ScrollRect.MovementType.Clamped;

		LayoutElement size = scroll.AddComponent<LayoutElement>();
		size.minHeight = size.preferredHeight = height;
		size.flexibleWidth = 1f;

		// Content is anchored to the top edge and stretched across the width. Its height comes
		// from the layout group and fitter added below, so it grows as rows are added.
		RectTransform content = rect.content;
		content.anchorMin = new Vector2(0f, 1f);
		content.anchorMax = Vector2.one;
		content.pivot = new Vector2(0f, 1f);
		content.sizeDelta = Vector2.zero;

		VerticalLayoutGroup layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
		layout.spacing = 2f;
		layout.padding = new RectOffset(4, 4, 4, 4);
		Controls(layout);
		content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

		gui.ApplyScrollRectStyle(rect);
		// Attaches WheelStep to the scroll rect with a value of 52.
		WheelStep.Attach(rect, 52f);
		return content;
	}

	/// <summary>
	/// Same setup as ScrollList, but with no layout group or fitter on the content, so the caller
	/// lays out and sizes the content.
	/// </summary>
	internal (ScrollRect rect, RectTransform content) ScrollArea(Transform parent, float height)
	{
		GameObject scroll = DefaultControls.CreateScrollView(gui.ValheimControlResources);
		scroll.transform.SetParent(parent, false);
		ScrollRect rect = scroll.GetComponent<ScrollRect>();
		if (rect.horizontalScrollbar)
		{
			UnityEngine.Object.Destroy(rect.horizontalScrollbar.gameObject);
		}

		rect.horizontalScrollbar = null;
		rect.horizontal = false;
		rect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
		rect.movementType = ScrollRect.MovementType.Clamped;

		LayoutElement size = scroll.AddComponent<LayoutElement>();
		size.minHeight = size.preferredHeight = height;
		size.flexibleWidth = 1f;

		RectTransform content = rect.content;
		content.anchorMin = new Vector2(0f, 1f);
		content.anchorMax = Vector2.one;
		content.pivot = new Vector2(0f, 1f);
		content.sizeDelta = Vector2.zero;

		gui.ApplyScrollRectStyle(rect);
		return (rect, content);
	}

	internal InputField Input(Transform parent, string placeholder, Action<string> changed)
	{
		// Created 200 by 30, then made width-flexible so a row or column can stretch it.
		GameObject go = gui.CreateInputField(parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, InputField.ContentType.Standard, placeholder, TextSize, 200f, 30f);
		LayoutElement size = go.AddComponent<LayoutElement>();
		size.minHeight = size.preferredHeight = 30f;
		size.flexibleWidth = 1f;
		go.AddComponent<TypingBlock>();

		InputField field = go.GetComponent<InputField>();
		// The callback gets the field's current text on every change.
		field.onValueChanged.AddListener(x => changed(x));
		return field;
	}

	internal SearchBox Search(Transform parent, string placeholder, Action<string> changed)
	{
		InputField field = Input(parent, placeholder, changed);

		GameObject clear = new GameObject("Clear", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
		RectTransform cleared = (RectTransform)clear.transform;
		cleared.SetParent(field.transform, false);
		// The clear button is layout-ignored and pinned 4 units inside the field's right edge, so
		// it overlays the field without changing its size.
		clear.GetComponent<LayoutElement>().ignoreLayout = true;
		cleared.anchorMin = new Vector2(1f, 0.5f);
		cleared.anchorMax = new Vector2(1f, 0.5f);
		cleared.pivot = new Vector2(1f, 0.5f);
		cleared.anchoredPosition = new Vector2(-4f, 0f);
		cleared.sizeDelta = new Vector2(ChipHeight, ChipHeight);
		Image mark = clear.GetComponent<Image>();
		// Nearly transparent, yet still a click target
		mark.color = new Color(0, 0, 0, 0.01f);

		GameObject cross = new GameObject("Cross", typeof(RectTransform), typeof(Image));
		RectTransform rect = (RectTransform)cross.transform;
		rect.SetParent(cleared, false);
		rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
		rect.sizeDelta = new Vector2(12f, 12f);
		Image glyph = cross.GetComponent<Image>();
		glyph.sprite = PanelArt.Cross;
		glyph.color = Beige;
		glyph.raycastTarget = false;

		Button button = clear.GetComponent<Button>();
		button.targetGraphic = mark;
		// Setting the text to empty fires onValueChanged, so the changed callback also receives
		// the empty string.
		button.onClick.AddListener(() => field.text = "");

		// Keep the typed text clear of the button.
		if (field.textComponent)
		{
			// Reserves 26 units on the right: the 24-unit button plus a small gap.
			field.textComponent.rectTransform.offsetMax -= new Vector2(26f, 0f);
		}

		// The clear button starts hidden; the returned SearchBox gets both the field and the
		// button.
		clear.SetActive(false);
		return new SearchBox(field, clear);
	}

	internal static float LinesHeight(Text label, int lines)
	{
		TextGenerationSettings settings = label.GetGenerationSettings(new Vector2(1000f, 0f));
		settings.scaleFactor = 1f;
		settings.verticalOverflow = VerticalWrapMode.Overflow;
		return Mathf.Ceil(label.cachedTextGeneratorForLayout.GetPreferredHeight(string.Join("\n", Enumerable.Select(new string[lines], _ => "Ag")), settings));
	}

	internal static string Fit(Text label, string text, float width, int lines = 1)
	{
		// Empty text or a width of zero or less is returned unchanged, without measuring.
		if (text.Length == 0 || width <= 0f)
		{
			return text;
		}

		TextGenerationSettings settings = label.GetGenerationSettings(new Vector2(width, 0f));
		settings.scaleFactor = 1f;
		settings.verticalOverflow = VerticalWrapMode.Overflow;

		// The Ag probe's ink ends below its own line height (descender, italic lean) by a few px; give the budget that headroom
		// or the final word gets cut.
		float budget = LinesHeight(label, lines) + 1f;

		bool Fits(string candidate) => label.cachedTextGeneratorForLayout.GetPreferredHeight(candidate, settings) <= budget;

		if (Fits(text))
		{
			return text;
		}

		string candidate = text;
		// Each pass drops the last word at its final space. When there is no space past the first
		// character, it drops one character. Trailing punctuation is stripped before the ellipsis
		// is added. For example, "Iron sword, worn" tries "Iron sword…" and then "Iron…".
		while (candidate.Length > 0)
		{
			int cut = candidate.LastIndexOf(' ');
			candidate = cut <= 0 ? candidate.Substring(0, candidate.Length - 1) : candidate.Substring(0, cut);
			string marked = candidate.TrimEnd(',', '.', ':', ';') + "…";
			if (Fits(marked))
			{
				return marked;
			}
		}

		// Reached only when even one character plus the ellipsis does not fit.
		return "…";
	}

	internal static float LineWidth(Text label, string text)
	{
		// Measures the unwrapped width of one line of text, in layout units.
		TextGenerationSettings settings = label.GetGenerationSettings(new Vector2(0f, 0f));
		settings.scaleFactor = 1f;
		settings.horizontalOverflow = HorizontalWrapMode.Overflow;
		return label.cachedTextGeneratorForLayout.GetPreferredWidth(text, settings);
	}

	internal static void BlockInput(bool state) => GUIManager.BlockInput(state);

	internal static void Clear(Transform content, GameObject keep = null)
	{
		// Children are walked from last to first so the indices stay valid. The kept child stays.
		for (int i = content.childCount - 1; i >= 0; i--)
		{
			GameObject gone = content.GetChild(i).gameObject;
			if (gone == keep) continue;
			// Destroy takes effect only at the end of the frame, so the child is first
			// deactivated, which removes it from layout at once. childCount still includes these
			// children until they are destroyed.
			gone.SetActive(false);
			UnityEngine.Object.Destroy(gone);
		}
	}

	/// <summary>An outline drawn just around a control, such as the flag of a setting moved off its default.</summary>
	internal static GameObject Frame(RectTransform around, Color color)
	{
		// Outline draws shifted copies of the graphic's outline. useGraphicAlpha is off so the
		// outline keeps its own alpha even though the fill is clear.
		GameObject obj = new GameObject("Frame", typeof(RectTransform), typeof(Image), typeof(Outline), typeof(LayoutElement));
		RectTransform rect = (RectTransform)obj.transform;
		rect.SetParent(around, false);
		rect.anchorMin = Vector2.zero;
		rect.anchorMax = Vector2.one;
		// Extends 2 units beyond the control on every side, and ignoring layout keeps it from
		// changing the control's size.
		rect.offsetMin = new Vector2(-2f, -2f);
		rect.offsetMax = new Vector2(2f, 2f);
		obj.GetComponent<LayoutElement>().ignoreLayout = true;
		Image fill = obj.GetComponent<Image>();
		fill.color = Color.clear;
		fill.raycastTarget = false;
		Outline line = obj.GetComponent<Outline>();
		line.effectColor = color;
		line.effectDistance = new Vector2(2f, 2f);
		line.useGraphicAlpha = false;
		return obj;
	}

	private static void Controls(HorizontalOrVerticalLayoutGroup layout)
	{
		// Children get sizes from the group: stretched to full width, given their preferred
		// height, and packed from the top-left.
		layout.childControlWidth = layout.childControlHeight = true;
		layout.childForceExpandWidth = true;
		layout.childForceExpandHeight = false;
		layout.childAlignment = TextAnchor.UpperLeft;
	}
}
