/*
 * Logs the color picker's last picked color to analytics whenever a pointer is released over this
 * object.
 */
using QuanoRen.Analytics;
using UnityEngine;
using UnityEngine.EventSystems;

namespace QuanoRen.UI
{
	public class OnPointerUpLogColorPicked : MonoBehaviour, IPointerUpHandler
	{
		public void OnPointerUp(PointerEventData eventData)
		{
			JigAnalytics.LogElementColorSelected(ColorPickerController.LastPickedColor);
		}
	}
}
