/*
 * Prompts the user to start either from a sample model in the public library or from their own CAD
 * import, and logs analytics for each choice. Show does nothing if the don't-ask-again flag is
 * stored or a tutorial is running. The seen flag is written on every showing, so the checkbox
 * section only appears from the second showing on. Both choice buttons call Hide first, which
 * saves the checkbox choice.
 */
using DG.Tweening;
using QuanoRen.Managers;
using QuanoRen.Analytics;
using QuanoRen.Core.UI;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI {
    public class SampleCADPopupController : PopupBase
    {
        [SerializeField] private Transform _toggleBoxSection;
        private bool _isToggleChecked = false;
        [SerializeField] private CADPopupOnHoverAssetChanger _toggleAssetChanger;

        public void OnSampleButtonClicked()
        {
            Hide();
            JigSingleton<UIController>.Instance.MainCanvasController.ModelStorePanelController.OpenModelLibrary(ModelStorePanelController.LibraryTypes.PublicLibrary);
            JigAnalytics.LogNewJigCADPromptClicked("StoreModels");
        }
        public void OnOwnCADFileButtonClicked()
        {
            Hide();  
            JigSingleton<UIController>.Instance.MainCanvasController.ModelStorePanelController.StartCADImport();
            JigAnalytics.LogNewJigCADPromptClicked("OwnModels");
        }

        /// <summary>
        /// Only flips local state and the visual; nothing is saved until Hide.
        /// </summary>
        public void OnDontAskAgainToggleClicked()
        {
            _isToggleChecked = !_isToggleChecked;
            _toggleAssetChanger.OnDontAskAgainToggleClicked();
        }

        public override void Show()
        {
            if (PlayerPrefs.GetInt("sampleCADPopupDontShowAgainChecked", 0) == 1 ||
                JigSingleton<UIController>.Instance.TutoController.IsTutorial)
            {
                return;
            }

            if (PlayerPrefs.GetInt("sampleCADPopupSeen", 0) == 1)
            {
                _toggleBoxSection.gameObject.SetActive(true);
            } else
            {
                _toggleBoxSection.gameObject.SetActive(false);
            }
            PlayerPrefs.SetInt("sampleCADPopupSeen", 1);
            JigAnalytics.LogNewJigCADPromptShown();
            base.Show();
        }
        
        /// <summary>
        /// A checked box stores the flag; an unchecked box never resets a flag stored earlier.
        /// </summary>
        public override void Hide()
        {
            if (_isToggleChecked)
            {
                PlayerPrefs.SetInt("sampleCADPopupDontShowAgainChecked", 1);
            }
            base.Hide();
        }
    }
}
