using UnityEngine;
using TMPro;

using QuanoRen.UI;

namespace QuanoRen
{
	public class EnvironmentSelectorController : MonoBehaviour
	{
		[SerializeField]
		private TMP_Dropdown _environmentDropdown;

		bool _listWasOpen;

		void Update()
		{
			if (_environmentDropdown == null)
				return;

			bool isOpen = _environmentDropdown.IsExpanded;
			if (isOpen && !_listWasOpen)
				ClampOpenedListToScreen();
			_listWasOpen = isOpen;
		}

		void ClampOpenedListToScreen()
		{
			/*
			 * Clamp the opened dropdown list if it extends off screen. Its "Dropdown List"
			 * panel (RectTransform on viewport) is clamped as soon as that's open.
			 */

			var template = _environmentDropdown.template; // "Dropdown List"
			if (template == null)
				return;
			var container = template.parent; // "Options Container"
			if (container == null)
				return;
			var scrollRect = container.GetComponentInChildren<UnityEngine.UI.ScrollRect>(false); // "Dropdown List" > "Viewport"
			if (scrollRect == null)
			{
				Debug.LogWarning("Environment dropdown: couldn't find the opened option list to clamp to screen.");
				return;
			}

			var rect = (RectTransform)scrollRect.transform;
			var parentCanvas = rect.GetComponentInParent<Canvas>();
			if (parentCanvas == null)
				return;
			var rootCanvas = parentCanvas.rootCanvas;
			float scaleFactor = rootCanvas.scaleFactor;
			if (scaleFactor <= 0f)
				return;
			var camera = rootCanvas.worldCamera;

			Canvas.ForceUpdateCanvases();
			GetScreenExtents(rect, camera, out float top, out float bottom);

			// How far off the screen list extends.
			float over = Mathf.Max(0f, top - Screen.height);
			float under = Mathf.Max(0f, -bottom);
			float overlap = over + under;
			if (overlap <= 0f)
				return;

			// The height that is left once the off screen parts are cut away.
			float directHeight = top - bottom - overlap;

			if (directHeight <= 0f)
				return;

			// Resize the scroll to fit the screen:
			float target = Mathf.Min(top, (float)Screen.height);
			Vector2 size = rect.sizeDelta;
			size.y = directHeight / scaleFactor;
			rect.sizeDelta = size;

			Canvas.ForceUpdateCanvases();
			GetScreenExtents(rect, camera, out float newTop, out _);

			// Now the list extends exactly in the direct visible frame, move it back down to the top:
			var pos = rect.anchoredPosition;
			pos.y += (target - newTop) / scaleFactor;
			rect.anchoredPosition = pos;

			scrollRect.vertical = true; // so the now taller content can still be scrolled
		}

		static void GetScreenExtents(RectTransform rect, Camera camera, out float top, out float bottom)
		{
			var corners = new Vector3[4];
			rect.GetWorldCorners(corners);
			top = float.MinValue;
			bottom = float.MaxValue;
			for (int i = 0; i < 4; i++)
			{
				float y = RectTransformUtility.WorldToScreenPoint(camera, corners[i]).y;
				top = Mathf.Max(top, y);
				bottom = Mathf.Min(bottom, y);
			}

		}

		public void SetValue(int value)
		{
			_environmentDropdown.value = value;
		}

		public void OnEnvironmentDropdownValueChanged(int value)
		{
			Environments newEnvironment = (Environments)value;
			ServerManager.Instance.DefaultEnvironment = newEnvironment;
			ServerManager.Instance.SetCurrentEnvironment(newEnvironment);
			
			// we need to log out of the user account if switching environments from the options menu directly
			AppOptionsPanelController optionsPanel = UIController.Instance.MainCanvasController.HomePanelController
				.AppOptionsPanelController;
			if (optionsPanel.IsVisible)
			{
				AccountManager.Instance.LogoutUser(false);
				optionsPanel.Hide();
			}
		}

		private void OnEnvironmentChanged(object arg0, object arg1)
		{
			_environmentDropdown.SetValueWithoutNotify((int)ServerIOCore.CurrentEnvironment);
		}
		
		public void OnEnable()
		{
			EventManager.StartListening(Events.EnvironmentChanged, OnEnvironmentChanged);
			// ensure the value is showing correctly
			OnEnvironmentChanged(null, null);
		}

		public void OnDisable()
		{
			EventManager.StopListening(Events.EnvironmentChanged, OnEnvironmentChanged);
		}
	}	
}
