using System;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// Base of the UI Toolkit panels: clones its UXML into itself, and shows and hides
    /// with an animation the subclass supplies. Hidden fires once a hide has finished.
    /// </summary>
    public class JigPanel : VisualElement
    {
        public bool IsShown { get; private set; }

        public event Action Hidden;

        public JigPanel(VisualTreeAsset uxml)
        {
            uxml?.CloneTree(this);
            style.display = DisplayStyle.None;
        }

        public void Show()
        {
            if (IsShown)
            {
                return;
            }

            IsShown = true;
            style.display = DisplayStyle.Flex;
            OnShow();
            AnimateIn();
        }

        public void Hide(bool immediate = false)
        {
            bool wasShown = IsShown;
            IsShown = false;

            if (immediate)
            {
                FinishHide();
            }
            else if (wasShown)
            {
                AnimateOut(FinishHide);
            }
        }

        private void FinishHide()
        {
            // Shown again while the hide animation ran
            if (IsShown)
            {
                return;
            }

            style.display = DisplayStyle.None;
            OnHide();
            Hidden?.Invoke();
        }

        protected virtual void OnShow()
        {
        }

        protected virtual void OnHide()
        {
        }

        protected virtual void AnimateIn()
        {
        }

        protected virtual void AnimateOut(Action onComplete)
        {
            onComplete();
        }
    }
}
