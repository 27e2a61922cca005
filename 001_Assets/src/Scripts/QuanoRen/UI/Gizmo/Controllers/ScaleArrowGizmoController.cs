/*
 * Scales the selected objects while a scale arrow of the gizmo is dragged. Pressing the arrow
 * records each movable element's local scale in _baseScales, and releasing it clears that record,
 * so a drag changes only the objects recorded at press time. DoAction sends single-axis drags to
 * ScaleOnOneAxis, which adds a vector to each local scale. It sends all-axes drags to
 * ScaleOnAllAxes, which scales each object around the multi-select pivot. Both paths share
 * _snapDelta, which holds back drag input while snapping until a full snap increment has built up,
 * and on desktop the final scale is sent to analytics when use of the gizmo stops.
 */
using QuanoRen.Analytics;
using System.Collections.Generic;
using UnityEngine;

namespace QuanoRen
{
    public class ScaleArrowGizmoController : JigGizmoArrowController
    {
        /// <summary>
        /// Press-time record for each object, filled by ResetBaseScales on mouse down and cleared
        /// on mouse up; its keys are the only objects either scaling path changes.
        /// </summary>
        private readonly Dictionary<GameObject, ScaleInfo> _baseScales = new Dictionary<GameObject, ScaleInfo>();
        /// <summary>
        /// Drag amount held back while snapping, clamped to plus or minus SnapIncrement; both
        /// scaling paths share it and reset it to zero whenever snapping is off or a step is
        /// applied.
        /// </summary>
        private float _snapDelta = 0f;

        /// <summary>
        /// ScaleOnClick sets the proportions for unsnapped uniform scaling, and
        /// PreviousNonZeroSnapScale gives a snapped object a size to return to after it reaches
        /// zero scale.
        /// </summary>
        private class ScaleInfo
        {
            public Vector3 ScaleOnClick = Vector3.zero;
            public Vector3 PreviousSnapScale = Vector3.zero;
            public Vector3 PreviousNonZeroSnapScale = Vector3.zero;

            public ScaleInfo( Vector3 originalScale)
            {
                ScaleOnClick = originalScale;
                PreviousSnapScale = originalScale;
                PreviousNonZeroSnapScale = originalScale;
            }
        }

        protected override void Update()
        {
            base.Update();
        }

