/*
 * Swaps the SVGImage's sprite between the On and Off sprites as the toggle changes state. Any
 * other state, such as Disabled or Highlighted, keeps the current sprite.
 */
using UnityEngine;
using Unity.VectorGraphics;

namespace QuanoRen.UI
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(SVGImage))]
    public class ToggleSVGTransition : ToggleStateTransition
    {
        SVGImage _targetImage = null;

        [SerializeField]
        protected Sprite _onSprite = null;

        [SerializeField]
        protected Sprite _offSprite = null;

        /// <summary>
        /// Only stores the sprites; nothing is redrawn here, and the image changes on the next
        /// DoStateTransition call.
        /// </summary>
        public void SetSprites(Sprite onSprite, Sprite offSprite){
            _onSprite = onSprite;
            _offSprite = offSprite;
        }

        public override void DoStateTransition(ToggleStateTransition.State state, bool instant){
            if (_targetImage == null){
                _targetImage = GetComponent<SVGImage>();
            }

            var asset = state switch
            {
                ToggleStateTransition.State.On => _onSprite,
                ToggleStateTransition.State.Off => _offSprite,
                _ => _targetImage.sprite
            };

            _targetImage.sprite = asset;
        }
    }
}
