using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// A hint popover: title, text and a "Learn more" link, shown beside an anchor element.
    /// </summary>
    public class HintPanel : JigPanel
    {
        private readonly Label _title;
        private readonly Label _text;
        private readonly JigLink _learnMore;
        private readonly HintPointer _pointer;

        public Hint Hint { get; private set; }

        public VisualElement Anchor { get; private set; }

        public HintPanel(VisualTreeAsset uxml) : base(uxml)
        {
            _title = this.Q<Label>("Title");
            _text = this.Q<Label>("Text");
            _learnMore = this.Q<JigLink>("LearnMoreLink");
            _pointer = this.Q<HintPointer>();

            if (_learnMore != null)
            {
                _learnMore.clicked += () => OpenUrlWrapper.OpenUrl(Hint?.LearnMoreUrl);
            }
        }

        public void SetupPanel(Hint hint)
        {
            Hint = hint;
            name = hint.Name;

            if (_title != null)
            {
                _title.text = hint.Title;
            }

            if (_text != null)
            {
                _text.text = hint.Text;
            }

            if (_learnMore != null)
            {
                _learnMore.style.display = string.IsNullOrEmpty(hint.LearnMoreUrl) ? DisplayStyle.None : DisplayStyle.Flex;
            }

            _pointer?.SetOrientation(hint.Orientation);
        }

        /// <summary>Places the panel in the host, beside the anchor.</summary>
        public void AnchorTo(VisualElement anchor, VisualElement host)
        {
            Anchor = anchor;
            host.Add(this);
            style.position = Position.Absolute;
        }

        /// <summary>Shows the hint, or hides it when it is already shown.</summary>
        public void ShowOnClicked(Action onComplete = null, bool dismissSiblings = false)
        {
            if (IsShown)
            {
                Hide();
                onComplete?.Invoke();
                return;
            }

            if (dismissSiblings && parent != null)
            {
                foreach (var sibling in parent.Children().OfType<HintPanel>().Where(h => h != this && h.IsShown).ToList())
                {
                    sibling.Hide();
                }
            }

            Show();
            BringToFront();
            onComplete?.Invoke();
        }

        /// <summary>Points the hint at a uGUI object, then shows it or hides it when it is already shown.</summary>
        public void ShowOnClicked(GameObject target, bool dismissSiblings = false)
        {
            if (Hint != null)
            {
                Hint.Target = target;
            }

            ShowOnClicked((Action)null, dismissSiblings);
        }

        /// <summary>Shows the hint through the hint manager: after a delay, once unless forced, for a while if a duration is given.</summary>
        public void Show(float delay, bool force, float duration, string title, string text)
        {
            if (HintManager.Instance != null && Hint != null)
            {
                HintManager.Instance.Show(Hint.Name, delay, force, duration, title, text);
            }
        }

        /// <summary>Hides the hint, and remembers that the user has seen it when asked to.</summary>
        public void Hide(bool immediate, bool markAsSeen)
        {
            Hide(immediate);

            if (markAsSeen && Hint != null && HintManager.Instance != null)
            {
                HintManager.Instance.MarkAsSeen(Hint.Name);
            }
        }
    }
}
