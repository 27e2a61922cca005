using System.Collections.Generic;
using QuanoRen.UI;
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;

namespace QuanoRen.AR
{
    /// <summary>
    /// Finds where the jig can stand on a detected surface and places it there. While the plane marker is out in the
    /// AR view (placing or repositioning), the surface under the screen's centre carries the marker, and a tap places
    /// the jig on it. In the flat view the jig is placed where it stands. Placing tells the rest (Events.JigPlaced).
    /// </summary>
    public class ARHitTest : MonoBehaviour
    {
        [SerializeField] private ARRaycastManager _raycastManager;

        private readonly List<ARRaycastHit> _hits = new List<ARRaycastHit>();

        public bool ReadyToPlace { get; private set; }

        // The point and facing on the surface under the screen's centre, while ReadyToPlace.
        Pose _placement;

        private void Update()
        {
            ARManager ar = ARManager.Instance;
            if (ar == null || ar.CurrentMode != ARManager.ViewingMode.AR || !ar.PlaneMarkerController.gameObject.activeSelf)
            {
                return;
            }

            ReadyToPlace = _raycastManager.Raycast(new Vector2(Screen.width * 0.5f, Screen.height * 0.5f), _hits, TrackableType.PlaneWithinPolygon);
            if (!ReadyToPlace)
            {
                if (ar.PlaneMarkerController.IsOn) ar.PlaneMarkerController.SetMarkerOff();
                return;
            }

            _placement = _hits[0].pose;
            ar.PlaneMarkerController.transform.SetPositionAndRotation(_placement.position, _placement.rotation);
            if (!ar.PlaneMarkerController.IsOn) ar.PlaneMarkerController.SetMarkerOn();

            if (InputManager.Instance.SingleTouchStarted() && !InputManager.Instance.IsPointerOverUIObject())
            {
                PlaceJig();
            }
        }

        public void PlaceJig()
        {
            ARManager ar = ARManager.Instance;
            if (ar.CurrentMode == ARManager.ViewingMode.AR)
            {
                if (!ReadyToPlace)
                {
                    Debug.LogWarning("[ARHitTest] No surface has been found to place the jig on.");
                    return;
                }
                GameManager.Instance.CentreLock.transform.SetPositionAndRotation(_placement.position, _placement.rotation);
                ar.PlaneMarkerController.gameObject.SetActive(false);
                UIController.Instance.MainCanvasController.ARPlacementText.SetActive(false);
                ElementManager.Instance.FadeInJig(1f, GameManager.Instance.TweenSpeed);
            }

            ar.IsJigPlaced = true;
            EventManager.TriggerEvent(Events.JigPlaced);
        }
    }
}
