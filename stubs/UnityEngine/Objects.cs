// Stand-in for the Unity engine (UnityEngine.CoreModule): Object (null rule, Destroy, Instantiate), GameObject, Component, Transform, Behaviour, MonoBehaviour, Debug, Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        static int nextId;
        internal static readonly Dictionary<int, Object> live = new Dictionary<int, Object>();
        int id;
        internal bool destroyed;
        string objectName = "";

        public Object() { Register(); }
        void Register() { id = ++nextId; destroyed = false; live[id] = this; }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => objectName;
        internal virtual void SetName(string value) => objectName = value ?? "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        // Unity's null rule: a destroyed object equals null and is false.
        internal static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) { bool la = Alive(a), lb = Alive(b); return la && lb ? ReferenceEquals(a, b) : la == lb; }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => id;

        /// <summary>
        /// Destruction happens at once here: the object and its children are gone and OnDestroy has
        /// run when Destroy returns, whereas Unity destroys after the current Update loop, before
        /// rendering.
        /// </summary>
        public static void Destroy(Object obj) { if (Alive(obj)) obj.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; live.Remove(id); }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, position, rotation);

        static T Clone<T>(T original, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) { var copy = original.CloneShallow(); copy.name = original.name + "(Clone)"; return (T)copy; }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = CopyTree(source, map);
            foreach (var pair in map) if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            root.name = source.name + "(Clone)";
            root.transform.position = position ?? source.transform.position;
            root.transform.rotation = rotation ?? source.transform.rotation;
            Lifecycle.AwakeTree(root);
            return (T)map[original];
        }

        /// <summary>
        /// MemberwiseClone keeps every field of the original, private and non-serialized ones
        /// included, and a list or array field stays the very same object unless Remap replaces it;
        /// Unity's Instantiate builds a fresh object and copies only serialized fields into it.
        /// </summary>
        internal Object CloneShallow() { var c = (Object)MemberwiseClone(); c.Register(); c.ResetClone(); return c; }
        internal virtual void ResetClone() { }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var dst = new GameObject(src.name) { layer = src.layer };
            dst.activeFlag = src.activeFlag;
            map[src] = dst; map[src.transform] = dst.transform;
            dst.transform.localPosition = src.transform.localPosition; dst.transform.localRotation = src.transform.localRotation;
            foreach (var comp in src.components.ToArray())
            {
                if (comp is Transform) continue;
                var c = (Component)comp.CloneShallow(); c.go = dst; dst.components.Add(c); c.OnAttached(); map[comp] = c;
            }
            foreach (var child in src.transform.children.ToArray())
            {
                var cc = CopyTree(child.gameObject, map);
                cc.transform.parentT = dst.transform; dst.transform.children.Add(cc.transform);
            }
            return dst;
        }

        // References from a clone to objects of the cloned tree point to their clones.
        static void Remap(Component clone, Dictionary<Object, Object> map)
        {
            for (var t = clone.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(clone);
                    if (v is Object o && map.TryGetValue(o, out var m) && f.FieldType.IsInstanceOfType(m)) f.SetValue(clone, m);
                    else if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
                    {
                        var copy = (Array)a.Clone();
                        for (int i = 0; i < copy.Length; i++) if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var me) && a.GetType().GetElementType().IsInstanceOfType(me)) copy.SetValue(me, i);
                        f.SetValue(clone, copy);
                    }
                }
        }
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeFlag = true;
        public Transform transform { get; }
        public int layer { get; set; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { go = this };
            components.Add(transform);
        }
        public bool activeSelf => activeFlag;
        public bool activeInHierarchy => activeFlag && (transform.parentT == null || transform.parentT.gameObject.activeInHierarchy);
        /// <summary>
        /// Activation runs Awake only; this stub never calls OnEnable or OnDisable, unlike Unity,
        /// which calls them on activation and deactivation.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeFlag == value) return;
            activeFlag = value;
            if (value) Lifecycle.AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (!Alive(this)) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this; components.Add(c); c.OnAttached();
            if (activeInHierarchy) c.RunAwake();
            return c;
        }

        public T GetComponent<T>() { foreach (var c in components) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) { foreach (var c in Tree(includeInactive)) if (c is T t) return t; return default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).OfType<T>().ToArray();
        public T GetComponentInParent<T>() { for (var t = transform; t != null; t = t.parentT) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; } return default; }
        public Component GetComponentInParent(Type type) { for (var t = transform; t != null; t = t.parentT) { var c = t.gameObject.GetComponent(type); if (c != null) return c; } return null; }

        // Without includeInactive, objects whose own active flag is off are skipped with their
        // subtree (a prefab kept under an inactive holder still answers for itself).
        IEnumerable<Component> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeFlag) yield break;
            foreach (var c in components.ToArray()) yield return c;
            foreach (var child in transform.children.ToArray())
                foreach (var c in child.gameObject.Tree(includeInactive)) yield return c;
        }

        bool destroying;
        internal override void DestroyNow()
        {
            if (destroying) return;
            destroying = true;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            for (int i = components.Count - 1; i >= 0; i--) if (i < components.Count && !(components[i] is Transform)) components[i].DestroyNow();
            transform.Detach();
            transform.DestroyRaw();
            base.DestroyNow();
        }
    }

    public partial class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        internal override string GetName() => go != null ? go.name : base.GetName();
        internal override void SetName(string value) { if (go != null) go.name = value; else base.SetName(value); }
        internal virtual void OnAttached() { }
        internal virtual void RunAwake() { }
        internal virtual void OnRemoved() { }
        internal void DestroyRaw() => base.DestroyNow();
        internal override void DestroyNow()
        {
            // Destroying a Transform is silently ignored here; Unity logs an error that a
            // Transform can't be destroyed.
            if (this is Transform) return;
            OnRemoved();
            go?.components.Remove(this);
            base.DestroyNow();
        }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public Component GetComponentInParent(Type type) => go.GetComponentInParent(type);
    }

    public partial class Transform : Component
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 position
        {
            // No scale exists in this stub: position, rotation and TransformPoint use the parent's
            // position and rotation only, where Unity also applies localScale.
            get => parentT == null ? localPosition : parentT.position + parentT.rotation * localPosition;
            set => localPosition = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * (value - parentT.position);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Transform parent { get => parentT; set => SetParent(value, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (!Alive(p)) p = null;
            if (p == parentT) return;
            if (p != null && p.IsChildOf(this)) throw new InvalidOperationException("SetParent would make a cycle");
            Vector3 pos = position; Quaternion rot = rotation;
            Detach();
            parentT = p; p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
            if (go != null) Lifecycle.AwakeTree(go);
        }
        internal void Detach() { parentT?.children.Remove(this); parentT = null; }
        public bool IsChildOf(Transform p) { if (p == null) return false; for (var t = this; t != null; t = t.parentT) if (ReferenceEquals(t, p)) return true; return false; }
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp); }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
    }

    public partial class Behaviour : Component
    {
        /// <summary>
        /// Changing enabled does not call OnEnable or OnDisable as it does in Unity; it is a plain
        /// flag here.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public sealed partial class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        internal int startFrame;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal override void ResetClone() { awoken = false; started = false; }
        internal override void OnAttached() => Lifecycle.behaviours.Add(this);
        internal override void RunAwake() { if (awoken) return; awoken = true; Lifecycle.Call(this, "Awake"); }
        internal override void OnRemoved()
        {
            StopAllCoroutines();
            if (awoken) Lifecycle.Call(this, "OnDestroy");
            Lifecycle.behaviours.Remove(this);
        }
        /// <summary>
        /// A coroutine starts even when its object is inactive, running to its first yield at once;
        /// Unity refuses to start one on an inactive object and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var c = new Coroutine { owner = this, routine = routine, startFrame = Time.frameCount };
            Lifecycle.coroutines.Add(c); Lifecycle.Step(c);
            return c;
        }
        public void StopAllCoroutines() { foreach (var c in Lifecycle.coroutines) if (c.owner == (object)this) c.done = true; }
    }

    // Runs the message methods of behaviours (found by name on the type hierarchy, any access) and steps coroutines.
    internal static partial class Lifecycle
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(type, name)] = m;
        }
        internal static object Call(MonoBehaviour b, string name)
        {
            var m = Find(b.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }
        internal static bool Ready(MonoBehaviour b) => Object.Alive(b) && b.enabled && b.awoken && b.go != null && b.go.activeInHierarchy;

        internal static void AwakeTree(GameObject g)
        {
            if (!Object.Alive(g) || !g.activeInHierarchy) return;
            foreach (var c in g.components.ToArray()) if (Object.Alive(c)) c.RunAwake();
            foreach (var child in g.transform.children.ToArray()) AwakeTree(child.gameObject);
        }

        // Every yielded value waits one frame (the plugin yields only null).
        internal static void Step(Coroutine c)
        {
            try { if (!c.routine.MoveNext()) c.done = true; }
            catch (Exception e) { Debug.LogException(e); c.done = true; }
        }

        // Coroutines resume after Update; one started this frame already ran to its first yield.
        internal static void StepCoroutines()
        {
            foreach (var c in coroutines.ToArray())
            {
                if (c.done || c.startFrame == Time.frameCount) continue;
                if (!Object.Alive(c.owner) || !c.owner.go.activeInHierarchy) { c.done = true; continue; }
                Step(c);
            }
            coroutines.RemoveAll(c => c.done);
        }
    }

    public static partial class Debug
    {
        public static void LogException(Exception exception) => Write("Error", exception);
        static void Write(string level, object message) => Console.WriteLine("[" + level.PadRight(7) + ": Unity Log] " + message);
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.Values.OfType<T>().Where(o => Object.Alive(o)).OrderBy(o => o.GetInstanceID()).ToArray();
    }
}
