/*
 * Builds a fixed-column grid of item slots under a supplied root and fills it from an inventory,
 * one slot per non-null item, each showing the item's icon and, for stacks above one, its count.
 * Initialize creates the grid once; SetInventory stores the inventory and calls Refresh, which
 * destroys every slot made so far and rebuilds them from the current item list. The slots
 * therefore show the state at the last Refresh, not later inventory changes. Each slot also
 * carries a DragonInventoryDragItem initialized with its item.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BetterRiding.DragonUI
{
    public class DragonInventoryPanel : MonoBehaviour
    {
        private RectTransform _root;
        private GridLayoutGroup _grid;

        private Inventory _inventory;
        private Font _font;

        /// <summary>
        /// Every slot GameObject created since the last clear; ClearSlots destroys exactly these,
        /// so a slot not added here would survive a refresh.
        /// </summary>
        private readonly List<GameObject> _slots = new List<GameObject>();

        private static readonly Vector2 SlotSize = new Vector2(58f, 58f);
        private const int Columns = 8;

        /// <summary>
        /// Makes a second Initialize call a no-op, even with a different root, so only one grid is
        /// ever built.
        /// </summary>
        private bool _created;

        /// <summary>
        /// Must run before any Refresh that finds items, because CreateItemSlot parents every slot
        /// to _grid, which only CreateGrid assigns.
        /// </summary>
        public void Initialize(RectTransform root)
        {
            if (_created)
                return;

            _created = true;
            _root = root;

            _font = Resources.GetBuiltinResource<Font>("Arial.ttf");

            CreateGrid();
        }

        public void SetInventory(Inventory inventory)
        {
            _inventory = inventory;
            Refresh();
        }

        private void CreateGrid()
        {
            GameObject gridObject = new GameObject(
                "PlayerInventoryGrid",
                typeof(RectTransform),
                typeof(GridLayoutGroup));

            gridObject.transform.SetParent(_root, false);

            RectTransform rect = gridObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(
                18f,
                -55f);

            // With 8 columns of 58-unit cells and 5-unit spacing a row is 8*58 + 7*5 = 499 units
            // wide, inside the 520 width; four rows take 4*58 + 3*5 = 247 of the 300 height.
            rect.sizeDelta = new Vector2(520f, 300f);

            _grid = gridObject.GetComponent<GridLayoutGroup>();

            _grid.cellSize = SlotSize;
            _grid.spacing = new Vector2(5f, 5f);
            _grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            _grid.constraintCount = Columns;
            _grid.childAlignment = TextAnchor.UpperLeft;
            // Each row fills left to right before the next starts, so slots follow the order
            // GetAllItems returns.
            _grid.startAxis = GridLayoutGroup.Axis.Horizontal;
        }

        public void Refresh()
        {
            // Slots are torn down first so the null-inventory and null-list exits below still
            // leave an empty grid instead of stale slots.
            ClearSlots();

            if (_inventory == null)
                return;

            List<ItemDrop.ItemData> items =
                _inventory.GetAllItems();

            if (items == null)
                return;

            foreach (ItemDrop.ItemData item in items)
            {
                if (item == null)
                    continue;

                CreateItemSlot(item);
            }
        }

        private void CreateItemSlot(ItemDrop.ItemData item)
        {
            GameObject slot = new GameObject(
                "InventorySlot_" + GetDisplayName(item),
                typeof(RectTransform),
                typeof(Image),
                typeof(DragonInventoryDragItem));

            // Parenting to the grid lets GridLayoutGroup size and place the slot, which is why no
            // RectTransform values are set here.
            slot.transform.SetParent(_grid.transform, false);

            Image background = slot.GetComponent<Image>();

            background.color =
                new Color(0.08f, 0.08f, 0.08f, 0.95f);

            DragonInventoryDragItem dragItem =
                slot.GetComponent<DragonInventoryDragItem>();

            dragItem.Initialize(item);

            CreateItemIcon(
                slot.transform,
                item);

            CreateStackText(
                slot.transform,
                item);

            _slots.Add(slot);
        }

        private void CreateItemIcon(
            Transform parent,
            ItemDrop.ItemData item)
        {
            GameObject icon = new GameObject(
                "Icon",
                typeof(RectTransform),
                typeof(Image));

            icon.transform.SetParent(parent, false);

            RectTransform rect =
                icon.GetComponent<RectTransform>();

            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);

            rect.sizeDelta = new Vector2(48f, 48f);

            rect.anchoredPosition = Vector2.zero;

            Image iconImage =
                icon.GetComponent<Image>();

            Sprite sprite = GetItemIcon(item);

            if (sprite != null)
            {
                iconImage.sprite = sprite;

                iconImage.color = Color.white;

                iconImage.preserveAspect = true;
            }
            else
            {
                // Without a sprite the Image stays but is fully transparent, so the slot shows
                // only its dark background.
                iconImage.color =
                    new Color(0f, 0f, 0f, 0f);
            }

            // Keeping the icon out of raycasts lets pointer hits reach the slot's background
            // Image, on the object that carries the drag component.
            iconImage.raycastTarget = false;
        }

        private void CreateStackText(
            Transform parent,
            ItemDrop.ItemData item)
        {
            // Single items and empty stacks get no text; a stack of 5 shows "5" in the lower-right
            // corner.
            if (item.m_stack <= 1)
                return;

            GameObject textObject = new GameObject(
                "Stack",
                typeof(RectTransform),
                typeof(Text));

            textObject.transform.SetParent(parent, false);

            RectTransform rect =
                textObject.GetComponent<RectTransform>();

            rect.anchorMin = new Vector2(1f, 0f);
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(1f, 0f);

            rect.sizeDelta = new Vector2(42f, 24f);

            rect.anchoredPosition = new Vector2(
                -3f,
                2f);

            Text text =
                textObject.GetComponent<Text>();

            text.font = _font;
            text.fontSize = 16;
            text.fontStyle = FontStyle.Bold;
            text.alignment = TextAnchor.LowerRight;

            text.color = Color.white;

            text.text =
                item.m_stack.ToString();

            text.raycastTarget = false;
        }

        private Sprite GetItemIcon(
            ItemDrop.ItemData item)
        {
            if (item == null)
                return null;

            if (item.m_shared == null)
                return null;

            if (item.m_shared.m_icons == null)
                return null;

            if (item.m_shared.m_icons.Length == 0)
                return null;

            // An out-of-range variant falls back to the first icon: with two icons, variant 3 or
            // -1 becomes 0.
            int variant = item.m_variant;

            if (
                variant < 0 ||
                variant >= item.m_shared.m_icons.Length
            )
            {
                variant = 0;
            }

            return item.m_shared.m_icons[variant];
        }

        private string GetDisplayName(
            ItemDrop.ItemData item)
        {
            if (
                item == null ||
                item.m_shared == null
            )
            {
                return "Item";
            }

            string name = item.m_shared.m_name;

            if (string.IsNullOrEmpty(name))
                return "Item";

            // Only '$' characters are removed, so "$abc" becomes "abc"; the result is used just in
            // the slot's GameObject name.
            name = name.Replace("$", "");

            return name;
        }

        private void ClearSlots()
        {
            foreach (GameObject slot in _slots)
            {
                // Unity's null check also skips slots already destroyed elsewhere, so Destroy is
                // not called on them again.
                if (slot != null)
                {
                    Destroy(slot);
                }
            }

            _slots.Clear();
        }

        private void OnDestroy()
        {
            ClearSlots();
        }
    }
}
