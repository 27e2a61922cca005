// Replacement for the bl_CameraOrbit asset: a camera that orbits a target at a distance. Its yaw, pitch and distance
// place the camera each frame; views switch between perspective and three orthographic sides; a move to a
// viewpoint eases over its duration and reports when done; another orbit's view can be copied at once.
using System;
using UnityEngine;

public class bl_CameraOrbit : MonoBehaviour
{
    public enum CameraView { Perspective, OrthoFront, OrthoRight, OrthoTop }

    private Transform _target;
    [SerializeField] private float _distance = 10f;
    [SerializeField] private float _defaultDistance = 10f;

    private float _yaw;
    private float _pitch = 20f;
    private Vector3 _lastPosition;
    private Quaternion _lastRotation;
    private bool _moving;

    private Vector3 _moveFromTarget, _moveToTarget;
    private Quaternion _moveFromRotation, _moveToRotation;
    private float _moveFromDistance, _moveToDistance, _moveDuration, _moveTime;
    private Action _onMoveComplete;
    private Camera _camera;

    private const float AutoRotateSpeed = 10f;
    private const float TargetMoveDuration = 0.5f;

    // Raised with the camera's new position each frame it moved.
    public event Action<Vector3> OnCameraMovedEvent;
    public event Action OnCameraViewChanged;

    public Transform Target { get { if (_target == null) _target = new GameObject("CameraTarget").transform; return _target; } set => _target = value; }
    public float Distance { get => _distance; set => _distance = value; }
    public bool Interact { get; set; } = true;
    public bool Orbit { get; private set; }
    public float OrbitSpeed { get; private set; }
    public bool IsOrbiting => Orbit || _moving;
    public CameraView CurrentView { get; private set; }
    public Camera Camera => _camera != null ? _camera : _camera = GetComponent<Camera>();
    public float DefaultDistance => _defaultDistance;
    // Whether scrolling zooms; there is no scroll wheel on this host, the switch is kept for the callers.
    public bool ZoomEnabled { get; set; } = true;

    // The automatic orbit around the target, at a slow default speed.
    public bool AutoRotate
    {
        get => Orbit;
        set => SetOrbitOn(value, AutoRotateSpeed);
    }

    public bool CameraIsMoving() => _moving || transform.position != _lastPosition || transform.rotation != _lastRotation;

    // Turns the automatic orbit on or off, at the speed in degrees a second.
    public void SetOrbitOn(bool on, float speed)
    {
        Orbit = on;
        OrbitSpeed = speed;
    }

    public void ResetCameraZoom() => _distance = _defaultDistance;

    // Looks at a new target from the given distance (easing there when animated); may make it the default distance.
    public void SetTarget(Vector3 target, float distance, bool animate, bool setAsDefault)
    {
        if (setAsDefault) _defaultDistance = distance;
        MoveCameraToViewpoint(target, Quaternion.Euler(_pitch, _yaw, 0f), distance, animate ? TargetMoveDuration : 0f, true, null);
    }

    // Takes another orbit's target, angles, distance and view at once.
    public void SetCameraPositionImmediate(bl_CameraOrbit other)
    {
        if (other == null) return;
        _moving = false;
        Target.position = other.Target.position;
        _yaw = other._yaw;
        _pitch = other._pitch;
        _distance = other._distance;
        CurrentView = other.CurrentView;
        if (Camera != null && other.Camera != null)
        {
            Camera.orthographic = other.Camera.orthographic;
            Camera.orthographicSize = other.Camera.orthographicSize;
        }
        Place();
    }

    // Perspective -> front -> side -> top -> perspective.
    public void SwitchViews() => SetCameraView((CameraView)(((int)CurrentView + 1) % 4));

    public void SetCameraView(CameraView view)
    {
        CurrentView = view;
        var camera = GetComponent<Camera>();
        if (camera != null)
        {
            camera.orthographic = view != CameraView.Perspective;
            if (camera.orthographic) camera.orthographicSize = _distance * 0.5f;
        }
        switch (view)
        {
            case CameraView.OrthoFront: _yaw = 0f; _pitch = 0f; break;
            case CameraView.OrthoRight: _yaw = -90f; _pitch = 0f; break;
            case CameraView.OrthoTop: _yaw = 0f; _pitch = 90f; break;
        }
        Place();
        OnCameraViewChanged?.Invoke();
    }

    public void MoveCameraToViewpoint(Vector3 targetPosition, Quaternion rotation, float distance, float duration, bool snapToExactValues, Action onComplete)
    {
        _moveFromTarget = Target.position; _moveToTarget = targetPosition;
        _moveFromRotation = transform.rotation; _moveToRotation = rotation;
        _moveFromDistance = _distance; _moveToDistance = distance;
        _moveDuration = duration; _moveTime = 0f;
        _onMoveComplete = onComplete;
        _moving = true;
        if (duration <= 0f) Step(0f);
    }

    private void Step(float deltaTime)
    {
        _moveTime += deltaTime;
        float t = _moveDuration > 0f ? Mathf.Clamp01(_moveTime / _moveDuration) : 1f;
        float eased = t * t * (3f - 2f * t);
        Target.position = Vector3.Lerp(_moveFromTarget, _moveToTarget, eased);
        _distance = Mathf.Lerp(_moveFromDistance, _moveToDistance, eased);
        Quaternion rot = Quaternion.Slerp(_moveFromRotation, _moveToRotation, eased);
        Vector3 euler = rot.eulerAngles;
        _yaw = euler.y; _pitch = euler.x;
        transform.rotation = rot;
        transform.position = Target.position - rot * Vector3.forward * _distance;
        if (t >= 1f)
        {
            _moving = false;
            Action done = _onMoveComplete;
            _onMoveComplete = null;
            done?.Invoke();
        }
    }

    private void Place()
    {
        Quaternion rot = Quaternion.Euler(_pitch, _yaw, 0f);
        transform.rotation = rot;
        transform.position = Target.position - rot * Vector3.forward * _distance;
    }

    private void LateUpdate()
    {
        _lastPosition = transform.position;
        _lastRotation = transform.rotation;
        if (_moving)
            Step(Time.deltaTime);
        else
        {
            if (Orbit) _yaw += OrbitSpeed * Time.deltaTime;
            Place();
        }
        if (transform.position != _lastPosition || transform.rotation != _lastRotation)
            OnCameraMovedEvent?.Invoke(transform.position);
    }
}
