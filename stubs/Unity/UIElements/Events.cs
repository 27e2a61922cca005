// Stand-in for UI Toolkit events: callbacks registered on elements, and dispatch along the element's ancestors
// (trickle down, at target, bubble up) that stops when a callback stops propagation; the controls' own
// handling (a button's click, a text field's typing) runs last, unless stopped. Disabled elements get no
// pointer or key events. Focus moves with FocusController, sending FocusOut/Blur and FocusIn/Focus.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public enum PropagationPhase { None, TrickleDown, AtTarget, DefaultActionAtTarget, BubbleUp, DefaultAction }

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
        void HandleEvent(EventBase evt);
        bool HasTrickleDownHandlers();
        bool HasBubbleUpHandlers();
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        readonly List<(Type type, Delegate callback, TrickleDown phase)> m_Callbacks = new List<(Type, Delegate, TrickleDown)>();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            if (!m_Callbacks.Any(c => c.type == typeof(TEventType) && Equals(c.callback, callback) && c.phase == useTrickleDown))
                m_Callbacks.Add((typeof(TEventType), callback, useTrickleDown));
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new() =>
            m_Callbacks.RemoveAll(c => c.type == typeof(TEventType) && Equals(c.callback, callback) && c.phase == useTrickleDown);

        public bool HasTrickleDownHandlers() => m_Callbacks.Any(c => c.phase == TrickleDown.TrickleDown);
        public bool HasBubbleUpHandlers() => m_Callbacks.Any(c => c.phase == TrickleDown.NoTrickleDown);

        public void SendEvent(EventBase e) => EventDispatcher.Dispatch(e, this);

        public void HandleEvent(EventBase evt) => Invoke(evt, evt.propagationPhase == PropagationPhase.TrickleDown ? TrickleDown.TrickleDown : TrickleDown.NoTrickleDown);

        internal void Invoke(EventBase evt, TrickleDown phase)
        {
            foreach (var c in m_Callbacks.ToArray())
            {
                if (c.type != evt.GetType() || c.phase != phase || !m_Callbacks.Contains(c)) continue;
                evt.currentTarget = this;
                try
                {
                    c.callback.DynamicInvoke(evt);
                }
                catch (System.Reflection.TargetInvocationException ex)
                {
                    Debug.LogException(ex.InnerException ?? ex);
                }
                if (evt.isImmediatePropagationStopped) return;
            }
        }

        // A control's own handling of an event that reached it, after its callbacks.
        internal virtual void HandleDefault(EventBase evt) { }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public bool focusable { get; set; } = true;
        public int tabIndex { get; set; }
        public bool delegatesFocus { get; set; }
        public abstract FocusController focusController { get; }
        internal virtual bool canGrabFocusInternal => focusable;
        public bool canGrabFocus => canGrabFocusInternal;

        public void Focus()
        {
            if (canGrabFocus) focusController.SwitchFocus(this);
        }

        public void Blur()
        {
            if (focusController != null && focusController.focusedElement == this) focusController.SwitchFocus(null);
        }
    }

    public class FocusController
    {
        public Focusable focusedElement { get; private set; }

        internal void SwitchFocus(Focusable next)
        {
            Focusable previous = focusedElement;
            if (previous == next) return;
            focusedElement = next;
            if (previous != null)
            {
                using (var e = FocusOutEvent.GetPooled(previous, next)) previous.SendEvent(e);
                using (var e = BlurEvent.GetPooled(previous, next)) previous.SendEvent(e);
            }
            if (next != null && focusedElement == next)
            {
                using (var e = FocusInEvent.GetPooled(next, previous)) next.SendEvent(e);
                using (var e = FocusEvent.GetPooled(next, previous)) next.SendEvent(e);
            }
        }

        internal void OnDetach(VisualElement root)
        {
            if (focusedElement is VisualElement f && root.Contains(f)) SwitchFocus(null);
        }
    }

    internal static class EventDispatcher
    {
        internal static void Dispatch(EventBase evt, CallbackEventHandler handler)
        {
            evt.target ??= handler;
            if (!(handler is VisualElement target))
            {
                evt.propagationPhase = PropagationPhase.AtTarget;
                handler.Invoke(evt, TrickleDown.TrickleDown);
                handler.Invoke(evt, TrickleDown.NoTrickleDown);
                return;
            }
            if (evt is IPointerCaptureEvent && target.m_Panel?.m_Capture is VisualElement captured && captured != target)
            {
                evt.target = captured;
                target = captured;
            }
            bool inputEvent = evt is IPointerEvent || evt is IKeyboardEvent || evt is ClickEvent;
            var path = new List<VisualElement>();
            for (VisualElement e = target.hierarchy.parent; e != null; e = e.hierarchy.parent) path.Insert(0, e);
            bool Skip(VisualElement e) => inputEvent && !e.enabledInHierarchy;

            if (evt.tricklesDown)
            {
                evt.propagationPhase = PropagationPhase.TrickleDown;
                foreach (VisualElement e in path)
                {
                    if (Skip(e)) continue;
                    e.Invoke(evt, TrickleDown.TrickleDown);
                    if (evt.isPropagationStopped) break;
                }
            }
            if (!evt.isPropagationStopped && !Skip(target))
            {
                evt.propagationPhase = PropagationPhase.AtTarget;
                target.Invoke(evt, TrickleDown.TrickleDown);
                if (!evt.isImmediatePropagationStopped) target.Invoke(evt, TrickleDown.NoTrickleDown);
                if (!evt.isPropagationStopped) target.HandleDefault(evt);
            }
            if (evt.bubbles && !evt.isPropagationStopped)
            {
                evt.propagationPhase = PropagationPhase.BubbleUp;
                for (int i = path.Count - 1; i >= 0 && !evt.isPropagationStopped; i--)
                {
                    if (Skip(path[i])) continue;
                    path[i].Invoke(evt, TrickleDown.NoTrickleDown);
                    if (!evt.isPropagationStopped) path[i].HandleDefault(evt);
                }
            }
            evt.propagationPhase = PropagationPhase.None;
            evt.currentTarget = null;
        }
    }

    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool bubbles { get; protected set; }
        public bool tricklesDown { get; protected set; }
        public long timestamp { get; } = (long)(Time.time * 1000f);
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }

        public void StopPropagation() => isPropagationStopped = true;

        public void StopImmediatePropagation()
        {
            isPropagationStopped = true;
            isImmediatePropagationStopped = true;
        }

        public void PreventDefault() => isDefaultPrevented = true;

        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        protected EventBase()
        {
            bubbles = true;
            tricklesDown = true;
        }

        public static T GetPooled() => new T();
    }

    // Attach, detach, geometry, style
    public interface IPanelChangedEvent { }

    public abstract class PanelChangedEventBase<T> : EventBase<T>, IPanelChangedEvent where T : PanelChangedEventBase<T>, new()
    {
        protected PanelChangedEventBase() { bubbles = false; tricklesDown = false; }
        public IPanel originPanel { get; private set; }
        public IPanel destinationPanel { get; private set; }

        public static T GetPooled(IPanel originPanel, IPanel destinationPanel)
        {
            T e = GetPooled();
            e.originPanel = originPanel;
            e.destinationPanel = destinationPanel;
            return e;
        }
    }

    public sealed class AttachToPanelEvent : PanelChangedEventBase<AttachToPanelEvent> { }
    public sealed class DetachFromPanelEvent : PanelChangedEventBase<DetachFromPanelEvent> { }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public GeometryChangedEvent() { bubbles = false; tricklesDown = false; }
        public Rect oldRect { get; private set; }
        public Rect newRect { get; private set; }

        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect)
        {
            GeometryChangedEvent e = GetPooled();
            e.oldRect = oldRect;
            e.newRect = newRect;
            return e;
        }
    }

    public sealed class CustomStyleResolvedEvent : EventBase<CustomStyleResolvedEvent>
    {
        public CustomStyleResolvedEvent() { bubbles = false; tricklesDown = false; }
        public ICustomStyle customStyle => (target as VisualElement)?.customStyle;
    }

    // Values
    public interface IChangeEvent { }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>, IChangeEvent
    {
        public T previousValue { get; protected set; }
        public T newValue { get; protected set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            ChangeEvent<T> e = GetPooled();
            e.previousValue = previousValue;
            e.newValue = newValue;
            return e;
        }
    }

    // Focus
    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public Focusable relatedTarget { get; private set; }

        public static T GetPooled(IEventHandler target, Focusable relatedTarget)
        {
            T e = GetPooled();
            e.target = target;
            e.relatedTarget = relatedTarget;
            return e;
        }
    }

    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent> { }
    public sealed class FocusInEvent : FocusEventBase<FocusInEvent> { }
    public sealed class BlurEvent : FocusEventBase<BlurEvent> { public BlurEvent() { bubbles = false; } }
    public sealed class FocusEvent : FocusEventBase<FocusEvent> { public FocusEvent() { bubbles = false; } }

    // Keyboard
    public interface IKeyboardEvent
    {
        EventModifiers modifiers { get; }
        char character { get; }
        KeyCode keyCode { get; }
    }

    public abstract class KeyboardEventBase<T> : EventBase<T>, IKeyboardEvent where T : KeyboardEventBase<T>, new()
    {
        public EventModifiers modifiers { get; protected set; }
        public char character { get; protected set; }
        public KeyCode keyCode { get; protected set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool actionKey => Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor ? commandKey : ctrlKey;

        public static T GetPooled(char c, KeyCode keyCode, EventModifiers modifiers)
        {
            T e = GetPooled();
            e.character = c;
            e.keyCode = keyCode;
            e.modifiers = modifiers;
            return e;
        }
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    public sealed class NavigationSubmitEvent : EventBase<NavigationSubmitEvent> { }
    public sealed class NavigationCancelEvent : EventBase<NavigationCancelEvent> { }

    // Pointer
    public interface IPointerEvent
    {
        int pointerId { get; }
        Vector3 position { get; }
        Vector3 localPosition { get; }
        int button { get; }
    }

    internal interface IPointerCaptureEvent { }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent, IPointerCaptureEvent where T : PointerEventBase<T>, new()
    {
        public const int mousePointerId = 0;
        public int pointerId { get; protected set; }
        public Vector3 position { get; protected set; }
        public Vector3 localPosition => target is VisualElement ve ? (Vector3)ve.WorldToLocal((Vector2)position) : position;
        public Vector3 deltaPosition { get; protected set; }
        public int button { get; protected set; }
        public int clickCount { get; protected set; }
        public EventModifiers modifiers { get; protected set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;

        // A pointer event made from an IMGUI event; mousePosition is in panel space, top-left origin.
        public static T GetPooled(Event systemEvent)
        {
            T e = GetPooled();
            e.position = systemEvent.mousePosition;
            e.deltaPosition = systemEvent.delta;
            e.button = systemEvent.button;
            e.modifiers = systemEvent.modifiers;
            e.clickCount = systemEvent.clickCount;
            return e;
        }

        internal static T At(Vector2 position, int clickCount = 0)
        {
            T e = GetPooled();
            e.position = position;
            e.clickCount = clickCount;
            return e;
        }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public PointerEnterEvent() { bubbles = false; tricklesDown = false; } }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public PointerLeaveEvent() { bubbles = false; tricklesDown = false; } }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    // A pointer released over a <link> of a rich-text element.
    public sealed class PointerUpLinkTagEvent : PointerEventBase<PointerUpLinkTagEvent>
    {
        public string linkID { get; private set; }
        public string linkText { get; private set; }

        public static PointerUpLinkTagEvent GetPooled(string linkID, string linkText)
        {
            PointerUpLinkTagEvent e = GetPooled();
            e.linkID = linkID;
            e.linkText = linkText;
            return e;
        }
    }

    public static class PointerCaptureHelper
    {
        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            if (handler is VisualElement ve && ve.m_Panel != null) ve.m_Panel.m_Capture = ve;
        }

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (handler is VisualElement ve && ve.m_Panel != null && ve.m_Panel.m_Capture == ve) ve.m_Panel.m_Capture = null;
        }

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) =>
            handler is VisualElement ve && ve.m_Panel != null && ve.m_Panel.m_Capture == ve;
    }
}
