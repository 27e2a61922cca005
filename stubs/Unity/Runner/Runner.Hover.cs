// The runner's `hover NAME`: the pointer comes to rest over the object or element (no button held), as a mouse
// does: what it leaves gets pointer exit / PointerLeaveEvent, what it enters (the target and its parents not
// already under it) pointer enter / PointerEnterEvent, sent as the EventSystem and a UI Toolkit panel send them.
// It stays there until the next `hover`.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public static partial class Runner
    {
        static readonly List<GameObject> HoveredObjects = new List<GameObject>();
        static readonly List<VisualElement> HoveredElements = new List<VisualElement>();

        public static bool Hover(string target)
        {
            GameObject go = FindObject(target);
            VisualElement element = go == null ? FindElement(target) : null;
            if (go == null && element == null) return false;

            var objects = new List<GameObject>();
            for (Transform t = go?.transform; t != null; t = t.parent) objects.Add(t.gameObject);
            var data = new PointerEventData(EventSystem.current) { position = go != null ? (Vector2)go.transform.position : Vector2.zero };
            foreach (GameObject left in HoveredObjects.Except(objects).ToArray())
                if (left != null) ExecuteEvents.Execute(left, data, ExecuteEvents.pointerExitHandler);
            foreach (GameObject entered in Enumerable.Reverse(objects.Except(HoveredObjects).ToList()))
                ExecuteEvents.Execute(entered, data, ExecuteEvents.pointerEnterHandler);
            HoveredObjects.Clear();
            HoveredObjects.AddRange(objects);

            List<VisualElement> elements = Ancestors(element).ToList();
            Rect bound = element?.worldBound ?? default;
            Vector2 at = element == null || float.IsNaN(bound.x) ? Vector2.zero : bound.center;
            foreach (VisualElement left in HoveredElements.Except(elements).ToArray())
                using (var leave = PointerLeaveEvent.At(at)) left.SendEvent(leave);
            foreach (VisualElement entered in Enumerable.Reverse(elements.Except(HoveredElements).ToList()))
                using (var enter = PointerEnterEvent.At(at)) entered.SendEvent(enter);
            HoveredElements.Clear();
            HoveredElements.AddRange(elements);
            return true;
        }
    }
}
