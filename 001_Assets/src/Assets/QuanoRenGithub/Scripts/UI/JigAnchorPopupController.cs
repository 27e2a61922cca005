using QuanoRen.Analytics;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
#if (!UNITY_STANDALONE && !UNITY_IOS) || UNITY_EDITOR
    /// <summary>
    ///     Panel controller for JigTracker-related UI.
    /// </summary>
    public class JigAnchorPopupController : Core.UI.PopupBase
    {
        [SerializeField] private LayoutElement _anchorIconLayoutElement;
        [SerializeField] private GameObject _iPadNotificationBanner;
        [SerializeField] private GameObject _iPhoneNotificationBanner;
        
        [SerializeField] private Vector2 _iPadAnchorIconSize = new Vector2(1040f, 1040f);
        [SerializeField] private Vector2 _iPhoneAnchorIconSize = new Vector2(744f, 744f);
        
        public void Start()
        {
            var isIpad = JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Ipad;
            _iPadNotificationBanner.SetActive(isIpad);
            _iPhoneNotificationBanner.SetActive(!isIpad);
            _anchorIconLayoutElement.preferredWidth = isIpad ? _iPadAnchorIconSize.x : _iPhoneAnchorIconSize.x;
            _anchorIconLayoutElement.preferredHeight = isIpad ? _iPadAnchorIconSize.y : _iPhoneAnchorIconSize.y;
        }

        public override void Show()
        {
            base.Show();
            JigAnalytics.LogJigTrackerShown();
        }

        public void OnLearnMoreButtonClicked()
        {
            OpenUrlWrapper.OpenUrl("https://www.company.example/help-center/image-tracking-anchor");
        }
    }
#endif
}
