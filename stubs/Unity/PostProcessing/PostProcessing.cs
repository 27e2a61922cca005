// Stand-in for the Post Processing Stack v2's layer (on the camera) and volume: switched on and off; no image
// effect is drawn.
namespace UnityEngine.Rendering.PostProcessing
{
    public sealed class PostProcessLayer : Behaviour
    {
    }

    public sealed class PostProcessVolume : Behaviour
    {
    }
}
