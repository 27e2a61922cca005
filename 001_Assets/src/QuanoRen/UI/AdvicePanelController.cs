using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    /// <summary>
    /// A line of advice over the workspace ("Tap anywhere to place your object"), optionally clickable.
    /// </summary>
    public class AdvicePanelController : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _text;
        [SerializeField] private Button _button;

        private Action _onClicked;

        private void Awake()
        {
            _button.onClick.AddListener(() => _onClicked?.Invoke());
        }

        public void Show(string advice, Action onClicked = null)
        {
            _text.text = advice;
            _onClicked = onClicked;
            _button.interactable = onClicked != null;
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            _onClicked = null;
            gameObject.SetActive(false);
        }
    }
}
