/*
 * Drives the workspace toolbar: the performance indicator button and its hints, the advanced tools
 * (properties) panel, the element tree panel and the share button. OnEnable subscribes to editing
 * events (delete, model load, duplicate, undo, redo), and each one asks JigPerformance to
 * recompute. Performance changes come back through OnPerformanceChanged, which swaps the indicator
 * image and may show a one-time hint. Visibility depends on the device category and on tutorial
 * mode. OnEnteringWorkSpace turns the buttons on, and OnExitingWorkSpace hides the performance
 * panel, resets the Movo boost and notifies the properties panel.
 */
using QuanoRen.Analytics;
using QuanoRen.Movo;
using QuanoRen.UI.ElementTree;
using QuanoRen.UIToolkit;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using QuanoRen;
using SVGImporter;

namespace QuanoRen.UI
{
    public class WorkspaceController : MonoBehaviour
    {
        [SerializeField]
        private PerformancePanelController _performanceController = null;

        [SerializeField]
        private GameObject _performanceIndicatorBtn = null;

        [SerializeField]
        private SVGImage _performanceButtonImage = null;

        [SerializeField]
        private SVGAsset _greenPerformanceIndicator = null;

        [SerializeField]
        private SVGAsset _orangePerformanceIndicator = null;

        [SerializeField]
        private SVGAsset _redPerformanceIndicator = null;

        /// <summary>
        /// Set the first time the matching performance level is reached, even if the hint was held
        /// back because the properties panel was open. Each hint can therefore appear at most once
        /// for the life of this component.
        /// </summary>
        private bool _orangeHintSeen;
        private bool _redHintSeen;

        /// <summary>
        /// Looked up in Start under the same keys that SetPerformanceButtonIndicatorActive later
        /// passes to HintManager.Hide.
        /// </summary>
        private QuanoRen.UIToolkit.HintPanel _orangeHintPanel;
        private QuanoRen.UIToolkit.HintPanel _redHintPanel;

        [SerializeField]
        private AdvancedToolsPanelController _advancedToolsPanelController = null;

        [SerializeField]
        private JigToggleButtons _displayAdvancedToolsPanelButton = null;

        [SerializeField]
        private ElementTreePanelController _elementTreePanel = null;

        [Header("Sharing")]
        [SerializeField]
        private Button _shareButton;

        [SerializeField]
        private Tooltip _shareDisabledTooltip;

        /// <summary>
        /// Created on first use and then cached. It wraps _advancedToolsPanelController and is used
        /// only when UIManager supplies no AdvancedTools panel.
        /// </summary>
        private LegacyAdvancedToolsPanel _legacyPropertiesPanel;

        public JigToggleButtons DisplayAdvancedToolsPanelButton => this._displayAdvancedToolsPanelButton;

        public AdvancedToolsPanelController AdvancedToolsPanel => this._advancedToolsPanelController;

        /// <summary>
        /// Checked again on every access, so UIManager's AdvancedTools panel takes over whenever it
        /// becomes available. Until then, calls go to the cached legacy wrapper.
        /// </summary>
        public IAdvancedToolsPanel PropertiesPanel
        {
            get
            {
                IAdvancedToolsPanel newPanel =
                    UIManager.Instance != null ? UIManager.Instance.AdvancedTools : null;
                if (newPanel != null)
                    return newPanel;

                return _legacyPropertiesPanel ?? (_legacyPropertiesPanel = new LegacyAdvancedToolsPanel(
                           _advancedToolsPanelController));
            }
        }

        /// <summary>
        /// Remembers that the user chose to open the advanced tools panel.
        /// SetAdvancedToolPanelVisibility will not show the panel while this is false.
        /// </summary>
        public bool AdvancedToolsEnabled { get; set; } = false;

        /// <summary>
        /// Stored preference for the element tree. SetElementTreePanelVisibility writes it only
        /// when its setFlag argument is true.
        /// </summary>
        public bool ElementTreeEnabled { get; private set; } = false;

        void Start()
        {
            _orangeHintPanel = HintManager.Instance.GetHintController("orangePerformanceIndicator");
            _redHintPanel = HintManager.Instance.GetHintController("redPerformanceIndicator");
            // At startup the indicator is shown on Desktop or iPad.
            // SetPerformanceButtonIndicatorActive, by contrast, allows it only on None or Desktop.
            _performanceIndicatorBtn.SetActive(GameManager.Instance.CurrentDevice == DeviceCategory.Desktop || GameManager.Instance.CurrentDevice == DeviceCategory.Ipad);

            // Applies the stored preferences without a transition. For the element tree, setFlag
            // is false so Start does not rewrite ElementTreeEnabled.
            SetAdvancedToolPanelVisibility(AdvancedToolsEnabled, false);
            SetElementTreePanelVisibility(ElementTreeEnabled, false, false);
        }

