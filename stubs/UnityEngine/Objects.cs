// Stand-in for the engine's object model: Object (with its == null for destroyed objects), GameObject, Component,
// Behaviour, MonoBehaviour, Transform, RectTransform, and the Frames loop (plumbing) that drives them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly HashSet<Object> Live = new HashSet<Object>(ReferenceEqualityComparer.Instance);
        internal static readonly List<(Object obj, float at)> Pending = new List<(Object, float)>();
        internal const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        [NonSerialized] internal bool dead;
        [NonSerialized] private string _name = "";
        [NonSerialized] public HideFlags hideFlags;

        public Object() { Live.Add(this); }
        public virtual string name { get => _name; set => _name = value; }
        public override string ToString() => $"{name} ({GetType().Name})";

        // Destroyed objects compare equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.dead, bn = b is null || b.dead;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.dead;
        public override bool Equals(object o) => o is Object u ? this == u : o is null && dead;
        public override int GetHashCode() => base.GetHashCode();

        // Deferred to the end of the frame (or t seconds later).
        public static void Destroy(Object o, float t = 0f) { if (!(o is null) && !o.dead) Pending.Add((o, Time.time + t)); }
        public static void DestroyImmediate(Object o) { if (!(o is null) && !o.dead) Kill(o); }

        internal static void Kill(Object o)
        {
            if (o.dead) return;
            if (o is GameObject g) g.KillTree();
            else if (o is Component c && !(o is Transform)) c.gameObject.Remove(c);
            else if (!(o is Transform)) o.MarkDead();
        }
        internal void MarkDead() { dead = true; Live.Remove(this); }

        internal static void FlushDestroyed()
        {
            while (true)
            {
                var due = Pending.Where(p => p.at <= Time.time).ToList();
                if (due.Count == 0) return;
                Pending.RemoveAll(p => p.at <= Time.time);
                foreach (var p in due) Kill(p.obj);
            }
        }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            Clone(original, parent, worldPositionStays);

        // Deep copy of the tree; component fields copied shallowly, references into the tree remapped.
        private static T Clone<T>(T original, Transform parent, bool stays) where T : Object
        {
            // Only GameObjects and components can be copied here; Unity's Instantiate also copies
            // other objects such as materials, which in this stub throw ArgumentException.
            GameObject src = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new ArgumentException("Instantiate: only GameObjects and components can be copied");
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(src, map);
            foreach (var pair in map.ToList())
                if (pair.Key is Component k && !(k is Transform)) CopyFields(k, (Component)pair.Value, map);
            copy.name = src.name + "(Clone)";
            Transform t = copy.transform, s = src.transform;
            t.localPosition = s.position;
            t.localRotation = s.rotation;
            if (parent != null)
            {
                t.parentRef = parent;
                parent.kids.Add(t);
                if (stays) { t.position = s.position; t.rotation = s.rotation; }
                else { t.localPosition = s.localPosition; t.localRotation = s.localRotation; }
            }
            if (copy.activeInHierarchy) GameObject.SendActive(copy, true);
            return (T)map[original];
        }

        private static GameObject CopyTree(GameObject s, Dictionary<Object, Object> map)
        {
            var d = new GameObject(s.name);
            if (s.transform is RectTransform) d.ToRect();
            d.activeSelfRef = s.activeSelf;
            s.transform.CopyTo(d.transform);
            map[s] = d;
            map[s.transform] = d.transform;
            foreach (var c in s.comps.Skip(1))
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                d.Attach(n);
                map[c] = n;
            }
            foreach (var k in s.transform.kids)
            {
                Transform ck = CopyTree(k.gameObject, map).transform;
                ck.parentRef = d.transform;
                d.transform.kids.Add(ck);
            }
            return d;
        }

        private static void CopyFields(Component s, Component d, Dictionary<Object, Object> map)
        {
            // Every instance field is copied unless it is marked NonSerialized or holds a
            // delegate, including private fields without SerializeField, readonly fields and
            // dictionaries, whereas Unity copies only the fields it serializes; a copy can
            // therefore share or carry state here that a Unity copy would reset to its default.
            for (Type t = s.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(Declared))
                    if (!f.IsDefined(typeof(NonSerializedAttribute), false) && !typeof(Delegate).IsAssignableFrom(f.FieldType)) f.SetValue(d, Remap(f.GetValue(s), map));
        }

        private static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o: return map.TryGetValue(o, out var n) ? n : o;
                case Events.UnityEventBase e: return Activator.CreateInstance(e.GetType(), true); // runtime listeners stay behind
                case RectOffset r: return new RectOffset(r.left, r.right, r.top, r.bottom);
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Remap(a.GetValue(i), map), i);
                    return arr;
                case IList l when Is(v, typeof(List<>)):
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) list.Add(Remap(e, map));
                    return list;
                case IDictionary dict when Is(v, typeof(Dictionary<,>)):
                    var dc = (IDictionary)Activator.CreateInstance(v.GetType(), v.GetType().GetProperty("Comparer").GetValue(v));
                    foreach (DictionaryEntry e in dict) dc[e.Key] = Remap(e.Value, map);
                    return dc;
                default: return v;
            }
        }
        private static bool Is(object v, Type generic) => v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == generic;
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> comps = new List<Component>();
        [NonSerialized] internal bool activeSelfRef = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => (Transform)comps[0];
        public bool activeSelf => activeSelfRef;
        public bool activeInHierarchy => activeSelfRef && (transform.parentRef == null || transform.parentRef.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // A destroyed object quietly ignores the call here, while Unity throws
            // MissingReferenceException when a destroyed GameObject is used.
            if (activeSelfRef == value || dead) return;
            bool was = activeInHierarchy;
            activeSelfRef = value;
            HierarchyChanged(was);
        }

        internal void HierarchyChanged(bool was) { if (was != activeInHierarchy) SendActive(this, !was); }

        // Awake/OnEnable or OnDisable down the part of the tree whose state flipped.
        internal static void SendActive(GameObject g, bool on)
        {
            foreach (var c in g.comps.ToArray()) if (!c.dead && c.gameObject == g) { if (on) c.Wake(); else c.Sleep(); }
            foreach (var k in g.transform.kids.ToArray()) if (k.gameObject.activeSelfRef) SendActive(k.gameObject, on);
        }

        internal void Attach(Component c) { c.go = this; comps.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            if (type == typeof(RectTransform)) return ToRect();
            var c = (Component)Activator.CreateInstance(type, true);
            if (c.NeedsRect) ToRect();
            Attach(c);
            if (activeInHierarchy) c.Wake();
            return c;
        }

        // Swaps the plain Transform for a RectTransform, keeping its place in the tree.
        internal RectTransform ToRect()
        {
            if (transform is RectTransform rt) return rt;
            Transform old = transform;
            var r = new RectTransform { go = this, parentRef = old.parentRef, localPosition = old.localPosition, localRotation = old.localRotation };
            r.kids.AddRange(old.kids);
            foreach (var k in r.kids) k.parentRef = r;
            if (old.parentRef != null) old.parentRef.kids[old.parentRef.kids.IndexOf(old)] = r;
            comps[0] = r;
            old.MarkDead();
            return r;
        }

        internal void Remove(Component c)
        {
            c.Sleep();
            if (c is MonoBehaviour m && m.awoken) Frames.Call(m, "OnDestroy");
            comps.Remove(c);
            c.MarkDead();
        }

        internal List<GameObject> Tree()
        {
            var all = new List<GameObject> { this };
            foreach (var k in transform.kids) all.AddRange(k.gameObject.Tree());
            return all;
        }

        internal void KillTree()
        {
            if (dead) return;
            if (activeInHierarchy) SendActive(this, false);
            var all = Tree();
            foreach (var g in all)
                foreach (var c in g.comps.ToArray())
                    if (c is MonoBehaviour m && m.awoken && !m.dead) Frames.Call(m, "OnDestroy");
            Transform t = transform;
            t.parentRef?.kids.Remove(t);
            t.parentRef = null;
            foreach (var g in all) { foreach (var c in g.comps) c.MarkDead(); g.MarkDead(); }
        }

        public T GetComponent<T>() { foreach (var c in comps) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) => comps.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (includeInactive || activeInHierarchy) { T c = GetComponent<T>(); if (c != null) return c; }
            foreach (var k in transform.kids) { T c = k.gameObject.GetComponentInChildren<T>(includeInactive); if (c != null) return c; }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.comps.OfType<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parentRef)
                if (includeInactive || t.gameObject.activeInHierarchy) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        internal virtual bool NeedsRect => false;
        internal virtual void Wake() { }
        internal virtual void Sleep() { }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;
        [NonSerialized] internal bool live; // OnEnable sent, OnDisable not yet

        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value || dead) return; m_Enabled = value; if (value) Wake(); else Sleep(); }
        }
        public bool isActiveAndEnabled => m_Enabled && go != null && go.activeInHierarchy;
        internal override void Wake() { if (m_Enabled && !live && go.activeInHierarchy) { live = true; Send("OnEnable"); } }
        internal override void Sleep() { if (live) { live = false; Send("OnDisable"); } }
        internal void Send(string message) { if (this is MonoBehaviour) Frames.Call(this, message); }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started;
        public MonoBehaviour() { Frames.Behaviours.Add(this); }
        internal override void Wake()
        {
            if (!awoken && go.activeInHierarchy) { awoken = true; Send("Awake"); }
            if (!dead) base.Wake();
        }
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentRef;
        [NonSerialized] internal readonly List<Transform> kids = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Vector3 position
        {
            get => parentRef == null ? localPosition : parentRef.position + parentRef.rotation * localPosition;
            set => localPosition = parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * (value - parentRef.position);
        }
        public Quaternion rotation
        {
            get => parentRef == null ? localRotation : parentRef.rotation * localRotation;
            set => localRotation = parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;

        public Transform parent { get => parentRef; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentRef)) return;
            Vector3 wp = position;
            Quaternion wr = rotation;
            bool was = gameObject.activeInHierarchy;
            parentRef?.kids.Remove(this);
            parentRef = p;
            p?.kids.Add(this);
            if (worldPositionStays) { position = wp; rotation = wr; }
            gameObject.HierarchyChanged(was);
        }

        public int childCount => kids.Count;
        public Transform GetChild(int index) => kids[index];
        public IEnumerator GetEnumerator() => kids.ToList().GetEnumerator();
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
                if ((t = t.kids.FirstOrDefault(k => k.name == part)) == null) return null;
            return t;
        }
        public int GetSiblingIndex() => parentRef == null ? 0 : parentRef.kids.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (parentRef == null) return;
            parentRef.kids.Remove(this);
            parentRef.kids.Insert(Math.Clamp(index, 0, parentRef.kids.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        internal virtual void CopyTo(Transform d) { d.localPosition = localPosition; d.localRotation = localRotation; }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f), anchoredPosition;

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        public Rect rect { get { Rect s = ScreenRect(); return new Rect(-pivot.x * s.width, -pivot.y * s.height, s.width, s.height); } }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 parentSize = parentRef is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
            sizeDelta[i] = size - parentSize[i] * (anchorMax[i] - anchorMin[i]);
        }

        // Screen-space rectangle (origin bottom left); a RectTransform without a RectTransform parent fills the screen.
        internal Rect ScreenRect()
        {
            if (!(parentRef is RectTransform p)) return new Rect(0, 0, Screen.width, Screen.height);
            Rect pr = p.ScreenRect();
            Vector2 lo = pr.position + Vector2.Scale(pr.size, anchorMin), hi = pr.position + Vector2.Scale(pr.size, anchorMax);
            Vector2 size = hi - lo + sizeDelta, at = lo + Vector2.Scale(hi - lo, pivot) + anchoredPosition;
            return new Rect(at.x - size.x * pivot.x, at.y - size.y * pivot.y, size.x, size.y);
        }

        internal override void CopyTo(Transform d)
        {
            base.CopyTo(d);
            if (d is RectTransform r)
            {
                r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.pivot = pivot;
                r.sizeDelta = sizeDelta; r.anchoredPosition = anchoredPosition;
            }
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            RectangleContainsScreenPoint(rect, screenPoint, null);
        /// <summary>
        /// The camera argument is ignored and the test uses the screen rectangle from ScreenRect,
        /// so it matches Unity only for an overlay canvas, where Unity also needs no camera.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            rect != null && rect.ScreenRect().Contains(screenPoint);
    }

    // Plumbing: the frame loop used by tests and the example.
    public static class Frames
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        public static void Step(float dt = 0.02f)
        {
            Time.frameCount++;
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            Time.deltaTime = dt;
            Input.NextFrame();
            Behaviours.RemoveAll(b => b.dead);
            foreach (var b in Behaviours.ToArray())
            {
                if (b.dead || !b.isActiveAndEnabled) continue;
                // Start runs just before the same behaviour's first Update, interleaved with other
                // behaviours' Updates in creation order, whereas Unity runs every pending Start
                // before any Update of that frame; a Start that reads state another behaviour sets
                // in Update can see different values here.
                if (!b.started) { b.started = true; Call(b, "Start"); if (b.dead || !b.isActiveAndEnabled) continue; }
                // Only Start and Update are sent each step; unlike Unity there is no FixedUpdate
                // or LateUpdate, so code placed in those methods never runs under Frames.
                Call(b, "Update");
            }
            Object.FlushDestroyed();
        }

        public static void Run(int frames, float dt = 0.02f) { for (int i = 0; i < frames; i++) Step(dt); }

        // Destroys every object (OnDisable/OnDestroy run), zeroes time, clears input.
        public static void Reset()
        {
            Exception first = null;
            Object.Pending.Clear();
            foreach (var o in Object.Live.ToArray())
                if (o is GameObject g && !g.dead && g.transform.parentRef == null)
                    try { g.KillTree(); } catch (Exception e) { first ??= e; }
            foreach (var o in Object.Live.ToArray()) o.MarkDead();
            Object.Pending.Clear();
            Behaviours.Clear();
            Time.time = Time.unscaledTime = Time.realtimeSinceStartup = 0f;
            Time.deltaTime = 0.02f;
            // The frame count goes on, as in a running game, so frame stamps from before never match again.
            Time.timeScale = 1f;
            Input.Clear();
            if (first != null) ExceptionDispatchInfo.Capture(first).Throw();
        }

        // Sends a message (Awake, Start, Update, ...) found by reflection, private or public, without arguments.
        internal static void Call(Component c, string message)
        {
            Type type = c.GetType();
            if (!Methods.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, Object.Declared, null, Type.EmptyTypes, null);
                Methods[(type, message)] = m;
            }
            if (m == null) return;
            // An exception from the message is rethrown unwrapped and stops the caller, so in
            // Frames.Step the remaining behaviours get no Update and pending destroys are not
            // flushed that frame, whereas Unity logs the exception and goes on with the other
            // scripts.
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }
}
