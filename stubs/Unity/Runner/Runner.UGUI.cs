// The runner's reach into uGUI: `click` is a pointer that enters the object, presses, releases, clicks and leaves,
// sent through ExecuteEvents as the EventSystem does; `type` fills a TMP input field and ends the edit; `screen`
// lists the legacy and TextMeshPro texts.
using System.Collections.Generic;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static partial class Runner
    {
        static partial void ClickObject(GameObject target, ref bool handled)
        {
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

        static partial void TypeIntoObject(GameObject target, string text, ref bool handled)
        {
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
