using UnityEngine;

namespace QuanoRen.AR
{
    /// <summary>
    /// Finds where the jig can stand on a detected surface and places it there. Surfaces come from the AR
    /// session's plane detection; with no AR device none is ever found, so the test is never ready to place.
    /// </summary>
    public class ARHitTest : MonoBehaviour
    {
        public bool ReadyToPlace { get; private set; }

        // The point and facing on the surface under the screen's centre, while ReadyToPlace.
        Vector3 _placementPosition;
        Quaternion _placementRotation = Quaternion.identity;

        public void PlaceJig()
        {
            if (!ReadyToPlace)
            {
                Debug.LogWarning("[ARHitTest] No surface has been found to place the jig on.");
                return;
            }
            transform.SetPositionAndRotation(_placementPosition, _placementRotation);
        }
    }
}
