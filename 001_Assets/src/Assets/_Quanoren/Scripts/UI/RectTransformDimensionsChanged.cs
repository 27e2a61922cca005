/*
 * Relays each size change of this object's RectTransform to the Inspector-assigned event, after
 * UIBehaviour's own handling has run, so scene objects can react to resizes without a dedicated
 * script.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace QuanoRen.UI
{
    /// <summary>
    /// Wraps <see cref="UIBehaviour.OnRectTransformDimensionsChange"/> for use from Inspector.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectTransformDimensionsChanged : UIBehaviour
    {
        [SerializeField]
        private UnityEvent _onRectTransformDimensionsChanged;

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            _onRectTransformDimensionsChanged?.Invoke();
        }
    }
}