        /// <summary>
        /// Performance data is refreshed before the panel opens, so the panel shows figures for the
        /// jig as it is now.
        /// </summary>
        private void ShowPerformancePanel()
        {
            DataManager.Instance
                .JigPerformance
                .UpdatePerformanceInformation();

            UIController.Instance
                .MainCanvasController
                .PerformancePanelController
                .Show(false);
        }

        /// <summary>
        /// Handles JigPerformance.OnPerformanceChanged and is also called from OnNewJigCreated.
        /// Because default shares the GREEN branch, any unlisted value shows the green icon.
        /// </summary>
        private void SetPerformanceIndicatorButtonImage(JigPerformance.Performance performance)
        {
            switch (performance)
            {
                case JigPerformance.Performance.GREEN:
                default:
                {
                    _performanceButtonImage.vectorGraphics = _greenPerformanceIndicator;
                }
                break;
                case JigPerformance.Performance.ORANGE:
                {
                    // The hint appears only the first time orange is reached and only if the
                    // properties panel is closed. The seen flag is set either way, so a suppressed
                    // hint is not retried.
                    if (!_orangeHintSeen && !PropertiesPanel.IsOn)
                    {
                        _orangeHintPanel.ShowOnClicked(_performanceIndicatorBtn, true);
                    }

                    _orangeHintSeen = true;
                    _performanceButtonImage.vectorGraphics = _orangePerformanceIndicator;
                }
                break;
                case JigPerformance.Performance.RED:
                {
                    if (!_redHintSeen && !PropertiesPanel.IsOn)
                    {
                        _redHintPanel.ShowOnClicked(_performanceIndicatorBtn, true);
                    }

                    _redHintSeen = true;
                    _performanceButtonImage.vectorGraphics = _redPerformanceIndicator;
                }
                break;
            }
        }

        /// <summary>
        /// On iPhone devices nothing happens at all. Passing setFlag false shows or hides the panel
        /// without changing the stored preference. With setFlag false and ElementTreeEnabled false,
        /// a call with isOn true returns at the check below and shows nothing. During a tutorial, a
        /// call with isOn true falls through to Hide.
        /// </summary>
        public void SetElementTreePanelVisibility(bool isOn, bool doTransition = true, bool setFlag = true)
        {
            if (GameManager.Instance.CurrentDevice == DeviceCategory.Iphone || GameManager.Instance.CurrentDevice == DeviceCategory.IphoneX)
                return;

            if (setFlag)
                ElementTreeEnabled = isOn;

            if (isOn && !UIController.Instance.TutoController.IsTutorial)
            {
                if (!ElementTreeEnabled)
                    return;
                
                _elementTreePanel.Show(GameManager.Instance.RootParent, doTransition);

            }
            else
                _elementTreePanel.Hide(doTransition);
        }

        /// <summary>
        /// Showing needs AdvancedToolsEnabled and no tutorial, while hiding always goes through.
        /// Neither path changes AdvancedToolsEnabled.
        /// </summary>
        public void SetAdvancedToolPanelVisibility(bool isOn, bool doTransition)
        {
            if (isOn)
            {
                if (!AdvancedToolsEnabled || UIController.Instance.TutoController.IsTutorial)
                    return;

                PropertiesPanel.Show(doTransition);
            }
            else
            {
                PropertiesPanel.Hide(doTransition);
            }
        }

        /// <summary>
        /// The button is visible only on None or Desktop, and only when metadata exists, the jig
        /// can be shared and no tutorial is running. Short-circuit evaluation means CanShareJig is
        /// never called on null metadata.
        /// </summary>
        public void SetShareButtonActive(bool active)
        {
            switch (GameManager.Instance.CurrentDevice)
            {
                case DeviceCategory.None:
                case DeviceCategory.Desktop:
                    _shareButton.gameObject.SetActive(active &&
                                                      DataManager.JigMetaData != null &&
                                                      DataManager.JigMetaData.CanShareJig() &&
                                                      !UIController.Instance.TutoController.IsTutorial);
                break;
                default:
                    _shareButton.gameObject.SetActive(false);
                break;
            }
        }

