using UnityEngine;

namespace QuanoRen
{
    // A transform gizmo of three arrows, one per axis.
    public class JigGizmo : MonoBehaviour
    {
        [SerializeField] protected GameObject _xArrow;
        [SerializeField] protected GameObject _yArrow;
        [SerializeField] protected GameObject _zArrow;
        [SerializeField] private float _sensitivity = 1f;
        [SerializeField] private float _snapIncrement = 0.1f;

        // How far the object moves for a pointer drag, and the step it snaps to while snapping.
        public float Sensitivity { get => _sensitivity; set => _sensitivity = value; }
        public float SnapIncrement { get => _snapIncrement; set => _snapIncrement = value; }
        // Dragging with Shift held snaps to the increment (KeyboardShortcutData: "Snap to increments", Shift + drag).
        public bool IsSnapping => InputsCore.Shift();

        public void SetIsOn(bool isOn) => gameObject.SetActive(isOn);

        // Each arrow is `thickness` wide and `length` long along its own axis.
        public void SetSize(float thickness, float length)
        {
            var scale = new Vector3(thickness, length, thickness);
            _xArrow.transform.localScale = scale;
            _yArrow.transform.localScale = scale;
            _zArrow.transform.localScale = scale;
        }
    }
}
