// Stand-in for the Unity engine's object model and frame loop (the engine can't be had here):
// objects that test false once destroyed, GameObjects with components and a transform tree,
// Instantiate, and Loop.Frame, which the host side calls to run one frame of behaviours.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? (object)a == b : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Destruction is immediate here: the object tests false, and OnDisable and OnDestroy have
        /// run before Destroy returns. Unity defers destruction to the end of the current frame.
        /// </summary>
        public static void Destroy(Object o) { if (o) o.OnDestroyed(); }
        internal virtual void OnDestroyed() => destroyed = true;

        public static T Instantiate<T>(T original) where T : Object
        {
            var go = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = GameObject.Copy(go, null, map);
            copy.name = go.name + "(Clone)";
            foreach (var c in map.Values.OfType<Component>()) c.Remap(map);
            copy.Wake();
            return (T)map[original];
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var go = original as GameObject ?? (original as Component).gameObject;
            var active = go.activeSelf; go.activeSelf = false;
            try
            {
                var copy = Instantiate(original); var root = copy as GameObject ?? (copy as Component).gameObject;
                root.transform.SetPositionAndRotation(position, rotation); root.SetActive(active);
                return copy;
            }
            finally { go.activeSelf = active; }
        }
        public static T[] FindObjectsOfType<T>() where T : Component => GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public int layer;
        public bool activeSelf { get; internal set; } = true;
        public GameObject(string name = "GameObject") { this.name = name; transform = new Transform { gameObject = this }; components.Add(transform); all.Add(this); }
        public GameObject gameObject => this;
        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            var was = activeInHierarchy; activeSelf = value;
            if (!was && activeInHierarchy) Wake();
            else if (was && !activeInHierarchy) foreach (var b in GetComponentsInChildren<Behaviour>(true)) if (b.enabled) b.Send("OnDisable");
        }
        /// <summary>Runs Awake (then OnEnable) once on each component of the active tree.</summary>
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            // Only behaviours not yet awoken get OnEnable here. A GameObject that is deactivated
            // and then reactivated therefore sends OnDisable but never a second OnEnable, whereas
            // Unity sends OnEnable to each enabled behaviour every time its object becomes active.
            foreach (var c in components.ToArray()) if (c is Behaviour b && !b.awoken && !b.destroyed) { b.awoken = true; b.Send("Awake"); if (b.enabled && b) b.Send("OnEnable"); }
            foreach (Transform child in transform.Children()) child.gameObject.Wake();
        }
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true); c.gameObject = this; components.Add(c);
            if (activeInHierarchy && c is Behaviour b) { b.awoken = true; b.Send("Awake"); if (b) b.Send("OnEnable"); }
            return c;
        }
        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        /// <summary>
        /// Components on inactive GameObjects are found here too, while Unity's
        /// GetComponentInParent skips inactive objects by default.
        /// </summary>
        public T GetComponentInParent<T>() { for (var t = transform; t; t = t.parent) { var c = t.GetComponent<T>(); if (c != null) return c; } return default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            (includeInactive || activeInHierarchy ? GetComponents<T>() : Enumerable.Empty<T>()).Concat(transform.Children().SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        private IEnumerable<T> GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>();
        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.Children()) child.gameObject.OnDestroyed();
            foreach (var c in components.ToArray()) c.OnDestroyed();
            base.OnDestroyed(); all.Remove(this);
            if (transform.parent) transform.parent.children.Remove(transform);
        }
        internal static GameObject Copy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, activeSelf = source.activeSelf };
            map[source] = go; map[source.transform] = go.transform;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = source.transform.localPosition; go.transform.localRotation = source.transform.localRotation; go.transform.localScale = source.transform.localScale;
            foreach (var c in source.components.Where(c => c is not Transform && !c.destroyed))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true); copy.gameObject = go; go.components.Add(copy); map[c] = copy;
                // Only public instance fields are copied, and by reference, so a copied list or
                // array is the very object the original holds. Unity clones every serialized
                // field, including private ones marked for serialization, and gives the clone its
                // own arrays and lists.
                foreach (var f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)) f.SetValue(copy, f.GetValue(c));
                if (c is Behaviour b) ((Behaviour)copy).enabledSelf = b.enabledSelf;
            }
            foreach (Transform child in source.transform.Children()) Copy(child.gameObject, go.transform, map);
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal override void OnDestroyed()
        {
            if (this is Behaviour b && b.awoken && b.enabled && gameObject.activeInHierarchy) b.Send("OnDisable");
            if (this is Behaviour a && a.awoken) a.Send("OnDestroy");
            base.OnDestroyed(); gameObject.components.Remove(this);
        }
        /// <summary>Points copied references to objects of the original tree at their copies.</summary>
        internal void Remap(Dictionary<Object, Object> map)
        {
            foreach (var f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (f.GetValue(this) is Object o && map.TryGetValue(o, out var copy)) f.SetValue(this, copy);
        }
    }

    public class Behaviour : Component
    {
        internal bool awoken, enabledSelf = true;
        public bool enabled
        {
            get => enabledSelf;
            set { if (enabledSelf == value) return; enabledSelf = value; if (awoken && gameObject.activeInHierarchy) Send(value ? "OnEnable" : "OnDisable"); }
        }
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(Behaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = m;
        }
        internal void Send(string message)
        {
            try { Message(GetType(), message)?.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }
    }

    public class MonoBehaviour : Behaviour { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute { public readonly int order; public DefaultExecutionOrder(int order) { this.order = order; } }

    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        internal IEnumerable<Transform> Children() => children.ToArray();
        public IEnumerator GetEnumerator() => Children().GetEnumerator();
        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            Vector3 p = position; Quaternion r = rotation;
            parent?.children.Remove(this); parent = value; value?.children.Add(this);
            if (worldPositionStays) { position = p; rotation = r; }
        }
        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }
        public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) { var local = localRotation * Vector3.Scale(localScale, p) + localPosition; return parent ? parent.TransformPoint(local) : local; }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = (parent ? parent.InverseTransformPoint(p) : p) - localPosition; local = Quaternion.Inverse(localRotation) * local;
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/')) if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }
        public bool IsChildOf(Transform ancestor) { for (var t = this; t; t = t.parent) if (t == ancestor) return true; return false; }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>The host's frame loop: FixedUpdate, the physics step, Update, then LateUpdate.</summary>
    public static class Loop
    {
        private static float fixedTime;
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime; Time.time += deltaTime; Time.unscaledTime += deltaTime;
            for (fixedTime += deltaTime; fixedTime >= Time.fixedDeltaTime; fixedTime -= Time.fixedDeltaTime)
            {
                // During FixedUpdate, Time.deltaTime keeps the frame's delta and Time.time the
                // frame's time here; in Unity both read the fixed-step values inside FixedUpdate.
                Run("FixedUpdate");
                foreach (var body in Object.FindObjectsOfType<Rigidbody>()) body.Step(Time.fixedDeltaTime);
            }
            // No Start message is ever sent here, unlike Unity, which calls Start once on each
            // enabled behaviour before its first Update.
            Run("Update"); Run("LateUpdate"); Input.EndFrame();
        }
        public static void Frames(int count, float deltaTime = 1f / 60f) { for (int i = 0; i < count; i++) Frame(deltaTime); }
        private static void Run(string message)
        {
            foreach (var b in Object.FindObjectsOfType<Behaviour>().OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0))
                if (b && b.enabled && b.awoken && b.gameObject.activeInHierarchy) b.Send(message);
        }
    }

    public enum KeyCode { None, Space = 32, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0 = 323, Mouse1, Mouse2 }

    /// <summary>Keys are held and released by the host side (a player's devices, in the engine).</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>();
        public static void SetKey(KeyCode key, bool down) { if (down ? held.Add(key) : held.Remove(key)) if (down) pressed.Add(key); }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        internal static void EndFrame() => pressed.Clear();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }
}