        /// <summary>
        /// Deactivating the indicator also dismisses both performance hints, so a hint is not left
        /// pointing at a hidden button.
        /// </summary>
        public void SetPerformanceButtonIndicatorActive(bool active)
        {
            switch (GameManager.Instance.CurrentDevice)
            {
                case DeviceCategory.None:
                case DeviceCategory.Desktop:
                    _performanceIndicatorBtn.SetActive(active);

                    if (!active)
                    {
                        HintManager.Instance.Hide("orangePerformanceIndicator", false);
                        HintManager.Instance.Hide("redPerformanceIndicator", false);
                    }
                    break;
                default:
                    _performanceIndicatorBtn.SetActive(false);
                break;
            }
        }

        public void SetDisplayAdvancedToolsButtonActive(bool active)
        {
            switch (GameManager.Instance.CurrentDevice)
            {
                case DeviceCategory.None:
                case DeviceCategory.Desktop:
                    _displayAdvancedToolsPanelButton.gameObject.SetActive(active &&
                                                                          !UIController.Instance.TutoController.IsTutorial);
                break;
                default:
                    _displayAdvancedToolsPanelButton.gameObject.SetActive(false);
                break;
            }
        }

        /// <summary>
        /// Shows the panel directly, without the tutorial check, and then sets
        /// AdvancedToolsEnabled. Later SetAdvancedToolPanelVisibility(true, …) calls can then
        /// reopen it.
        /// </summary>
        public void OnDisplayAdvancedToolPanelButtonClicked()
        {
            PropertiesPanel.Show(true);
            AdvancedToolsEnabled = true;
            JigAnalytics.LogPropertyPanelShown();
        }

        public void OnPerformanceIndicatorButtonClicked()
        {
            ShowPerformancePanel();
        }

        /// <summary>
        /// Does nothing when no jig metadata is loaded. Otherwise it opens the sharing panel in
        /// Share mode and logs the click with "Workshop" as the source.
        /// </summary>
        public void OnShareButtonCliked()
        {
            if (DataManager.JigMetaData != null)
            {
                UIController.Instance.MainCanvasController.SharingPanelController.Show(DataManager.JigMetaData,
                                                                                        SharingPanelController.PanelType.Share);
                JigAnalytics.LogShareButtonClicked(DataManager.JigMetaData.Id, DataManager.JigMetaData.ProjectVisibility, "Workshop");
            }
        }

        /// <summary>
        /// Every subscription here is paired with a StopListening in OnDisable. The event names
        /// must match exactly, or a handler stays registered after the component is disabled.
        /// </summary>
        void OnEnable()
        {
            EventManager.StartListening("ObjectDeleted", OnObjectDeleted);
            EventManager.StartListening(Events.ModelLoaded, OnObjectImported);
            EventManager.StartListening("ObjectDuplicated", OnObjectDuplicated);
            EventManager.StartListening("Redo", OnRedo);
            EventManager.StartListening("Undo", OnUndo);

            EventManager.StartListening(Events.JigLoaded, OnJigLoaded);
            EventManager.StartListening(Events.UnloadingJig, OnUnloadingJig);

            DataManager.Instance.JigPerformance.OnPerformanceChanged += SetPerformanceIndicatorButtonImage;
        }

        void OnDisable()
        {
            EventManager.StopListening("ObjectDeleted", OnObjectDeleted);
            EventManager.StopListening(Events.ModelLoaded, OnObjectImported);
            EventManager.StopListening("ObjectDuplicated", OnObjectDuplicated);
            EventManager.StopListening("Redo", OnRedo);
            EventManager.StopListening("Undo", OnUndo);

            EventManager.StopListening(Events.JigLoaded, OnJigLoaded);
            EventManager.StopListening(Events.UnloadingJig, OnUnloadingJig);

            // When DataManager or its JigPerformance is no longer available, unsubscribing from
            // OnPerformanceChanged is skipped.
            if (DataManager.Instance != null && DataManager.Instance.JigPerformance != null)
                DataManager.Instance.JigPerformance.OnPerformanceChanged -= SetPerformanceIndicatorButtonImage;
        }

        /// <summary>
        /// This and the four handlers below all do the same thing: they recompute jig performance
        /// after the scene content changes.
        /// </summary>
        private void OnObjectDeleted(object arg0, object arg1)
        {
            DataManager.Instance
                .JigPerformance
                .UpdatePerformanceInformation();
        }

        private void OnObjectImported(object arg0, object arg1)
        {
            DataManager.Instance
                .JigPerformance
                .UpdatePerformanceInformation();
        }

        private void OnObjectDuplicated(object arg0, object arg1)
        {
            DataManager.Instance
                .JigPerformance
                .UpdatePerformanceInformation();
        }

        private void OnRedo(object arg0, object arg1)
        {
            DataManager.Instance
                .JigPerformance
                .UpdatePerformanceInformation();
        }

