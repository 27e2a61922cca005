// Replacement for bl_CameraOrbit's touch pad: the UI area that takes the drags that orbit the camera. It tells
// listeners when a pointer goes down on it, knows whether the pointer is over it, and drives the orbit it is
// given.
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class bl_OrbitTouchPad : MonoBehaviour, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler
{
    public static event Action OnPointerDownEvent;

    public bl_CameraOrbit TargetCamera { get; private set; }
    public bool IsPointerInside { get; private set; }

    public void SetTargetCamera(bl_CameraOrbit cameraOrbit) => TargetCamera = cameraOrbit;

    public void OnPointerDown(PointerEventData eventData) => OnPointerDownEvent?.Invoke();
    public void OnPointerEnter(PointerEventData eventData) => IsPointerInside = true;
    public void OnPointerExit(PointerEventData eventData) => IsPointerInside = false;
}
