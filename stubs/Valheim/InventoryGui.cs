// Stand-in for Valheim's inventory screen (InventoryGui, InventoryGrid) and its tooltips (UITooltip), written from the
// plug-in's calls. Without a UI given, InventoryGui builds a plain one on Awake: a root with the player's grid and the
// chest window (m_container) with its grid. The start opens a chest with Show(container), closes with Hide(), and points
// at a cell with Host.Hover(grid.GetElement(x, y)); the tooltip then shows as visible UI text.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Awake keeps a UI already assigned through m_inventoryRoot; otherwise it builds one under a new
/// Canvas, with the element and tooltip prefabs kept inactive under this object and the root left
/// hidden, so IsVisible is false until Show. Every frame while the root is active, Update either
/// closes the screen (its chest window is active but the chest object is gone) or redraws both
/// grids from the local player's and the current chest's inventories. InventoryGrid rebuilds its
/// cell elements whenever the inventory or its cell count changes, then relabels each cell and
/// fills the tooltip of the cell under the pointer. UITooltip keeps a single static tooltip copy
/// and its current owner, so at most one tooltip shows at a time; pointer exit, disabling the
/// owner, or Hide destroys it.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Transform m_inventoryRoot;
    /// <summary>The chest window.</summary>
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    private Container m_currentContainer;
#pragma warning disable CS0414 // read by the plug-in through reflection
    private ItemDrop.ItemData m_dragItem;
#pragma warning restore CS0414

    public InventoryGrid ContainerGrid => m_containerGrid;

    public static bool IsVisible() => instance && instance.m_inventoryRoot && instance.m_inventoryRoot.gameObject.activeInHierarchy;

    private void Awake()
    {
        instance = this;
        if (m_inventoryRoot) return;
        gameObject.AddComponent<Canvas>();
        var root = Rect("Root", transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        m_inventoryRoot = root;
        GameObject element = Prefab("Element", typeof(Image), typeof(UITooltip));
        Label("Name", element.transform);
        GameObject tooltip = Prefab("Tooltip", typeof(Image));
        Label("Topic", tooltip.transform);
        Label("Text", tooltip.transform);
        element.GetComponent<UITooltip>().m_tooltipPrefab = tooltip;
        m_playerGrid = Grid("Player", root, new Vector2(0.5f, 0.3f), element);
        m_container = Rect("Container", root, new Vector2(0.5f, 0.75f), new Vector2(0.5f, 0.75f), Vector2.zero, new Vector2(600f, 300f));
        Label("Name", m_container);
        m_containerGrid = Grid("Grid", m_container, new Vector2(0.5f, 0.5f), element);
        root.gameObject.SetActive(false);
    }

    private static RectTransform Rect(string name, Transform parent, Vector2 min, Vector2 max, Vector2 position, Vector2 size)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    private GameObject Prefab(string name, params Type[] parts)
    {
        var prefab = new GameObject(name, parts.Prepend(typeof(RectTransform)).ToArray());
        prefab.transform.SetParent(transform, false);
        prefab.SetActive(false);
        return prefab;
    }

    private static void Label(string name, Transform parent) => Rect(name, parent, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject.AddComponent<Text>();

    private static InventoryGrid Grid(string name, Transform parent, Vector2 anchor, GameObject element)
    {
        RectTransform rect = Rect(name, parent, anchor, anchor, Vector2.zero, new Vector2(560f, 280f));
        var grid = rect.gameObject.AddComponent<InventoryGrid>();
        grid.m_gridRoot = Rect("Root", rect, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        grid.m_elementPrefab = element;
        return grid;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (!IsVisible()) return;
        if (m_container.gameObject.activeSelf && !m_currentContainer) Hide();
        else Refresh();
    }

    private void Refresh()
    {
        if (Player.m_localPlayer) m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory());
        if (m_currentContainer) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory());
    }

    /// <summary>Opens the inventory screen, with the chest's window when a chest is given (the chest is then in use).</summary>
    public void Show(Container container)
    {
        if (m_currentContainer && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        if (container)
        {
            container.SetInUse(true);
            if (m_container.Find("Name")?.GetComponent<Text>() is { } name) name.text = Localization.instance.Localize(container.m_name);
        }
        m_container.gameObject.SetActive(container);
        m_inventoryRoot.gameObject.SetActive(true);
        Refresh();
    }

    public void Hide()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_dragItem = null;
        UITooltip.HideTooltip();
        m_inventoryRoot.gameObject.SetActive(false);
    }
}

