using UnityEngine;

namespace QuanoRen
{
    /// <summary>
    /// Controller for translate/rotate gizmo
    /// </summary>
    public class TranslateGizmoController : JigGizmo
    {
        /// <summary>
        /// Reference to X Arrow pieces
        /// </summary>
        public GameObject XArrow => _xArrow;

        /// <summary>
        /// Reference to Y Arrow pieces
        /// </summary>
        public GameObject YArrow => _yArrow;

        /// <summary>
        /// Reference to Z Arrow pieces
        /// </summary>
        public GameObject ZArrow => _zArrow;
    }
}
