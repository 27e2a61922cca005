/*
 * Runs a sequence of welcome steps. Each serialized step slides its illustration images to their
 * in-targets, fades in its title and description, and fires its step event. Pressing Next animates
 * the current step out, and once its fade completes the following step is shown. The step index is
 * shared by the button handler and the animation methods. It is advanced right after the
 * out-animation starts, while the completion callback still refers to the earlier step. Hide
 * records the panel as seen in player preferences and deactivates it, which pauses its tweens
 * until it is enabled again.
 */
using System;
using DG.Tweening;
using QuanoRen.Analytics;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace QuanoRen.UI
{
	public class WelcomePanelController : MonoBehaviour
	{
		/// <summary>
		/// Images, InTarget and OutTarget are parallel arrays: image i moves to InTarget[i] when
		/// its step appears and to OutTarget[i] when it leaves, so both target arrays need at least
		/// as many entries as Images.
		/// </summary>
		[Serializable]
		public struct Illustration
		{
			public CanvasGroup CanvasGroup;
			public RectTransform Rect;
			public Image[] Images;
			public Vector2[] InTarget;
			public Vector2[] OutTarget;
		}

		/// <summary>
		/// MoveOutDuration also times the label and button transitions when a step appears;
		/// MoveInDuration only times the image moves.
		/// </summary>
		[Serializable]
		private struct WelcomeStep
		{
			public Illustration Illustration;
			public AnimationCurve MovingCurve;
			public float MoveInDuration;
			public float MoveOutDuration;
			public string Title;
			[TextArea]
			public string Description;
			public UnityEvent OnStepReached;
		}
		
		[SerializeField] private Image _backgroundImage;
		[SerializeField] private CanvasGroup _buttonsCanvasGroup;
		[SerializeField] private Button _nextButton;
		[SerializeField] private Button _skipTutorialButton;
		[SerializeField] private RectTransform _labelsRect;
		[SerializeField] private CanvasGroup _labelsCanvasGroup;
		[SerializeField] private TextMeshProUGUI _descriptionLabel;
		[SerializeField] private TextMeshProUGUI _titleLabel;

		[SerializeField] private float _hideDuration = .5f;
		[SerializeField] private WelcomeStep[] _step;
		[SerializeField] private GameObject _tutorialButtonPanel;
		[SerializeField] private LayoutGroup _mainLayoutGroup;
		[SerializeField] private RectTransform _contentRect;

		/// <summary>
		/// Index into _step; SetCurrentStep changes it without animating, so it only takes effect
		/// at the next SetPanel, OnEnable or OnDisable.
		/// </summary>
		private int currentStep;

		private void Awake()
		{
		    SetPanel();
		}

		public void SetCurrentStep(int stepNumber)
		{
			currentStep = stepNumber;
		}

		public void Hide()
		{
			SetWelcomePanelAsSeen();
			gameObject.SetActive(false);
		}

		public void OnNextButtonClicked()
		{
		    // The step is captured because currentStep is incremented before the hide finishes.
		    // The callback deactivates the old illustration and shows the new step only if one
		    // exists. With three steps, clicking on index 2 leaves currentStep at 3, so SetPanel
		    // is skipped.
		    int previousStep = currentStep;
		    HideCurrentIllustration(() =>
		    {
                _step[previousStep].Illustration.Rect.gameObject.SetActive(false);
                if (currentStep < _step.Length)
                {
                    SetPanel();
                }
            });
    		currentStep++;            
		}
		
		public void HideCurrentIllustration(Action callback)
		{
			SetButtonsInteractability(false);
            int stepIndex = currentStep;
			
			_labelsRect.DOKill();
			_labelsCanvasGroup.DOKill();

			// The labels slide left by the main canvas width over 90% of the out duration. With
			// MoveOutDuration 1, the labels take 0.9s and the callback runs at 1s.
			_labelsRect.DOAnchorPosX(-JigSingleton<UIController>.Instance.MainCanvasController.Rect.sizeDelta.x, _step[stepIndex].MoveOutDuration * .9f);
			_labelsCanvasGroup.DOFade(0f, _step[stepIndex].MoveOutDuration * .9f);

			// The buttons vanish at once, and Next stays non-interactable until the button fade in
			// SetPanel completes.
			_buttonsCanvasGroup.alpha = 0f;
		    
			for (int i = 0; i < _step[currentStep].Illustration.Images.Length; i++)
			{
				_step[currentStep].Illustration.Images[i].rectTransform.DOKill();
				_step[currentStep].Illustration.Images[i].rectTransform.DOAnchorPos(_step[currentStep].Illustration.OutTarget[i], _step[currentStep].MoveOutDuration).SetEase(_step[currentStep].MovingCurve);
			}

			_step[stepIndex].Illustration.Rect.GetComponent<CanvasGroup>().DOKill();
			// The callback is tied to the illustration fade, so the next step starts only after
			// the full out duration.
			_step[stepIndex].Illustration.Rect.GetComponent<CanvasGroup>().DOFade(0f, _step[stepIndex].MoveOutDuration).OnComplete(() =>
			{
				callback?.Invoke();			    
            });
		}

		public void OnTutorialButtonClicked()
		{
			// On desktop this only marks the tutorial as seen and the panel stays open; on other
			// devices it loads a jig and closes the panel.
			if(JigSingleton<GameManager>.Instance.IsDesktop)
			{
				JigSingleton<UIController>.Instance.TutoController.MarkTutorialAsSeen();
			}
			else
			{
				JigSingleton<GameManager>.Instance.TryLoadJig("r7E2oyMG", isUnlisted: false, openUIPanels: true, trackOrigin: "HeroPanel");
				Hide();
			}
		}

		public void OnSkipTutorialButtonClicked()
		{
			if(JigSingleton<GameManager>.Instance.IsDesktop)
			{
				JigSingleton<UIController>.Instance.TutoController.MarkTutorialAsSeen();
			}

			Hide();
		}

		public void OnStepReached(int index)
		{
			JigAnalytics.LogWelcomeStepSeen(index);
		}

		public void SetButtonPanel()
		{
			_nextButton.gameObject.SetActive(false);
			_skipTutorialButton.gameObject.SetActive(true);
			_tutorialButtonPanel.SetActive(true);
			_mainLayoutGroup.childAlignment = TextAnchor.MiddleCenter;
		}

		public void SetButtonsInteractability(bool onOff)
		{
			_nextButton.interactable = onOff;
		}

		public void SetWelcomePanelAsSeen()
		{
			PlayerPrefs.SetInt("hasSeenWelcomePanel", 1);
		}

		private void SetPanel()
		{
			_labelsCanvasGroup.DOKill();
			_labelsRect.DOKill();
			_buttonsCanvasGroup.DOKill();
					
			#region Descriptions
			_labelsCanvasGroup.DOFade(1f, _step[currentStep].MoveOutDuration * .9f);
			// The labels start one label-width to the right and slide back to zero, mirroring
			// their leftward exit.
			_labelsRect.anchoredPosition = new Vector2(_labelsRect.sizeDelta.x, _labelsRect.anchoredPosition.y);
			_labelsRect.DOAnchorPosX(0f, _step[currentStep].MoveOutDuration * .9f);
			_buttonsCanvasGroup.DOFade(1f, _step[currentStep].MoveOutDuration * .9f).OnComplete(() =>
			{
				SetButtonsInteractability(true);
			});
			#endregion
			
			#region Illustrations
			_step[currentStep].Illustration.Rect.SetAsFirstSibling();
			// The illustration is made transparent before activation so it appears only through
			// the 2-second fade.
			_step[currentStep].Illustration.CanvasGroup.alpha = 0f;
			_step[currentStep].Illustration.Rect.gameObject.SetActive(true);
			_step[currentStep].Illustration.CanvasGroup.DOFade(1f, 2f);
			
			for (int i = 0; i < _step[currentStep].Illustration.Images.Length; i++)
			{
				_step[currentStep].Illustration.Images[i].rectTransform.DOKill();
				_step[currentStep].Illustration.Images[i].rectTransform.DOAnchorPos(_step[currentStep].Illustration.InTarget[i], _step[currentStep].MoveInDuration).SetEase(_step[currentStep].MovingCurve);
			}
			#endregion
			
			// A literal backslash-n typed in the inspector becomes a real line break, and an empty
			// description hides its label.
			_titleLabel.text = _step[currentStep].Title.Replace("\\n", "\n");
			_descriptionLabel.text = _step[currentStep].Description.Replace("\\n", "\n");
			_descriptionLabel.gameObject.SetActive(!string.IsNullOrEmpty(_descriptionLabel.text));
			
			_step[currentStep].OnStepReached.Invoke();

			// Device-specific title sizing applies only to the final step.
			if (currentStep == _step.Length - 1)
			{
				SetForDevice(JigSingleton<GameManager>.Instance.CurrentDevice);
			}
		}

		private void SetForDevice(DeviceCategory deviceCategory)
		{
			switch (deviceCategory)
			{
				case DeviceCategory.UltraWideMobile:
				case DeviceCategory.Tablet:
				case DeviceCategory.Desktop:
					_titleLabel.fontSizeMax = 55f;
					break;
			}
		}
		
		private void OnEnable()
		{
			// Tweens paused in OnDisable play again from their start, covering the labels, the
			// buttons and the current step's images.
			_labelsCanvasGroup.DORestart();
			_labelsRect.DORestart();
			_buttonsCanvasGroup.DORestart();

			foreach (Image image in _step[currentStep].Illustration.Images)
			{
				image.rectTransform.DORestart();
			}
		}

		private void OnDisable()
		{
			_labelsCanvasGroup.DOPause();
			_labelsRect.DOPause();
			_buttonsCanvasGroup.DOPause();

			foreach (Image image in _step[currentStep].Illustration.Images)
			{
				image.rectTransform.DOPause();
			}
		}
	}
}
