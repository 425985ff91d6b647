// Stand-in for Unity's event system (UnityEngine.Events, UnityEngine.EventSystems), which cannot
// be had here: UnityEvent listeners, and pointer events delivered to the handler components of an
// object, and the selection and pointer clicks an input module makes.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase : ICloneOnInstantiate
    {
        public abstract object CloneForInstantiate();
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) { _listeners.Add(call); }
        public void RemoveListener(UnityAction call) { _listeners.Remove(call); }
        public void RemoveAllListeners() { _listeners.Clear(); }
        /// <summary>
        /// Unity's Invoke also calls the persistent listeners set up in the Inspector, but this
        /// stub holds only the listeners added through AddListener.
        /// </summary>
        public void Invoke() { foreach (UnityAction a in _listeners.ToArray()) a(); }
        public override object CloneForInstantiate() { return Activator.CreateInstance(GetType()); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) { _listeners.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { _listeners.Remove(call); }
        public void RemoveAllListeners() { _listeners.Clear(); }
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in _listeners.ToArray()) a(arg0); }
        public override object CloneForInstantiate() { return Activator.CreateInstance(GetType()); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { currentEventSystem = eventSystem; }
        public EventSystem currentEventSystem { get; private set; }
        public bool used { get; private set; }
        public void Use() { used = true; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
        public InputButton button { get; set; }
        public int clickCount { get; set; }
        public int pointerId { get; set; }
        public GameObject pointerEnter { get; set; }
    }

    public class UIBehaviour : MonoBehaviour
    {
        public bool IsActive() { return isActiveAndEnabled; }
    }

    public abstract class BaseInputModule : UIBehaviour { }

    public class StandaloneInputModule : BaseInputModule
    {
        public bool forceModuleActive { get; set; }
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> Systems = new List<EventSystem>();

        public static EventSystem current
        {
            get
            {
                foreach (EventSystem s in Systems.ToArray()) if (s != null && s.isActiveAndEnabled) return s;
                return null;
            }
        }

        public GameObject currentSelectedGameObject { get; private set; }

        private bool _selectionGuard;

        /// <summary>Moves the selection: the old object gets OnDeselect, the new one OnSelect.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            // If a selection is attempted while another is still in progress, Unity logs an error
            // before returning, but this stub returns silently.
            if (_selectionGuard || selected == currentSelectedGameObject) return;
            _selectionGuard = true;
            try
            {
                BaseEventData data = new BaseEventData(this);
                ExecuteEvents.Execute(currentSelectedGameObject, data, ExecuteEvents.deselectHandler);
                currentSelectedGameObject = selected;
                ExecuteEvents.Execute(currentSelectedGameObject, data, ExecuteEvents.selectHandler);
            }
            finally { _selectionGuard = false; }
        }

        /// <summary>
        /// Unity asks the current input module whether its last pointer raycast hit an object, but
        /// this stub reports only the object the host stored in PointerOver.
        /// </summary>
        public bool IsPointerOverGameObject() { return PointerOver != null && PointerOver.activeInHierarchy; }

        /// <summary>Host: the object under the mouse pointer, if any.</summary>
        public GameObject PointerOver { get; set; }

        /// <summary>
        /// Host: a left click on the object, as the input module delivers it: pointer down (the
        /// selection moves to the clicked selectable, or is cleared), pointer up, then the click
        /// to the nearest object up the hierarchy that handles it. False when nothing handled it.
        /// </summary>
        public static bool Click(GameObject target)
        {
            if (target == null || !target.activeInHierarchy) return false;
            EventSystem es = current;
            PointerEventData data = new PointerEventData(es) { button = PointerEventData.InputButton.Left, clickCount = 1, pointerEnter = target };
            GameObject down = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerDownHandler);
            if (es != null)
            {
                GameObject selectable = ExecuteEvents.GetEventHandler<ISelectHandler>(target);
                if (selectable != es.currentSelectedGameObject) es.SetSelectedGameObject(null);
                if (selectable != null) es.SetSelectedGameObject(selectable);
            }
            ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerUpHandler);
            GameObject clicked = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerClickHandler);
            return clicked != null || down != null;
        }

        /// <summary>Host: the pointer moves onto (true) or off (false) the object.</summary>
        public static void Hover(GameObject target, bool enter)
        {
            if (target == null) return;
            PointerEventData data = new PointerEventData(current) { pointerEnter = enter ? target : null };
            if (enter) ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerEnterHandler);
            else ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerExitHandler);
            if (current != null) current.PointerOver = enter ? target : null;
        }

        protected void OnEnable() { if (!Systems.Contains(this)) Systems.Add(this); }
        protected void OnDisable() { Systems.Remove(this); }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<IPointerClickHandler> pointerClickHandler = (h, d) => h.OnPointerClick((PointerEventData)d);
        public static EventFunction<IPointerEnterHandler> pointerEnterHandler = (h, d) => h.OnPointerEnter((PointerEventData)d);
        public static EventFunction<IPointerExitHandler> pointerExitHandler = (h, d) => h.OnPointerExit((PointerEventData)d);
        public static EventFunction<IPointerDownHandler> pointerDownHandler = (h, d) => h.OnPointerDown((PointerEventData)d);
        public static EventFunction<IPointerUpHandler> pointerUpHandler = (h, d) => h.OnPointerUp((PointerEventData)d);
        public static EventFunction<ISelectHandler> selectHandler = (h, d) => h.OnSelect(d);
        public static EventFunction<IDeselectHandler> deselectHandler = (h, d) => h.OnDeselect(d);

        /// <summary>The nearest object from the target up the hierarchy with an active T handler.</summary>
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
                foreach (Component c in t.gameObject.GetComponents<Component>())
                    if (c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)) return t.gameObject;
            return null;
        }

        /// <summary>Executes on the nearest handler up the hierarchy; returns the object that handled it.</summary>
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            GameObject handler = GetEventHandler<T>(root);
            if (handler == null) return null;
            Execute(handler, eventData, callbackFunction);
            return handler;
        }

        /// <summary>Calls the handler on every active component of the object that implements T.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null) return false;
            bool any = false;
            foreach (Component c in target.GetComponents<Component>())
            {
                if (!(c is T handler)) continue;
                if (c is Behaviour b && !b.isActiveAndEnabled) continue;
                // Unity catches an exception thrown by a handler, logs it and goes on to the next
                // component. Here the exception reaches the caller, and the components after it
                // get no call.
                functor(handler, eventData);
                any = true;
            }
            return any;
        }
    }
}
