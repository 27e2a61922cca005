/*
 * Moves the gizmo's action targets along a translate arrow as it is dragged. DoAction turns each
 * drag into a world-space offset oriented by the gizmo target and applies it to every action
 * target. It does this either at once or, while snapping, in whole multiples of the snap increment
 * built up in _snapDelta. When the drag ends on desktop, the selected element's position is sent
 * to analytics.
 */
using QuanoRen.Analytics;
using UnityEngine;

namespace QuanoRen
{
    public class TranslateArrowGizmoController : JigGizmoArrowController
    {
        /// <summary>
        /// Drag vector built up while snapping, in the target's local axes; it is emptied after
        /// each applied step and whenever snapping is off.
        /// </summary>
        private Vector3 _snapDelta;

        protected override void Update()
        {
            // During the tutorial, arrows flagged X or Z skip base.Update, so only the other
            // arrows respond.
            if (JigSingleton<UI.UIController>.Instance.TutoController.IsTutorial)
            {
                if (_axis.HasFlag(Axis.X) || _axis.HasFlag(Axis.Z))
                {
                    return;
                }
            }

            base.Update();
        }

        public override void DoAction(Vector3 value)
        {
            base.DoAction(value);

            if (Mathf.Approximately(value.magnitude, 0))
            {
                return;
            }

            Vector3 position;

            if (GizmoController.IsSnapping)
            {
                _snapDelta += value;

                // With SnapIncrement 0.25 and a buffered length of 0.6, 0.6 / 0.25 = 2.4 rounds to
                // 2, so the move is 0.5 along the buffered direction and the remaining 0.1 is
                // discarded.
                if (_snapDelta.magnitude >= GizmoController.SnapIncrement)
                {
                    _snapDelta = _snapDelta.normalized
                                 * Mathf.Round(_snapDelta.magnitude / GizmoController.SnapIncrement) * GizmoController.SnapIncrement;
                    // TransformDirection applies only the target's rotation, turning the
                    // arrow-local drag into a world vector.
                    position = GizmoManager.Instance.Target.TransformDirection(_snapDelta);
                    _snapDelta = new Vector3(0, 0, 0);
                }
                else
                {
                    return;
                }
            }
            else
            {
                position = GizmoManager.Instance.Target.TransformDirection(value);
                _snapDelta = new Vector3(0, 0, 0);
            }

            // Every action target moves by the same world vector, so the spacing between them is
            // kept.
            for (int i = 0; i < GizmoManager.Instance.ActionTargets.Length; i++)
            {
                GizmoManager.Instance.ActionTargets[i].transform.Translate(position, Space.World);
            }
        }

        protected override void OnStoppedUsingGizmo()
        {
            base.OnStoppedUsingGizmo();

            if (GameManager.Instance.CurrentDevice == DeviceCategory.Desktop)
            {
                var element = SelectionManager.Instance.SelectedElement;

                if (element != null)
                {
                    var positionRounded = element.transform.position.ToString("F3");

                    JigAnalytics.LogElementPropertyModified("Gizmo", "Position", positionRounded);
                }
            }
        }
    }
}
