/*
 * Swaps the SVGImage's vector asset between the On and Off assets as the toggle changes state.
 * Disabled, Highlighted or any other state leaves the current asset in place.
 */
using UnityEngine;
using SVGImporter;

namespace QuanoRen.UI
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(SVGImage))]
    public class ToggleLegacySVGTransition : ToggleStateTransition
    {
        SVGImage _targetImage = null;

        [SerializeField]
        protected SVGAsset _onSprite = null;

        [SerializeField]
        protected SVGAsset _offSprite = null;

        public override void DoStateTransition(ToggleStateTransition.State state, bool instant){
            // Looked up on first use and cached; nothing else sets this field.
            if (_targetImage == null){
                _targetImage = GetComponent<SVGImage>();
            }

            var asset = state switch
            {
                ToggleStateTransition.State.On => _onSprite,
                ToggleStateTransition.State.Off => _offSprite,
                _ => _targetImage.vectorGraphics
            };

            _targetImage.vectorGraphics = asset;
        }
    }
}
