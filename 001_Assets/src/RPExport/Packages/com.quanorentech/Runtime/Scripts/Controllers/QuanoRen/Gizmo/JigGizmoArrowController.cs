/*
 * Turns pointer drags on one gizmo arrow into offsets along that arrow's axis, and fades the arrow
 * out when the camera looks nearly along it. Update and the native pointer handlers both go
 * through BeginUsingGizmo, ContinueUsingGizmo and StopUsingGizmo, in that order. The begin step
 * fixes the gizmo's pose and three planes through its centre. Each later pointer position is
 * projected onto one chosen plane and expressed in the gizmo's local frame, and the per-event
 * change is sent to the overridable DoAction. The shared GizmoManager.ArrowSelected flag lets only
 * one arrow drag at a time, and camera orbiting is switched off during a drag.
 */
using DG.Tweening;
using QuanoRen.UI;
using UnityEngine;

namespace QuanoRen
{
    /// <summary>
    /// Gizmo's arrow controller, handles the dragging event for the gizmo's arrows
    /// </summary>
    public class JigGizmoArrowController : MonoBehaviour
    {
        /// <summary>
        /// The parent object
        /// </summary>
        public GameObject GizmoObject;

        /// <summary>
        /// Gizmo controller
        /// </summary>
        public JigGizmo GizmoController;

        /// <summary>
        /// Arrow sensitivity, affects the speed of the movement of the object
        /// </summary>
        public float ArrowSensitivity;

        /// <summary>
        /// Gizmo's plane for XZ
        /// </summary>
        public Plane planeXZ;

        /// <summary>
        /// Gizmo's plane for YZ
        /// </summary>
        public Plane planeYZ;

        /// <summary>
        /// Gizmo's plane for XY
        /// </summary>
        public Plane planeXY;

        /// <summary>
        /// Current gizmo's plane
        /// </summary>
        public Plane CurrentPlane;

        /// <summary>
        /// Last projected pointer point, in the gizmo's local frame; each ContinueUsingGizmo
        /// measures its delta from here and then replaces it.
        /// </summary>
        private Vector3 _mouseDown;
        
        /// <summary>
        /// Ray distance and world point from the most recent GetPointerPosition call.
        /// </summary>
        private float _distance;
        private Vector3 hitPoint;
        /// <summary>
        /// Gizmo pose captured at drag start; its inverse maps world hit points into gizmo-local
        /// coordinates for the rest of the drag.
        /// </summary>
        private Matrix4x4 rotationMatrix;

        private bool _clicked;
        /// <summary>
        /// True once GetPointerPosition has locked CurrentPlane for the current drag;
        /// StopUsingGizmo clears it.
        /// </summary>
        private bool _planeSelected;
        private bool _visible;

        [SerializeField]
        protected Axis _axis;

        /// <summary>
        /// Degrees of tolerance: the arrow hides when the camera ray is within this angle of
        /// parallel to the arrow's up axis.
        /// </summary>
        private float _minVisibleAngle = 15;

        /// <summary>
        /// Arrow change handler
        /// </summary>
        /// <param name="value">value of the offset</param>
        public virtual void DoAction(Vector3 value)
        {
        }

        /// <summary>
        /// Value change handler
        /// </summary>
        /// <param name="value">value of the offset</param>
        public virtual void DoAction(float value)
        {
        }

        /// <summary>
        /// Empty hooks that subclasses may override.
        /// </summary>
        protected virtual void OnEnable()
        {
        }

        protected virtual void OnDisable()
        {
        }