        public override void DoAction(Vector3 value)
        {
            base.DoAction(value);

            // HasFlag(Axis.All) is true only when every bit of Axis.All is set on _axis, so an
            // arrow for a single axis takes the else branch.
            if (_axis.HasFlag(Axis.All))
            {
                // When scaling on all axes, the positive or negative value will come only from the slider position (dragging left or right)
                int direction = value.x > 0 ? 1 : -1;

                // The drag length sets the amount and the horizontal sign decides grow or shrink:
                // value (-0.3, 0.4, 0) with ArrowSensitivity 2 gives 0.5 * -1 * 2 = -1.
                float scaleAmount = value.magnitude * direction * ArrowSensitivity;

                if (GizmoController.IsSnapping)
                {
                    _snapDelta += scaleAmount;
                    // Because of the clamp a step never exceeds one increment and any surplus is
                    // dropped: with SnapIncrement 0.5, drags of 0.2, 0.2, 0.2 build 0.2, 0.4, then
                    // 0.6 clamped to 0.5, so one step of 0.5 is applied and 0.1 is lost.
                    _snapDelta = Mathf.Clamp(_snapDelta, -GizmoController.SnapIncrement, GizmoController.SnapIncrement);

                    if (Mathf.Abs(_snapDelta) >= GizmoController.SnapIncrement)
                    {
                        // The applied step is exactly plus or minus SnapIncrement; until the
                        // buffer reaches it, the call returns without changing anything.
                        scaleAmount = _snapDelta;
                        _snapDelta = 0f;
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    _snapDelta = 0f;
                }

                ScaleOnAllAxes(scaleAmount);
            }
            else
            {
                ScaleOnOneAxis(value);
            }
        }

        private void ScaleOnOneAxis(Vector3 value)
        {
            // Dividing by the orbit distance makes the same drag change scale less as the camera
            // moves away: at distance 4, value (0.8, 0, 0) with sensitivity 1 adds 0.2 on x.
            var cameraDistance = GameManager.Instance.CameraOrbit.Distance;

            Vector3 adjustment = value * ArrowSensitivity / cameraDistance;

            if (GizmoController.IsSnapping)
            {
                // Magnitude is never negative, so here the buffer only counts up and the sign of
                // the step comes from value.normalized; the snapped step skips both sensitivity
                // and camera distance.
                _snapDelta += value.magnitude;
                _snapDelta = Mathf.Clamp(_snapDelta, -GizmoController.SnapIncrement, GizmoController.SnapIncrement);

                if (Mathf.Abs(_snapDelta) >= GizmoController.SnapIncrement)
                {
                    adjustment = _snapDelta * value.normalized;
                    _snapDelta = 0f;
                }
                else
                {
                    return;
                }
            }
            else
            {
                _snapDelta = 0f;
            }

            // Every recorded object gets the same vector, so objects of different sizes change by
            // the same absolute amount, and a component can pass through zero into negative scale.
            foreach (KeyValuePair<GameObject, ScaleInfo> element in _baseScales)
            {
                element.Key.transform.localScale += adjustment;
            }
        }

        private void ScaleOnAllAxes(float strength)
        {
            // Grows every component by the same amount, strength, around the multi-select pivot,
            // passing the flag on to ScaleAround.
            void ScaleRelativeToOne(Transform element, bool overridePositionToPivot)
            {
                element.ScaleAround(SelectionManager.Instance.MultiSelectPivot.transform.position, element.localScale + Vector3.one * (float)strength, overridePositionToPivot);
            }

            // Grows each component in proportion to the press-time scale: ScaleOnClick (2, 1, 1)
            // with strength 0.1 adds (0.2, 0.1, 0.1), which keeps the object's proportions.
            void ScaleRelativeToOldScale(Transform element, Vector3 oldScale)
            {
                element.ScaleAround(SelectionManager.Instance.MultiSelectPivot.transform.position, element.localScale + oldScale * (float)strength, false);
            }

            if (!SelectionManager.Instance.IsSomethingSelected)
            {
                Debug.LogError("Tried to scale on all axes, but no objects are selected.");
                return;
            }

            // When several elements are selected and snapping is on, this element's change in
            // scale becomes the ratio applied to the others.
            var firstObject = SelectionManager.Instance.SelectedElements[0];
            // Stays zero until the first selected object has been handled in the loop below, so
            // any other object enumerated before it is scaled by a zero vector.
            var factor = Vector3.zero;

            if (_baseScales == null)
            {
                Debug.LogError("Tried to scale on all axes, but _baseScales is null.");
                return;
            }

            if (SelectionManager.Instance.MultiSelectPivot == null)
            {
                Debug.LogError("Tried to scale on all axes, but MultiSelectPivot is null.");
                return;
            }

            foreach (KeyValuePair<GameObject, ScaleInfo> element in _baseScales)
            {
                if (element.Key == null || element.Value == null)
                {
                    Debug.LogError("Null GameObject or ScaleInfo encountered in _baseScales.");
                    continue;
                }

                var scaleOnClickArrow = element.Value.ScaleOnClick;
                var elementTransform = element.Key.transform;

                if (GizmoController.IsSnapping)
                {
                    // This branch depends on the number of selected elements, not on the number of
                    // _baseScales entries.
                    if (SelectionManager.Instance.SelectedElements.Count == 1)
                    {
                        ScaleRelativeToOne(elementTransform, false);
                    }
                    else if (element.Key == firstObject)
                    {
                        var previous = element.Key.transform.localScale;
                        ScaleRelativeToOne(elementTransform, false);
                        var final = element.Key.transform.localScale;
                        // The ratio of new to old scale for each component, using 1 where the old
                        // component is zero so nothing is divided by zero: (2, 2, 2) grown by 0.5
                        // to (2.5, 2.5, 2.5) gives a factor of (1.25, 1.25, 1.25).
                        factor = new Vector3(previous.x != 0 ? final.x / previous.x : 1f,
                                             previous.y != 0 ? final.y / previous.y : 1f,
                                             previous.z != 0 ? final.z / previous.z : 1f);
                    }
                    else
                    {
                        var current = element.Key.transform.localScale;
                        int direction = strength > 0 ? 1 : -1;
                        var snapScale = Vector3.zero;

                        // A zero scale can't be multiplied back up, so the object restarts from
                        // its last nonzero snapped scale, passed through Abs, signed by the drag
                        // direction and multiplied by factor; with no such scale yet, it gets
                        // Vector3.one * strength, since its local scale is zero.
                        if (current.sqrMagnitude.Equals(0))
                        {
                            // Check if PreviousNonZeroSnapScale is zero and handle accordingly
                            snapScale = (element.Value.PreviousNonZeroSnapScale == Vector3.zero) ? 
                                        elementTransform.localScale + Vector3.one * strength :
                                        Vector3.Scale(element.Value.PreviousNonZeroSnapScale.Abs() * direction, factor);
                        }
                        else
                        {
                            // The other objects take on the first object's ratio: (4, 1, 2) times
                            // (1.25, 1.25, 1.25) gives (5, 1.25, 2.5).
                            snapScale = Vector3.Scale(current, factor);
                        }

                        // Zero results are not stored, so the restart case above always has the
                        // last size the object had before it collapsed.
                        if (snapScale.sqrMagnitude != 0)
                        {
                            element.Value.PreviousNonZeroSnapScale = snapScale;
                        }

                        element.Value.PreviousSnapScale = snapScale;

                        elementTransform.ScaleAround(SelectionManager.Instance.MultiSelectPivot.transform.position, snapScale);
                    }
                }
                else
                {
                    // When the press-time scale is zero, proportional growth would add nothing, so
                    // unsnapped scaling falls back to equal growth on every axis and passes true
                    // as the pivot flag.
                    if (scaleOnClickArrow.sqrMagnitude == 0)
                    {
                        ScaleRelativeToOne(elementTransform, true);
                    }
                    else
                    {
                        ScaleRelativeToOldScale(elementTransform, scaleOnClickArrow);
                    }
                }
            }
        }

        private void ResetBaseScales()
        {
            // Clearing first drops objects left over from an earlier press, and ContainsKey skips
            // duplicate entries in MovableElements.
            _baseScales.Clear();

            foreach (GameObject element in SelectionManager.Instance.MovableElements)
            {
                if (!_baseScales.ContainsKey(element))
                {
                    _baseScales.Add(element, new ScaleInfo(element.transform.localScale));
                }
            }
        }

        /// <summary>
        /// On desktop only, reports the selected element's local scale, formatted to three decimals
        /// per component, as a Gizmo Scale change.
        /// </summary>
        protected override void OnStoppedUsingGizmo()
        {
            base.OnStoppedUsingGizmo();

            if (GameManager.Instance.CurrentDevice == DeviceCategory.Desktop)
            {
                var element = SelectionManager.Instance.SelectedElement;

                if (element != null)
                {
                    var scaleRounded = element.transform.localScale.ToString("F3");

                    JigAnalytics.LogElementPropertyModified("Gizmo", "Scale", scaleRounded);
                }
            }
        }

        /// <summary>
        /// Unity calls this when the arrow's collider is pressed; the record must exist before
        /// DoAction runs, because both paths change only the objects in _baseScales.
        /// </summary>
        private void OnMouseDown()
        {
            ResetBaseScales();
        }

        /// <summary>
        /// Because the record is cleared on release, a drag without a new press changes no object.
        /// </summary>
        private void OnMouseUp()
        {
            _baseScales.Clear();
        }
    }
}
