/*
 * Full-screen panel that waits for one tap and duplicates the current selection at the tapped
 * world point. Show activates it, shows an advice message and hides all gizmos. A pointer down
 * hides the panel, flags the next selection to be cancelled, and passes the selected elements and
 * a raycast-derived point to ElementManager. The panel also hides itself on the ExitingWorkSpace
 * event, which it listens for only while enabled.
 */
using QuanoRen.Analytics;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace QuanoRen.UI
{
    public class DuplicatePanelController : MonoBehaviour, IPointerDownHandler
    {
        private Plane _plane;
        
        public void Show()
        {
            gameObject.SetActive(true);
            JigSingleton<UIController>.Instance.MainCanvasController.AdvicePanelController.Show("Tap anywhere to place your object", null);
            JigSingleton<GizmoManager>.Instance.HideAllGizmos();
        }

        public void Hide()
        {
            JigSingleton<UIController>.Instance.MainCanvasController.AdvicePanelController.Hide();
            gameObject.SetActive(false);
        }
        
        public void OnPointerDown(PointerEventData eventData)
        {
            Hide();
            
            // Hide has already run, so the panel closes even when nothing is selected and no
            // duplicate is made.
            if (!JigSingleton<SelectionManager>.Instance.IsSomethingSelected)
                return;
            
            JigSingleton<SelectionManager>.Instance.SetShouldCancelNextSelection(true);

            JigSingleton<ElementManager>.Instance.DuplicateElements(
                JigSingleton<SelectionManager>.Instance.SelectedJigElements,
                GetVirtualPlaneIntersection(JigSingleton<SelectionManager>.Instance.SelectedElement.transform.position));
            
            if(JigSingleton<StageManager>.Instance.StageCount > 1)
                JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.ShowFlower(FlowerMode.Import);
        }

        /// <summary>
        /// Picks the target point in three tries: a physics hit on a JigElement, then a horizontal
        /// plane at the selection's base height, then an upright plane facing along the camera's
        /// flattened forward.
        /// </summary>
        private Vector3 GetVirtualPlaneIntersection(Vector3 planePosition)
        {
            var vertical = true;
            var min = JigSingleton<SelectionManager>.Instance.SelectedElement.GetTotalBounds().min;
            planePosition.y += min.y;
            
            var intersectPos = Vector3.zero;
            
            var currentDistance = Vector3.Distance(Camera.main.transform.position, JigSingleton<SelectionManager>.Instance.SelectedElement.transform.position);
            var dir = Camera.main.transform.forward;

            // Limits the horizontal-plane hit to 30 units past the selection: a camera 12 units
            // away accepts hits up to 42.
            var castMaxDistance = currentDistance + 30;
            
            _plane.SetNormalAndPosition(Vector3.up, planePosition);
            
            var ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            
            if (Physics.Raycast(ray,out var hit) && hit.collider.gameObject.JigElement() != null)
            {
                intersectPos = hit.point;
            }
            else if(_plane.Raycast(ray, out var dist) && dist < castMaxDistance)
            {
                intersectPos = ray.GetPoint(dist);
            }
            else
            {
                var verticalDir = new Vector3(dir.x, 0, dir.z);
                
                _plane.SetNormalAndPosition(verticalDir, planePosition);
                if (_plane.Raycast(ray, out var dist2))
                {
                    vertical = false;
                    intersectPos = ray.GetPoint(dist2);
                }
            }

            // Undoes the earlier offset for the physics-hit and horizontal-plane cases. If every
            // raycast misses, the result is the origin shifted by -min.y.
            if (vertical)
            {
                intersectPos.y -= min.y;
            }
            
            return intersectPos;
        }

        private void OnExitingWorkspace(object target, object data)
        {
            Hide();
        }
        
        /// <summary>
        /// Hide deactivates the object, which triggers OnDisable and drops this listener until the
        /// panel is shown again.
        /// </summary>
        public void OnEnable()
        {
            EventManager.StartListening(Events.ExitingWorkSpace, OnExitingWorkspace);
        }
        
        public void OnDisable()
        {
            EventManager.StopListening(Events.ExitingWorkSpace, OnExitingWorkspace);
        }
    }
}
