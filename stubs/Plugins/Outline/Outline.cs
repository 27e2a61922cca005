// Replacement for the cakeslice outline asset: an Outline marks a renderer to outline in one of the effect's
// colours (by index); the OutlineEffect on the camera holds those colours. Nothing is drawn.
using UnityEngine;

namespace cakeslice
{
    public class Outline : MonoBehaviour
    {
        public int color;
        public bool eraseRenderer;

        public Renderer Renderer => GetComponent<Renderer>();
    }

    public class OutlineEffect : MonoBehaviour
    {
        public Color lineColor0 = Color.red;
        public Color lineColor1 = Color.green;
        public Color lineColor2 = Color.blue;
        public float lineThickness = 1.25f;
    }
}
