// Stand-in for the game's HUD, camera, menus, inventory and items (MessageHud, Minimap, GameCamera,
// Hud, InventoryGui, Inventory, ItemDrop, EffectList, FejdStartup, Console, Menu, StoreGui,
// TextInput, Chat) and for the MonsterMapIcon component of another mod: plain replacements holding
// only what the plugin calls or patches; the game cannot be had here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace Splatform
{
    public struct PlatformUserID
    {
    }
}

// Prints each message and keeps them for reading back, as "Type: text".
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<string> m_messages = new();

    private void Awake() => instance = this;

    /// <summary>
    /// The amount and icon arguments are ignored here, while the game shows them with top-left
    /// messages.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(type + ": " + text);
        System.Console.WriteLine("[HUD " + type + "] " + text);
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon3 = 3 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
    }

    public static Minimap instance;
    public readonly List<PinData> m_pins = new();
    public bool m_open;

    private void Awake() => instance = this;
    public static bool IsOpen() => instance != null && instance.m_open;

    /// <summary>
    /// The save, isChecked, ownerID and author arguments are dropped here, while the game's AddPin
    /// stores them on the pin.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, Splatform.PlatformUserID author)
    {
        PinData pin = new() { m_pos = pos, m_type = type, m_name = name };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

// Stand-in for another mod's component: it puts the creature on the minimap while enabled.
public class MonsterMapIcon : MonoBehaviour
{
    public string iconName = "";
    public Sprite iconSprite;
    public Minimap.PinData mapMarker;

    private void Update()
    {
        if (Minimap.instance == null) return;
        if (mapMarker == null || !Minimap.instance.m_pins.Contains(mapMarker))
            mapMarker = Minimap.instance.AddPin(transform.position, Minimap.PinType.Icon3, iconName, false, false, 0L, default);
        mapMarker.m_pos = transform.position;
        mapMarker.m_icon = iconSprite;
    }
}

// Places itself behind the local player each frame, looking the way it is turned.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f, m_minDistance = 1f, m_maxDistance = 6f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    private void LateUpdate() => UpdateCamera(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        m_distance = Mathf.Clamp(m_distance, m_minDistance, m_maxDistance);
        transform.position = player.transform.position + Vector3.up * 2f - transform.forward * m_distance;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public TMP_Text m_mountNameText;

    private void Awake() => instance = this;
    private void Update() => UpdateMount(Player.m_localPlayer, Time.deltaTime);

    // Writes the ridden mount's name and health.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMount(Player player, float dt)
    {
        if (player == null || m_mountNameText == null || player.GetDoodadController() is not Sadle sadle || sadle.GetCharacter() == null) return;
        Character mount = sadle.GetCharacter();
        m_mountNameText.text = mount.GetHoverName() + " ( " + Mathf.CeilToInt(mount.GetHealth()) + " / " + Mathf.CeilToInt(mount.GetMaxHealth()) + " )";
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
            public Attack m_attack;
        }

        public SharedData m_shared = new();
        public int m_stack = 1, m_quality = 1, m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new();
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    /// <summary>
    /// Here the add always succeeds and merges into any stack with the same name and quality, with
    /// no size limit. The game's Inventory.AddItem returns false when the item finds no room.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData stack = m_inventory.Find(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality);
        if (stack != null && stack != item) stack.m_stack += item.m_stack;
        else if (stack == null) m_inventory.Add(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount <= 0) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_open;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public GameObject m_dragGo;

    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_open;

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) Destroy(m_dragGo);
        m_dragGo = item != null ? new GameObject("DragItem") : null;
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    // The game drops the dragged stack out of the inventory when a drag ends outside its grid.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDropOutside()
    {
        // Only the dragged amount is taken from its inventory and nothing appears in the world,
        // unlike the game, where the local player drops it on the ground as an item.
        if (m_dragItem != null && m_dragInventory != null) m_dragInventory.RemoveItem(m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 1);
    }
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        GameObject[] created = new GameObject[m_effectPrefabs.Length];
        for (int i = 0; i < created.Length; i++)
        {
            created[i] = Object.Instantiate(m_effectPrefabs[i], basePos, baseRot);
            if (baseParent != null) created[i].transform.SetParent(baseParent, true);
            created[i].SetActive(true);
        }
        return created;
    }
}

public class FejdStartup : MonoBehaviour
{
    public GameObject m_connectionFailedPanel;
    public TMP_Text m_connectionFailedError;

    // Shows the failure panel with the game's message; with no message the panel stays hidden.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowConnectError(string status = "")
    {
        if (string.IsNullOrEmpty(status)) return;
        m_connectionFailedPanel.SetActive(true);
        m_connectionFailedError.text = status;
    }
}

public class Console : MonoBehaviour
{
    public static Console instance;
    public bool m_open;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_open;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_open;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_open;
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public bool m_open;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_open;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_open;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_open;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focus;
    private void Awake() => instance = this;
    public bool HasFocus() => m_focus;
}
