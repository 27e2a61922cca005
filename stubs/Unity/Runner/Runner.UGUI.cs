// The runner's reach into uGUI: `click` closes an open dropdown list elsewhere, as its blocker does, and is a pointer that enters the object (of several at its path, one that can be pressed), presses, releases, clicks and leaves,
// sent through ExecuteEvents as the EventSystem does; `press NAME`, `move X Y`, `release` a held press and its drag; `type` fills a TMP (or a legacy) input field and ends the edit; `screen`
// lists the legacy and TextMeshPro texts.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static partial class Runner
    {
        // Any click first reaches an open dropdown's blocker, which closes the list unless the click is inside it.
        static partial void ClickAnywhere(GameObject target) => TMP_Dropdown.ClickedAt(target);

        static partial void ClickObject(GameObject target, ref bool handled)
        {
            // Of objects at the same path (a list's cells), the click goes to a control a user can press (not the owner's locked row).
            if (target.GetComponent<Selectable>() is Selectable locked && !locked.IsInteractable())
                target = ActiveObjects().FirstOrDefault(g => g.GetComponent<Selectable>()?.IsInteractable() == true && PathOf(g) == PathOf(target)) ?? target;
            var data = new PointerEventData(EventSystem.current)
            {
                button = PointerEventData.InputButton.Left,
                position = target.transform.position,
                pressPosition = target.transform.position,
                clickCount = 1,
                eligibleForClick = true,
            };
            var entered = new List<GameObject>();
            EventSystem.PointerTarget = target;
            try
            {
                for (Transform t = target.transform; t != null; t = t.parent)
                {
                    if (ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerEnterHandler)) handled = true;
                    entered.Add(t.gameObject);
                }
                data.pointerEnter = target;
                GameObject press = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerDownHandler);
                GameObject click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
                data.pointerPress = press ?? click;
                data.rawPointerPress = target;
                if (press != null) handled = true;
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                if (click != null && (press == null || press == click))
                {
                    data.pointerClick = click;
                    ExecuteEvents.Execute(click, data, ExecuteEvents.pointerClickHandler);
                    handled = true;
                }
                foreach (GameObject go in entered)
                    if (go != null) ExecuteEvents.Execute(go, data, ExecuteEvents.pointerExitHandler);
            }
            finally
            {
                EventSystem.PointerTarget = null;
            }
        }

        // The uGUI press the pointer holds (`press NAME`), until it is released.
        static PointerEventData s_Pressed;

        static partial void PressObject(GameObject target)
        {
            Vector2 position = target.transform.position;
            var data = new PointerEventData(EventSystem.current)
            {
                button = PointerEventData.InputButton.Left, position = position, pressPosition = position, clickCount = 1,
                eligibleForClick = true, pointerEnter = target, rawPointerPress = target,
            };
            EventSystem.PointerTarget = target;
            GameObject press = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerDownHandler);
            data.pointerPress = press ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
            data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(target);
            ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.initializePotentialDrag);
            s_Pressed = data;
        }

        // A move while pressed: the first begins the drag (the press that is not the dragged object is let go, as the
        // event system does), each one drags.
        static partial void DragPressed(Vector2 position)
        {
            PointerEventData data = s_Pressed;
            if (data == null) return;
            data.delta = position - data.position;
            data.position = position;
            if (data.pointerDrag == null) return;
            if (!data.dragging)
            {
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
                data.dragging = true;
                if (data.pointerPress != data.pointerDrag)
                {
                    ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                    data.eligibleForClick = false;
                    data.pointerPress = null;
                }
            }
            ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
        }

        static partial void ReleasePressed()
        {
            PointerEventData data = s_Pressed;
            s_Pressed = null;
            if (data == null) return;
            ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
            GameObject click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(data.pointerEnter);
            if (data.eligibleForClick && click != null && click == data.pointerPress) ExecuteEvents.Execute(click, data, ExecuteEvents.pointerClickHandler);
            if (data.dragging) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
            EventSystem.PointerTarget = null;
        }

        static partial void TypeIntoObject(GameObject target, string text, ref bool handled)
        {
            // A legacy input field (the staff's actions panel): its text set and its edit ended.
            if (target.GetComponent<InputField>() is InputField legacy && legacy.isActiveAndEnabled)
            {
                legacy.text = text;
                legacy.onEndEdit.Invoke(text);
                handled = true;
                return;
            }
            TMP_InputField field = target.GetComponent<TMP_InputField>() ?? target.GetComponentInParent<TMP_InputField>();
            if (field == null || !field.isActiveAndEnabled) return;
            field.Type(text);
            handled = true;
        }

        static partial void ShowComponent(Component component, string path, List<string> lines)
        {
            string text = component switch
            {
                Text t => t.text,
                TMP_Text t => t.text,
                _ => null,
            };
            if (!string.IsNullOrEmpty(text)) lines.Add(path + ": " + text);
        }
    }
}
