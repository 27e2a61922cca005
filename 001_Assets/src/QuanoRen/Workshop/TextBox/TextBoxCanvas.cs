using UnityEngine;

namespace QuanoRen.Workshop.TextBox
{
    // The world-space canvas of a text box, with the text materials for each facing: the one that culls back faces
    // for a box seen the usual way, the one that culls front faces for a box mirrored inside out.
    public class TextBoxCanvas : MonoBehaviour
    {
        public Material CullFrontTextMaterial;
        public Material CullBackTextMaterial;
    }
}
