/*
 * Fires a serialized UnityEvent when a pointer stays down on this object for
 * GlobalSettings.LongPressDuration seconds. Releasing the pointer or leaving the object first
 * cancels it.
 */
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.EventSystems;
using UnityEngine.Events;

public class LongPressTrigger : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
{
    // The serialized name is kept after the rename so existing scene overrides on _onLongPress survive.
    [SerializeField, FormerlySerializedAs("onLongPress")]
    UnityEvent _onLongPress = new UnityEvent();

    public void OnPointerDown(PointerEventData eventData)
    {
        // Invoke schedules the call by method name. CancelInvoke with that name clears every
        // pending call, including calls from repeated presses.
        Invoke(nameof(InvokeLongPress), GlobalSettings.LongPressDuration);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        CancelInvoke(nameof(InvokeLongPress));
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        CancelInvoke(nameof(InvokeLongPress));
    }

    void InvokeLongPress()
    {
        _onLongPress?.Invoke();
    }
}
