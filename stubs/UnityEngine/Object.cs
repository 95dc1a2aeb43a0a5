// Stand-in for UnityEngine's Object (destroyed objects equal null, Destroy, Instantiate, FindObjectsOfType)
// and coroutine yield types: plain replacement; the engine cannot be had here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIns;

namespace UnityEngine
{
    public class Object
    {
        private static int s_ids;
        internal int m_id = ++s_ids;
        internal bool m_destroyed;
        private string m_name = "";
        public virtual string name { get => m_name; set => m_name = value; }
        public int GetInstanceID() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
        public override int GetHashCode() => m_id;
        public override string ToString() => $"{name} ({GetType().FullName})";
        private static bool Gone(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object x, Object y) => Gone(x) || Gone(y) ? Gone(x) && Gone(y) : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !Gone(exists);

        /// <summary>
        /// Destroys at once through Kill. Unity's Destroy waits until the end of the current frame,
        /// but here OnDestroy has already run and the object already equals null on the next line.
        /// </summary>
        public static void Destroy(Object obj) => Kill(obj);
        public static void DestroyImmediate(Object obj) => Kill(obj);
        public static void DontDestroyOnLoad(Object target) => Engine.Kept.Add(target as GameObject ?? ((Component)target).gameObject);
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            Engine.Objects.Where(g => g && (includeInactive || g.activeInHierarchy))
                .SelectMany(g => g.m_components.Cast<Object>().Prepend(g)).OfType<T>().ToArray();

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Clone(original, (position, rotation));

        internal virtual void OnCloned() { m_id = ++s_ids; m_destroyed = false; }

        // Copies the hierarchy and its components field by field; references to the original's own
        // objects (directly, or in arrays and lists) are pointed at their copies. Awake/OnEnable run
        // at once when the copy is active.
        private static T Clone<T>(T original, (Vector3 pos, Quaternion rot)? at) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src is null)
            {
                // A plain Object is copied shallowly here, with no remapping, so its reference
                // fields point at the same instances as the original's. Unity's Instantiate copies
                // the serialized data instead.
                Object copy = (Object)original.MemberwiseClone();
                copy.OnCloned();
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            var made = new List<GameObject>();
            CopyTree(src, map, made);
            foreach (Object o in map.Values) Remap(o, map);
            GameObject root = made[0];
            root.name = src.name + "(Clone)";
            Transform t = root.transform;
            t.m_parent = null;
            if (at != null) { t.position = at.Value.pos; t.rotation = at.Value.rot; }
            Engine.Objects.AddRange(made);
            if (root.activeInHierarchy) root.Propagate(true);
            return (T)map[original];
        }

        private static void CopyTree(GameObject g, Dictionary<Object, Object> map, List<GameObject> made)
        {
            var copy = (GameObject)g.MemberwiseClone();
            copy.OnCloned();
            map[g] = copy;
            made.Add(copy);
            foreach (Component c in g.m_components)
            {
                // Each component copy is a MemberwiseClone, so fields of other reference types,
                // such as a dictionary or an int array, stay shared with the original unless an
                // OnCloned override copies them. Remap rebuilds only the arrays and lists that
                // hold Objects, whereas Unity copies every serialized field.
                var cc = (Component)c.MemberwiseClone();
                cc.OnCloned();
                map[c] = cc;
            }
            foreach (Transform child in g.transform.m_children) CopyTree(child.gameObject, map, made);
        }

        private static readonly Dictionary<Type, FieldInfo[]> s_refFields = new();

        private static bool Refers(Type t) => typeof(Object).IsAssignableFrom(t) || t.IsArray && Refers(t.GetElementType()) ||
            t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Refers(t.GetGenericArguments()[0]);

        private static void Remap(Object o, Dictionary<Object, Object> map)
        {
            Type type = o.GetType();
            if (!s_refFields.TryGetValue(type, out FieldInfo[] fields))
            {
                var list = new List<FieldInfo>();
                for (Type t = type; t != null; t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => Refers(f.FieldType)));
                s_refFields[type] = fields = list.ToArray();
            }
            foreach (FieldInfo f in fields) f.SetValue(o, Map(f.GetValue(o), map));
        }

        private static object Map(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out Object copy) ? copy : o;
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Map(arr.GetValue(i), map), i);
                    return arr;
                case IList l:
                    var list = (IList)Activator.CreateInstance(l.GetType());
                    foreach (object item in l) list.Add(Map(item, map));
                    return list;
                default:
                    return value;
            }
        }

        // Destroys at once: OnDisable then OnDestroy (for a GameObject on all its components and
        // children), after which the object equals null.
        internal static void Kill(Object obj)
        {
            if (!obj) return;
            switch (obj)
            {
                case GameObject g:
                    bool was = g.activeInHierarchy;
                    g.m_dying = true;
                    if (was) g.Propagate(false);
                    GameObject[] tree = g.Tree().ToArray();
                    foreach (GameObject x in tree)
                        foreach (Component c in x.m_components.ToArray())
                            if (c.m_awoken) Engine.Send(c, "OnDestroy");
                    if (g.transform.m_parent is Transform p) p.m_children.RemoveAll(c => ReferenceEquals(c, g.transform));
                    foreach (GameObject x in tree)
                    {
                        foreach (Component c in x.m_components) c.m_destroyed = true;
                        x.m_destroyed = true;
                        Engine.Objects.RemoveAll(o => ReferenceEquals(o, x));
                    }
                    break;
                case Transform:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    if (c is Behaviour b) b.Live(false);
                    if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                    if (c.m_awoken) Engine.Send(c, "OnDestroy");
                    c.gameObject.m_components.RemoveAll(x => ReferenceEquals(x, c));
                    c.m_destroyed = true;
                    break;
                default:
                    obj.m_destroyed = true;
                    break;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) => m_Seconds = seconds;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new();
        internal float m_wake;
        internal Coroutine m_waitFor;
        internal int m_frame;
        internal bool m_done;
    }
}
