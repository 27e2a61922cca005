/*
 * Recolors any UI Graphic on the same object from a style slot, while keeping a fixed alpha.
 */
using QuanoRen.Darwin;
using UnityEngine.UI;
using UnityEngine;

namespace QuanoRen.UI
{
    [RequireComponent(typeof(Graphic))]
    public class StylableGraphic : MonoBehaviour, IStylableUI
    {
        [SerializeField]
        private float _alpha = 1f;
        
        [SerializeField] private StyleColor _color;
        
        private Graphic _graphic;
        
        public void ApplyTheme(JigUIStyle theme)
        {
            if (_graphic == null)
            {
                _graphic = GetComponent<Graphic>();
            }
            var targetColor = theme.GetColor(_color);
            // The theme's own alpha is replaced, so an _alpha of 0.5 gives the slot color at half
            // opacity.
            _graphic.color = targetColor.DuplicateWithAlpha(_alpha);
        }
    }
}