/// <summary>Shows an inventory as one element per cell under m_gridRoot, each labelled with its stack.</summary>
public class InventoryGrid : MonoBehaviour
{
    private sealed class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
        public UITooltip m_tooltip;
        public Text m_label;
    }

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    private Inventory m_inventory;
    private readonly List<Element> m_elements = new();

    public Inventory GetInventory() => m_inventory;

    /// <summary>Draws the inventory; the element under the pointer gets its item's tooltip.</summary>
    public void UpdateInventory(Inventory inventory)
    {
        if (inventory != m_inventory || m_elements.Count != inventory.GetWidth() * inventory.GetHeight()) Build(inventory);
        Element hovered = Under(ZInput.pointerPosition);
        foreach (Element element in m_elements)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
            if (element.m_label)
                element.m_label.text = item == null ? "" : Localization.instance.Localize(item.m_shared.m_name) + (item.m_stack > 1 ? " " + item.m_stack : "");
            if (element != hovered || !element.m_tooltip) continue;
            if (item != null) CreateItemTooltip(item, element.m_tooltip);
            else element.m_tooltip.Set("", "");
        }
    }

    private void Build(Inventory inventory)
    {
        foreach (Element old in m_elements) DestroyImmediate(old.m_go);
        m_elements.Clear();
        m_inventory = inventory;
        m_gridRoot.sizeDelta = new Vector2(inventory.GetWidth() * m_elementSpace, inventory.GetHeight() * m_elementSpace);
        for (int y = 0; y < inventory.GetHeight(); y++)
            for (int x = 0; x < inventory.GetWidth(); x++)
            {
                GameObject go = Instantiate(m_elementPrefab, m_gridRoot);
                go.name = "Element " + x + "," + y;
                var rect = (RectTransform)go.transform;
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
                rect.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                rect.sizeDelta = new Vector2(m_elementSpace - 4f, m_elementSpace - 4f);
                go.SetActive(true);
                m_elements.Add(new Element { m_pos = new Vector2i(x, y), m_go = go, m_tooltip = go.GetComponent<UITooltip>(), m_label = go.GetComponentInChildren<Text>() });
            }
    }

    private Element Under(Vector2 point)
        => m_elements.FirstOrDefault(e => e.m_go.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)e.m_go.transform, point));

    /// <summary>The item in the cell at the screen position (pixels).</summary>
    public ItemDrop.ItemData GetItem(Vector2i cursorPosition)
        => m_inventory != null && Under(new Vector2(cursorPosition.x, cursorPosition.y)) is { } element ? m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y) : null;

    /// <summary>The element of the cell, for pointing at it (null before the grid is drawn).</summary>
    public GameObject GetElement(int x, int y) => m_elements.FirstOrDefault(e => e.m_pos.x == x && e.m_pos.y == y)?.m_go;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip) => tooltip.Set(item.m_shared.m_name, item.GetTooltip());
}

/// <summary>A tooltip on a UI object: while the pointer is over it, one shared copy of m_tooltipPrefab shows its topic and
/// text (localized) in the children named "Topic" and "Text".</summary>
public class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";
    private static UITooltip m_current;
    private static GameObject m_tooltip;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 anchorOffset = default)
    {
        m_topic = topic ?? "";
        m_text = text ?? "";
        if (m_current == this) Show();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        m_current = this;
        Show();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (m_current == this) HideTooltip();
    }

    private void OnDisable()
    {
        if (m_current == this) HideTooltip();
    }

    private void Show()
    {
        if (!m_tooltipPrefab || m_topic.Length == 0 && m_text.Length == 0)
        {
            if (m_tooltip) DestroyImmediate(m_tooltip);
            m_tooltip = null;
            return;
        }
        if (!m_tooltip)
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            m_tooltip = Instantiate(m_tooltipPrefab, canvas ? canvas.rootCanvas.transform : transform.root);
            m_tooltip.SetActive(true);
        }
        m_tooltip.transform.position = transform.position;
        Text[] texts = m_tooltip.GetComponentsInChildren<Text>();
        Text topic = texts.FirstOrDefault(t => t.name == "Topic"), body = texts.FirstOrDefault(t => t.name == "Text");
        if (topic) topic.text = Localization.instance.Localize(m_topic);
        if (body) body.text = Localization.instance.Localize(m_text);
    }

    public static void HideTooltip()
    {
        if (m_tooltip) DestroyImmediate(m_tooltip);
        m_tooltip = null;
        m_current = null;
    }
}
