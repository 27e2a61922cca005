/*
 * Hosts the onboarding pages and moves between them by index. Forward moves slide the current page
 * out to the left and the target in from the right; backward moves mirror that. It also fades the
 * whole panel in or out through its CanvasGroup: it is faded out once an example load finishes and
 * faded back in by ExitExampleJig. It can also record in PlayerPrefs that the welcome panel was
 * seen.
 */
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class OnboardingPanelController : UIPanel
    {
        [SerializeField] private List<OnboardingPageController> _pages = new List<OnboardingPageController> {};
        [SerializeField] private Image _panelBackground;
        [SerializeField] private CanvasGroup _canvasGroup;
        
        /// <summary>
        /// Index into _pages of the page assumed to be on screen; the guards in the navigation
        /// methods keep it within the list.
        /// </summary>
        private int _currentPageIndex;
        public List<OnboardingPageController> Pages => _pages; 
        
        private OnboardingPageController _currentPage => _pages[_currentPageIndex];
        private OnboardingPageController _nextPage => _pages.Count > _currentPageIndex + 1 ? _pages[_currentPageIndex + 1] : null;
        private OnboardingPageController _previousPage => _currentPageIndex - 1 >= 0 ? _pages[_currentPageIndex - 1] : null;


        protected override void SetForDevice(DeviceCategory deviceCategory)
        {
            base.SetForDevice(deviceCategory);

            if (deviceCategory == DeviceCategory.Desktop || deviceCategory == DeviceCategory.Default)
            {
                // HexToColor yields a nullable color; white is used if it gives no value.
                _panelBackground.color = JigUtilities.HexToColor("F5F7FF").GetValueOrDefault(Color.white);
            }
            else
            {
                _panelBackground.color = Color.white;
            }
        }

        public virtual void FadeIn()
        {
            if(_canvasGroup != null)
            {
                // Killing first stops a running FadeOut, so its completion callback cannot hide
                // the panel after this fade in. With no CanvasGroup nothing happens.
                _canvasGroup.DOKill();
                Show();
                _canvasGroup.DOFade(1, 0.3f);
            }
        }

        public virtual void FadeOut()
        {
            if(_canvasGroup != null)
            {
                _canvasGroup.DOKill();
                _canvasGroup.DOFade(0, 0.3f).OnComplete(() =>
                {
                    Hide();
                });
            }
        }

        public void SetAsSeen()
        {
            PlayerPrefs.SetInt("hasSeenWelcomePanel", 1);
        }

        public void ExitExampleJig()
        {
            FadeIn();
            GameManager.Instance.IsViewingExampleJig = false;
        }


        public void OnNextButtonClicked()
        {
            if (_pages.Count > _currentPageIndex + 1)
            {
                _currentPage.SlideOut(ScreenSide.left);
                _nextPage.SlideIn(ScreenSide.right);
                // The index moves only after both slides start, because _currentPage and _nextPage
                // read it.
                _currentPageIndex++;
            }
        }

        public void OnPreviousButtonClicked()
        {
            if (_currentPageIndex - 1 >= 0)
            {
                _currentPage.SlideOut(ScreenSide.right);
                _previousPage.SlideIn(ScreenSide.left);
                _currentPageIndex--;
            }
        }

        public void GoToPage(int pageIndex)
        {
            // Checked before the bounds test, so with an empty list a call for page 0 returns
            // quietly while any other index logs an error.
            if (pageIndex == _currentPageIndex) return;
            if (pageIndex >= _pages.Count || pageIndex < 0)
            {
                Debug.LogError("Page index out of bounds");
                return;
            }
            
            // Direction follows the index. For example, going from page 0 to page 2, the current
            // page leaves to the left, page 2 enters from the right, and page 1 is never shown.
            if (pageIndex > _currentPageIndex)
            {
                _currentPage.SlideOut(ScreenSide.left);
                _pages[pageIndex].SlideIn(ScreenSide.right);
                
            }
            else
            {
                _currentPage.SlideOut(ScreenSide.right);
                _pages[pageIndex].SlideIn(ScreenSide.left);
            }

            _currentPageIndex = pageIndex;
        }
    }
}
