/*
 * Sets the label text and activates the object to show it; hiding only deactivates it and leaves
 * the text.
 */
using TMPro;

using UnityEngine;

namespace QuanoRen.UI
{
    public class SimpleDisplayLabel : MonoBehaviour
    {
        [SerializeField] public TextMeshProUGUI _displayLabel;

        public void Show(string displayText)
        {
            _displayLabel.text = displayText;

            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }
    }
}
