// Stand-in for UnityEngine's Transform, RectTransform and RectTransformUtility (position, rotation and
// scale composed through parents; UI rects on a screen-space canvas): plain replacement; the engine
// cannot be had here.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum Space { World = 0 }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new();
        private Vector3 m_position;
        private Quaternion m_rotation = Quaternion.identity;
        private Vector3 m_scale = Vector3.one;
        internal Transform() { }

        public virtual Vector3 localPosition { get => m_position; set => m_position = value; }
        public Quaternion localRotation { get => m_rotation; set => m_rotation = value; }
        public virtual Vector3 localScale { get => m_scale; set => m_scale = value; }
        public Vector3 localEulerAngles { get => m_rotation.eulerAngles; set => m_rotation = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => m_parent is null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent is null ? m_rotation : m_parent.rotation * m_rotation;
            set => m_rotation = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_parent is null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = localPosition + m_rotation * Vector3.Scale(localScale, position);
            return m_parent is null ? p : m_parent.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_parent is null ? position : m_parent.InverseTransformPoint(position);
            return Divide(Quaternion.Inverse(m_rotation) * (p - localPosition), localScale);
        }
        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = m_rotation * Vector3.Scale(localScale, vector);
            return m_parent is null ? v : m_parent.TransformVector(v);
        }
        private static Vector3 Divide(Vector3 a, Vector3 b) =>
            new(b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);

        public Transform parent { get => m_parent; set => SetParent(value); }
        public Transform root => m_parent is null ? this : m_parent.root;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t.m_parent) if (t == parent) return true;
            return false;
        }

        // A direct child by name, or a path of names separated by '/'.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
                if ((t = t.m_children.FirstOrDefault(c => c.name == part)) is null) return null;
            return t;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            GameObject g = gameObject;
            bool was = g.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            m_parent?.m_children.RemoveAll(c => ReferenceEquals(c, this));
            m_parent = parent ? parent : null;
            m_parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                localScale = m_parent is null ? scale : Divide(scale, m_parent.lossyScale);
            }
            if (was != g.activeInHierarchy) g.Propagate(!was);
        }

        public void SetAsLastSibling()
        {
            // A root transform is left as it is here. In Unity a root also has a sibling order
            // among the scene's root objects, and this call moves it to the end.
            if (m_parent is null) return;
            m_parent.m_children.RemoveAll(c => ReferenceEquals(c, this));
            m_parent.m_children.Add(this);
        }

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, worldUp);
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo) =>
            rotation = relativeTo == Space.World ? Quaternion.AngleAxis(angle, axis) * rotation : rotation * Quaternion.AngleAxis(angle, axis);

        // World-space box around a box given in this transform's local space.
        internal Bounds ToWorld(Bounds local)
        {
            Vector3 c = local.center, e = local.extents;
            var world = new Bounds(TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                world.Encapsulate(TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return world;
        }
    }

    // anchoredPosition is the pivot's offset from the anchors' reference point inside the parent rect.
    // A root screen-space canvas covers the screen: its origin is the screen's centre, its scale the
    // canvas scaleFactor, so world coordinates under it are screen pixels (origin bottom-left).
    public sealed class RectTransform : Transform
    {
        private float m_z;
        internal RectTransform() { }
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);

        private Canvas ScreenCanvas =>
            GetComponent<Canvas>() is Canvas c && c.renderMode != RenderMode.WorldSpace && c.isRootCanvas ? c : null;

        private Vector2 AnchorReference
        {
            get
            {
                if (!(m_parent is RectTransform p)) return Vector2.zero;
                Rect r = p.rect;
                return r.min + Vector2.Scale(r.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (ScreenCanvas) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
                Vector2 a = AnchorReference + anchoredPosition;
                return new Vector3(a.x, a.y, m_z);
            }
            set
            {
                if (ScreenCanvas) return;
                anchoredPosition = (Vector2)value - AnchorReference;
                m_z = value.z;
            }
        }

        public override Vector3 localScale
        {
            get => ScreenCanvas is Canvas c ? Vector3.one * c.scaleFactor : base.localScale;
            set => base.localScale = value;
        }

        public Rect rect
        {
            get
            {
                Canvas c = ScreenCanvas;
                Vector2 size, pv = pivot;
                if (c) { size = new Vector2(Screen.width, Screen.height) / c.scaleFactor; pv = new Vector2(0.5f, 0.5f); }
                else size = (m_parent is RectTransform p ? Vector2.Scale(p.rect.size, anchorMax - anchorMin) : Vector2.zero) + sizeDelta;
                return new Rect(-pv.x * size.x, -pv.y * size.y, size.x, size.y);
            }
        }
    }

    public static class RectTransformUtility
    {
        // Screen coordinates are the overlay canvas's world coordinates; the camera is not needed.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            rect && rect.rect.Contains((Vector2)rect.InverseTransformPoint(screenPoint));
    }
}
