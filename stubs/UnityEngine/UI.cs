// Stand-in for Unity's UI (UnityEngine Canvas, CanvasGroup, RenderMode, TextAnchor, FontStyle;
// UnityEngine.Events UnityEvent; UnityEngine.UI Graphic, Image, RawImage, Text, Button, GridLayoutGroup,
// CanvasScaler, GraphicRaycaster): plain replacement that stores what is set; nothing is drawn or laid
// out. The engine cannot be had here.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the values UI code sets, with only three behaviours: UnityEvent.Invoke runs a snapshot
    /// of its listeners, Selectable.IsInteractable also walks up the parents for an enabled
    /// CanvasGroup that blocks interaction, and CanvasScaler recomputes its root canvas's
    /// scaleFactor from the Screen size when enabled and on each Update.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay = 0, WorldSpace = 2 }
    public enum TextAnchor { UpperLeft = 0, MiddleCenter = 4, LowerRight = 8 }
    public enum FontStyle { Bold = 1 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
        public bool isRootCanvas => !(transform.parent && transform.parent.GetComponentInParent<Canvas>(true));
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> m_calls = new();
        public void AddListener(UnityAction call) => m_calls.Add(call);
        public void Invoke() { foreach (UnityAction call in m_calls.ToArray()) call(); }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Text : Graphic
    {
        public virtual string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
    }

    // Interactable unless switched off here or by an enabled CanvasGroup above it.
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform t = transform; t; t = t.parent)
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                    if (g.enabled && !g.interactable) return false;
            return true;
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
    }

    [RequireComponent(typeof(RectTransform))]
    public class GridLayoutGroup : UIBehaviour
    {
        public enum Constraint { FixedColumnCount = 1 }
        public enum Axis { Horizontal = 0 }
        public Vector2 cellSize { get; set; } = new(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
        public TextAnchor childAlignment { get; set; }
        public Axis startAxis { get; set; }
    }

    // Sets its canvas's scaleFactor when enabled and every frame, as Unity's does.
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ScaleWithScreenSize = 1 }
        public enum ScreenMatchMode { Expand = 1, Shrink = 2 }
        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }

        protected virtual void OnEnable() => Handle();
        protected virtual void Update() => Handle();
        private void Handle()
        {
            Canvas canvas = GetComponent<Canvas>();
            // A world-space canvas is left as it is here, unlike Unity's scaler, which sets its
            // scaleFactor to dynamicPixelsPerUnit (1 by default).
            if (!canvas || !canvas.isRootCanvas || canvas.renderMode == RenderMode.WorldSpace) return;
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) { canvas.scaleFactor = scaleFactor; return; }
            float w = Screen.width / referenceResolution.x, h = Screen.height / referenceResolution.y;
            canvas.scaleFactor = screenMatchMode switch
            {
                ScreenMatchMode.Expand => Mathf.Min(w, h),
                ScreenMatchMode.Shrink => Mathf.Max(w, h),
                _ => Mathf.Pow(2f, Mathf.Lerp((float)System.Math.Log(w, 2), (float)System.Math.Log(h, 2), matchWidthOrHeight))
            };
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour { }
}
