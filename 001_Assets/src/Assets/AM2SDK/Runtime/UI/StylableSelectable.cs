/*
 * Recolors a Selectable on the same object from a style slot by handing the theme color to
 * ApplyStylableColor.
 */
using QuanoRen.Darwin;
using UnityEngine.UI;
using UnityEngine;
using Vectrosity;

namespace QuanoRen.UI
{
    [RequireComponent(typeof(Selectable))]
    public class StylableSelectable : MonoBehaviour, IStylableUI
    {
        [SerializeField]
        private StyleColor _color;
        
        private Selectable _selectable;
        
        public void ApplyTheme(JigUIStyle theme)
        {
            // Looked up once on the first theme application, then reused.
            if (_selectable == null)
            {
                _selectable = GetComponent<Selectable>();
            }
            var targetColor = theme.GetColor(_color);
            _selectable.ApplyStylableColor( targetColor);
        }
    }
}
