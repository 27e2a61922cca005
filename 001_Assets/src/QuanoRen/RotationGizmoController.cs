using UnityEngine;

namespace QuanoRen
{
    // The rotation gizmo: one ring per axis.
    public class RotationGizmoController : JigGizmo
    {
        public GameObject XArrow => _xArrow;
        public GameObject YArrow => _yArrow;
        public GameObject ZArrow => _zArrow;
    }
}
