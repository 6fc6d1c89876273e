// Stand-in for the Unity engine: objects, the component lifecycle, transforms, time and the frame step (Host).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        internal bool _destroyed;
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, b) || ((a is null || a._destroyed) && (b is null || b._destroyed));
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Marks the object destroyed at once in this stub, unlike Unity, which delays destruction
        /// until after the current Update loop.
        /// </summary>
        public static void Destroy(Object o) => o?.DestroyNow();
        public static void Destroy(Object o, float seconds) => Host.Later(Time.time + seconds, () => Destroy(o));
        internal virtual void DestroyNow() => _destroyed = true;

        /// <summary>
        /// The sort mode is ignored, so results follow the order in which the objects were created.
        /// Unity sorts them by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) => FindObjectsByType<T>(FindObjectsInactive.Exclude);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive) =>
            Host.Objects.Where(g => inactive == FindObjectsInactive.Include || g.activeInHierarchy)
                .SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool _activeSelf = true;
        public string tag { get; set; } = "Untagged";

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            Host.Objects.Add(this);
            components.Add(new Transform { gameObject = this });
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            _activeSelf = value;
            Refresh();
        }

        internal void Refresh()
        {
            foreach (var c in components.ToArray()) c.Refresh();
            foreach (var child in transform.children.ToArray()) child.gameObject.Refresh();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// DisallowMultipleComponent is not checked, so a second copy of such a component is added,
        /// unlike Unity, which refuses it.
        /// </summary>
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.type) == null) AddComponent(r.type);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            c.Refresh();
            return c;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>() =>
            components.OfType<T>().Concat(transform.children.Where(c => c.gameObject.activeSelf)
                .SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();

        /// <summary>
        /// A tag that is not defined gives null in this stub, unlike Unity, which throws.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) =>
            Host.Objects.FirstOrDefault(g => g.tag == tag && g.activeInHierarchy);

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            transform.SetParent(null, false);
            foreach (var c in Enumerable.Reverse(components.ToArray())) c.DestroyNow();
            Host.Objects.Remove(this);
            _destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => GetComponent<T>() ?? (transform.parent != null ? transform.parent.GetComponentInParent<T>() : default);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        internal virtual void Refresh() { }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            gameObject.components.Remove(this);
            _destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true, _awake, _on;
        public bool enabled { get => _enabled; set { _enabled = value; Refresh(); } }
        public bool isActiveAndEnabled => _on;

        internal override void Refresh()
        {
            if (_destroyed) return;
            if (!gameObject.activeInHierarchy)
            {
                if (_on) { _on = false; Send("OnDisable"); }
                return;
            }
            if (!_awake) { _awake = true; Send("Awake"); }
            if (_enabled == _on || _destroyed) return;
            _on = _enabled;
            Send(_on ? "OnEnable" : "OnDisable");
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            if (_on) { _on = false; Send("OnDisable"); }
            if (_awake) Send("OnDestroy");
            base.DestroyNow();
        }

        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var t = GetType(); method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => _parent;

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            var pos = position;
            var rot = rotation;
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
            // Only world position and rotation are kept, and localScale is left unchanged, unlike
            // Unity, which also adjusts it to keep the world scale.
            if (worldPositionStays) SetPositionAndRotation(pos, rot);
            gameObject.Refresh();
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public bool IsChildOf(Transform t) => this == t || (_parent != null && _parent.IsChildOf(t));
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var l = Quaternion.Inverse(rotation) * (p - position);
            var s = lossyScale;
            return new Vector3(l.x / s.x, l.y / s.y, l.z / s.z);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static bool isMobilePlatform;
        public static bool isBatchMode;
        public static bool isPlaying = true;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
    }

    public class TextAsset : Object
    {
        public string text { get; internal set; }
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            // Only a .wav file for AudioClip, a .uxml file for VisualTreeAsset and a .json file
            // for any other type are looked for, so a .txt text asset is not found as it would be
            // in Unity. Any other type T gets a TextAsset, which the final cast turns into null.
            string ext = typeof(T) == typeof(AudioClip) ? ".wav" : typeof(T) == typeof(UIElements.VisualTreeAsset) ? ".uxml" : ".json";
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ext);
            if (!File.Exists(file)) return null;
            Object asset = typeof(T) == typeof(AudioClip) ? AudioClip.FromWav(File.ReadAllBytes(file))
                : typeof(T) == typeof(UIElements.VisualTreeAsset) ? new UIElements.VisualTreeAsset(File.ReadAllText(file))
                : new TextAsset { text = File.ReadAllText(file) };
            asset.name = Path.GetFileNameWithoutExtension(file);
            return asset as T;
        }
    }

    public static class Host
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        static readonly List<(float at, Action act)> Timers = new List<(float, Action)>();
        static readonly MainThreadContext Context = new MainThreadContext();

        internal static void Later(float at, Action act) => Timers.Add((at, act));

        public static void Step(float deltaTime = 0.02f)
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            // Each behaviour gets FixedUpdate once and Update once per step, and Start and
            // LateUpdate are never sent. Unity calls Start before the first Update and LateUpdate
            // after Update, and may run FixedUpdate zero or more times per frame.
            Run("FixedUpdate");
            Run("Update");
            Context.RunPosted();
            UIElements.VisualElement.RunScheduler();
            foreach (var cam in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray())
                Rendering.RenderPipelineManager.Render(cam);
            foreach (var t in Timers.Where(t => t.at <= Time.time).ToArray())
            {
                Timers.Remove(t);
                t.act();
            }
        }

        public static void Reset()
        {
            foreach (var g in Objects.ToArray()) g.DestroyNow();
            Timers.Clear();
            Context.RunPosted();
            Rendering.RenderPipelineManager.Clear();
            Time.time = 0f;
            Time.frameCount = 0;
            SynchronizationContext.SetSynchronizationContext(Context);
        }

        static void Run(string message)
        {
            foreach (var b in Objects.SelectMany(g => g.components).OfType<Behaviour>().ToArray())
                if (b.isActiveAndEnabled) b.Send(message);
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> _posted = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => _posted.Enqueue((d, state));
            public override SynchronizationContext CreateCopy() => this;

            public void RunPosted()
            {
                for (int n = _posted.Count; n > 0 && _posted.TryDequeue(out var work); n--) work.Item1(work.Item2);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public class MinAttribute : Attribute { public MinAttribute(float min) { } }
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public readonly Type type;
        public RequireComponent(Type type) { this.type = type; }
    }
}
