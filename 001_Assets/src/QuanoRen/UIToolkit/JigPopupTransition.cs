using System;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// Fades a popup's backdrop and card in or out together.
    /// </summary>
    public class JigPopupTransition
    {
        private const int DURATION_MS = 200;

        private readonly VisualElement _overlay;
        private readonly VisualElement _card;
        private ValueAnimation<float> _animation;

        public bool IsRunning => _animation != null;

        public JigPopupTransition(VisualElement overlay, VisualElement card)
        {
            _overlay = overlay;
            _card = card;
        }

        public void Show()
        {
            Run(0f, 1f, null);
        }

        public void Hide(Action onComplete)
        {
            Run(1f, 0f, onComplete);
        }

        /// <summary>Stops a running fade without its completion.</summary>
        public void Cancel()
        {
            if (_animation == null)
            {
                return;
            }

            ValueAnimation<float> animation = _animation;
            _animation = null;
            animation.onAnimationCompleted = null;
            animation.Stop();
        }

        private void Run(float from, float to, Action onComplete)
        {
            Cancel();

            _animation = _card.experimental.animation.Start(from, to, DURATION_MS, (_, value) =>
            {
                _overlay.style.opacity = value;
                _card.style.opacity = value;
            });
            _animation.onAnimationCompleted = () =>
            {
                _animation = null;
                onComplete?.Invoke();
            };
        }
    }
}
