using UnityEngine;

namespace QuanoRen
{
    /// <summary>
    /// Gizmo controller for scale gizmo
    /// </summary>
    public class ScaleGizmoController : JigGizmo
    {
        /// <summary>
        /// Reference to center cube in the gizmo
        /// </summary>
        public GameObject Cube;

        /// <summary>
        /// Function to set size od thickness and length of gizmo
        /// Adjust this method here if we require a custom size for this gizmo
        /// </summary>
        /// <param name="thickness">Thickness of the gizmo</param>
        /// <param name="length">Length of the gizmo</param>
        public void SetSize(float thickness, float length)
        {
            // Adjust thickness to match the Cube
            base.SetSize(thickness * 0.9f, length);

            // Adjust the Cube accordingly
            Vector3 scaleVector = new Vector3(_xArrow.transform.localScale.x, _xArrow.transform.localScale.x,
                _xArrow.transform.localScale.x);
            Cube.transform.localScale = scaleVector * 1.8f;
        }
    }
}
