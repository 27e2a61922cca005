/*
 * Fills the title and description labels of an information popup and hides it from either of its
 * buttons; showing and hiding come from PopupBase.
 */
using TMPro;
using UnityEngine;

namespace QuanoRen.UI
{
    /// <summary>
    ///     Controller for InformationPopup prefab.
    /// </summary>
    public class InformationPopupController : Core.UI.PopupBase
    {
        [SerializeField] private TextMeshProUGUI _titleLabel;
        [SerializeField] private TextMeshProUGUI _descriptionLabel;

        public void SetText(string title, string description)
        {
            SetTitle(title);
            SetDescription(description);
        }

        public void SetTitle(string text)
        {
            // An unassigned label is skipped silently, so a prefab may leave out either one.
            if (_titleLabel != null)
            {
                _titleLabel.text = text;
            }
        }

        public void SetDescription(string text)
        {
            if (_descriptionLabel != null)
            {
                _descriptionLabel.text = text;
            }
        }

        public void OnCloseButtonClicked()
        {
            Hide();
        }

        /// <summary>
        /// The main button does the same as close: it only hides the popup.
        /// </summary>
        public void OnMainButtonClicked()
        {
            Hide();
        }
    }
}
