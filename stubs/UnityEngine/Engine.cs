// Stand-in API (not Unity's; the engine cannot be had here): plays the engine's own frame loop and the
// player's hands for the example and the tests: frames, posted actions, keys and mouse, clicks, drags.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace StandIns
{
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new();
        internal static readonly HashSet<GameObject> Kept = new();
        internal static readonly List<Coroutine> Routines = new();
        private static readonly List<Action> s_posted = new();
        private static readonly HashSet<KeyCode> s_held = new(), s_down = new(), s_up = new();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new();

        // Exceptions thrown by message methods, coroutines and posted actions; each is also logged,
        // and the loop carries on, as Unity's does.
        public static readonly List<Exception> Errors = new();
        public static Vector3 MousePosition { get; set; }

        // Queued for the start of the next Frame, in order; safe from other threads.
        public static void Post(Action action) { lock (s_posted) s_posted.Add(action); }

        // A pressed key reads as down from now until the end of the next Frame, then as held until
        // Release, which makes it read as up until the end of the next Frame. Mouse buttons are
        // KeyCode.Mouse0..Mouse6. Hold makes a key held without a down edge.
        public static void Press(KeyCode key) { s_held.Add(key); s_down.Add(key); }
        public static void Hold(KeyCode key) => s_held.Add(key);
        public static void Release(KeyCode key) { if (s_held.Remove(key)) s_up.Add(key); }
        public static bool IsHeld(KeyCode key) => s_held.Contains(key);
        public static bool WasPressed(KeyCode key) => s_down.Contains(key);
        public static bool WasReleased(KeyCode key) => s_up.Contains(key);

        public static void Frames(int n, float dt = 1f / 60f) { for (int i = 0; i < n; i++) Frame(dt); }

        // Posted actions, then time advances, Start runs on new behaviours,
        // then Update, coroutine steps (yield null / WaitForSeconds) and LateUpdate on every enabled
        // MonoBehaviour of every active object; key down/up edges end with the frame.
        public static void Frame(float dt = 1f / 60f)
        {
            Action[] actions;
            lock (s_posted) { actions = s_posted.ToArray(); s_posted.Clear(); }
            foreach (Action a in actions) Run(a);
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            GameObject[] live = Objects.ToArray();
            foreach (MonoBehaviour mb in Behaviours(live).Where(b => !b.m_started).ToArray())
                if (mb.isActiveAndEnabled) { mb.m_started = true; Send(mb, "Start"); }
            foreach (MonoBehaviour mb in Behaviours(live)) if (mb.m_started) Send(mb, "Update");
            foreach (Coroutine c in Routines.ToArray())
            {
                if (c.m_done || c.m_frame == Time.frameCount || Time.time < c.m_wake) continue;
                if (!c.m_owner || !c.m_owner.gameObject.activeInHierarchy) { c.m_done = true; continue; }
                if (c.m_waitFor != null && !c.m_waitFor.m_done) continue;
                Step(c);
            }
            Routines.RemoveAll(c => c.m_done);
            foreach (MonoBehaviour mb in Behaviours(live)) if (mb.m_started) Send(mb, "LateUpdate");
            s_down.Clear();
            s_up.Clear();
        }

        private static IEnumerable<MonoBehaviour> Behaviours(GameObject[] objects)
        {
            foreach (GameObject g in objects)
                if (g && g.activeInHierarchy)
                    foreach (Component c in g.m_components.ToArray())
                        if (c is MonoBehaviour mb && mb && mb.m_enabled && mb.m_awoken && g.activeInHierarchy) yield return mb;
        }

        // What the event system does for a click: onClick runs if the button is active and interactable.
        public static void Click(Button button)
        {
            if (button && button.IsActive() && button.IsInteractable()) Run(button.onClick.Invoke);
        }

        // Sends OnBeginDrag, OnDrag and OnEndDrag to the enabled handlers on target, with the pointer
        // (and MousePosition) moving from `from` to `to`.
        public static void Drag(GameObject target, Vector2 from, Vector2 to)
        {
            var e = new PointerEventData(EventSystem.current) { position = from };
            MousePosition = from;
            Send<IBeginDragHandler>(target, h => h.OnBeginDrag(e));
            e.position = to;
            MousePosition = to;
            Send<IDragHandler>(target, h => h.OnDrag(e));
            Send<IEndDragHandler>(target, h => h.OnEndDrag(e));
        }

        private static void Send<T>(GameObject target, Action<T> send)
        {
            if (!target || !target.activeInHierarchy) return;
            foreach (Component c in target.m_components.ToArray())
                if (c is T handler && (!(c is Behaviour b) || b.isActiveAndEnabled)) Run(() => send(handler));
        }

        // Like loading a new scene: destroys every live object but those kept by DontDestroyOnLoad,
        // then clears input, posted actions, coroutines and screen size; time runs on.
        public static void Reset()
        {
            foreach (GameObject g in Objects.Where(g => g.transform.parent == null && !Kept.Contains(g)).ToArray()) Object.DestroyImmediate(g);
            Objects.RemoveAll(g => !g);
            Routines.Clear();
            lock (s_posted) s_posted.Clear();
            s_held.Clear();
            s_down.Clear();
            s_up.Clear();
            MousePosition = Vector3.zero;
            Screen.SetResolution(1920, 1080, true);
            RenderTexture.active = null;
            EventSystem.current = null;
            Errors.Clear();
        }

        private static void Run(Action action)
        {
            try { action(); }
            catch (Exception e) { Fail(e); }
        }

        private static void Fail(Exception e)
        {
            if (e is TargetInvocationException { InnerException: Exception inner }) e = inner;
            Errors.Add(e);
            Debug.LogException(e);
        }

        // Calls the message method of that name declared on the component's class or a base class
        // below MonoBehaviour, public or not; an IEnumerator result starts as a coroutine.
        internal static void Send(Component c, string message)
        {
            if (!(c is MonoBehaviour mb)) return;
            Type type = c.GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                s_messages[(type, message)] = m;
            }
            if (m != null) Run(() => { if (m.Invoke(c, null) is IEnumerator e) mb.StartCoroutine(e); });
        }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var c = new Coroutine { m_owner = owner };
            c.m_stack.Push(routine);
            Routines.Add(c);
            Step(c);
            return c;
        }

        // Runs the coroutine to its next yield: null waits a frame, WaitForSeconds until that time,
        // a Coroutine until it ends, an IEnumerator runs nested.
        private static void Step(Coroutine c)
        {
            c.m_frame = Time.frameCount;
            c.m_waitFor = null;
            while (!c.m_done)
            {
                IEnumerator top = c.m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Fail(e); c.m_done = true; return; }
                if (!more)
                {
                    c.m_stack.Pop();
                    if (c.m_stack.Count == 0) c.m_done = true;
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds w: c.m_wake = Time.time + w.m_Seconds; return;
                    case IEnumerator nested: c.m_stack.Push(nested); continue;
                    case Coroutine other when !other.m_done: c.m_waitFor = other; return;
                    case Coroutine: continue;
                    default: return;
                }
            }
        }
    }
}
