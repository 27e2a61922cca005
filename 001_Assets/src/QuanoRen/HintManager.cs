using UnityEngine;

namespace QuanoRen
{
    /// <summary>
    /// The scene's keeper of hint popovers; panels offer their help buttons only when it is present.
    /// </summary>
    public class HintManager : MonoBehaviour
    {
    }
}
