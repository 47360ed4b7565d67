// Stand-in for Unity's UI Toolkit: events, callbacks and dispatch (trickle-down, then bubble-up).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }

    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }
        public virtual bool bubbles => true;
        public virtual bool tricklesDown => true;

        public void StopPropagation() => isPropagationStopped = true;
        public void StopImmediatePropagation() { isPropagationStopped = true; isImmediatePropagationStopped = true; }
        public void PreventDefault() => isDefaultPrevented = true;
        /// <summary>
        /// GetPooled always makes a new event and Dispose does nothing, so events are never reused.
        /// In Unity, Dispose returns the event to a pool that later GetPooled calls draw from.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }

    /// <summary>Holds callbacks and sends events along the element's path.</summary>
    public abstract class CallbackEventHandler : IEventHandler
    {
        private sealed class Entry
        {
            public Type Type;
            public Delegate Key;
            public bool Trickle;
            public Action<EventBase> Invoke;
        }

        private List<Entry> _callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
            => Add(typeof(TEventType), callback, useTrickleDown, e => callback((TEventType)e));

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
            => _callbacks?.RemoveAll(c => c.Type == typeof(TEventType) && Equals(c.Key, callback) && c.Trickle == (useTrickleDown == TrickleDown.TrickleDown));

        private void Add(Type type, Delegate key, TrickleDown trickle, Action<EventBase> invoke)
        {
            _callbacks ??= new List<Entry>();
            bool t = trickle == TrickleDown.TrickleDown;
            // The same callback for the same event and phase is registered once, as in Unity.
            if (_callbacks.Any(c => c.Type == type && Equals(c.Key, key) && c.Trickle == t)) return;
            _callbacks.Add(new Entry { Type = type, Key = key, Trickle = t, Invoke = invoke });
            OnCallbackRegistered(type);
        }

        internal virtual void OnCallbackRegistered(Type eventType) { }

        /// <summary>Runs this element's callbacks of one phase; a throwing callback is logged and the rest go on.</summary>
        internal void Invoke(EventBase evt, bool trickle)
        {
            if (_callbacks == null) return;
            var type = evt.GetType();
            foreach (var c in _callbacks.Where(c => c.Type == type && c.Trickle == trickle).ToList())
            {
                if (evt.isImmediatePropagationStopped) return;
                try { c.Invoke(evt); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>
        /// Dispatches at once: trickle-down callbacks from the root to the target, then (bubble-up)
        /// the others from the target to the root. Events that don't trickle or bubble only run the
        /// target's callbacks.
        /// </summary>
        public void SendEvent(EventBase e)
        {
            e.target ??= this;
            var target = e.target as VisualElement;
            var path = new List<CallbackEventHandler>();
            if (target != null) for (var v = target; v != null; v = v.hierarchy.parent) path.Add(v);
            else path.Add((CallbackEventHandler)e.target);

            for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--)
            {
                if (i > 0 && !e.tricklesDown) continue;
                e.currentTarget = path[i];
                path[i].Invoke(e, true);
            }
            for (int i = 0; i < path.Count && !e.isPropagationStopped; i++)
            {
                if (i > 0 && !e.bubbles) break;
                e.currentTarget = path[i];
                path[i].Invoke(e, false);
            }
            e.currentTarget = null;
        }
    }

    /// <summary>The modifier keys held, shared by pointer and key events.</summary>
    public abstract class ModifierEventBase<T> : EventBase<T> where T : ModifierEventBase<T>, new()
    {
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool actionKey => ctrlKey || commandKey;
    }

    // ---- pointer events ----
    public abstract class PointerEventBase<T> : ModifierEventBase<T> where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; set; }
        public int button { get; set; }
        public int pressedButtons { get; set; }
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public int clickCount { get; set; }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public override bool bubbles => false; public override bool tricklesDown => false; }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public override bool bubbles => false; public override bool tricklesDown => false; }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        public int pointerId { get; set; }
    }

    public sealed class WheelEvent : EventBase<WheelEvent>
    {
        public Vector2 mousePosition { get; set; }
        public Vector3 delta { get; set; }
    }

    // ---- keyboard, focus, values, geometry ----
    public sealed class KeyDownEvent : ModifierEventBase<KeyDownEvent>
    {
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
    }

    public sealed class FocusOutEvent : EventBase<FocusOutEvent>
    {
        public Focusable relatedTarget { get; private set; }
        public static FocusOutEvent GetPooled(Focusable relatedTarget) { var e = GetPooled(); e.relatedTarget = relatedTarget; return e; }
    }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; private set; }
        public T newValue { get; private set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) { var e = GetPooled(); e.previousValue = previousValue; e.newValue = newValue; return e; }
    }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; private set; }
        public Rect newRect { get; private set; }
        public override bool bubbles => false;
        public override bool tricklesDown => false;
        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect) { var e = GetPooled(); e.oldRect = oldRect; e.newRect = newRect; return e; }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler h) return false;
            h.RegisterCallback(callback);
            return true;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler h) return false;
            h.UnregisterCallback(callback);
            return true;
        }
    }

    // ---- context menus ----
    public sealed class ContextualMenuPopulateEvent : EventBase<ContextualMenuPopulateEvent>
    {
        public DropdownMenu menu { get; internal set; } = new DropdownMenu();
    }

    public class DropdownMenuItem { }

    public class DropdownMenuSeparator : DropdownMenuItem { }

    public class DropdownMenuAction : DropdownMenuItem
    {
        [Flags]
        public enum Status { None = 0, Normal = 1, Disabled = 2, Checked = 4, Hidden = 8 }

        private readonly Action<DropdownMenuAction> _action;
        public DropdownMenuAction(string actionName, Action<DropdownMenuAction> actionCallback, Status status)
        {
            name = actionName; _action = actionCallback; this.status = status;
        }
        public string name { get; }
        public Status status { get; }
        public void Execute() => _action?.Invoke(this);
    }

    public class DropdownMenu
    {
        private readonly List<DropdownMenuItem> _items = new List<DropdownMenuItem>();
        public List<DropdownMenuItem> MenuItems() => _items;

        public void AppendAction(string actionName, Action<DropdownMenuAction> action, DropdownMenuAction.Status status = DropdownMenuAction.Status.Normal)
            => _items.Add(new DropdownMenuAction(actionName, action, status));

        /// <summary>
        /// subMenuPath is ignored, so the separator always goes into the top level of the menu. In
        /// Unity, a non-empty path places it in that submenu.
        /// </summary>
        public void AppendSeparator(string subMenuPath = null)
        {
            if (_items.Count > 0 && !(_items[_items.Count - 1] is DropdownMenuSeparator)) _items.Add(new DropdownMenuSeparator());
        }
    }
}
