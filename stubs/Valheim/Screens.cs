// Stand-in for the game's screens (InventoryGui with its grids, HotkeyBar, Menu, Minimap, StoreGui,
// Chat, Console, TextInput, Hud, Container): written from how the mod calls and patches them. Each
// screen is a flag the host can open and close, plus what the mod reads from it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Container : MonoBehaviour
{
    public int m_width = 5, m_height = 2;
    private Inventory m_inventory;

    private void Awake() { m_inventory = new Inventory(name, null, m_width, m_height); }

    public Inventory GetInventory() { return m_inventory; }
}

public class InventoryElement
{
    public GameObject m_go;
    public Image m_icon;
    public Image m_equiped;
}

public class InventoryGrid : MonoBehaviour
{
    private int m_width = 5;
    private Inventory m_inventory;
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory GetInventory() { return m_inventory; }

    // One element a slot, showing the item's icon and the tick of an equipped one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        m_width = inventory.GetWidth();
        while (m_elements.Count < inventory.GetWidth() * inventory.GetHeight())
        {
            var go = new GameObject("slot" + m_elements.Count);
            go.transform.SetParent(transform, false);
            var icon = new GameObject("icon");
            icon.transform.SetParent(go.transform, false);
            var tick = new GameObject("equiped");
            tick.transform.SetParent(go.transform, false);
            m_elements.Add(new InventoryElement { m_go = go, m_icon = icon.AddComponent<Image>(), m_equiped = tick.AddComponent<Image>() });
        }
        for (int y = 0; y < inventory.GetHeight(); y++)
            for (int x = 0; x < m_width; x++)
            {
                InventoryElement el = GetElement(x, y, m_width);
                ItemDrop.ItemData item = inventory.GetItemAt(x, y);
                el.m_icon.enabled = item != null;
                el.m_icon.color = item == dragItem && item != null ? new Color(1f, 1f, 1f, 0.5f) : Color.white;
                // This stub shows only the icon, a half-transparent icon for the dragged item, and
                // the equipped tick; the game's grid also shows each slot's stack count,
                // durability and quality.
                el.m_equiped.enabled = item != null && item.m_equipped;
            }
    }

    public InventoryElement GetElement(int x, int y, int width)
    {
        int i = y * width + x;
        return i >= 0 && i < m_elements.Count ? m_elements[i] : null;
    }

    // An item dropped onto a slot of this grid moves into it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        return m_inventory != null && m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_container;
    public TMP_Text m_containerName;
    public TMP_Text m_containerWeight;
    public InventoryGrid m_playerGrid;
    private InventoryGrid m_containerGrid;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem = null;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        m_containerGrid = m_container.GetComponentInChildren<InventoryGrid>(true);
        m_container.gameObject.SetActive(false);
    }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    public void Show(Container container = null)
    {
        m_visible = true;
        m_currentContainer = container;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_visible = false;
        CloseContainer();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CloseContainer()
    {
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (!m_visible || p == null) return;
        m_playerGrid.UpdateInventory(p.GetInventory(), p, m_dragItem);
        UpdateContainer(p);
    }

    // The second panel shows the open container, or nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContainer(Player player)
    {
        if (m_currentContainer == null)
        {
            m_container.gameObject.SetActive(false);
            return;
        }
        m_container.gameObject.SetActive(true);
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        // Only the container's name is written here, so m_containerWeight keeps whatever text it
        // had; the game shows the container's total weight there.
        m_containerName.text = Localization.instance.Localize(m_currentContainer.name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTakeAll()
    {
        Player p = Player.m_localPlayer;
        if (m_currentContainer == null || p == null) return;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_currentContainer.GetInventory().GetAllItems()))
            p.GetInventory().MoveItemToThis(m_currentContainer.GetInventory(), item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStackAll()
    {
        Player p = Player.m_localPlayer;
        if (m_currentContainer == null || p == null) return;
        Inventory to = m_currentContainer.GetInventory();
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(p.GetInventory().GetAllItems()))
            if (to.CountItems(item.m_shared.m_name) > 0 && !item.m_equipped) to.MoveItemToThis(p.GetInventory(), item);
    }

    // A right click uses the item: food is eaten, gear is put on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player p = Player.m_localPlayer;
        if (p == null || item == null || grid.GetInventory() != p.GetInventory()) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) p.ConsumeItem(p.GetInventory(), item);
        else if (item.IsEquipable()) p.EquipItem(item);
    }
}

public class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public GameObject m_go;
    }

    private readonly List<ElementData> m_elements = new List<ElementData>();

    // One element a slot of the bag's first row.
    private void Update()
    {
        while (m_elements.Count < 8)
        {
            var go = new GameObject("hotkey" + m_elements.Count);
            go.transform.SetParent(transform, false);
            m_elements.Add(new ElementData { m_go = go });
        }
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    private void Awake() { instance = this; }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    public void Hide() { m_visible = false; }

    // Esc opens the menu, and closes it again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape)) m_visible = !m_visible;
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    private bool m_large;

    private void Awake() { instance = this; }

    public static bool IsOpen() { return instance != null && instance.m_large; }

    private void Update()
    {
        if (ZInput.GetButtonDown("Map")) m_large = !m_large;
    }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    private bool m_visible;

    private void Awake() { instance = this; }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    public void Show() { m_visible = true; }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    private void Awake() { instance = this; }

    public bool HasFocus() { return m_focused; }
}

public class Console : MonoBehaviour
{
    public static bool s_visible;

    public static bool IsVisible() { return s_visible; }
}

public class TextInput : MonoBehaviour
{
    public static bool s_visible;

    public static bool IsVisible() { return s_visible; }
}

public class Hud : MonoBehaviour
{
    public static bool s_pieceSelection;
    public static bool s_radial;

    public static bool IsPieceSelectionVisible() { return s_pieceSelection; }
    public static bool InRadial() { return s_radial; }
}
