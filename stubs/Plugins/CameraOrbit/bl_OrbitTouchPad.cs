// Replacement for bl_CameraOrbit's touch pad: the UI area that takes the drags that orbit the camera, and tells
// listeners when a pointer goes down on it.
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class bl_OrbitTouchPad : MonoBehaviour, IPointerDownHandler
{
    public static event Action OnPointerDownEvent;

    public void OnPointerDown(PointerEventData eventData) => OnPointerDownEvent?.Invoke();
}
