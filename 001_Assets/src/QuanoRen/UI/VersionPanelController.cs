using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    /// <summary>
    /// The "new version" panel: a title, a message, an optional image and one button per choice.
    /// </summary>
    public class VersionPanelController : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _title;
        [SerializeField] private TextMeshProUGUI _message;
        [SerializeField] private Image _image;
        [SerializeField] private Transform _buttonsContainer;
        [SerializeField] private Button _buttonTemplate;

        private readonly List<Button> _buttons = new List<Button>();

        public void Set(string title, string message, Sprite image, VersionPanelButton[] buttons)
        {
            _title.text = title;
            _message.text = message;
            _image.sprite = image;
            _image.gameObject.SetActive(image != null);

            foreach (var old in _buttons)
            {
                Destroy(old.gameObject);
            }

            _buttons.Clear();

            foreach (var definition in buttons ?? Array.Empty<VersionPanelButton>())
            {
                var button = Instantiate(_buttonTemplate, _buttonsContainer);
                button.name = definition.Label;
                var label = button.GetComponentInChildren<TextMeshProUGUI>(true);
                if (label != null)
                {
                    label.text = definition.Label;
                }

                var action = definition.Action;
                button.onClick.AddListener(() => action?.Invoke());
                _buttons.Add(button);
            }
        }

        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }
    }

    /// <summary>A choice offered by the version panel.</summary>
    public class VersionPanelButton
    {
        public readonly string Label;
        public readonly Action Action;

        public VersionPanelButton(string label, Action action)
        {
            Label = label;
            Action = action;
        }
    }
}
