using UnityEngine;

namespace QuanoRen.AR
{
    /// <summary>
    /// Draws the device camera's feed behind the AR scene while enabled.
    /// </summary>
    public class JigARCameraBackground : MonoBehaviour
    {
    }
}
