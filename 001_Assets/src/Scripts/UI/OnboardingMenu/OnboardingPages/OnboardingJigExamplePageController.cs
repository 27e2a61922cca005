/*
 * Onboarding page that shows a large preview of one example project, chosen from a row or grid of
 * tiles, and can open that example. SetForDevice moves the examples block, picks the layout for
 * the device, then instantiates a copy of each tile prefab into it, joins the copies to the
 * layout's ToggleGroup and wires their selection delegate here. Turning a tile on fills the hero
 * image, background, QR code and tag through OnJigTileSelected. It also stores the id and use case
 * that OnViewJigButtonClicked later loads.
 */
using System.Collections.Generic;
using QuanoRen.Analytics;
using SVGImporter;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class OnboardingJigExamplePageController : OnboardingPageController
    {
        [SerializeField] private List<GameObject> _jigTiles = new List<GameObject>();

        [SerializeField] private OnboardingPanelController _onboardingPanelController;
        [SerializeField] private VerticalLayoutGroup _mainLayoutGroup;
        [SerializeField] private HorizontalLayoutGroup _heroHorizontalLayoutGroup;
        [SerializeField] private VerticalLayoutGroup _qrCodeLayoutGroup;
        [SerializeField] private TMP_Text _header;
        [SerializeField] private TMP_Text _tagText;
        [SerializeField] private GameObject _examples;
        [SerializeField] private HorizontalLayoutGroup _examplesHorizontalLayoutGroup;
        [SerializeField] private GridLayoutGroup _examplesGridLayoutGroup;
        [SerializeField] private Image _heroImage;
        [SerializeField] private Image _heroQRCode;
        [SerializeField] private SVGImage _heroBackground;
        
        private string _currentJigId;
        private string _currentUsecase;
        private GameObject _currentExamplesLayout;

        public override void Awake(){
            base.Awake();
            
            // This wires the tiles listed in _jigTiles themselves; the copies made in SetForDevice
            // get their own assignment.
            for(int i = 0; i < _jigTiles.Count; i++)
            {
                _jigTiles[i].GetComponent<JigPreviewTileController>().OnJigTileSelected += OnJigTileSelected;
            }
        }

        protected override void Start()
        {
            base.Start();
            
            JigAnalytics.LogOnboardingPageSeen("jigExamplesPage");
        }

        protected override void SetForDevice(DeviceCategory deviceCategory)
        {
            base.SetForDevice(deviceCategory);

            // Default is grouped with Desktop for layout, but the QR code and header below test
            // Desktop alone. So a Default device gets the horizontal row without the QR code.
            if (deviceCategory == DeviceCategory.Desktop || deviceCategory == DeviceCategory.Default)
            {
                _examples.transform.SetParent(_mainLayoutGroup.transform);
                _examplesHorizontalLayoutGroup.gameObject.SetActive(true);
                _examplesGridLayoutGroup.gameObject.SetActive(false);
                _currentExamplesLayout = _examplesHorizontalLayoutGroup.gameObject;
            }
            else
            {
                _examples.transform.SetParent(_heroHorizontalLayoutGroup.transform);
                _examplesHorizontalLayoutGroup.gameObject.SetActive(false);
                _examplesGridLayoutGroup.gameObject.SetActive(true);
                _currentExamplesLayout = _examplesGridLayoutGroup.gameObject;
            }

            if (deviceCategory == DeviceCategory.Desktop)
            {
                _header.text = "Jigs are compelling and <color=#5464FC>unforgettable</color>.\nScan the QR code or click the view button and see for yourself.";
                _qrCodeLayoutGroup.gameObject.SetActive(true);
            }
            else
            {
                _header.text = "Jigs are compelling and <color=#5464FC>unforgettable</color>.\nTap the view button and see for yourself.";
                _qrCodeLayoutGroup.gameObject.SetActive(false);
            }

            for(int i = 0; i < _jigTiles.Count; i++)
            {
                // A copy is made on each call, so the tiles in _jigTiles act as templates and the
                // copies are what appear in the active layout.
                GameObject jigTile = Instantiate(_jigTiles[i], _currentExamplesLayout.transform);
                var toggle = jigTile.GetComponent<SimpleToggle>();
                // Sharing the layout's ToggleGroup keeps only one tile on at a time.
                toggle.group = _currentExamplesLayout.GetComponent<ToggleGroup>();
                
                // Must be set before isOn is turned on below, since that raises the selection and
                // calls this delegate.
                jigTile.GetComponent<JigPreviewTileController>().OnJigTileSelected = OnJigTileSelected;

                if(i == 0)
                {
                    // Turning the first copy on fires its selection, so the hero area is filled
                    // without any user input.
                    toggle.isOn = true;
                }
            }
        }

        public void OnContinueButtonClicked()
        {
            _onboardingPanelController.OnNextButtonClicked();
        }

        public void OnBackButtonClicked()
        {
            _onboardingPanelController.OnPreviousButtonClicked();
        }

        public void OnViewJigButtonClicked()
        {
            
            GameManager.Instance.IsViewingExampleJig = true;
            // Resource loading is switched on before the load starts and is switched off again
            // only in onComplete.
            ServerManager.Instance.SetLoadFromResources(true);

            LoadingIndicatorCanvasController.StartLoadingIndicator("LoadJigIndicator",
                "Loading Jig...", 0.35f);

            // Loads the id and use case stored by the last tile selection; both are null if no
            // tile has been selected.
            GameManager.Instance.TryLoadJig(jigId: _currentJigId, videoResolution: 0, isUnlisted: false,
                usecase:_currentUsecase, trackOrigin: "Unknown", onComplete: () =>
                {
                    // The onboarding panel fades out only once loading completes; ExitExampleJig
                    // on the panel fades it back in.
                    _onboardingPanelController.FadeOut();
                    ServerManager.Instance.SetLoadFromResources(false);
                });
        }

        public void OnJigTileSelected(Sprite jigThumbnailSprite, Color backgroundColor, Sprite qrCode, string jigId, string usecase)
        {
            _heroImage.sprite = jigThumbnailSprite;
            _heroBackground.color = backgroundColor;
            _heroQRCode.sprite = qrCode;
            _currentJigId = jigId;
            _currentUsecase = usecase;

            _tagText.text = usecase;
        }
    }
}
