// SVGImporter replacement: an SVG asset and the uGUI graphic that shows it (its `vectorGraphics` and colour).
using UnityEngine;
using UnityEngine.UI;

namespace SVGImporter
{
    public class SVGAsset : ScriptableObject
    {
        public string svgFile { get; set; } = "";
    }

    public class SVGImage : MaskableGraphic
    {
        [SerializeField] SVGAsset _vectorGraphics;

        public SVGAsset vectorGraphics { get => _vectorGraphics; set => _vectorGraphics = value; }
        public bool preserveAspect { get; set; }
    }
}
