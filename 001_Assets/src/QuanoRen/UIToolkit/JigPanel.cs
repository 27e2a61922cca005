using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// Base of the UI Toolkit panels: clones its UXML into itself, and shows and hides
    /// with an animation the subclass supplies. Hidden fires once a hide has finished.
    /// A modal panel shown in the popup layer covers the panels beneath it (see <see cref="OverlayService"/>).
    /// </summary>
    public class JigPanel : VisualElement
    {
        // Shown panels, in the order they were shown.
        private static readonly List<JigPanel> _shown = new List<JigPanel>();

        private readonly HashSet<object> _coveredBy = new HashSet<object>();

        public bool IsShown { get; private set; }

        public bool IsModal { get; }

        public bool IsCovered => _coveredBy.Count > 0;

        /// <summary>Whether the panel is laid out at all (it stays so while its hide animation runs).</summary>
        public bool IsDisplayed => style.display.value != DisplayStyle.None;

        /// <summary>The panel shown most recently that is still shown.</summary>
        public static JigPanel LastShown => _shown.Count > 0 ? _shown[_shown.Count - 1] : null;

        public event Action Hidden;

        public JigPanel(VisualTreeAsset uxml, bool isModal = true)
        {
            IsModal = isModal;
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
            _shown.Remove(this);
            _shown.Add(this);
            style.display = DisplayStyle.Flex;
            OnShow();
            AnimateIn();
        }

        public void Hide(bool immediate = false)
        {
            bool wasShown = IsShown;
            IsShown = false;

            if (wasShown)
            {
                _shown.Remove(this);
                _coveredBy.Clear();
                OwnedUI.OwnerHidden(this);
            }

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

        /// <summary>
        /// Marks the panel covered or uncovered by <paramref name="coverer"/>; a shown panel hears of it
        /// when the first cover comes and when the last one goes.
        /// </summary>
        internal void SetCovered(object coverer, bool covered)
        {
            if (!IsShown)
            {
                return;
            }

            bool wasCovered = IsCovered;
            if (covered)
            {
                _coveredBy.Add(coverer);
            }
            else
            {
                _coveredBy.Remove(coverer);
            }

            if (wasCovered != IsCovered)
            {
                OnCoveredChanged(IsCovered);
            }
        }

        protected virtual void OnShow()
        {
        }

        protected virtual void OnHide()
        {
        }

        protected virtual void OnCoveredChanged(bool covered)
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
