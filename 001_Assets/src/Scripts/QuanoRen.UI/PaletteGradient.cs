/*
 * Forwards presses and drags on a gradient area to a color joystick, and on release logs the last
 * picked color to analytics.
 */
using QuanoRen.Analytics;
using UnityEngine;
using UnityEngine.EventSystems;

namespace QuanoRen.UI
{
	public class PaletteGradient : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
	{
		[SerializeField] private ColorJoystick _colorJoystick;

		public void OnPointerDown(PointerEventData eventData)
		{
			// Presses that can't be mapped into this rectangle are dropped; the null camera is
			// what Unity expects for screen-space overlay canvases.
			if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(GetComponent<RectTransform>(), eventData.position, null, out Vector2 localPoint))
			{
				return;
			}
			_colorJoystick.OnDrag(eventData);
		}

		public void OnDrag(PointerEventData eventData)
		{
			// Drags skip that check and go straight to the joystick.
			_colorJoystick.OnDrag(eventData);
		}
		
		public void OnPointerUp(PointerEventData eventData)
		{
			JigAnalytics.LogElementColorSelected(ColorPickerController.LastPickedColor);
		}
	}
}
