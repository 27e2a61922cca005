/*
 * Lets the user edit an element's pivot by moving this component's own transform, which sits under
 * a helper "PivotOrigin" object parented to the element. Init offsets that origin by the inverse
 * of the stored pivot and then places this transform at the stored pivot inside it, so its local
 * pose starts equal to the stored pivot. The setters, Reset and CenterPivot move only this
 * transform, and HasChanges compares its local pose against the stored pivot. Apply writes the
 * edit back through ModifyPivot. Destroy removes both objects, and OnDestroy restores gizmo mode
 * and selection when the app is in a loaded edit view.
 */
using System;
using DG.Tweening;
using QuanoRen.Analytics;
using QuanoRen.UIToolkit;
using UnityEngine;

namespace QuanoRen
{
    public class PivotModifier : MonoBehaviour
    {
        /// <summary>Object that holds original pivot position relative to the target. Children are reparented under this.</summary>
        private GameObject _pivotOrigin;

        /// <summary>
        /// The element being edited. It is null until Init runs, and HasChanges returns false while
        /// it is null.
        /// </summary>
        private JigElement _targetElement;

        /// <summary>
        /// This is the stored pivot of the target's mesh, or zero when the mesh or its pivot is
        /// missing. Init, HasChanges and Apply all measure this transform against it.
        /// </summary>
        private Vector3 PivotPosition => _targetElement.JigMesh?.Pivot?.Position ?? Vector3.zero;

        /// <summary>
        /// This is the stored pivot rotation, or identity when there is none.
        /// </summary>
        private Quaternion PivotRotation => _targetElement.JigMesh?.Pivot?.Rotation ?? Quaternion.identity;

        /// <summary>
        /// Set by the first Destroy call, so any later call returns without destroying anything
        /// again.
        /// </summary>
        private bool _isDestroying = false;

        /// <summary>
        /// OnDestroy reads this flag. When it is false, the target is selected and then unselected
        /// at once, so the selection ends up empty.
        /// </summary>
        private bool _reselectElementsOnDestroy = true;

        public delegate void OnDestroyHandler();

        /// <summary>
        /// Raised at the very start of OnDestroy, before the edit-view check, so subscribers hear
        /// about every destruction.
        /// </summary>
        public event OnDestroyHandler OnDestroyEvent;

        public JigElement TargetElement => _targetElement;

        /// <summary>
        /// Creates a bare GameObject that carries only this component. Nothing can be edited until
        /// Init is called with a target.
        /// </summary>
        public static PivotModifier Create()
        {
            var go = new GameObject("PivotModifier");
            return go.AddComponent<PivotModifier>();
        }

