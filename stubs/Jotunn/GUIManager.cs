// Stand-in for Jotunn's Jotunn.Managers.GUIManager, written from the plug-in's calls (direct and by reflection):
// a screen overlay canvas for mods, Valheim-styled controls built from Unity's DefaultControls, and text styling.
// The game's art is not here, so the control sprites are drawn at start: plain frames with nine-slice borders.
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GameObject? front;
        private static int inputBlocks;
        private readonly Sprite woodpanel;
        private readonly Font averiaSerifBold = new("AveriaSerifLibre-Bold");

        public static GUIManager Instance { get; } = new();

        public DefaultControls.Resources ValheimControlResources;
        public Color ValheimOrange = new(1f, 0.63f, 0.24f, 1f);
        public Color ValheimBeige = new(1f, 0.89f, 0.73f, 1f);

        private GUIManager()
        {
            woodpanel = Art("woodpanel", new Color(0.42f, 0.29f, 0.17f), new Color(0.25f, 0.16f, 0.09f), 64, 12);
            ValheimControlResources = new DefaultControls.Resources
            {
                standard = Art("button", new Color(0.36f, 0.25f, 0.15f), new Color(0.2f, 0.13f, 0.07f), 32, 6),
                background = Art("background", new Color(0.1f, 0.08f, 0.06f, 0.8f), new Color(0.2f, 0.15f, 0.1f), 32, 4),
                inputField = Art("inputfield", new Color(0.08f, 0.06f, 0.05f), new Color(0.3f, 0.22f, 0.14f), 32, 4),
                knob = Art("knob", new Color(0.6f, 0.45f, 0.3f), new Color(0.4f, 0.3f, 0.2f), 16, 3),
                checkmark = Art("checkmark", ValheimOrange, ValheimOrange, 16, 0),
                dropdown = Art("dropdown", new Color(0.6f, 0.45f, 0.3f), new Color(0.6f, 0.45f, 0.3f), 16, 0),
                mask = Art("mask", Color.white, Color.white, 16, 4),
            };
        }

        /// <summary>The overlay canvas mods put their windows on, in front of the game's own GUI.</summary>
        public static GameObject CustomGUIFront
        {
            get
            {
                if (!front)
                {
                    front = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
                    Canvas canvas = front.GetComponent<Canvas>();
                    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    canvas.sortingOrder = 2;
                    Object.DontDestroyOnLoad(front);
                }
                return front!;
            }
        }

        /// <summary>True while some mod blocks the game's keyboard and mouse (BlockInput(true) more often than false);
        /// for the game's side to read.</summary>
        public static bool InputBlocked => inputBlocks > 0;

        /// <summary>Asks that the game ignore the keyboard and mouse (true) or takes that back (false); requests add up.</summary>
        public static void BlockInput(bool block) => inputBlocks = Math.Max(0, inputBlocks + (block ? 1 : -1));

        /// <summary>A wooden panel. Jotunn's own drag handle for it is not made here (draggable is ignored).</summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            var panel = new GameObject("Woodpanel", typeof(RectTransform), typeof(Image));
            Place(panel, parent, anchorMin, anchorMax, position, width, height);
            Image image = panel.GetComponent<Image>();
            image.sprite = woodpanel;
            image.type = Image.Type.Sliced;
            return panel;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject button = DefaultControls.CreateButton(ValheimControlResources);
            Place(button, parent, anchorMin, anchorMax, position, width, height);
            Text label = button.GetComponentInChildren<Text>(true);
            ApplyTextStyle(label, ValheimOrange, 16, true);
            label.text = text;
            return button;
        }

        public GameObject CreateToggle(Transform parent, float width, float height)
        {
            GameObject toggle = DefaultControls.CreateToggle(ValheimControlResources);
            toggle.transform.SetParent(parent, false);
            ((RectTransform)toggle.transform).sizeDelta = new Vector2(width, height);
            ApplyTextStyle(toggle.GetComponentInChildren<Text>(true), ValheimBeige, 16, true);
            return toggle;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType, string placeholderText, int fontSize, float width, float height)
        {
            GameObject input = DefaultControls.CreateInputField(ValheimControlResources);
            Place(input, parent, anchorMin, anchorMax, position, width, height);
            InputField field = input.GetComponent<InputField>();
            field.contentType = contentType;
            ApplyTextStyle(field.textComponent, ValheimBeige, fontSize, false);
            if (field.placeholder is Text placeholder)
            {
                ApplyTextStyle(placeholder, new Color(ValheimBeige.r, ValheimBeige.g, ValheimBeige.b, 0.5f), fontSize, false);
                placeholder.text = placeholderText;
            }
            return input;
        }

        /// <summary>The game's font, colour and size, with a black outline when stroke is set.</summary>
        public void ApplyTextStyle(Text text, Color color, int fontSize, bool stroke)
        {
            text.font = averiaSerifBold;
            text.color = color;
            text.fontSize = fontSize;
            Outline outline = text.GetComponent<Outline>();
            if (stroke)
            {
                if (!outline) outline = text.gameObject.AddComponent<Outline>();
                outline.effectColor = Color.black;
            }
            else if (outline) Object.Destroy(outline);
        }

        /// <summary>Gives the scroll view's scrollbars the game's look.</summary>
        public void ApplyScrollRectStyle(ScrollRect scrollRect)
        {
            foreach (Scrollbar bar in new[] { scrollRect.horizontalScrollbar, scrollRect.verticalScrollbar })
            {
                if (!bar) continue;
                Image back = bar.GetComponent<Image>();
                if (back)
                {
                    back.sprite = ValheimControlResources.background;
                    back.color = new Color(0f, 0f, 0f, 0.5f);
                }
                if (bar.targetGraphic is Image handle && handle)
                {
                    handle.sprite = ValheimControlResources.knob;
                    handle.color = ValheimOrange;
                }
            }
        }

        private static void Place(GameObject control, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var rect = (RectTransform)control.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>A square frame: an edge of the given width around a filled centre, sliced at the edge.</summary>
        private static Sprite Art(string name, Color fill, Color edge, int size, int border)
        {
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    pixels[y * size + x] = Math.Min(Math.Min(x, y), Math.Min(size - 1 - x, size - 1 - y)) < border ? edge : fill;
            var texture = new Texture2D(size, size) { name = name };
            texture.SetPixels(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                new Vector4(border, border, border, border));
        }
    }
}
