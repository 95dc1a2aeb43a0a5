// Stand-in for UnityEngine's GameObject, Component, Behaviour and MonoBehaviour (components, activation,
// messages, coroutines): plain replacement; the engine cannot be had here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using StandIns;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal List<Component> m_components = new();
        internal Transform m_transform;
        internal bool m_active = true;
        internal bool m_dying;

        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_transform = new Transform { m_go = this };
            m_components.Add(m_transform);
            Engine.Objects.Add(this);
            foreach (Type t in components) AddComponent(t);
        }

        /// <summary>
        /// Compares the whole name only, so a path such as "Parent/Child", which Unity's
        /// GameObject.Find resolves through the hierarchy, matches here only an object whose own
        /// name is that exact string.
        /// </summary>
        public static GameObject Find(string name) => Engine.Objects.FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        public Transform transform => m_transform;
        /// <summary>
        /// Any int is stored here, while Unity accepts only layers 0 to 31 and reports an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => !m_destroyed && !m_dying && m_active && (m_transform.m_parent is null || m_transform.m_parent.m_go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_active == value || m_destroyed) return;
            bool was = activeInHierarchy;
            m_active = value;
            if (was != activeInHierarchy) Propagate(!was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Required components come first; a RectTransform replaces the Transform. On an active object
        // Awake then OnEnable run at once, otherwise when the object first becomes active.
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (r.m_Type0 != null && GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            if (componentType == typeof(RectTransform) && !(m_transform is RectTransform)) return ToRectTransform();
            if (typeof(Transform).IsAssignableFrom(componentType)) return m_transform;
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_go = this;
            m_components.Add(c);
            if (activeInHierarchy) Wake(c);
            return c;
        }

        private RectTransform ToRectTransform()
        {
            Transform old = m_transform;
            var rt = new RectTransform { m_go = this, m_parent = old.m_parent, m_children = old.m_children };
            foreach (Transform child in rt.m_children) child.m_parent = rt;
            if (old.m_parent is Transform p) p.m_children[p.m_children.FindIndex(c => ReferenceEquals(c, old))] = rt;
            rt.localRotation = old.localRotation;
            rt.localScale = old.localScale;
            rt.localPosition = old.localPosition;
            m_components[0] = m_transform = rt;
            old.m_destroyed = true;
            return rt;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            Below(includeInactive).Select(g => g.GetComponent<T>()).FirstOrDefault(c => c != null);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Below(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = m_transform; t is not null; t = t.m_parent)
                if ((includeInactive || t.m_go.activeInHierarchy) && t.m_go.GetComponent<T>() is T c) return c;
            return default;
        }

        // This object and its descendants, depth first; inactive branches only when asked.
        internal IEnumerable<GameObject> Below(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in m_transform.m_children.ToArray())
                foreach (GameObject g in child.m_go.Below(includeInactive)) yield return g;
        }

        internal IEnumerable<GameObject> Tree() => Below(true);

        private static void Wake(Component c)
        {
            if (!c.m_awoken) { c.m_awoken = true; Engine.Send(c, "Awake"); }
            if (c is Behaviour b && !c.m_destroyed) b.Live(b.m_enabled && c.m_go.activeInHierarchy);
        }

        // Called when this object's activeInHierarchy turned to `on`: runs Awake/OnEnable or
        // OnDisable (and stops coroutines) down the branch that follows it, unless a message turns
        // the object back meanwhile.
        internal void Propagate(bool on)
        {
            foreach (Component c in m_components.ToArray())
            {
                if (activeInHierarchy != on) return;
                if (c.m_destroyed) continue;
                if (on) Wake(c);
                else
                {
                    if (c is Behaviour b) b.Live(false);
                    if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            }
            foreach (Transform child in m_transform.m_children.ToArray())
                if (activeInHierarchy == on && child.m_go.m_active) child.m_go.Propagate(on);
        }
    }

    public class Component : Object
    {
        internal GameObject m_go;
        internal bool m_awoken;
        public GameObject gameObject => m_go;
        public Transform transform => m_go.m_transform;
        public override string name { get => m_go.name; set => m_go.name = value; }
        public bool CompareTag(string tag) => m_go.CompareTag(tag);
        public T GetComponent<T>() => m_go.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_go.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_go.GetComponentInParent<T>(includeInactive);
        internal override void OnCloned() { base.OnCloned(); m_awoken = false; }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true, m_live;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                m_enabled = value;
                if (m_awoken && !m_destroyed) Live(value && gameObject.activeInHierarchy);
            }
        }
        public bool isActiveAndEnabled => m_enabled && !m_destroyed && gameObject.activeInHierarchy;

        // Sends OnEnable / OnDisable when the enabled-and-active state really changes.
        internal void Live(bool on)
        {
            if (m_live == on) return;
            m_live = on;
            Engine.Send(this, on ? "OnEnable" : "OnDisable");
        }
        internal override void OnCloned() { base.OnCloned(); m_live = false; }
    }

    // Awake, OnEnable, Start (before the first Update), Update, LateUpdate, OnDisable and OnDestroy are
    // found by name, public or not, and called by the frame loop (StandIns.Engine).
    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartRoutine(this, routine);
        public void StopAllCoroutines() => Stop(c => true);
        private void Stop(Func<Coroutine, bool> which)
        {
            foreach (Coroutine c in Engine.Routines) if (ReferenceEquals(c.m_owner, this) && which(c)) c.m_done = true;
        }
        internal override void OnCloned() { base.OnCloned(); m_started = false; }
    }
}
