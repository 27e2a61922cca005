using UnityEngine;

namespace QuanoRen.JigWorkshop.GLB
{
    // The outcome of reading a .glb: the imported object (inactive, one child a root node) and its triangle count,
    // or the error for the log and the message for the user.
    public class GLBImportResult
    {
        public bool Success;
        public string Error;
        public string UserFacingError;
        public GameObject ImportedObject;
        public int TriangleCount;
    }
}
