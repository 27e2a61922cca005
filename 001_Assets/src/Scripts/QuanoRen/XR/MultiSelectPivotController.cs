using UASGizmo;
using UnityEngine;

/// <summary>
/// Created for WALL-1809
/// Should be attached to the game object that displays when we have more than one object selected.
/// This object should always reflect the barycenter of all selected pieces.
/// </summary>
public class MultiSelectPivotController : MonoBehaviour
{
    void LateUpdate()
    {
        if (JigSingleton<SelectionManager>.Instance.IsSomethingSelected)
        {
            transform.position = JigSingleton<SelectionManager>.Instance.GetBaryCenterForSelection();

            // For the rotation, we want to rotate in the direction of the axis aligned with our one selectd item.
            // On multi select we will have no rotation.
            if (JigSingleton<SelectionManager>.Instance.SelectedElements.Count == 1)
            {
                transform.rotation = JigSingleton<SelectionManager>.Instance.SelectedElement.transform.rotation;
            }
        }
    }
}