        private void Update()
        {
            // While an input field has focus, W and E are typed text, so the gizmo shortcuts are
            // skipped.
            if (UI.UIController.IsFocusingInputfield)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.W))
            {
                JigSingleton<GizmoManager>.Instance.TurnOnGizmo(GizmoType.Position);
            }
            else if (Input.GetKeyDown(KeyCode.E))
            {
                JigSingleton<GizmoManager>.Instance.TurnOnGizmo(GizmoType.Rotation);
            }
        }

        /// <summary>
        /// Returns true only when a target has been set by Init.
        /// </summary>
        public bool GetTargetElement(out JigElement element)
        {
            element = _targetElement;
            return element != null;
        }

        public void Init(JigElement target)
        {
            // If an earlier target has unsaved edits, the user is asked first. Save runs Apply and
            // then calls Init again with the same target. Cancel leaves the current edit in place
            // and never switches to the new target.
            if (HasChanges())
            {
                SaveCurrentPivot(saved =>
                {
                    if (saved)
                    {
                        Init(target);
                    }
                });
                return;
            }

            JigSingleton<SelectionManager>.Instance.UnselectAll(false);

            // This null check comes after UnselectAll, so a null target still clears the selection
            // before the exception is thrown.
            if (target == null)
            {
                throw new System.ArgumentNullException(nameof(target));
            }

            // Check if we're already editing another object
            if (_targetElement != null)
            {
                // Switching targets clears the outline on the element that was being edited
                // before.
                _targetElement.SetOutline(OutlineColor.None, true);
            }

            _targetElement = target;
            // The origin object is created once and reused by later Init calls. Only Destroy
            // removes it.
            if (_pivotOrigin == null)
            {
                _pivotOrigin = new GameObject("PivotOrigin");
            }

            // Set parent to the element so it is positioned relative to its parent as the origin was when originally placed
            _pivotOrigin.transform.SetParent(target.transform);
            // The origin is reset to the element's own frame, so the offsets below start from the
            // element's local space.
            _pivotOrigin.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            _pivotOrigin.transform.localScale = new Vector3(1f, 1f, 1f);

            // Last step is to apply original pivot to the spawned object so it appears in its original position
            var pivotPos = Vector3.Scale(PivotPosition, _targetElement.transform.lossyScale);

            _pivotOrigin.transform.localRotation *= Quaternion.Inverse(PivotRotation);
            // Translate in the origin's own frame rotates the offset but does not scale it, so
            // pivotPos was multiplied by lossyScale first. For example, a pivot at (1,0,0) with a
            // lossyScale of 2 moves the origin 2 world units back along its rotated x axis.
            _pivotOrigin.transform.Translate(-pivotPos, _pivotOrigin.transform);

            // Parent this object under the pivot object so the visual pivot matches the element's
            transform.SetParent(_pivotOrigin.transform);
            // After this line, this transform's local pose equals PivotPosition and PivotRotation,
            // so HasChanges is false straight after Init.
            transform.SetLocalPositionAndRotation(PivotPosition, PivotRotation);
            target.SetOutline(OutlineColor.Auto, true);

            // Give gizmos the new pivot so they transform it
            JigSingleton<GizmoManager>.Instance.Init(transform, new Transform[] { transform });
            // The gizmo moves only this transform, not the element. Position is the default, and
            // Update switches between position and rotation with W and E.
            JigSingleton<GizmoManager>.Instance.TurnOnGizmo(GizmoType.Position);
            JigSingleton<GizmoManager>.Instance.SetMode(GizmoMode.Pivot);
        }

        /// <summary>
        /// The callback receives false on Cancel. It receives true only after Apply has run on
        /// Save.
        /// </summary>
        private void SaveCurrentPivot(Action<bool> callback)
        {
            JigSingleton<UIManager>.Instance.ShowPopup(
               "This object's pivot has changed",
               "Do you want to save your changes?",
               PopupType.Info,
               true,
               PopupButton.Cancel("Cancel", () => callback?.Invoke(false)),
               PopupButton.Primary("Save", () =>
               {
                   Apply();
                   callback?.Invoke(true);
               })
            );
        }

        public bool HasChanges()
        {
            if(_targetElement == null)
            {
                return false;
            }

            // This is an exact comparison, so any gizmo movement, however small, counts as a
            // change.
            transform.GetLocalPositionAndRotation(out var localPosition, out var localRotation);
            var hasPositionChanges = localPosition != PivotPosition;
            var hasRotationChanges = localRotation != PivotRotation;
            return hasPositionChanges || hasRotationChanges;
        }

        public void SetWorldPosition(Vector3 position)
        {
            transform.position = position;
        }

        public void SetWorldRotation(Quaternion rotation)
        {
            transform.rotation = rotation;
        }

        /// <summary>
        /// Local values are relative to the pivot origin. This is the same space that Apply passes
        /// to ModifyPivot.
        /// </summary>
        public void SetLocalPosition(float x, float y, float z)
        {
            var pos = new Vector3(x, y, z);
            transform.localPosition = pos;
        }

        public void SetLocalEulerAngle(float x, float y, float z)
        {
            var eulerAngle = new Vector3(x, y, z);
            transform.localRotation = Quaternion.Euler(eulerAngle);
        }

        public Vector3 GetLocalPosition()
        {
            return transform.localPosition;
        }

        /// <summary>
        /// Unity returns normalized angles from 0 to 360, which may not match the values given to
        /// SetLocalEulerAngle.
        /// </summary>
        public Vector3 GetLocalEulerAngle()
        {
            return transform.localEulerAngles;
        }

        public void Apply()
        {
            transform.GetLocalPositionAndRotation(out var localPosition, out var localRotation);
            var hasPositionChanges = localPosition != PivotPosition;
            var hasRotationChanges = localRotation != PivotRotation;

            // This uses the same test as HasChanges. When nothing differs, Apply neither calls
            // ModifyPivot nor logs anything.
            if (!hasPositionChanges && !hasRotationChanges)
            {
                return;
            }

            // Account for the previously applied pivot (if any) so the element moves back in line with this object
            // These transforms are in local space so we must transform back to pivot space before inversing
            var prevPivotPosition = _targetElement.JigMesh.Pivot != null && _targetElement.JigMesh.Pivot.HasPositionAndRotation() ? -PivotPosition.TransformDirectionToSpace(_targetElement.JigMesh.Pivot.GetOriginToPivotMatrix()) : -PivotPosition;
            var prevPivotRotation = Quaternion.Inverse(PivotRotation);

            // There are two ModifyPivot calls in order: the first cancels the stored pivot, and
            // the second applies this transform's edited local pose.
            _targetElement.ModifyPivot(prevPivotPosition, prevPivotRotation, true);

            _targetElement.ModifyPivot(localPosition, localRotation, true);

            // Log the pivot change if it did indeed change
            JigAnalytics.LogCustomPivotSaved(hasPositionChanges, hasRotationChanges);
        }

        /// <summary>
        /// Only this transform moves here. The stored pivot is unchanged until Apply, so HasChanges
        /// reports true whenever the stored pivot was not zero and identity.
        /// </summary>
        public void Reset()
        {
            var pivotPos = Vector3.zero;
            var pivotRotation = Quaternion.identity;
            transform.SetLocalPositionAndRotation(pivotPos, pivotRotation);

            JigAnalytics.LogCustomPivotReset();
        }

        /// <summary>
        /// Does nothing without a target. The position it sets still needs Apply before it takes
        /// effect.
        /// </summary>
        public void CenterPivot()
        {
            if (GetTargetElement(out var element))
            {
                Vector3 submeshCenterPosition;
                if (element.IsInnerParent())
                {
                    // For an inner parent, the children's barycenter is computed in world space
                    // and then converted into the element's local space. Other elements use their
                    // mesh center directly.
                    var parentBaryCenterPosition = ElementManager.Instance.GetChildrenBaryCenter(element.gameObject, element.IsSingleObjectModel());
                    submeshCenterPosition = element.transform.InverseTransformPoint(parentBaryCenterPosition);
                }
                else
                {
                    submeshCenterPosition = element.GetMeshCenter();
                }

                // Register the pivot in the reverse matrix so it goes into effect when we exit gizmo mode
                Vector3 scaledPivotPosition = element.JigMesh.Pivot != null ? submeshCenterPosition.TransformPointToSpace(element.JigMesh.Pivot.GetPivotToOriginMatrix()) : submeshCenterPosition;
                SetLocalPosition(scaledPivotPosition.x, scaledPivotPosition.y, scaledPivotPosition.z);
            }
        }

        /// <summary>
        /// The reselect choice is stored here because OnDestroy only acts on it later, when Unity
        /// actually destroys the object.
        /// </summary>
        public void Destroy(bool reselectElements = true)
        {
            if (_isDestroying)
            {
                return;
            }

            _isDestroying = true;

            _reselectElementsOnDestroy = reselectElements;

            GameObject.Destroy(_pivotOrigin);
            GameObject.Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Inform any interested parties that we're cleaning up
            OnDestroyEvent?.Invoke();

            // When there is no GameManager, no loaded Jig, or a view other than Edit, gizmos are
            // hidden and selection is left as it is.
            if (JigSingleton<GameManager>.Instance == null ||
                !JigSingleton<GameManager>.Instance.JigLoaded() ||
                JigSingleton<GameManager>.Instance.CurrentView != GameManager.AppView.Edit)
            {
                JigSingleton<GizmoManager>.Instance.HideAllGizmos();
                return;
            }

            if (JigSingleton<GizmoManager>.Instance != null)
            {
                JigSingleton<GizmoManager>.Instance.SetMode(GizmoMode.Object);
            }

            if (JigSingleton<SelectionManager>.Instance != null)
            {
                // The target is always reselected first, and the flag then decides whether the
                // selection is cleared again.
                JigSingleton<SelectionManager>.Instance.SelectElement(_targetElement, true, false, true);
                if (!_reselectElementsOnDestroy)
                {
                    JigSingleton<SelectionManager>.Instance.UnselectAll(false);
                }
            }
        }
    }
}
