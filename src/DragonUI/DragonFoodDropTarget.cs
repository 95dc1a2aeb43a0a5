/*
 * Marks a UI rectangle in the dragon management window as the spot where dragged food feeds a
 * dragon. One static slot holds the active instance. Static properties expose its dragon and
 * whether the mouse is inside its rectangle, which the OnDropOutside prefix reads when a drag ends
 * outside the inventory.
 */
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BetterRiding.DragonUI
{
    public class DragonFoodDropTarget : MonoBehaviour
    {
        /// <summary>
        /// Only this instance answers the static queries. Awake, or SetDragon with a non-null
        /// dragon, replaces it, and only the same instance's OnDestroy clears it.
        /// </summary>
        private static DragonFoodDropTarget? _activeTarget;

        private Character? _dragon;
        private RectTransform? _rectTransform;
        private Canvas? _canvas;

        public static Character? CurrentDragon
        {
            get
            {
                if (_activeTarget == null)
                {
                    return null;
                }

                return _activeTarget._dragon;
            }
        }

        public static bool PointerIsOverDragon
        {
            get
            {
                if (_activeTarget == null)
                {
                    return false;
                }

                return _activeTarget.IsPointerOverDragon();
            }
        }

        private void Awake()
        {
            _rectTransform = GetComponent<RectTransform>();
            _canvas = GetComponentInParent<Canvas>();

            _activeTarget = this;
        }

        public void SetDragon(Character dragon)
        {
            _dragon = dragon;

            // A null dragon clears this instance's dragon without taking over the active slot.
            if (dragon != null)
            {
                _activeTarget = this;
            }
        }

        private bool IsPointerOverDragon()
        {
            if (_dragon == null)
            {
                return false;
            }

            if (_rectTransform == null)
            {
                return false;
            }

            if (!DragonManagementWindow.IsOpen)
            {
                return false;
            }

            // Screen-space overlay canvases need a null camera for the hit test; other render
            // modes use the canvas's world camera.
            Camera? cam = null;

            if (_canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                cam = _canvas.worldCamera;
            }

            return RectTransformUtility.RectangleContainsScreenPoint(
                _rectTransform,
                Input.mousePosition,
                cam
            );
        }

        private void OnDisable()
        {
            // Do NOT clear _activeTarget here.
            // Dragons get tracked/untracked repeatedly while flying.
            // Clearing here makes the drop target intermittently disappear.
        }

        private void OnDestroy()
        {
            if (_activeTarget == this)
            {
                _activeTarget = null;
            }

            _dragon = null;
            _rectTransform = null;
            _canvas = null;
        }
    }
}
