using UnityEngine;

namespace QuanoRen.AR
{
    /// <summary>
    /// A LiDAR scan's choice of the classes of scanned surfaces (walls, floors, furniture...) that occlude the jig.
    /// </summary>
    [CreateAssetMenu(menuName = "QuanoRen/AR/Mesh Classification Preset")]
    public class MeshClassificationPreset : ScriptableObject
    {
    }
}
