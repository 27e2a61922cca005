/*
 * Slides an upgrade message popup up from the bottom of the screen and back down. Awake sets the
 * layout for desktop or mobile and puts the popup at its hidden position. Show fills in the text,
 * re-wires the action button and slides the popup up. Hide slides it back to that same hidden
 * position and finishes the base hide once the slide ends. The hide and exit callbacks are kept in
 * fields, and each Show call replaces them.
 */
using System;
using DG.Tweening;
using QuanoRen.Analytics;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
	public class UpgradePopupPanelController : UIPanel
	{
		/// <summary>
		/// The rectangle whose anchored Y is tweened between the hidden and shown positions.
		/// </summary>
		[SerializeField] private RectTransform _popupRect;
		[SerializeField] private GameObject _parentPanel;
		[SerializeField] private GameObject _popupPanel;
		[SerializeField] private CanvasGroup _globalCanvasGroup;
		[SerializeField] private AnimationCurve _showingCurve;
		[SerializeField] private AnimationCurve _hidingCurve;
		[SerializeField] private TextMeshProUGUI _text;
		[SerializeField] private TextMeshProUGUI _buttonText;
		[SerializeField] private Button _button;
		[SerializeField] private Image _shadow;

		[Space]
		[Header("Device Specifics")]
		[SerializeField] private int _desktopPaddingBottom = 124;
		[SerializeField] private float _desktopPreferredWidth = 1624f;

		[Space]
		[SerializeField] private SVGImporter.SVGAsset _desktopTile;
		[SerializeField] private SVGImporter.SVGAsset _mobileTile;
		[SerializeField] private Sprite _desktopShadow;
		[SerializeField] private Sprite _mobileShadow;

		public string Text
		{
			get => _text.text;
			set => _text.text = value;
		}
		
		public string ButtonText
		{
			get => _buttonText.text;
			set => _buttonText.text = value;
		}
		// Determines if clicking the background should hide the popup
		public bool HideOnExternClick = true;

		// Determines if clicking the default action button should hide the popup
		public bool DefaultHideOnButtonClick = true;

		/// <summary>
		/// Set by Show each time it runs, so only the callbacks from the latest Show call fire.
		/// Hide does not clear them.
		/// </summary>
		private event Action _onHide;
		private event Action _onExitButton;

		public override void Awake()
		{
			base.Awake();
			
			// _rect is not declared in this class; here it is set to the parent panel's
			// RectTransform.
			_rect = _parentPanel?.GetComponent<RectTransform>();
			VerticalLayoutGroup parentPanelVerticalLayoutGroup = _parentPanel?.GetComponent<VerticalLayoutGroup>();

			SVGImporter.SVGImage popupPanelSvgImage = _popupPanel?.GetComponent<SVGImporter.SVGImage>();
			// Desktop anchors the popup at the bottom center with a fixed width (1624 by default)
			// and keeps its current height. Mobile stretches it across the full width with zero
			// side offsets and no bottom padding.
			if (JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Desktop)
			{
				parentPanelVerticalLayoutGroup.padding.bottom = _desktopPaddingBottom;
				
				_popupRect.anchorMin = new Vector2(.5f, 0f);
				_popupRect.anchorMax = new Vector2(.5f, 0f);
				_popupRect.sizeDelta = new Vector2(_desktopPreferredWidth, _popupRect.rect.height);

				popupPanelSvgImage.vectorGraphics = _desktopTile;

				_shadow.sprite = _desktopShadow;
				parentPanelVerticalLayoutGroup.padding.bottom = _desktopPaddingBottom;
			}
			else
			{
				popupPanelSvgImage.vectorGraphics = _mobileTile;

				_shadow.sprite = _mobileShadow;
				_popupRect.anchorMin = new Vector2(0f, 0f);
				_popupRect.anchorMax = new Vector2(1f, 0f);
				
				_popupRect.offsetMin = new Vector2(0f, _popupRect.offsetMin.y);
				_popupRect.offsetMax = new Vector2(0f, _popupRect.offsetMax.y);
				
				parentPanelVerticalLayoutGroup.padding.bottom = 0;
			}

			// Hidden position: anchored Y of -124 on desktop (with the default padding) or 0 on
			// mobile. This is the same formula Hide uses. The tween has zero length, so the popup
			// starts out hidden.
			float paddingValue = JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Desktop ? _desktopPaddingBottom : 0;
			_popupRect.DOAnchorPosY(-paddingValue, 0f);
		}

		/// <summary>
		/// Empty text or button text hides that label. The popup slides to an anchored Y equal to
		/// its own height; for example, a height of 300 gives y = 300 over 0.3 s. If
		/// hidePanelOnClick is false, the button runs buttonAction and leaves the popup open.
		/// </summary>
		public void Show(string text = "", string buttonText = "", Action buttonAction = null, Action onHide = null, Action onExitButton = null, GameObject linkFunctionTarget = null, bool hidePanelOnClick = true)
		{
			base.Show();
			_onHide = onHide;
			_onExitButton = onExitButton;
			Text = text;
			_text.gameObject.SetActive(!text.IsNullOrEmpty());
			ButtonText = buttonText;
			_buttonText.gameObject.SetActive(!buttonText.IsNullOrEmpty());
			_popupRect.DOAnchorPosY(_popupRect.rect.height, .3f);

			// Removes the listener added by the previous Show, so repeated calls don't stack
			// button actions.
			_button?.onClick.RemoveAllListeners();
			_button?.onClick.AddListener(() =>
			{
				buttonAction?.Invoke();
				
				if (hidePanelOnClick)
				{
					Hide();	
				}
			});
		}

		public void OnBackgroundButtonClicked()
		{
			if (!HideOnExternClick)
			{
				return;
			}

			Hide();
		}

		/// <summary>
		/// The exit callback runs before Hide, and therefore before the onHide callback.
		/// </summary>
		public void OnExitButtonClicked()
		{
			_onExitButton?.Invoke();
			Hide();
		}

		/// <summary>
		/// Stops tweens on Rect, then slides the popup down over 0.3 s. base.Hide runs only when
		/// the slide completes. _onHide fires at once, before the animation ends, and fires again
		/// on every Hide call.
		/// </summary>
		public override void Hide()
		{
			Rect.DOKill();

			float paddingValue = JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Desktop ? _desktopPaddingBottom : 0;
			_popupRect.DOAnchorPosY(-paddingValue, .3f).OnComplete(base.Hide);

			_onHide?.Invoke();
		}
	}
}
