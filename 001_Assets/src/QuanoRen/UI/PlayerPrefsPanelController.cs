/*
 * Lists every key registered in JigPlayerPrefs.PlayerPrefs as a button labelled "key | value",
 * read from Unity PlayerPrefs by the registered type. Clicking a button deletes that key and shows
 * its label again with the default value. The list is destroyed and rebuilt on each enable.
 * Delete-all wipes every stored pref, posts a notification and removes the buttons.
 */
using System.Collections.Generic;
using System.Linq;
using QuanoRen.Core.Helpers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
	public class PlayerPrefsPanelController : MonoBehaviour
	{
		[SerializeField]
		private RectTransform _rectTransform;

		[SerializeField]
		private RectTransform _mainAppOptionsTransform;

		[Space]
		[SerializeField]
		private SimpleButton _deleteButtonTemplate;

		[SerializeField]
		private RectTransform _contentTransform;

		/// <summary>
		/// Maps each key to its button. It is emptied after the buttons are destroyed, so a rebuild
		/// creates fresh instances.
		/// </summary>
		private Dictionary<string, SimpleButton> _createdButtons = new Dictionary<string, SimpleButton>();

		private void OnEnable()
		{
			// The panel takes the same size as the main app options panel.
			_rectTransform.sizeDelta = _mainAppOptionsTransform.sizeDelta;
			ClearAllButtons();
			CreateButtons();
		}

		private void ClearAllButtons()
		{
			foreach (KeyValuePair<string, SimpleButton> createdButton in _createdButtons)
			{
				Object.Destroy(createdButton.Value.gameObject);
			}
			_createdButtons.Clear();
		}

		private void CreateButtons()
		{
			List<string> list = QuanoRen.Core.Helpers.JigPlayerPrefs.PlayerPrefs.Keys.ToList();
			// Sorting the keys gives the buttons a stable alphabetical order.
			list.Sort();
			foreach (string key in list)
			{
				SimpleButton encapsulatedButton;
				if (_createdButtons.ContainsKey(key))
				{
					encapsulatedButton = _createdButtons[key];
				}
				else
				{
					encapsulatedButton = Object.Instantiate(_deleteButtonTemplate, _contentTransform);
					// The listener captures this key and button. After deletion the label is read
					// again, so it shows the getter default: 0, 0 or "No value found".
					encapsulatedButton.onClick.AddListener(delegate
					{
						UnityEngine.PlayerPrefs.DeleteKey(key);
						SetText(key, encapsulatedButton);
					});
					encapsulatedButton.gameObject.SetActive(true);
					_createdButtons[key] = encapsulatedButton;
				}
				SetText(key, encapsulatedButton);
			}
		}

		private void OnDeleteButtonClicked()
		{
			ClearAllButtons();
			CreateButtons();
		}

		public void OnDeleteAllButtonClicked()
		{
			UnityEngine.PlayerPrefs.DeleteAll();
			JigSingleton<UIController>.Instance.MainCanvasController.NotificationPanelController.Push("Player prefs removed!", true);
			ClearAllButtons();
		}

		private static void SetText(string key, SimpleButton button)
		{
			string text;
			// The registered type decides which PlayerPrefs getter reads the value. Each value
			// passes through Truncate(20, true) before being joined to the key.
			if (QuanoRen.Core.Helpers.JigPlayerPrefs.PlayerPrefs[key] == typeof(int))
			{
				text = (UnityEngine.PlayerPrefs.GetInt(key).ToString() ?? "").Truncate(20, true);
			}
			else if (QuanoRen.Core.Helpers.JigPlayerPrefs.PlayerPrefs[key] == typeof(float))
			{
				text = (UnityEngine.PlayerPrefs.GetFloat(key).ToString() ?? "").Truncate(20, true);
			}
			else
			{
				text = UnityEngine.PlayerPrefs.GetString(key, "No value found").Truncate(20, true);
			}
			button.GetComponentInChildren<TextMeshProUGUI>().text = key + " | " + text;
		}
	}
}
