/*
 * Base for onboarding pages. It shows the page background and shadow only on Desktop or Default
 * devices, and slides the page horizontally in and out over 0.3 seconds with DOTween. The
 * off-screen spot is one width of _parentRectTransform to the left or right. A page is activated
 * before sliding in and deactivated when a slide out finishes.
 */
using DG.Tweening;
using SVGImporter;
using UnityEngine;

namespace QuanoRen.UI
{
    public class OnboardingPageController : UIPanel
    {
        [Header("Page layout")]
        [SerializeField] private SVGImage _pageBackground;
        [SerializeField] private GameObject _pageShadow;

        private RectTransform _rectTransform;
        private RectTransform _parentRectTransform;
        
        public override void Awake()
        {
            _rectTransform = transform.GetComponent<RectTransform>();
            _parentRectTransform = GetComponentInParent<RectTransform>();
        }
        
        protected override void Start(){
            base.Start();
        }
        
        protected override void SetForDevice(DeviceCategory deviceCategory)
        {
            base.SetForDevice(deviceCategory);

            if (deviceCategory == DeviceCategory.Desktop || deviceCategory == DeviceCategory.Default)
            {
                _pageBackground.enabled = true;
                _pageShadow.SetActive(true);
            }
            else
            {
                _pageBackground.enabled = false;
                _pageShadow.SetActive(false);
            }
        }

        private Vector2 CalculateOffScreenPosition(ScreenSide side)
        {
            // For example, a width of 1200 gives x = -1200 for left and 1200 for right. With no
            // RectTransform found the offset is zero, so the page simply appears or disappears in
            // place.
            int sideMultiplier = side == ScreenSide.left ? -1 : 1;

            if (_parentRectTransform != null)
            {
                float parentWidth = _parentRectTransform.GetProperSize().x;
                return new Vector2(parentWidth * sideMultiplier, 0);
            }

            return Vector2.zero;
        }

        public void SlideIn(ScreenSide from)
        {
            gameObject.SetActive(true);
            _rectTransform.anchoredPosition = CalculateOffScreenPosition(from);
            // Killing without completing drops a pending SlideOut callback, so a page slid back in
            // before its exit finished is not deactivated.
            _rectTransform.DOKill();
            _rectTransform.DOAnchorPosX(0, 0.3f);
        }

        public void SlideOut(ScreenSide to)
        {
            var end = CalculateOffScreenPosition(to);
            _rectTransform.DOKill();
            _rectTransform.DOAnchorPosX(end.x, 0.3f).OnComplete(() =>
            {
                gameObject.SetActive(false);
            });
        }
    }
}
