// Stand-in for Unity's UnityEngine.UI graphics and controls (Graphic, Text, Image, Selectable, Button, Toggle,
// InputField, Scrollbar, ScrollRect, Outline, GraphicRaycaster, Mask), written from the plug-in's calls.
// Controls hold their state and answer the pointer events Host sends; nothing is drawn.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;
        [SerializeField] private Material m_Material = null!;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public virtual Material material { get => m_Material; set => m_Material = value; }
        public RectTransform rectTransform => (RectTransform)transform;
        public Canvas canvas => GetComponentInParent<Canvas>(true);
        /// <summary>
        /// This stub returns null, whereas Unity's Graphic gives its built-in white texture when no
        /// texture is set.
        /// </summary>
        public virtual Texture mainTexture => null!;

        /// <summary>
        /// These do nothing in this stub; in Unity they queue the graphic for a layout, mesh or
        /// material rebuild.
        /// </summary>
        public virtual void SetAllDirty() { }
        public virtual void SetLayoutDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] private string m_Text = "";
        private TextGenerator? layoutGenerator, generator;

        public Text() => color = new Color(0.196f, 0.196f, 0.196f, 1f);

        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get; set; } = null!;
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool alignByGeometry { get; set; }
        public bool supportRichText { get; set; } = true;
        public float lineSpacing { get; set; } = 1f;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;

        public TextGenerator cachedTextGenerator => generator ??= new TextGenerator();
        public TextGenerator cachedTextGeneratorForLayout => layoutGenerator ??= new TextGenerator();
        public float pixelsPerUnit => canvas ? canvas.scaleFactor : 1f;

        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new()
        {
            generationExtents = extents,
            font = font,
            color = color,
            fontSize = fontSize,
            lineSpacing = lineSpacing,
            richText = supportRichText,
            scaleFactor = pixelsPerUnit,
            fontStyle = fontStyle,
            textAnchor = alignment,
            alignByGeometry = alignByGeometry,
            resizeTextForBestFit = resizeTextForBestFit,
            resizeTextMinSize = resizeTextMinSize,
            resizeTextMaxSize = resizeTextMaxSize,
            updateBounds = false,
            verticalOverflow = verticalOverflow,
            horizontalOverflow = horizontalOverflow,
            pivot = rectTransform.pivot,
        };

        public virtual float minWidth => 0f;
        public virtual float minHeight => 0f;
        public virtual float preferredWidth => cachedTextGeneratorForLayout.GetPreferredWidth(m_Text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit;
        public virtual float preferredHeight
            => cachedTextGeneratorForLayout.GetPreferredHeight(m_Text, GetGenerationSettings(new Vector2(rectTransform.rect.size.x, 0f))) / pixelsPerUnit;
        public virtual float flexibleWidth => -1f;
        public virtual float flexibleHeight => -1f;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        [SerializeField] private Sprite m_Sprite = null!;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Sprite overrideSprite { get; set; } = null!;
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get; set; } = 1f;
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public bool useSpriteMesh { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public bool hasBorder => ActiveSprite is { } s && s && s.border != Vector4.zero;

        private Sprite ActiveSprite => overrideSprite ? overrideSprite : m_Sprite;

        /// <summary>The sprite's pixels per unit over the canvas reference pixels per unit.</summary>
        public float pixelsPerUnit
        {
            get
            {
                float reference = canvas ? canvas.referencePixelsPerUnit : 100f;
                return (ActiveSprite ? ActiveSprite.pixelsPerUnit : 100f) / reference;
            }
        }

        public override Texture mainTexture => ActiveSprite ? ActiveSprite.texture : null!;

        public virtual float minWidth => 0f;
        public virtual float minHeight => 0f;
        /// <summary>
        /// This stub measures the whole sprite rectangle whatever the image type, whereas Unity's
        /// sliced and tiled images report the border's minimum size instead.
        /// </summary>
        public virtual float preferredWidth => ActiveSprite ? ActiveSprite.rect.width / (pixelsPerUnit * pixelsPerUnitMultiplier) : 0f;
        public virtual float preferredHeight => ActiveSprite ? ActiveSprite.rect.height / (pixelsPerUnit * pixelsPerUnitMultiplier) : 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float flexibleHeight => -1f;

        public void SetNativeSize()
        {
            if (ActiveSprite) rectTransform.sizeDelta = new Vector2(preferredWidth, preferredHeight);
        }
    }

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;

        public static ColorBlock defaultColorBlock => new()
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    /// <summary>Base of the controls: can be used (interactable, and every CanvasGroup above allows it) and selected.</summary>
    [DisallowMultipleComponent]
    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private Graphic m_TargetGraphic = null!;

        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }
        public Image image { get => (m_TargetGraphic as Image)!; set => m_TargetGraphic = value; }
        /// <summary>
        /// The transition and colors are only stored here, so no tint or sprite swap ever reaches
        /// the target graphic, unlike Unity.
        /// </summary>
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        public virtual bool IsInteractable() => m_Interactable && CanvasGroup.Allows(gameObject, g => g.interactable);

        public virtual void Select()
        {
            EventSystem events = EventSystem.current;
            // Unity's Select returns when there is no current EventSystem; this stub reads
            // EventSystem.current without checking it for null.
            if (!events.alreadySelecting) events.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsInteractable()) Select();
        }

        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Press();
        }

        public virtual void OnSubmit(BaseEventData eventData) => Press();

        private void Press()
        {
            if (IsActive() && IsInteractable()) onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ToggleTransition { None, Fade }

        public class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] private bool m_IsOn;

        public ToggleTransition toggleTransition { get; set; } = ToggleTransition.Fade;
        public Graphic graphic { get; set; } = null!;
        public ToggleEvent onValueChanged { get; set; } = new();

        public bool isOn { get => m_IsOn; set => Set(value, true); }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        private void Set(bool value, bool notify)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (notify) onValueChanged.Invoke(m_IsOn);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Flip();
        }

        public virtual void OnSubmit(BaseEventData eventData) => Flip();

        private void Flip()
        {
            if (IsActive() && IsInteractable()) isOn = !isOn;
        }
    }

    /// <summary>A one-line text field: focused by selecting or ActivateInputField, typed into by Host.Type.</summary>
    public class InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] private string m_Text = "";
        [SerializeField] private Text m_TextComponent = null!;
        [SerializeField] private Graphic m_Placeholder = null!;
        private bool focused, selectAll;

        public SubmitEvent onEndEdit { get; set; } = new();
        public SubmitEvent onSubmit { get; set; } = new();
        public OnChangeEvent onValueChanged { get; set; } = new();

        public string text { get => m_Text; set => SetText(value, true); }
        public Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public bool readOnly { get; set; }
        public Color caretColor { get; set; } = new(0.196f, 0.196f, 0.196f, 1f);
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; } = new(0.659f, 0.808f, 1f, 0.753f);
        public int caretPosition { get; set; }
        public bool isFocused => focused;
        public bool multiLine => lineType != LineType.SingleLine;

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        /// <summary>
        /// Text set here is neither filtered by content type nor stripped of line breaks. Only the
        /// character limit applies, whereas Unity also validates set text against the field's
        /// content and line type.
        /// </summary>
        private void SetText(string value, bool notify)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == m_Text) return;
            m_Text = value;
            caretPosition = Math.Min(caretPosition, m_Text.Length);
            UpdateLabel();
            if (notify) onValueChanged.Invoke(m_Text);
        }

        /// <summary>Shows the text in the text component, or the placeholder while the text is empty.</summary>
        private void UpdateLabel()
        {
            if (m_TextComponent) m_TextComponent.text = contentType is ContentType.Password or ContentType.Pin ? new string('*', m_Text.Length) : m_Text;
            if (m_Placeholder) m_Placeholder.enabled = m_Text.Length == 0;
        }

        /// <summary>
        /// The field takes the focus at once in this stub, whereas Unity defers the activation to
        /// its next update.
        /// </summary>
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            // A field that takes the focus selects its whole text, so what is typed first replaces it.
            selectAll |= !focused;
            focused = true;
            caretPosition = m_Text.Length;
        }

        /// <summary>Ends editing: the field loses focus and onEndEdit gets the text.</summary>
        public void DeactivateInputField()
        {
            if (!focused) return;
            focused = selectAll = false;
            onEndEdit.Invoke(m_Text);
        }

        /// <summary>
        /// The shift argument is ignored in this stub: the caret moves but no selection is
        /// extended, unlike Unity.
        /// </summary>
        public void MoveTextEnd(bool shift) => caretPosition = m_Text.Length;
        public void MoveTextStart(bool shift) => caretPosition = 0;

        /// <summary>One typed character: Enter submits a single-line field, backspace deletes (the selected text first).</summary>
        internal void Type(char c)
        {
            if (!focused || readOnly) return;
            if (c is '\n' or '\r' && lineType != LineType.MultiLineNewline)
            {
                onSubmit.Invoke(m_Text);
                DeactivateInputField();
                return;
            }
            string kept = selectAll ? "" : m_Text;
            selectAll = false;
            if (c == '\b')
            {
                text = kept.Length == 0 ? "" : kept.Substring(0, kept.Length - 1);
                return;
            }
            if (contentType is ContentType.IntegerNumber or ContentType.Pin && !char.IsDigit(c) && !(c == '-' && kept.Length == 0)) return;
            if (characterLimit > 0 && kept.Length >= characterLimit) return;
            text = kept + c;
        }

        public override void OnSelect(BaseEventData eventData) => ActivateInputField();
        public override void OnDeselect(BaseEventData eventData) => DeactivateInputField();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData) => ActivateInputField();

        private void OnEnable() => UpdateLabel();
        private void OnDisable() => DeactivateInputField();
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        public class ScrollEvent : UnityEvent<float> { }

        [SerializeField] private float m_Value;

        /// <summary>
        /// The handle is never moved or resized here, and direction is only stored; Unity lays the
        /// handle out from value, size and direction.
        /// </summary>
        public RectTransform handleRect { get; set; } = null!;
        public Direction direction { get; set; }
        public float size { get; set; } = 0.2f;
        public int numberOfSteps { get; set; }
        public ScrollEvent onValueChanged { get; set; } = new();

        public float value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            input = Mathf.Clamp01(input);
            if (numberOfSteps > 1) input = Mathf.Round(input * (numberOfSteps - 1)) / (numberOfSteps - 1);
            if (Mathf.Approximately(m_Value, input)) return;
            m_Value = input;
            if (notify) onValueChanged.Invoke(input);
        }
    }

    /// <summary>Moves its content inside the viewport. Normalized positions are worked out from the two rectangles;
    /// a moved content raises onValueChanged in LateUpdate, as in Unity.</summary>
    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }

        public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] private RectTransform m_Content = null!;
        [SerializeField] private RectTransform m_Viewport = null!;
        [SerializeField] private Scrollbar m_HorizontalScrollbar = null!;
        [SerializeField] private Scrollbar m_VerticalScrollbar = null!;
        private Vector2 lastPosition;
        private bool seen;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public Scrollbar horizontalScrollbar { get => m_HorizontalScrollbar; set => m_HorizontalScrollbar = value; }
        public Scrollbar verticalScrollbar { get => m_VerticalScrollbar; set => m_VerticalScrollbar = value; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float horizontalScrollbarSpacing { get; set; }
        public float verticalScrollbarSpacing { get; set; }
        /// <summary>
        /// Velocity, inertia, elasticity and decelerationRate are only stored in this stub, and
        /// nothing moves the content by them, unlike Unity's ScrollRect.
        /// </summary>
        public Vector2 velocity { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new();

        private RectTransform View => m_Viewport ? m_Viewport : (RectTransform)transform;

        /// <summary>The content's rectangle in the view's coordinates.</summary>
        private Rect ContentInView
        {
            get
            {
                var corners = new Vector3[4];
                m_Content.GetWorldCorners(corners);
                Vector3 a = View.InverseTransformPoint(corners[0]), b = View.InverseTransformPoint(corners[2]);
                return Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
            }
        }

        public Vector2 normalizedPosition
        {
            get => new(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { horizontalNormalizedPosition = value.x; verticalNormalizedPosition = value.y; }
        }

        public float horizontalNormalizedPosition
        {
            get => Normalized(0);
            set => SetNormalized(value, 0);
        }

        public float verticalNormalizedPosition
        {
            get => Normalized(1);
            set => SetNormalized(value, 1);
        }

        private float Normalized(int axis)
        {
            if (!m_Content) return 0f;
            Rect c = ContentInView, v = View.rect;
            float travel = c.size[axis] - v.size[axis];
            if (travel <= 0f) return v.min[axis] > c.min[axis] ? 1f : 0f;
            return (v.min[axis] - c.min[axis]) / travel;
        }

        private void SetNormalized(float value, int axis)
        {
            if (!m_Content) return;
            Rect c = ContentInView, v = View.rect;
            // The travel is floored at zero here, so with content smaller than the view every
            // value aligns the content's minimum edge with the view's. Unity keeps the negative
            // difference. For example, content 100 wide in a view 300 wide gives travel 0 here, so
            // value 1 leaves the content at the view's left edge. In Unity the travel is -200, so
            // the same value moves the content 200 to the right, against the far side.
            float travel = Math.Max(0f, c.size[axis] - v.size[axis]);
            float shift = v.min[axis] - value * travel - c.min[axis];
            if (Math.Abs(shift) < 1e-4f) return;
            Vector2 position = m_Content.anchoredPosition;
            position[axis] += shift;
            m_Content.anchoredPosition = position;
            Moved();
        }

        public void StopMovement() => velocity = Vector2.zero;

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || !m_Content) return;
            Vector2 delta = data.scrollDelta;
            if (vertical && !horizontal && Math.Abs(delta.x) > Math.Abs(delta.y)) delta.y = delta.x;
            if (horizontal && !vertical && Math.Abs(delta.y) > Math.Abs(delta.x)) delta.x = delta.y;
            Vector2 position = m_Content.anchoredPosition;
            // Wheel up (positive) moves toward the top or left.
            if (horizontal) position.x += delta.x * scrollSensitivity;
            if (vertical) position.y -= delta.y * scrollSensitivity;
            m_Content.anchoredPosition = position;
            Clamp();
            Moved();
        }

        /// <summary>A clamped list keeps its content inside the view.</summary>
        private void Clamp()
        {
            // Elastic views are clamped at once here as well. In Unity an elastic view may
            // overshoot and spring back over several frames, and only Clamped is held in place on
            // scroll.
            if (movementType == MovementType.Unrestricted || !m_Content) return;
            for (int axis = 0; axis < 2; axis++)
            {
                float n = Normalized(axis);
                if (n < 0f || n > 1f) SetNormalized(Mathf.Clamp01(n), axis);
            }
        }

        private void Moved()
        {
            if (!m_Content) return;
            seen = true;
            lastPosition = m_Content.anchoredPosition;
            // Only the value is passed on, and the scrollbar size is left unchanged in this stub,
            // whereas Unity sets it from the ratio of view to content.
            if (m_HorizontalScrollbar) m_HorizontalScrollbar.SetValueWithoutNotify(horizontalNormalizedPosition);
            if (m_VerticalScrollbar) m_VerticalScrollbar.SetValueWithoutNotify(verticalNormalizedPosition);
            onValueChanged.Invoke(normalizedPosition);
        }

        private void LateUpdate()
        {
            if (!m_Content) return;
            Clamp();
            if (seen && m_Content.anchoredPosition == lastPosition) return;
            Moved();
        }
    }

    /// <summary>
    /// Shadow and Outline only hold their settings here and add nothing to the graphic's mesh,
    /// unlike Unity's mesh effects.
    /// </summary>
    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
        public Graphic graphic => GetComponent<Graphic>();
    }

    public class Outline : Shadow { }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public bool ignoreReversedGraphics { get; set; } = true;
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        /// <summary>
        /// No clipping is done in this stub, unlike Unity's Mask, which hides child graphics
        /// outside its own graphic.
        /// </summary>
        public bool showMaskGraphic { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }
}
