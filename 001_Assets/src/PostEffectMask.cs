using UnityEngine;

// On a camera: limits its post effects (ambient occlusion) to the objects the mask covers, while enabled.
public class PostEffectMask : MonoBehaviour
{
}
