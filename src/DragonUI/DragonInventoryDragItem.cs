/*
 * Lets an item shown in the dragon UI be dragged, drawing a semi-transparent copy of its icon
 * under the pointer. The icon is created when a drag begins and moved on each drag event. It is
 * destroyed when the drag ends or the component is disabled or destroyed, so each component keeps
 * at most one icon.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BetterRiding.DragonUI
{
    public class DragonInventoryDragItem : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Set by Initialize; while it is null a drag creates no icon.
        /// </summary>
        private ItemDrop.ItemData? _item;
        private GameObject? _dragIcon;

        public ItemDrop.ItemData? Item => _item;

        public void Initialize(ItemDrop.ItemData item)
        {
            _item = item;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (_item == null)
            {
                return;
            }

            CreateDragIcon();
            MoveDragIcon(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            MoveDragIcon(eventData);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            DestroyDragIcon();
        }

        private void CreateDragIcon()
        {
            // Removes an icon left from an earlier drag before making a new one.
            DestroyDragIcon();

            Canvas? root = GetComponentInParent<Canvas>();
            if (root == null)
            {
                return;
            }

            _dragIcon = new GameObject(
                "DragonUI_DraggedItem",
                typeof(RectTransform),
                typeof(CanvasGroup),
                typeof(Image)
            );

            // Parented to the nearest parent canvas and placed last so it draws above its
            // siblings; without a canvas no icon is made.
            _dragIcon.transform.SetParent(root.transform, false);
            _dragIcon.transform.SetAsLastSibling();

            RectTransform iconRect = _dragIcon.GetComponent<RectTransform>();
            iconRect.anchorMin = new Vector2(0.5f, 0.5f);
            iconRect.anchorMax = new Vector2(0.5f, 0.5f);
            iconRect.pivot = new Vector2(0.5f, 0.5f);
            iconRect.sizeDelta = new Vector2(62f, 62f);

            Image iconImage = _dragIcon.GetComponent<Image>();
            iconImage.sprite = GetItemIcon(_item);
            iconImage.color = Color.white;
            iconImage.preserveAspect = true;
            // The image and the canvas group both ignore raycasts, so the pointer still reaches
            // whatever lies under the icon, such as a drop target.
            iconImage.raycastTarget = false;

            CanvasGroup cg = _dragIcon.GetComponent<CanvasGroup>();
            cg.blocksRaycasts = false;
            cg.interactable = false;
            cg.alpha = 0.90f;
        }

        private void MoveDragIcon(PointerEventData eventData)
        {
            if (_dragIcon == null)
            {
                return;
            }

            // The pointer's screen position is written straight into the transform position.
            _dragIcon.transform.position = eventData.position;
        }

        private void DestroyDragIcon()
        {
            if (_dragIcon == null)
            {
                return;
            }

            UnityEngine.Object.Destroy(_dragIcon);
            _dragIcon = null;
        }

        private Sprite? GetItemIcon(ItemDrop.ItemData? item)
        {
            if (item == null)
            {
                return null;
            }

            if (item.m_shared == null)
            {
                return null;
            }

            if (item.m_shared.m_icons == null)
            {
                return null;
            }

            if (item.m_shared.m_icons.Length == 0)
            {
                return null;
            }

            // The variant selects the icon; an out-of-range variant, for example 3 with two icons,
            // falls back to icon 0.
            int iconIndex = item.m_variant;

            if (iconIndex < 0 || iconIndex >= item.m_shared.m_icons.Length)
            {
                iconIndex = 0;
            }

            return item.m_shared.m_icons[iconIndex];
        }

        private void OnDisable()
        {
            DestroyDragIcon();
        }

        private void OnDestroy()
        {
            DestroyDragIcon();
        }
    }
}
