// Stand-in for Unity's UI layout components (LayoutElement, layout groups, ContentSizeFitter, LayoutRebuilder) and
// DefaultControls, written from the plug-in's calls. Layout settings are held, not applied: no layout pass runs,
// so rectangles keep the sizes code gives them.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
        public int layoutPriority { get; set; } = 1;
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }
        public bool reverseArrangement { get; set; }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    /// <summary>Layout is not computed here, so a rebuild has nothing to do.</summary>
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }

    /// <summary>Builds the standard controls as small GameObject trees with the usual child names.</summary>
    public static class DefaultControls
    {
        public struct Resources
        {
            public Sprite standard, background, inputField, knob, checkmark, dropdown, mask;
        }

        private static readonly Color TextColor = new(0.196f, 0.196f, 0.196f, 1f);

        private static GameObject Element(string name, Vector2 size, params Type[] components)
        {
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            ((RectTransform)go.transform).sizeDelta = size;
            return go;
        }

        private static GameObject Child(GameObject parent, string name, params Type[] components)
        {
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        private static RectTransform Stretch(GameObject go, Vector2 offsetMin, Vector2 offsetMax)
        {
            var rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            return rect;
        }

        private static Image Sliced(GameObject go, Sprite sprite)
        {
            Image image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.type = Image.Type.Sliced;
            return image;
        }

        /// <summary>
        /// Unity's own DefaultControls also gives each label the built-in default font when it has
        /// none. This stub sets only text, alignment and colour, and assigns no font.
        /// </summary>
        private static Text Label(GameObject go, string text, TextAnchor alignment)
        {
            Text label = go.GetComponent<Text>();
            label.text = text;
            label.alignment = alignment;
            label.color = TextColor;
            return label;
        }

        public static GameObject CreateText(Resources resources)
        {
            GameObject go = Element("Text", new Vector2(160f, 30f), typeof(Text));
            Label(go, "New Text", TextAnchor.UpperLeft);
            return go;
        }

        public static GameObject CreateImage(Resources resources) => Element("Image", new Vector2(100f, 100f), typeof(Image));

        public static GameObject CreatePanel(Resources resources)
        {
            GameObject go = Element("Panel", Vector2.zero, typeof(Image));
            Stretch(go, Vector2.zero, Vector2.zero);
            Sliced(go, resources.background).color = new Color(1f, 1f, 1f, 0.392f);
            return go;
        }

        /// <summary>
        /// Unity's version also sets the button's colour-transition tints (highlighted, pressed,
        /// disabled) to its own default values. This stub leaves the selectable's colours
        /// untouched, and so do the toggle, input field and scrollbar builders below.
        /// </summary>
        public static GameObject CreateButton(Resources resources)
        {
            GameObject go = Element("Button", new Vector2(160f, 30f), typeof(Image), typeof(Button));
            go.GetComponent<Button>().targetGraphic = Sliced(go, resources.standard);
            GameObject text = Child(go, "Text", typeof(Text));
            Stretch(text, Vector2.zero, Vector2.zero);
            Label(text, "Button", TextAnchor.MiddleCenter);
            return go;
        }

        public static GameObject CreateToggle(Resources resources)
        {
            GameObject go = Element("Toggle", new Vector2(160f, 20f), typeof(Toggle));
            GameObject background = Child(go, "Background", typeof(Image));
            var box = (RectTransform)background.transform;
            box.anchorMin = box.anchorMax = new Vector2(0f, 1f);
            box.anchoredPosition = new Vector2(10f, -10f);
            box.sizeDelta = new Vector2(20f, 20f);
            GameObject checkmark = Child(background, "Checkmark", typeof(Image));
            ((RectTransform)checkmark.transform).sizeDelta = new Vector2(20f, 20f);
            Image check = checkmark.GetComponent<Image>();
            check.sprite = resources.checkmark;
            GameObject label = Child(go, "Label", typeof(Text));
            Stretch(label, new Vector2(23f, 1f), new Vector2(-5f, -2f));
            Label(label, "Toggle", TextAnchor.UpperLeft);
            Toggle toggle = go.GetComponent<Toggle>();
            toggle.isOn = true;
            toggle.graphic = check;
            toggle.targetGraphic = Sliced(background, resources.standard);
            return go;
        }

        public static GameObject CreateInputField(Resources resources)
        {
            GameObject go = Element("InputField", new Vector2(160f, 30f), typeof(Image), typeof(InputField));
            Image back = Sliced(go, resources.inputField);
            GameObject placeholder = Child(go, "Placeholder", typeof(Text));
            Stretch(placeholder, new Vector2(10f, 6f), new Vector2(-10f, -7f));
            Text hint = Label(placeholder, "Enter text...", TextAnchor.UpperLeft);
            hint.fontStyle = FontStyle.Italic;
            hint.color = new Color(TextColor.r, TextColor.g, TextColor.b, 0.5f);
            GameObject text = Child(go, "Text", typeof(Text));
            Stretch(text, new Vector2(10f, 6f), new Vector2(-10f, -7f));
            Text typed = Label(text, "", TextAnchor.UpperLeft);
            typed.supportRichText = false;
            InputField field = go.GetComponent<InputField>();
            field.targetGraphic = back;
            field.textComponent = typed;
            field.placeholder = hint;
            return go;
        }

        public static GameObject CreateScrollbar(Resources resources)
        {
            GameObject go = Element("Scrollbar", new Vector2(160f, 20f), typeof(Image), typeof(Scrollbar));
            Sliced(go, resources.background);
            GameObject area = Child(go, "Sliding Area");
            Stretch(area, new Vector2(10f, 10f), new Vector2(-10f, -10f));
            GameObject handle = Child(area, "Handle", typeof(Image));
            Stretch(handle, new Vector2(-10f, -10f), new Vector2(10f, 10f));
            Scrollbar bar = go.GetComponent<Scrollbar>();
            bar.handleRect = (RectTransform)handle.transform;
            bar.targetGraphic = Sliced(handle, resources.standard);
            return go;
        }

        public static GameObject CreateScrollView(Resources resources)
        {
            GameObject go = Element("Scroll View", new Vector2(200f, 200f), typeof(Image), typeof(ScrollRect));
            Sliced(go, resources.background).color = new Color(1f, 1f, 1f, 0.392f);

            GameObject viewport = Child(go, "Viewport", typeof(Image), typeof(Mask));
            RectTransform view = Stretch(viewport, Vector2.zero, Vector2.zero);
            view.pivot = new Vector2(0f, 1f);
            Sliced(viewport, resources.mask);
            viewport.GetComponent<Mask>().showMaskGraphic = false;

            GameObject content = Child(viewport, "Content");
            var area = (RectTransform)content.transform;
            area.anchorMin = new Vector2(0f, 1f);
            area.anchorMax = Vector2.one;
            area.pivot = new Vector2(0f, 1f);
            area.sizeDelta = new Vector2(0f, 300f);

            GameObject horizontal = CreateScrollbar(resources);
            horizontal.name = "Scrollbar Horizontal";
            horizontal.transform.SetParent(go.transform, false);
            var h = (RectTransform)horizontal.transform;
            h.anchorMin = Vector2.zero;
            h.anchorMax = new Vector2(1f, 0f);
            h.pivot = Vector2.zero;
            h.sizeDelta = new Vector2(0f, 20f);

            GameObject vertical = CreateScrollbar(resources);
            vertical.name = "Scrollbar Vertical";
            vertical.transform.SetParent(go.transform, false);
            var v = (RectTransform)vertical.transform;
            v.anchorMin = new Vector2(1f, 0f);
            v.anchorMax = Vector2.one;
            v.pivot = Vector2.one;
            v.sizeDelta = new Vector2(20f, 0f);
            vertical.GetComponent<Scrollbar>().direction = Scrollbar.Direction.BottomToTop;

            ScrollRect scroll = go.GetComponent<ScrollRect>();
            scroll.content = area;
            scroll.viewport = view;
            scroll.horizontalScrollbar = horizontal.GetComponent<Scrollbar>();
            scroll.verticalScrollbar = vertical.GetComponent<Scrollbar>();
            scroll.horizontalScrollbarVisibility = scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
            scroll.horizontalScrollbarSpacing = scroll.verticalScrollbarSpacing = -3f;
            return go;
        }
    }
}
