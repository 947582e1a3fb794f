// Stand-in for the Unity engine (UnityEngine): the object model - Object, GameObject, Component,
// Transform, Behaviour, MonoBehaviour with its lifetime callbacks and coroutines. The player loop
// that drives them is Stand.Frames (UnityFrames.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Stand;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None }
    public enum FindObjectsInactive { Include = 1 }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        string objectName = "";
        internal bool gone;     // destroyed for good
        internal bool dying;    // Destroy called, takes effect at the end of the frame
        internal bool killing;  // being destroyed now (OnDisable/OnDestroy running)

        public virtual string name { get => objectName; set => objectName = value; }
        /// <summary>
        /// Kept but read by nothing in this stub; in Unity these flags hide the object in the
        /// Editor and keep it from being saved or unloaded with the scene.
        /// </summary>
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && gone;
        public override int GetHashCode() => id;

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.gone;
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return la == lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            if (t > 0f) Frames.Later(obj, Time.time + t);
            else if (!obj.dying) { obj.dying = true; Frames.pending.Add(obj); }
        }
        /// <summary>
        /// Does nothing in this stub, which has no scene loading; in Unity the root object is moved
        /// to a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject g) return (T)(Object)GameObject.Clone(g, parent, null, null);
            if (original is Component c)
            {
                var map = new Dictionary<Object, Object>();
                GameObject.Clone(c.gameObject, parent, null, null, map);
                return (T)map[c];
            }
            var copy = (Object)original.MemberwiseClone();
            copy.objectName = original.name + "(Clone)";
            typeof(Object).GetField("id", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, ++nextId);
            return (T)copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null) return Instantiate(original);
            var map = new Dictionary<Object, Object>();
            GameObject.Clone(go, parent, position, rotation, map);
            return (T)map[original];
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Find<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Find<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();

        static List<T> Find<T>(bool inactive) where T : Object
        {
            var found = new List<T>();
            foreach (var go in Frames.objects)
            {
                if (go.gone || (!inactive && !go.activeInHierarchy)) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.components)
                {
                    if (!c.gone && c is T t) found.Add(t);
                }
            }
            return found;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        internal bool asset;    // a prefab kept by Resources: outside the scene, no callbacks
        public Transform transform { get; }

        public GameObject(string name) : this(name, false) { }

        GameObject(string name, bool asAsset)
        {
            this.name = name;
            asset = asAsset;
            transform = new Transform();
            transform.go = this;
            components.Add(transform);
            if (!asset) Frames.objects.Add(this);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !asset && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == active) return;
            var before = States();
            active = value;
            Switch(before);
        }

        internal List<(GameObject, bool)> States()
        {
            var list = new List<(GameObject, bool)>();
            foreach (var g in Tree()) list.Add((g, g.activeInHierarchy));
            return list;
        }

        // Calls Awake/OnEnable or OnDisable on the behaviours whose object changed its active state.
        internal static void Switch(List<(GameObject, bool)> before)
        {
            foreach (var (g, was) in before)
            {
                bool now = g.activeInHierarchy;
                if (now == was) continue;
                foreach (var c in g.components.ToArray())
                {
                    if (c is not MonoBehaviour b || b.gone) continue;
                    if (now) b.Activated();
                    else b.Deactivated();
                }
            }
        }

        // This object and every descendant, parents first.
        internal List<GameObject> Tree()
        {
            var list = new List<GameObject> { this };
            for (int i = 0; i < list.Count; i++)
            {
                foreach (var child in list[i].transform.children) list.Add(child.gameObject);
            }
            return list;
        }

        internal void MakeAsset()
        {
            foreach (var g in Tree())
            {
                g.asset = true;
                Frames.objects.Remove(g);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour b && activeInHierarchy) b.Activated();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (!c.gone && c is T t) return t;
            return default;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in components) if (!c.gone && c is T t) list.Add(t);
            return list.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // Copies a hierarchy as Instantiate does: fields of every component are copied, references
        // to objects inside the copied hierarchy point at their copies; Awake/OnEnable run after.
        internal static GameObject Clone(GameObject original, Transform parent, Vector3? position, Quaternion? rotation, Dictionary<Object, Object> map = null)
        {
            map ??= new Dictionary<Object, Object>();
            var root = Copy(original, parent, map, original.name + "(Clone)");
            foreach (var pair in map)
            {
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            }
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            foreach (var g in root.Tree())
            {
                if (!g.activeInHierarchy) continue;
                foreach (var c in g.components.ToArray()) if (c is MonoBehaviour b && !b.gone) b.Activated();
            }
            return root;
        }

        static GameObject Copy(GameObject from, Transform parent, Dictionary<Object, Object> map, string name)
        {
            var go = new GameObject(name, false) { active = from.active };
            map[from] = go;
            map[from.transform] = go.transform;
            go.transform.localPosition = from.transform.localPosition;
            go.transform.localRotation = from.transform.localRotation;
            go.transform.localScale = from.transform.localScale;
            if (parent != null) go.transform.SetParent(parent, false);
            foreach (var c in from.components)
            {
                if (c is Transform || c.gone) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.go = go;
                if (c is Behaviour b) ((Behaviour)copy).on = b.on;
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in from.transform.children.ToArray()) Copy(child.gameObject, go.transform, map, child.gameObject.name);
            return go;
        }

        static readonly HashSet<Type> Own = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };

        /// <summary>
        /// Copies every instance field declared below the engine base classes, private and
        /// non-serialized ones included, and shares plain class instances by reference. Unity's
        /// Instantiate copies only serialized fields and copies serializable class values inline as
        /// new instances.
        /// </summary>
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != null && !Own.Contains(t); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (value is Array a)
            {
                var copy = (Array)a.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return value;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform above;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal Transform() { }

        public Transform parent => above;
        public Transform root => above == null ? this : above.root;
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Vector3 position
        {
            // Composes through the parent's world rotation and lossyScale. Unity multiplies
            // through the full parent matrices, so the two agree unless a non-uniformly scaled
            // ancestor has a descendant rotated relative to it in the chain.
            get => above == null ? localPosition : above.position + above.rotation * Vector3.Scale(above.lossyScale, localPosition);
            set => localPosition = above == null ? value : Divide(Quaternion.Inverse(above.rotation) * (value - above.position), above.lossyScale);
        }
        public Quaternion rotation
        {
            get => above == null ? localRotation : above.rotation * localRotation;
            set => localRotation = above == null ? value : Quaternion.Inverse(above.rotation) * value;
        }
        public Vector3 lossyScale => above == null ? localScale : Vector3.Scale(above.lossyScale, localScale);

        static Vector3 Divide(Vector3 v, Vector3 s) => new Vector3(s.x != 0 ? v.x / s.x : 0, s.y != 0 ? v.y / s.y : 0, s.z != 0 ? v.z / s.z : 0);

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            var pos = position;
            var rot = rotation;
            var before = go.States();
            above?.children.Remove(this);
            above = p;
            p?.children.Add(this);
            if (p != null && p.go.asset) go.MakeAsset();
            // Only world position and rotation are restored here. In Unity, worldPositionStays
            // also adjusts the local scale so the world scale stays the same.
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            GameObject.Switch(before);
        }

        internal void Detach()
        {
            above?.children.Remove(this);
            above = null;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// The enabled flag. In this stub it is set only when Clone copies it from the original,
        /// and there is no public enabled property to change it. In Unity, setting
        /// Behaviour.enabled flips it and calls OnEnable or OnDisable.
        /// </summary>
        internal bool on = true;
        public bool isActiveAndEnabled => on && go != null && go.activeInHierarchy && !gone;
    }

    public class ScriptableObject : Object
    {
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < until;
                if (!wait) until = -1f;
                return wait;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    // A running coroutine: a stack of enumerators (a yielded IEnumerator runs nested and the outer
    // one resumes when it ends) and what the top one waits for.
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        int frame;
        float until = -1f;
        Coroutine other;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Ready => !done && Time.frameCount >= frame && (until < 0f || Time.time >= until) && (other == null || other.done);

        internal void Advance()
        {
            other = null;
            until = -1f;
            while (!done)
            {
                var top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) Stop();
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                frame = Time.frameCount + 1;
                if (y is WaitForSeconds w) until = Time.time + w.seconds;
                else if (y is Coroutine c && c != this) other = c;
                return;
            }
        }

        internal void Stop()
        {
            done = true;
            owner.routines.Remove(this);
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal sealed class HookSet
        {
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy;
        }

        static readonly Dictionary<Type, HookSet> hookCache = new Dictionary<Type, HookSet>();
        internal readonly List<Coroutine> routines = new List<Coroutine>();
        internal bool awoken, started;
        HookSet hooks;

        internal HookSet Hooks
        {
            get
            {
                if (hooks != null) return hooks;
                var t = GetType();
                if (!hookCache.TryGetValue(t, out hooks))
                {
                    hooks = new HookSet
                    {
                        Awake = Hook(t, "Awake"), OnEnable = Hook(t, "OnEnable"), Start = Hook(t, "Start"),
                        Update = Hook(t, "Update"), LateUpdate = Hook(t, "LateUpdate"), OnGUI = Hook(t, "OnGUI"),
                        OnDisable = Hook(t, "OnDisable"), OnDestroy = Hook(t, "OnDestroy"),
                    };
                    hookCache[t] = hooks;
                }
                return hooks;
            }
        }

        static MethodInfo Hook(Type t, string name)
        {
            for (var k = t; k != null && k != typeof(MonoBehaviour); k = k.BaseType)
            {
                var m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        // Runs one callback; an exception is logged and the loop goes on, as in Unity.
        internal void Call(MethodInfo m)
        {
            if (m == null) return;
            try
            {
                var result = m.Invoke(this, null);
                // Any hook that returns an IEnumerator is started as a coroutine here, Awake and
                // Update included. In Unity only some messages such as Start may be coroutines,
                // and Awake may not.
                if (result is IEnumerator routine) StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        // The object became active in the hierarchy (or the component was added to an active one).
        internal void Activated()
        {
            if (!awoken)
            {
                awoken = true;
                Call(Hooks.Awake);
                if (gone || dying) return;
            }
            if (on) Call(Hooks.OnEnable);
        }

        internal void Deactivated()
        {
            StopAllCoroutines();
            if (awoken && on) Call(Hooks.OnDisable);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (go == null || !go.activeInHierarchy || gone)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            routines.Add(c);
            c.Advance();
            return c;
        }

        public void StopCoroutine(Coroutine routine) => routine?.Stop();
        public void StopAllCoroutines()
        {
            foreach (var c in routines.ToArray()) c.Stop();
        }
    }
}