        protected virtual void Update()
        {
            // The fade logic is skipped when _axis has every bit of Axis.All set.
            if (!_axis.HasFlag(Axis.All))
            {
                Vector3 objPos = JigSingleton<GameManager>.Instance.MainCamera.WorldToScreenPoint(transform.position);
                Ray rayFromCameraToObject = JigSingleton<GameManager>.Instance.MainCamera.ScreenPointToRay(objPos);
                float cameraToObjectAngle = Vector3.Angle(rayFromCameraToObject.direction, transform.up);

                // Example: a camera ray at 10° or 172° to the arrow's up axis fades the arrow out,
                // while 90° fades it in. The collider is switched only when the 0.3 s tween
                // completes, so a fading-out arrow can still be hit until then.
                if (cameraToObjectAngle < 0 + _minVisibleAngle || cameraToObjectAngle > 180 - _minVisibleAngle)
                {
                    if (_visible)
                    {
                        _visible = false;
                        gameObject.GetComponent<Renderer>().material.DOFade(0, 0.3f)
                            .OnComplete(() => { gameObject.GetComponent<Collider>().enabled = false; });
                    }
                }
                else if (cameraToObjectAngle >= 0 + _minVisibleAngle && cameraToObjectAngle <= 180 - _minVisibleAngle &&
                         !_visible)
                {
                    _visible = true;
                    gameObject.GetComponent<Renderer>().material.DOFade(1f, 0.3f)
                        .OnComplete(() => { gameObject.GetComponent<Collider>().enabled = true; });
                }
            }

            // Multi-touch gestures are ignored, so pinches cannot start or move a drag.
            if (Input.touchCount > 1)
                return;

            if (UIController.IsPopupVisible)
                return;

            if (JigSingleton<InputManager>.Instance.NoTouch())
            {
                // Releases an active drag when the input manager reports no touch, so a lost touch
                // cannot leave the camera locked.
                if (_clicked == true)
                    StopUsingGizmo();
            }
            else if (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Ended ||
                     Input.GetMouseButtonUp(0))
            {
                StopUsingGizmo();
            }
            else if (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Began || Input.GetMouseButtonDown(0))
            {
                BeginUsingGizmo(Input.mousePosition);
            }

            if (_clicked == true)
            {
                if (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Moved || Input.GetMouseButton(0))
                {
                    ContinueUsingGizmo(Input.mousePosition);
                }
            }
        }

        /// <summary>
        /// The native pointer callbacks reuse the same begin, continue and stop steps as the
        /// polling in Update.
        /// </summary>
        private void OnNativePointerDown(Vector2 pointerPosition)
        {
            if (UIController.IsPopupVisible)
                return;

            BeginUsingGizmo(pointerPosition);
        }

        private void OnNativePointerDrag(Vector2 pointerPosition)
        {
            ContinueUsingGizmo(pointerPosition);
        }

        private void OnNativePointerUp(Vector2 pointerPosition)
        {
            if (_clicked)
            {
                StopUsingGizmo();
            }
        }

        private void BeginUsingGizmo(Vector2 pointerPosition)
        {
            // The drag starts only if a 1000-unit ray on the gizmo layer hits this arrow's own
            // collider first.
            if (Physics.Raycast(Camera.main.ScreenPointToRay(pointerPosition), out var hit, 1000f,
                JigSingleton<InputManager>.Instance.GizmoLayer))
            {
                if (hit.collider.gameObject != gameObject)
                    return;
            }
            else
            {
                return;
            }

            // Another arrow already owns the drag.
            if (JigSingleton<GizmoManager>.Instance.ArrowSelected)
                return;

            rotationMatrix = Matrix4x4.TRS(GizmoObject.transform.position, GizmoObject.transform.rotation,
                Vector3.one);

            // Each plane passes through the gizmo centre, with normal on the gizmo axis missing
            // from its name.
            planeXZ.SetNormalAndPosition(GizmoObject.transform.up, GizmoObject.transform.position);
            planeXY.SetNormalAndPosition(GizmoObject.transform.forward, GizmoObject.transform.position);
            planeYZ.SetNormalAndPosition(GizmoObject.transform.right, GizmoObject.transform.position);

            // Seeds the first drag point; this call also selects CurrentPlane, because
            // _planeSelected is false at this point.
            _mouseDown = GetPointerPosition(pointerPosition);
            _clicked = true;
            JigSingleton<InputManager>.Instance.IsUsingGizmo = true;

            JigSingleton<GizmoManager>.Instance.ArrowSelected = true;
            Camera.main.GetComponent<bl_CameraOrbit>().Interact = false;
        }

        private void ContinueUsingGizmo(Vector2 pointerPosition)
        {
            if (_clicked == false)
                return;

            Vector3 _mouseMove = GetPointerPosition(pointerPosition);
            var delta = _mouseMove - _mouseDown;
            // The point is stored before the camera check, so movement made while the camera moves
            // is dropped rather than applied later.
            _mouseDown = _mouseMove;
            if (Camera.main.GetComponent<bl_CameraOrbit>().CameraIsMoving())
                return;
            // Keeps only the arrow's own axis and clamps it to ±2 per event. Example: for X, a
            // delta of (3, 0.5, 1) becomes (2, 0, 0).
            if (_axis == Axis.X)
            {
                delta.x = Mathf.Clamp(delta.x, -2, 2);
                delta.y = 0;
                delta.z = 0;
            }
            else if (_axis == Axis.Y)
            {
                delta.x = 0;
                delta.y = Mathf.Clamp(delta.y, -2, 2);
                delta.z = 0;
            }
            else if (_axis == Axis.Z)
            {
                delta.x = 0;
                delta.y = 0;
                delta.z = Mathf.Clamp(delta.z, -2, 2);
            }

            // Scaled by the gizmo controller's Sensitivity, not by this arrow's ArrowSensitivity.
            DoAction(delta * GizmoController.Sensitivity);
        }