        private void OnUndo(object arg0, object arg1)
        {
            DataManager.Instance
                .JigPerformance
                .UpdatePerformanceInformation();
        }

        /// <summary>
        /// Hides the performance panel, clears the Movo boost with zero counts, then lets the
        /// properties panel run its own exit handling.
        /// </summary>
        public void OnExitingWorkSpace()
        {
            UIController.Instance
                .MainCanvasController
                .PerformancePanelController
                .Hide();

            DataManager.Instance.JigPerformance.CalculateMovoPerformanceBoost(0, 0);
            PropertiesPanel.OnExitingWorkspace();
        }

        /// <summary>
        /// Each button goes through its own setter, so the device and tutorial rules still apply.
        /// The toolbar pin state is restored only on Desktop or None.
        /// </summary>
        public void OnEnteringWorkSpace()
        {
            SetPerformanceButtonIndicatorActive(true);
            SetDisplayAdvancedToolsButtonActive(true);
            SetShareButtonActive(true);

            if (GameManager.Instance.CurrentDevice == DeviceCategory.Desktop || GameManager.Instance.CurrentDevice == DeviceCategory.None)
            {
                // A missing "toolbarPinned" key reads as 0, which leaves the toolbar unpinned.
                UIController.Instance.MainCanvasController.ToolBarController.TogglePin(PlayerPrefs.GetInt("toolbarPinned") > 0);
            }

            // Runs after SetShareButtonActive. That call decides whether the button is visible;
            // this one decides whether it is interactable and which tooltip it carries.
            UpdateShareButtonState();
        }

        private void UpdateShareButtonState()
        {
            // If the tenant is over its jig limit, the button is disabled and the tooltip is
            // enabled with the tenant's text. If not, the tooltip is disabled and the button
            // depends only on CanShareJig. For example, overLimit false with CanShareJig false
            // gives a disabled button and no tooltip.
            bool overLimit = AccountManager.Instance.CurrentTenant.OverLimitWarning.IsOverJigLimit;
            _shareButton.interactable = !overLimit && DataManager.Instance.JigData.JigMetaData.CanShareJig();

            if (overLimit)
            {
                string tooltip = AccountManager.Instance.CurrentTenant.OverLimitWarning.LimitedJigsTooltip;
                _shareDisabledTooltip.SetText(tooltip);
            }
            _shareDisabledTooltip.enabled = overLimit;
        }

        /// <summary>
        /// Recomputes performance and then applies the current level to the button image itself.
        /// This can also trigger the one-time orange or red hint.
        /// </summary>
        public void OnNewJigCreated()
        {
            DataManager.Instance
                .JigPerformance
                .UpdatePerformanceInformation();

            SetPerformanceIndicatorButtonImage(DataManager.Instance
                                                         .JigPerformance
                                                         .CurrentPerformance);
        }

        /// <summary>
        /// Movo is turned off when the jig has GLB models, and also when explode view is allowed.
        /// In that second case an error is logged as well.
        /// </summary>
        private void OnJigLoaded(object arg0, object arg1)
        {

            JigData jigData = DataManager.Instance.JigData;
            if (jigData.JigMetaData.MovoEnabled && jigData.JigModelData.HasGLBModels())
            {
                DataManager.Instance.JigPerformance.DisableMovo();
            }
            if (jigData.JigMetaData.MovoEnabled && jigData.JigSceneData.PlaybackData.AllowJigViewExplode)
            {
                Debug.LogError("Both MovoEnabled and AllowJigViewExplode were true. Setting MovoEnabled to false.");
                DataManager.Instance.JigPerformance.DisableMovo();
            }

            DataManager.Instance.JigPerformance.UpdatePerformanceInformation();
            // The Movo boost is estimated only for editable jigs that allow Movo and have been
            // saved at least once. The filter report supplies the sub-object counts before and
            // after Movo processing.
            if (!GameManager.Instance.ViewOnly && DataManager.JigMetaData.CanMovo && DataManager.Instance.JigHasBeenSavedOnce())
            {
                BlenderInputData movoReport = MovoFilter.GenerateBlenderInputFilesReport(jigData);
                DataManager.Instance.JigPerformance.CalculateMovoPerformanceBoost(movoReport.NumberSubObjectsBefore, movoReport.NumberSubObjectsAfter);
            }
        }

        /// <summary>
        /// Clears the boost with zero counts, the same reset that OnExitingWorkSpace uses.
        /// </summary>
        void OnUnloadingJig(object arg0, object arg1)
        {
            DataManager.Instance.JigPerformance.CalculateMovoPerformanceBoost(0, 0);
        }

    }
}
