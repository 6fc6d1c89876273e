// Stand-in for Unity's UI Toolkit (the element tree built from UXML, class lists, events, the scheduler and
// UIDocument; styles are not resolved, since nothing is drawn) and for the Input System's actions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public delegate void EventCallback<in T>(T evt);
    public abstract class EventBase { }
    public class PointerDownEvent : EventBase { }
    public class ClickEvent : EventBase { }
    public interface IPanel { }
    sealed class Panel : IPanel { }

    [AttributeUsage(AttributeTargets.Class)] public class UxmlElementAttribute : Attribute { }

    public interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem StartingIn(long delayMs);
        void Pause();
    }

    public abstract class CallbackEventHandler
    {
        readonly List<(Type type, Delegate callback, bool trickle)> _callbacks = new List<(Type, Delegate, bool)>();

        public void RegisterCallback<T>(EventCallback<T> callback, TrickleDown trickle = TrickleDown.NoTrickleDown) where T : EventBase =>
            _callbacks.Add((typeof(T), callback, trickle == TrickleDown.TrickleDown));

        internal void Invoke(EventBase e, bool trickle)
        {
            foreach (var c in _callbacks.ToArray())
                if (c.type == e.GetType() && c.trickle == trickle) c.callback.DynamicInvoke(e);
        }
    }

    public class VisualElement : CallbackEventHandler
    {
        static readonly List<ScheduledItem> Scheduled = new List<ScheduledItem>();
        readonly List<string> _classes = new List<string>();
        readonly List<VisualElement> _children = new List<VisualElement>();
        internal IPanel _panel;
        public string name;
        public VisualElement parent { get; private set; }
        public IPanel panel => _panel ?? parent?.panel;
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);
        public void SetEnabled(bool value) => enabledSelf = value;

        public void Add(VisualElement child)
        {
            child.parent = this;
            _children.Add(child);
        }

        public IEnumerable<VisualElement> Children() => _children;
        public IEnumerable<string> GetClasses() => _classes;
        public bool ClassListContains(string c) => _classes.Contains(c);
        public void AddToClassList(string c) { if (!_classes.Contains(c)) _classes.Add(c); }
        public void RemoveFromClassList(string c) => _classes.Remove(c);
        public void EnableInClassList(string c, bool enable) { if (enable) AddToClassList(c); else RemoveFromClassList(c); }

        /// <summary>
        /// Unity passes a sent event to the element's panel, which queues it and does nothing when
        /// there is no panel; here trickle-down then bubble-up callbacks run at once, panel or not.
        /// </summary>
        public void SendEvent(EventBase e)
        {
            var path = new List<VisualElement>();
            for (var el = this; el != null; el = el.parent) path.Insert(0, el);
            foreach (var el in path) el.Invoke(e, true);
            for (int i = path.Count - 1; i >= 0; i--) path[i].Invoke(e, false);
        }

        public ScheduledItem schedule => new ScheduledItem { element = this };

        internal static void RunScheduler()
        {
            long now = (long)(Time.time * 1000f);
            foreach (var item in Scheduled.ToArray())
                if (item.dueMs <= now && item.element.panel != null)
                {
                    Scheduled.Remove(item);
                    item.action();
                }
        }

        public class ScheduledItem : IVisualElementScheduledItem
        {
            internal VisualElement element;
            internal Action action;
            internal long dueMs;

            public IVisualElementScheduledItem Execute(Action action)
            {
                var item = new ScheduledItem { element = element, action = action, dueMs = (long)(Time.time * 1000f) };
                Scheduled.Add(item);
                return item;
            }

            public IVisualElementScheduledItem StartingIn(long delayMs)
            {
                dueMs = (long)(Time.time * 1000f) + delayMs;
                return this;
            }

            public void Pause() => Scheduled.Remove(this);
        }
    }

    public class TextElement : VisualElement
    {
        public string text = string.Empty;
    }

    public class Label : TextElement { }

    public class Button : TextElement
    {
        public event Action clicked;
        public Button() => RegisterCallback<ClickEvent>(_ => { if (enabledInHierarchy) clicked?.Invoke(); });
    }

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null) where T : VisualElement =>
            e is T t && (name == null || e.name == name) ? t : e.Children().Select(c => c.Q<T>(name)).FirstOrDefault(c => c != null);
    }

    public class VisualTreeAsset : Object
    {
        readonly XElement _uxml;
        public VisualTreeAsset(string uxml) { _uxml = XElement.Parse(uxml); }
        /// <summary>
        /// Unity returns a TemplateContainer wrapping the tree; here the UXML root becomes a plain
        /// VisualElement.
        /// </summary>
        public VisualElement Instantiate() => Build(_uxml);

        static VisualElement Build(XElement x)
        {
            string tag = x.Name.LocalName == "UXML" ? nameof(VisualElement) : x.Name.LocalName;
            var type = typeof(VisualElement).Assembly.GetType("UnityEngine.UIElements." + tag)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(tag)).First(t => t != null);
            var e = (VisualElement)Activator.CreateInstance(type);
            e.name = (string)x.Attribute("name");
            foreach (var c in ((string)x.Attribute("class") ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries))
                e.AddToClassList(c);
            if (e is TextElement text) text.text = (string)x.Attribute("text") ?? string.Empty;
            foreach (var child in x.Elements().Where(c => c.Name.LocalName != "Style")) e.Add(Build(child));
            return e;
        }
    }

    public class UIDocument : MonoBehaviour
    {
        public VisualTreeAsset visualTreeAsset;
        public VisualElement rootVisualElement { get; private set; }

        void OnEnable()
        {
            rootVisualElement = visualTreeAsset != null ? visualTreeAsset.Instantiate() : new VisualElement();
            rootVisualElement._panel = new Panel();
        }

        void OnDisable() => rootVisualElement._panel = null;
    }
}

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public readonly string name;
        public InputAction(string name = null) { this.name = name; }
        public bool enabled { get; private set; }
        /// <summary>
        /// Here Enable only sets the flag; unlike the Input System, no bindings are resolved and
        /// the action never fires.
        /// </summary>
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
    }

    public class InputActionReference : Object
    {
        public InputAction action { get; private set; }
        public static InputActionReference Create(InputAction action) => new InputActionReference { action = action };
    }
}
