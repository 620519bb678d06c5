// Stand-in for the Unity engine's event system (UnityEngine.EventSystems): event data, handler interfaces, ExecuteEvents, graphic raycasting and a host-driven pointer, for running the plug-in outside the game.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public abstract class AbstractEventData
    {
        protected bool m_Used;
        public virtual bool used => m_Used;
        public virtual void Use() { m_Used = true; }
        public virtual void Reset() { m_Used = false; }
    }

    public class BaseEventData : AbstractEventData
    {
        readonly EventSystem _es;
        public BaseEventData(EventSystem eventSystem) { _es = eventSystem; }
        /// <summary>
        /// This is a plain stored value. Unity's setter also calls SetSelectedGameObject on the
        /// event system, so no select or deselect events are sent here.
        /// </summary>
        public GameObject selectedObject { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public BaseRaycaster module;
        public float distance;
        public int depth, sortingOrder;
        public Vector2 screenPosition;
        public bool isValid => module != null && gameObject != null;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position, delta, pressPosition, scrollDelta;
        public InputButton button;
        public int clickCount;
        public float clickTime;
        public bool dragging, eligibleForClick, useDragThreshold = true;
        public GameObject pointerEnter, pointerPress, rawPointerPress, pointerDrag;
        public RaycastResult pointerCurrentRaycast, pointerPressRaycast;
        public Camera enterEventCamera => pointerCurrentRaycast.module != null ? pointerCurrentRaycast.module.eventCamera : null;
        public Camera pressEventCamera => pointerPressRaycast.module != null ? pointerPressRaycast.module.eventCamera : null;
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        static PointerEventData P(BaseEventData d) { return (PointerEventData)d; }
        public static readonly EventFunction<IPointerClickHandler> pointerClickHandler = (h, d) => h.OnPointerClick(P(d));
        public static readonly EventFunction<IPointerDownHandler> pointerDownHandler = (h, d) => h.OnPointerDown(P(d));
        public static readonly EventFunction<IPointerUpHandler> pointerUpHandler = (h, d) => h.OnPointerUp(P(d));
        public static readonly EventFunction<IPointerEnterHandler> pointerEnterHandler = (h, d) => h.OnPointerEnter(P(d));
        public static readonly EventFunction<IPointerExitHandler> pointerExitHandler = (h, d) => h.OnPointerExit(P(d));
        public static readonly EventFunction<IBeginDragHandler> beginDragHandler = (h, d) => h.OnBeginDrag(P(d));
        public static readonly EventFunction<IDragHandler> dragHandler = (h, d) => h.OnDrag(P(d));
        public static readonly EventFunction<IEndDragHandler> endDragHandler = (h, d) => h.OnEndDrag(P(d));
        public static readonly EventFunction<IScrollHandler> scrollHandler = (h, d) => h.OnScroll(P(d));

        static List<T> Handlers<T>(GameObject go) where T : IEventSystemHandler
        {
            var list = new List<T>();
            if (go == null || !go.activeInHierarchy) return list;
            foreach (var c in go.GetComponents<Component>())
                if (c is T h && (!(c is Behaviour b) || b.isActiveAndEnabled)) list.Add(h);
            return list;
        }

        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler { return Handlers<T>(go).Count > 0; }

        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var hs = Handlers<T>(target);
            foreach (var h in hs)
            {
                try { functor(h, eventData); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
            return hs.Count > 0;
        }

        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
                if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
            return null;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
                if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
            return null;
        }
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract Camera eventCamera { get; }
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
    }

    public class GraphicRaycaster : BaseRaycaster
    {
        Canvas canvas => GetComponent<Canvas>();
        public override Camera eventCamera { get { var c = canvas; return c == null || c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera; } }

        // Every raycast-target graphic under the canvas containing the point; later in the hierarchy = drawn on top = deeper.
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var c = canvas;
            if (c == null) return;
            var root = c.rootCanvas;
            Camera cam = eventCamera;
            var gs = c.GetComponentsInChildren<Graphic>();
            // Back-facing graphics are kept. Unity's GraphicRaycaster skips them while
            // ignoreReversedGraphics is on, as it is by default.
            for (int i = 0; i < gs.Length; i++)
                if (gs[i].raycastTarget && gs[i].Raycast(eventData.position, cam))
                    resultAppendList.Add(new RaycastResult { gameObject = gs[i].gameObject, module = this, depth = i, sortingOrder = root.sortingOrder, screenPosition = eventData.position });
        }
    }

    public class EventSystem : UIBehaviour
    {
        static EventSystem _current;
        public static EventSystem current
        {
            get
            {
                if (_current != null && _current.isActiveAndEnabled) return _current;
                foreach (var es in Resources.FindObjectsOfTypeAll<EventSystem>()) if (es != null && es.isActiveAndEnabled) return _current = es;
                return null;
            }
            set { _current = value; }
        }
        public float pixelDragThreshold = 10f;

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            // Only GraphicRaycaster components are queried, and results are ordered by
            // sortingOrder, then depth, alone. Unity queries every enabled raycaster module and
            // also compares camera depth, sorting layer and distance.
            foreach (var r in Resources.FindObjectsOfTypeAll<GraphicRaycaster>())
                if (r != null && r.isActiveAndEnabled) r.Raycast(eventData, raycastResults);
            raycastResults.Sort((a, b) => a.sortingOrder != b.sortingOrder ? b.sortingOrder.CompareTo(a.sortingOrder) : b.depth.CompareTo(a.depth));
        }
    }

    // Host-facing pointer (what the input module does with a mouse): the host presses, moves and releases at screen points,
    // and the events go to whatever the raycast finds, as in the engine.
    public static class PointerInput
    {
        static readonly Dictionary<PointerEventData.InputButton, PointerEventData> _ptr = new Dictionary<PointerEventData.InputButton, PointerEventData>();

        static EventSystem Es() { var es = EventSystem.current; return es != null ? es : (EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>()); }

        static RaycastResult Hit(PointerEventData d)
        {
            var res = new List<RaycastResult>();
            Es().RaycastAll(d, res);
            return res.Count > 0 ? res[0] : default;
        }

        // Sends enter/exit as the pointer crosses objects; returns the object under the point.
        static GameObject Over(PointerEventData d)
        {
            d.pointerCurrentRaycast = Hit(d);
            GameObject go = d.pointerCurrentRaycast.gameObject;
            if (d.pointerEnter != go)
            {
                if (d.pointerEnter != null) ExecuteEvents.ExecuteHierarchy(d.pointerEnter, d, ExecuteEvents.pointerExitHandler);
                d.pointerEnter = go;
                if (go != null) ExecuteEvents.ExecuteHierarchy(go, d, ExecuteEvents.pointerEnterHandler);
            }
            return go;
        }

        public static GameObject Press(Vector2 screen, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            // clickCount is always 1 and clickTime stays 0, so quick repeated clicks are never
            // counted as a double click, as Unity's input modules would count them.
            var d = new PointerEventData(Es()) { button = button, position = screen, pressPosition = screen, eligibleForClick = true, clickCount = 1 };
            _ptr[button] = d;
            GameObject go = Over(d);
            d.pointerPressRaycast = d.pointerCurrentRaycast;
            d.rawPointerPress = go;
            d.pointerPress = ExecuteEvents.ExecuteHierarchy(go, d, ExecuteEvents.pointerDownHandler) ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
            d.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(go);
            return go;
        }

        public static void Move(Vector2 screen, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            if (!_ptr.TryGetValue(button, out var d)) return;
            d.delta = screen - d.position; d.position = screen;
            Over(d);
            if (d.pointerDrag == null) return;
            if (!d.dragging && (!d.useDragThreshold || (screen - d.pressPosition).sqrMagnitude >= Es().pixelDragThreshold * Es().pixelDragThreshold))
            {
                ExecuteEvents.Execute(d.pointerDrag, d, ExecuteEvents.beginDragHandler);
                d.dragging = true;
                if (d.pointerPress != d.pointerDrag)
                {
                    ExecuteEvents.Execute(d.pointerPress, d, ExecuteEvents.pointerUpHandler);
                    d.eligibleForClick = false; d.pointerPress = null; d.rawPointerPress = null;
                }
            }
            if (d.dragging) ExecuteEvents.Execute(d.pointerDrag, d, ExecuteEvents.dragHandler);
        }

        public static void Release(PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            if (!_ptr.TryGetValue(button, out var d)) return;
            _ptr.Remove(button);
            d.delta = Vector2.zero;
            GameObject go = Over(d);
            // No drop event is sent on release. Unity's input modules send one to the object under
            // the pointer after a drag.
            ExecuteEvents.Execute(d.pointerPress, d, ExecuteEvents.pointerUpHandler);
            if (d.pointerPress != null && d.eligibleForClick && d.pointerPress == ExecuteEvents.GetEventHandler<IPointerClickHandler>(go))
                ExecuteEvents.Execute(d.pointerPress, d, ExecuteEvents.pointerClickHandler);
            if (d.pointerDrag != null && d.dragging) ExecuteEvents.Execute(d.pointerDrag, d, ExecuteEvents.endDragHandler);
            d.dragging = false; d.pointerDrag = null; d.pointerPress = null; d.rawPointerPress = null;
        }

        public static GameObject Click(Vector2 screen, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            GameObject go = Press(screen, button); Release(button); return go;
        }

        public static void Drag(Vector2 from, Vector2 to, int steps = 4, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            Press(from, button);
            for (int i = 1; i <= steps; i++) Move(Vector2.Lerp(from, to, i / (float)steps), button);
            Release(button);
        }

        public static void Scroll(Vector2 screen, Vector2 scrollDelta)
        {
            var d = new PointerEventData(Es()) { position = screen, scrollDelta = scrollDelta };
            d.pointerCurrentRaycast = Hit(d);
            ExecuteEvents.ExecuteHierarchy(d.pointerCurrentRaycast.gameObject, d, ExecuteEvents.scrollHandler);
        }
    }
}
