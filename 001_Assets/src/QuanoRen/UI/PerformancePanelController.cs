/*
 * Shows jig performance (triangle and sub-object counts, a colour band and the Movo speed-up) and
 * runs the Movo optimisation flow through four states: main, loading, success and failed. While
 * enabled it listens to JigPerformance events so the labels follow live changes, and RefreshUI
 * pulls the current values on enable. Other code drives the flow through SetState, SetLoadingStage
 * and OnMovoComplete. SetState records the state and, unless quiet, DisplayScreen activates the
 * matching screen and sets the popup size. After a successful load a coroutine waits for the
 * success animation to finish, then returns to main or hides.
 */
using System;
using System.Collections;
using DG.Tweening;
using QuanoRen.Analytics;
using QuanoRen.Core.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace QuanoRen.UI
{
	public class PerformancePanelController : PopupBase
	{
		public enum OptimizationPanelState
		{
			MAIN,
			LOADING,
			LOADING_SUCCESSFUL,
			LOADING_FAILED
		}

		[SerializeField]
		private int _recommendedTriangleCount = 200000;

		/// <summary>
		/// Main and loading screens use the main size, and the failed screen uses the error size,
		/// applied to _rect.sizeDelta.
		/// </summary>
		[SerializeField]
		private float _popupMainWidth = 1096f;

		[SerializeField]
		private float _popupMainHeight = 706f;

		[SerializeField]
		private float _popupErrorWidth = 1096f;

		[SerializeField]
		private float _popupErrorHeight = 434f;

		/// <summary>
		/// SetLoadingText picks these texts by stage: 0 (or any unlisted stage), 1, 2, and 3 for
		/// the success text.
		/// </summary>
		[SerializeField]
		private string _loadingProgressText0 = "Optimizing your 3D models...";

		[SerializeField]
		private string _loadingProgressText1 = "Working the magic...";

		[SerializeField]
		private string _loadingProgressText2 = "Compressing 3D models...";

		[SerializeField]
		private string _loadingSuccessText = "Optimization complete!";

		[SerializeField]
		private float _loadingSuccessTextShowTime = 0.5f;

		[Header("Generic")]
		[SerializeField]
		private Button _exitButton;

		[SerializeField]
		private Button _backgroundButton;

		[Header("Screens/Panels")]
		[SerializeField]
		private GameObject _mainScreen;

		[SerializeField]
		private GameObject _loadingScreen;

		[SerializeField]
		private GameObject _errorScreen;

		[Space]
		[Header("Main")]
		[SerializeField]
		private CanvasGroup _mainCanvasGroup;

		[SerializeField]
		private TextMeshProUGUI _titleLabel;

		[SerializeField]
		private TextMeshProUGUI _triangleCountLabel;

		[SerializeField]
		private TextMeshProUGUI _subObjectLabel;

		[SerializeField]
		private TextMeshProUGUI _performanceBoostLabel;

		[SerializeField]
		private Switch _keep3DModelsOptimizedToggle;

		[SerializeField]
		private Button _triangleHelpButton;

		private UIToolkit.HintPanel _triangleHintController;

		[SerializeField]
		private Button _optimizeHelpButton;

		private UIToolkit.HintPanel _optimizationHintController;

		[Space]
		[Header("Error")]
		[SerializeField]
		private Button _learnMoreButton;

		[SerializeField]
		private TextMeshProUGUI _errorLabel;

		[Space]
		[Header("Loading")]
		[SerializeField]
		private Animator _targetLoadingAnimator;

		[SerializeField]
		private TextMeshProUGUI _loadingLabel;

		/// <summary>
		/// Set by Show; when true, the popup hides after the success animation instead of going
		/// back to the main screen.
		/// </summary>
		private bool _hideWhenFinishedLoading;

		[Header("Movo specific UI")]
		[Tooltip("Used to turn off MOVO specific UI if the users tenant doesn't allow MOVO.")]
		[SerializeField]
		private GameObject _mainScreenFooter;

		[SerializeField]
		private GameObject _mainScreenPerformanceBoost;

		public OptimizationPanelState CurrentState { get; private set; }

		public UnityEngine.Animator TargetLoadingAnimation => _targetLoadingAnimator;

		public UnityAction<OptimizationPanelState> OnStateChanged;

		public UnityAction<string> OnMovoError;

		public UnityAction OnHide;

		/// <summary>
		/// Kept as a field so RefreshUI can show the same stage text again after the popup is
		/// re-enabled.
		/// </summary>
		public int CurrentLoadingStage;

		/// <summary>
		/// While this is non-null, OnMovoComplete starts no second wait for the success animation.
		/// </summary>
		private Coroutine _waitingForAnimationCoroutine;

		private void Start()
		{
			// Hint controllers are fetched by key, and every use checks for null in case a key has
			// no controller.
			_triangleHintController = JigSingleton<HintManager>.Instance.GetHintController("trianglePerformance");
			_optimizationHintController = JigSingleton<HintManager>.Instance.GetHintController("optimization");
		}

		public void Show(bool hideWhenFinishedLoading = false)
		{
			SetLoadingStage(0);
			if (_waitingForAnimationCoroutine != null)
			{
				_waitingForAnimationCoroutine = null;
			}
			_hideWhenFinishedLoading = hideWhenFinishedLoading;
			base.Show();
		}

		/// <summary>
		/// OnHide runs first, which includes HideHints. A load in progress keeps its LOADING state
		/// so reopening shows it. Any other state is set back to MAIN quietly, with no screen swap
		/// now, and the next RefreshUI draws it.
		/// </summary>
		public override void Hide()
		{
			OnHide?.Invoke();
			base.Hide();
			if (CurrentState != OptimizationPanelState.LOADING)
			{
				SetState(OptimizationPanelState.MAIN, true);
			}
		}

		public void OnEnable()
		{
			// RefreshUI runs before subscribing, so the labels match the current values even if no
			// change event fires afterwards.
			RefreshUI();
			// HideHints is combined here and removed in OnDisable. Delegate.Remove matches an
			// equal delegate for the same method and target, so each enable/disable pair leaves
			// OnHide as it was.
			OnHide = (UnityAction)Delegate.Combine(OnHide, new UnityAction(HideHints));
			JigSingleton<DataManager>.Instance.JigPerformance.ToggleMovoOptimizationPanel += ToggleMovoOptimization;
			JigSingleton<DataManager>.Instance.JigPerformance.OnMovoPerformanceBoostCalculated += SetPerformanceBoostText;
			JigSingleton<DataManager>.Instance.JigPerformance.OnTriangleCountChanged += SetTriangleCountText;
			JigSingleton<DataManager>.Instance.JigPerformance.OnSubObjectCountChanged += SetSubObjectCountText;
			JigSingleton<DataManager>.Instance.JigPerformance.OnPerformanceChanged += SetPerformanceColours;
		}

		protected override void OnDisable()
		{
			base.OnDisable();
			OnHide = (UnityAction)Delegate.Remove(OnHide, new UnityAction(HideHints));
			// Unsubscribing is skipped when DataManager or its JigPerformance is null.
			if (JigSingleton<DataManager>.Instance != null && JigSingleton<DataManager>.Instance.JigPerformance != null)
			{
				JigSingleton<DataManager>.Instance.JigPerformance.ToggleMovoOptimizationPanel -= ToggleMovoOptimization;
				JigSingleton<DataManager>.Instance.JigPerformance.OnMovoPerformanceBoostCalculated -= SetPerformanceBoostText;
				JigSingleton<DataManager>.Instance.JigPerformance.OnTriangleCountChanged -= SetTriangleCountText;
				JigSingleton<DataManager>.Instance.JigPerformance.OnSubObjectCountChanged -= SetSubObjectCountText;
				JigSingleton<DataManager>.Instance.JigPerformance.OnPerformanceChanged -= SetPerformanceColours;
			}
		}

		/// <summary>
		/// Works as a toggle: an open hint closes, otherwise the hint is anchored to the help
		/// button and shown.
		/// </summary>
		public void OnTriangleHelpButtonClicked()
		{
			if (_triangleHintController != null)
			{
				if (_triangleHintController.IsOn)
				{
					_triangleHintController.Hide(false, true);
					return;
				}
				_triangleHintController.Hint.Target = _triangleHelpButton.gameObject;
				_triangleHintController.Show(0f, true, 0f, "", "");
			}
		}

		public void OnOptimizationHelpButtonClicked()
		{
			if (_optimizationHintController != null)
			{
				if (_optimizationHintController.IsOn)
				{
					_optimizationHintController.Hide(false, true);
					return;
				}
				_optimizationHintController.Hint.Target = _optimizeHelpButton.gameObject;
				_optimizationHintController.Show(0f, true, 0f, "", "");
			}
		}

		public void RefreshUI()
		{
			JigPerformance jigPerformance = JigSingleton<DataManager>.Instance.JigPerformance;
			SetTriangleCountText(jigPerformance.Triangles);
			SetSubObjectCountText(jigPerformance.SubObjects);
			SetPerformanceColours(jigPerformance.CurrentPerformance);
			SetPerformanceBoostText(jigPerformance.MovoPerformanceBoost);
			// Passing the current state as both arguments redraws the same screen. MAIN is then
			// drawn without the fade, which needs a previous state of LOADING_SUCCESSFUL.
			DisplayScreen(CurrentState, CurrentState);
			SetLoadingText(CurrentLoadingStage);
			// The title and the Movo controls in DisplayMain both depend on the tenant's
			// AllowMovoJigs flag.
			_titleLabel.text = (JigSingleton<AccountManager>.Instance.CurrentTenant.Subscription.AllowMovoJigs ? "Jig performance optimisation" : "Jig performance indicator");
		}

		public void HowToFixButtonClicked()
		{
			OpenUrlWrapper.OpenUrl("https://link.example/e/3d-model-prep");
		}

		public void SetState(OptimizationPanelState desiredState, bool quiet = false)
		{
			// The previous state is kept so DisplayScreen can fade in the main screen when coming
			// from LOADING_SUCCESSFUL. With quiet set, only the state changes, as Hide uses it.
			OptimizationPanelState currentState = CurrentState;
			CurrentState = desiredState;
			if (!quiet)
			{
				DisplayScreen(desiredState, currentState);
			}
		}

		public void SetLoadingStage(int loadingStage)
		{
			CurrentLoadingStage = loadingStage;
			SetLoadingText(loadingStage);
		}

		public void OnOptimizeToggleValueChanged(bool value)
		{
			// Turning the switch on enables Movo and saves the jig, while turning it off only
			// disables Movo.
			if (value)
			{
				JigSingleton<DataManager>.Instance.JigPerformance.EnableMovo();
				JigSingleton<GameManager>.Instance.SaveJig(null, true, true);
			}
			else
			{
				JigSingleton<DataManager>.Instance.JigPerformance.DisableMovo();
			}
		}

		/// <summary>
		/// Called from JigPerformance's ToggleMovoOptimizationPanel event to keep the switch in
		/// step with it.
		/// </summary>
		public void ToggleMovoOptimization(bool value)
		{
			_keep3DModelsOptimizedToggle.SetIsOn(value, false, true);
		}

		public void OnMovoComplete(bool success)
		{
			if (success)
			{
				// This non-quiet SetState fires the animator's "Loading_Success" trigger, which
				// the coroutine below waits for.
				SetState(OptimizationPanelState.LOADING_SUCCESSFUL);
				// Unity coroutines cannot start on an inactive object, so a hidden panel goes
				// straight back to MAIN. If a wait is already running, that wait does the switch
				// when it finishes.
				if (base.gameObject.activeSelf && _waitingForAnimationCoroutine == null)
				{
					_waitingForAnimationCoroutine = StartCoroutine(CRWaitForAnimationToFinish("Loading_Success", delegate
					{
						if (_hideWhenFinishedLoading)
						{
							Hide();
						}
						else
						{
							SetState(OptimizationPanelState.MAIN);
						}
					}));
				}
				else if (_waitingForAnimationCoroutine == null)
				{
					SetState(OptimizationPanelState.MAIN);
				}
			}
			else
			{
				SetState(OptimizationPanelState.LOADING_FAILED);
			}
		}

		public void OnLearnMoreButtonClicked()
		{
			OpenUrlWrapper.OpenUrl("https://www.help.example/help-center/3d-model-optimization?utm_source=internal-app&utm_campaign=help&utm_medium=app&utm_content=Tooltips");
		}

		private void DisplayScreen(OptimizationPanelState desiredState, OptimizationPanelState previousState)
		{
			switch (desiredState)
			{
			case OptimizationPanelState.MAIN:
				// Only the MAIN case uses the previous state, to fade in after a successful load.
				DisplayMain(previousState == OptimizationPanelState.LOADING_SUCCESSFUL);
				break;
			case OptimizationPanelState.LOADING:
				DisplayMovoLoading();
				break;
			case OptimizationPanelState.LOADING_SUCCESSFUL:
				DisplayMovoLoadingSuccess();
				break;
			case OptimizationPanelState.LOADING_FAILED:
				DisplayMovoLoadingFailed();
				break;
			}
		}

		private void DisplayMain(bool fadeIn = false)
		{
			_loadingScreen.SetActive(false);
			_errorScreen.SetActive(false);
			if (fadeIn)
			{
				_mainCanvasGroup.alpha = 0f;
				// The main screen fades from alpha 0 to 1 over 0.2 seconds.
				_mainCanvasGroup.DOFade(1f, 0.2f);
			}
			_mainScreen.SetActive(true);
			_exitButton.interactable = true;
			_backgroundButton.interactable = true;
			_rect.sizeDelta = new Vector2(_popupMainWidth, _popupMainHeight);
			if (JigSingleton<AccountManager>.Instance.CurrentTenant.Subscription.AllowMovoJigs)
			{
				// The switch can only be used when the jig supports Movo, and it shows the
				// MovoEnabled value saved in the jig metadata.
				_keep3DModelsOptimizedToggle.Interactable = DataManager.JigMetaData.MovoSupported;
				_mainScreenFooter.SetActive(true);
				_mainScreenPerformanceBoost.SetActive(true);
				_keep3DModelsOptimizedToggle.SetIsOn(JigSingleton<DataManager>.Instance.JigData.JigMetaData.MovoEnabled, false, false);
			}
			else
			{
				_mainScreenFooter.SetActive(false);
				_mainScreenPerformanceBoost.SetActive(false);
			}
		}

		private void DisplayMovoLoading()
		{
			_mainScreen.SetActive(false);
			_errorScreen.SetActive(false);
			_loadingScreen.SetActive(true);
			_rect.sizeDelta = new Vector2(_popupMainWidth, _popupMainHeight);
			_exitButton.interactable = true;
			_backgroundButton.interactable = true;
			// Every new load starts at stage 0 text and the looping animation.
			SetLoadingStage(0);
			_targetLoadingAnimator.Play("Loading_Loop");
		}

		private void DisplayMovoLoadingSuccess()
		{
			_mainScreen.SetActive(false);
			_errorScreen.SetActive(false);
			_loadingScreen.SetActive(true);
			_rect.sizeDelta = new Vector2(_popupMainWidth, _popupMainHeight);
			_targetLoadingAnimator.SetTrigger("Loading_Success");
			_exitButton.interactable = true;
			_backgroundButton.interactable = true;
		}

		private void DisplayMovoLoadingFailed()
		{
			_mainScreen.SetActive(false);
			_loadingScreen.SetActive(false);
			_errorScreen.SetActive(true);
			_rect.sizeDelta = new Vector2(_popupErrorWidth, _popupErrorHeight);
			_exitButton.interactable = true;
			_backgroundButton.interactable = true;
		}

		private void SetLoadingText(int stage)
		{
			switch (stage)
			{
			// Any stage other than 1 to 3, negative ones included, shows the stage 0 text.
			default:
				_loadingLabel.text = _loadingProgressText0;
				break;
			case 1:
				_loadingLabel.text = _loadingProgressText1;
				break;
			case 2:
				_loadingLabel.text = _loadingProgressText2;
				break;
			case 3:
				_loadingLabel.text = _loadingSuccessText;
				break;
			}
		}

		/// <summary>
		/// Shortens a count to whole thousands or millions with Mathf.Round, which rounds halves to
		/// even. 1,499 gives "1K", 1,500 gives "2K" and 2,500 gives "2K". 999,999 rounds to 1000
		/// and shows "1000K", because the million check uses the raw count.
		/// </summary>
		private void SetIntCountText(TextMeshProUGUI label, int amount)
		{
			char c = '\0';
			float num = amount;
			if (amount >= 1000000)
			{
				c = 'M';
				num = Mathf.Round(amount / 1000000f);
			}
			else if (amount >= 1000)
			{
				c = 'K';
				num = Mathf.Round(amount / 1000f);
			}
			label.text = $"{num}{c}";
		}

		private void SetTriangleCountText(int triangles)
		{
			SetIntCountText(_triangleCountLabel, triangles);
		}

		private void SetSubObjectCountText(int subObjects)
		{
			SetIntCountText(_subObjectLabel, subObjects);
		}

		private void SetPerformanceBoostText(float performanceBoost)
		{
			// Zero or negative values show a grey dash instead of a number.
			if (performanceBoost <= 0f)
			{
				_performanceBoostLabel.text = "<color=#838CA1>-</color>";
				return;
			}
			// The value is green only when it is strictly above the threshold. For example, 1.5
			// shows as "+1.50X" through the "n2" format.
			string value = ((performanceBoost > JigSingleton<DataManager>.Instance.JigPerformance.PerformanceBoostGreenThreshold) ? "0CA977" : "838CA1");
			_performanceBoostLabel.text = "<color=#" + value + ">+" + performanceBoost.ToString("n2") + "X</color>";
		}

		private void SetPerformanceColours(JigPerformance.Performance performance)
		{
			SetTriangleCountColour(performance);
			SetSubObjectCountColour(performance);
		}

		private void SetTriangleCountColour(JigPerformance.Performance performance)
		{
			// Both count labels always get the same colour, taken from the same performance band.
			ColorUtility.TryParseHtmlString("#" + GetHTMLColourFromPerformance(performance), out Color colour);
			_triangleCountLabel.color = colour;
		}

		private void SetSubObjectCountColour(JigPerformance.Performance performance)
		{
			ColorUtility.TryParseHtmlString("#" + GetHTMLColourFromPerformance(performance), out Color colour);
			_subObjectLabel.color = colour;
		}

		private string GetHTMLColourFromPerformance(JigPerformance.Performance performance)
		{
			// ORANGE and RED have their own colours, and every other band shows as green.
			return performance switch
			{
				JigPerformance.Performance.ORANGE => "FFAD0D", 
				JigPerformance.Performance.RED => "F03D3D", 
				_ => "0CA977", 
			};
		}

		private void HideHints()
		{
			if (_optimizationHintController != null)
			{
				_optimizationHintController.Hide(false, false);
			}
			if (_triangleHintController != null)
			{
				_triangleHintController.Hide(false, false);
			}
		}

		/// <summary>
		/// First polls each frame until layer 0 reaches the named state, because a trigger only
		/// takes effect on a later animator update. IsName is checked against "Base Layer." plus
		/// the name, so the state must sit on a layer named Base Layer. The second loop ends once
		/// normalizedTime reaches finalTime (1 means one full play) or a transition starts.
		/// </summary>
		private IEnumerator CRWaitForAnimationToFinish(string animationName, Action onFinish, float finalTime = 1f)
		{
			AnimatorStateInfo currentState = TargetLoadingAnimation.GetCurrentAnimatorStateInfo(0);
			while (!currentState.IsName("Base Layer." + animationName))
			{
				currentState = TargetLoadingAnimation.GetCurrentAnimatorStateInfo(0);
				yield return null;
			}
			while (TargetLoadingAnimation.GetCurrentAnimatorStateInfo(0).normalizedTime < finalTime && !TargetLoadingAnimation.IsInTransition(0))
			{
				yield return null;
			}
			onFinish?.Invoke();
			// Cleared after onFinish so later completions can start a new wait.
			_waitingForAnimationCoroutine = null;
		}
	}
}
