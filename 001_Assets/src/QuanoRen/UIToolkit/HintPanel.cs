using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// A hint popover: title, text, an image or video and a "Learn more" link, shown beside an anchor element, moved
    /// by the hint's offset. A disabled hint is not shown until enabled again.
    /// </summary>
    public class HintPanel : JigPanel
    {
        private readonly Label _title;
        private readonly Label _text;
        private readonly JigLink _learnMore;
        private readonly HintPointer _pointer;
        private readonly VisualElement _mediaImage;
        private readonly VisualElement _mediaVideo;

        public Hint Hint { get; private set; }

        public VisualElement Anchor { get; private set; }

        public bool IsOn => IsShown;

        public bool IsDisabled { get; private set; }

        public HintPanel(VisualTreeAsset uxml) : base(uxml)
        {
            _title = this.Q<Label>("Title");
            _text = this.Q<Label>("Text");
            _learnMore = this.Q<JigLink>("LearnMoreLink");
            _pointer = this.Q<HintPointer>();
            _mediaImage = this.Q<VisualElement>("MediaImage");
            _mediaVideo = this.Q<VisualElement>("MediaVideo");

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

            if (_mediaImage != null)
            {
                _mediaImage.style.backgroundImage = hint.MediaImage != null ? new StyleBackground(hint.MediaImage) : new StyleBackground(StyleKeyword.None);
                _mediaImage.style.display = hint.MediaImage != null ? DisplayStyle.Flex : DisplayStyle.None;
            }

            if (_mediaVideo != null)
            {
                _mediaVideo.style.display = hint.MediaVideo != null ? DisplayStyle.Flex : DisplayStyle.None;
            }

            style.translate = new StyleTranslate(new Translate(hint.OffsetX, hint.OffsetY));
            _pointer?.SetOrientation(hint.Orientation);
        }

        /// <summary>Hides the hint and keeps it from showing until enabled.</summary>
        public void Disable()
        {
            IsDisabled = true;
            Hide(true);
        }

        public void Enable()
        {
            IsDisabled = false;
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
            if (IsDisabled)
            {
                return;
            }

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

            if (Anchor != null)
            {
                var anchorPosition = Anchor.ChangeCoordinatesTo(parent, Vector2.zero);
                style.left = anchorPosition.x;
                style.top = anchorPosition.y;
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
            if (!IsDisabled && HintManager.Instance != null && Hint != null)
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
