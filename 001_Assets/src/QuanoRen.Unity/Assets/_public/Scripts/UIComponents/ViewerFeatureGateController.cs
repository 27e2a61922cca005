/*
 * Applies subscription limits when the viewer is enabled. It shows the over-limit panel when the
 * Jig is over its limit. When there is a step cap, it shows or hides the preview banner and moves
 * the current stage back inside that cap. The banner switches between a banner state and a popup
 * state, and a click on this object returns it to the banner state.
 */
using QuanoRen.Analytics;
using QuanoRen.UIToolkit;
using UnityEngine;
using UnityEngine.EventSystems;

namespace QuanoRen.UI
{
    public class ViewerFeatureGateController : MonoBehaviour, IPointerClickHandler
    {
        [SerializeField] private PreviewViewerBannerController _previewBanner;
        [SerializeField] private JigOverLimitPanelController _jigOverLimitController;

        /// <summary>
        /// Subscribed for the object's whole lifetime rather than per enable, so banner clicks keep
        /// working while the object is disabled.
        /// </summary>
        private void Start()
        {
            _previewBanner.OnPreviewBannerClickedEvent += OnPreviewBannerClicked;
        }

        private void OnDestroy()
        {
            _previewBanner.OnPreviewBannerClickedEvent -= OnPreviewBannerClicked;
        }

        /// <summary>
        /// Both panels are hidden first, so each enable starts from a fresh state.
        /// </summary>
        private void OnEnable()
        {
            _jigOverLimitController.Hide();
            _previewBanner.Hide();

            if (JigSingleton<DataManager>.Instance.JigData.BrandingData.OverLimitWarning.IsOverJigLimit)
            {
                _jigOverLimitController.Show();
            }
            
            if (JigSingleton<DataManager>.Instance.JigData.BrandingData.HasMaxStepLimit)
            {
                UpdateBanner();

                // ViewJigStepMax is a step count, so the last allowed index is one less. For
                // example, a max of 3 gives index 2, and a current stage of 5 is set back to 2.
                int maxStageIndex = JigSingleton<DataManager>.Instance.JigData.BrandingData.Subscription.ViewJigStepMax - 1;
                if (JigSingleton<StageManager>.Instance.CurrentStageIndex > maxStageIndex)
                {
                    JigSingleton<StageManager>.Instance.SetCurrentStage(maxStageIndex);
                }
                
                // Added only when a step cap exists. OnDisable removes it unconditionally, which
                // is harmless for a C# event that never had the handler.
                StageManager.OnPreviewLimitReachedEvent += ShowPopupState;
            }
        }

        private void UpdateBanner()
        {
            if (JigSingleton<DataManager>.Instance.JigData.BrandingData.ShouldShowPreviewBanner)
            {
                _previewBanner.ShowBannerState();
            }
            else
            { 
                _previewBanner.Hide();
            }
        }

        private void OnDisable()
        {
            StageManager.OnPreviewLimitReachedEvent -= ShowPopupState;
        }

        /// <summary>
        /// A click in the banner state expands it to the popup state. Any other click re-evaluates
        /// whether the banner should show.
        /// </summary>
        private void OnPreviewBannerClicked(bool isBannerState)
        {
            if (isBannerState)
            {
                ShowPopupState();
            }
            else
            {
                UpdateBanner();
            }
        }

        private void ShowPopupState()
        {
            _previewBanner.ShowPopupState();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            UpdateBanner();
        }
    }
}
