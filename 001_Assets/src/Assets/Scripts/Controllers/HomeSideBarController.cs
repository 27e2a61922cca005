/*
 * Runs a side panel that hosts the app options and slides horizontally with 0.3-second DOTween
 * tweens. On iPad and desktop it slides to x 0; on other devices it sits just right of the home
 * bar. Show(panel) first uses Set to choose whether the options panel is shown, then slides in.
 * Hide closes the options' associated panels and slides off left by its own width, and only after
 * that tween completes does it run the base hide.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class HomeSideBarController : UIPanel
    {
        [SerializeField] private AppOptionsPanelController _appOptionsPanelController;

        protected override void SetForDevice(DeviceCategory deviceCategory)
        {
            base.SetForDevice(deviceCategory);

            switch (deviceCategory)
            {
                case DeviceCategory.Ipad:
                case DeviceCategory.Desktop:
                    break;
                default:
                    // On other devices a zero height delta makes the height equal the anchors'
                    // vertical span, and y is reset to 0.
                    Rect.sizeDelta = new Vector2(Rect.sizeDelta.x, 0f);
                    Rect.anchoredPosition = new Vector2(Rect.anchoredPosition.x, 0f);
                    break;
            }
        }

        public override void Show()
        {
            base.Show();

            // Killing any running tween stops an unfinished Hide slide from later completing and
            // calling base.Hide after this Show.
            Rect.DOKill();

            float newPosition = JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Ipad || JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Desktop
                ? 0f : UIController.HomePanelController.HomeBarPanelController.Rect.rect.width + UIController.HomePanelController.HomeBarPanelController.Rect.anchoredPosition.x;

            Rect.DOAnchorPosX(newPosition, 0.3f);
        }

        public override void Hide()
        {
            if (_appOptionsPanelController.isActiveAndEnabled)
            {
                _appOptionsPanelController.HideAssociatedPanels();
            }

            Rect.DOKill();
            // The slide ends at minus the panel's width; with a width of 300 it moves to x -300,
            // and only then is base.Hide called.
            Rect.DOAnchorPosX(-Rect.rect.width, 0.3f).OnComplete(base.Hide);
        }

        public void Show(HomeSideBarPanel panel)
        {
            Set(panel);
            Show();
        }

        public void Set(HomeSideBarPanel panel)
        {
            switch (panel)
            {
                case HomeSideBarPanel.Login:
                    _appOptionsPanelController.Hide();
                    break;

                case HomeSideBarPanel.Settings:
                    _appOptionsPanelController.Show();
                    break;
            }
        }

        public void RecalculatePanel()
        {
            if (!IsVisible)
            {
                return;
            }

            // Uses the bar's WidthWithOffset on every device, unlike Show, which uses 0 on iPad
            // and desktop; a hidden panel keeps its off-screen x.
            Rect.anchoredPosition = new Vector2(UIController.HomePanelController.HomeBarPanelController.WidthWithOffset, Rect.anchoredPosition.y);
        }

    }
}
