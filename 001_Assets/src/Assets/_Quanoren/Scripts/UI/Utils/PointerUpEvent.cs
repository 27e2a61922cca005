/*
 * Forwards pointer releases on this UI object to a public UnityEvent carrying the event data,
 * which listeners can bind in the Inspector or in code.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace QuanoRen.UI.Utils
{
    public class PointerUpEvent : MonoBehaviour, IPointerUpHandler
    {
        public UnityEvent<PointerEventData> Callback = new UnityEvent<PointerEventData>();

        public void OnPointerUp(PointerEventData eventData)
        {
            Callback?.Invoke(eventData);
        }
    }
}
