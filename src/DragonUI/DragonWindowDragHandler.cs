/*
 * Lets the user move a UI window by holding Ctrl and dragging with the left mouse button inside
 * it, but only while DragonManagementWindow reports itself open. Mouse deltas in screen pixels are
 * converted to canvas units and added to the window's anchored position each frame. The final
 * position is passed to DragonManagementWindow.SetWindowPosition when the drag ends, whether by
 * releasing the button, letting go of Ctrl, or disabling the component.
 */
using UnityEngine;

namespace BetterRiding.DragonUI
{
    public class DragonWindowDragHandler : MonoBehaviour
    {
        private RectTransform _window;
        private Canvas _canvas;
        private bool _dragging;
        private Vector2 _lastMousePosition;

        private void Awake()
        {
            // Expects to sit on the window's own RectTransform; without one, Update does nothing.
            _window =
                GetComponent<RectTransform>();

            _canvas =
                GetComponentInParent<Canvas>();
        }

        private void Update()
        {
            if (_window == null)
            {
                return;
            }

            // Closing the window drops an active drag without saving the position.
            if (!DragonManagementWindow.IsOpen)
            {
                _dragging = false;
                return;
            }

            bool controlHeld =
                Input.GetKey(KeyCode.LeftControl) ||
                Input.GetKey(KeyCode.RightControl);

            Vector2 mousePosition =
                Input.mousePosition;

            // Only a Ctrl+left press inside the window starts a drag; this is the same press the
            // preview renderer ignores for rotation.
            if (Input.GetMouseButtonDown(0))
            {
                if (controlHeld)
                {
                    if (IsMouseInsideWindow(
                        mousePosition))
                    {
                        _dragging = true;
                        _lastMousePosition =
                            mousePosition;
                    }
                }
            }

            if (_dragging &&
                Input.GetMouseButton(0))
            {
                // Letting go of Ctrl ends the drag and saves the window's current position.
                if (!controlHeld)
                {
                    FinishDrag();
                    return;
                }

                Vector2 mouseDelta =
                    mousePosition -
                    _lastMousePosition;

                _lastMousePosition =
                    mousePosition;

                float uiScale = 1f;

                if (_canvas != null)
                {
                    // anchoredPosition is in canvas units, so screen deltas are divided by the
                    // scale factor; with a scale of 2, a 100 px move shifts the window 50 units.
                    // The 0.01 floor prevents division by zero.
                    uiScale =
                        Mathf.Max(
                            0.01f,
                            _canvas.scaleFactor);
                }

                mouseDelta /= uiScale;

                _window.anchoredPosition +=
                    mouseDelta;
            }

            if (_dragging &&
                Input.GetMouseButtonUp(0))
            {
                FinishDrag();
            }
        }

        /// <summary>
        /// Commits the position once per drag; the early return stops a second call from saving
        /// again.
        /// </summary>
        private void FinishDrag()
        {
            if (!_dragging)
            {
                return;
            }

            _dragging = false;

            if (_window == null)
            {
                return;
            }

            DragonManagementWindow
                .SetWindowPosition(
                    _window
                        .anchoredPosition);
        }

        private bool IsMouseInsideWindow(
            Vector2 screenPosition)
        {
            if (_window == null)
            {
                return false;
            }

            Camera eventCamera = null;

            if (_canvas != null &&
                _canvas.renderMode !=
                    RenderMode.ScreenSpaceOverlay)
            {
                eventCamera =
                    _canvas.worldCamera;
            }

            return RectTransformUtility
                .RectangleContainsScreenPoint(
                    _window,
                    screenPosition,
                    eventCamera);
        }

        /// <summary>
        /// A drag interrupted by disabling still stores the current position.
        /// </summary>
        private void OnDisable()
        {
            if (_dragging)
            {
                FinishDrag();
            }

            _dragging = false;
        }
    }
}
