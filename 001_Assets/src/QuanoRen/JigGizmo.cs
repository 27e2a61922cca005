using UnityEngine;

namespace QuanoRen
{
    // A transform gizmo of three arrows, one per axis.
    public class JigGizmo : MonoBehaviour
    {
        [SerializeField] protected GameObject _xArrow;
        [SerializeField] protected GameObject _yArrow;
        [SerializeField] protected GameObject _zArrow;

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