        private void StopUsingGizmo()
        {
            _clicked = false;
            JigSingleton<InputManager>.Instance.IsUsingGizmo = false;
            _mouseDown = new Vector3(0, 0, 0);
            // Lets the next drag pick a new plane for the camera's view at that time.
            _planeSelected = false;
            Camera.main.GetComponent<bl_CameraOrbit>().Interact = true;
            JigSingleton<GizmoManager>.Instance.ArrowSelected = false;

            // Subclass hook runs after all shared state has been reset.
            OnStoppedUsingGizmo();
        }

        private Vector3 GetPointerPosition(Vector2 pointerPosition)
        {
            Ray ray = Camera.main.ScreenPointToRay(pointerPosition);
            float distance = 0.0f;

            // The plane is chosen once per drag, from the two planes that contain the arrow's
            // axis.
            if (!_planeSelected)
            {
                if (_axis == Axis.X)
                {
                    planeXY.Raycast(ray, out distance);
                    // Measures how squarely the ray meets the plane: 90 means head-on and 0 means
                    // edge-on. Example: a ray along the plane normal gives |90−180| = 90.
                    float angle2 = Mathf.Abs(90 - Vector3.Angle(ray.direction, planeXY.normal));

                    planeXZ.Raycast(ray, out distance);
                    float angle1 = Mathf.Abs(90 - Vector3.Angle(ray.direction, planeXZ.normal));

                    // Picks the plane the ray meets more squarely, so small pointer moves map to
                    // stable hit points. _planeSelected stays false if that raycast misses, so the
                    // next call chooses again.
                    if (angle2 > angle1)
                    {
                        _planeSelected = planeXY.Raycast(ray, out distance);
                        CurrentPlane = planeXY;
                    }
                    else
                    {
                        _planeSelected = planeXZ.Raycast(ray, out distance);
                        CurrentPlane = planeXZ;
                    }
                }
                else if (_axis == Axis.Y)
                {
                    planeXY.Raycast(ray, out distance);
                    float angle2 = Mathf.Abs(90 - Vector3.Angle(ray.direction, planeXY.normal));

                    planeYZ.Raycast(ray, out distance);
                    float angle1 = Mathf.Abs(90 - Vector3.Angle(ray.direction, planeYZ.normal));

                    if (angle2 > angle1)
                    {
                        _planeSelected = planeXY.Raycast(ray, out distance);
                        CurrentPlane = planeXY;
                    }
                    else
                    {
                        _planeSelected = planeYZ.Raycast(ray, out distance);
                        CurrentPlane = planeYZ;
                    }
                }
                else if (_axis == Axis.Z)
                {
                    planeXZ.Raycast(ray, out distance);
                    float angle2 = Mathf.Abs(90 - Vector3.Angle(ray.direction, planeXZ.normal));

                    planeYZ.Raycast(ray, out distance);
                    float angle1 = Mathf.Abs(90 - Vector3.Angle(ray.direction, planeYZ.normal));

                    if (angle2 > angle1)
                    {
                        _planeSelected = planeXZ.Raycast(ray, out distance);
                        CurrentPlane = planeXZ;
                    }
                    else
                    {
                        _planeSelected = planeYZ.Raycast(ray, out distance);
                        CurrentPlane = planeYZ;
                    }
                }
            }
            else
            {
                // Later calls in the same drag keep projecting onto the locked plane.
                CurrentPlane.Raycast(ray, out distance);
            }

            hitPoint = ray.GetPoint(distance);
            _distance = distance;
            // Converts to the frame captured at drag start, so the x, y and z parts of the delta
            // follow the gizmo's axes.
            return rotationMatrix.inverse.MultiplyPoint(hitPoint);
        }

        /// <summary>
        /// Called when we stop using the gizmo, either because the user let go of it or because the user selected something else.
        /// </summary>
        protected virtual void OnStoppedUsingGizmo()
        {
        }
    }
}
