/*
 * UI helpers for pointer-driven popups. Orientations classifies Input.deviceOrientation. PopupBase
 * shows a popup by sliding it up with a bounce while fading it in, and hides it by fading out and
 * deactivating. CADPopupOnHoverAssetChanger swaps an SVG image and colour between normal, hover
 * and pressed looks, with the themed colours filled in by ApplyTheme.
 */
using DG.Tweening;
using QuanoRen.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using SVGImporter;

namespace QuanoRen.Core.UI
{
	public static class Orientations
	{
		public static bool PortraitOrientation()
		{
			return (Input.deviceOrientation == DeviceOrientation.Portrait ||
			        Input.deviceOrientation == DeviceOrientation.PortraitUpsideDown);
		}

		public static bool HorizontalOrientation()
		{
			return (Input.deviceOrientation == DeviceOrientation.FaceDown ||
			        Input.deviceOrientation == DeviceOrientation.FaceUp);
		}

		public static bool UnknownOrientation()
		{
			return (Input.deviceOrientation == DeviceOrientation.Unknown);
		}

		/// <summary>
		/// True for portrait, face-up, face-down and unknown readings, so only the landscape
		/// orientations are left out.
		/// </summary>
		public static bool IgnoredOrientations()
		{
			return (PortraitOrientation() || HorizontalOrientation() || UnknownOrientation());
		}
	}
	
	[RequireComponent(typeof(CanvasGroup))]
	public class PopupBase : InterfaceElement, IPointerEnterHandler, IPointerExitHandler
	{
		[Header("Popup base:")] 
		[SerializeField] protected RectTransform _rect;
		[SerializeField] protected CanvasGroup _canvasGroup;
		
		protected float _bounceStrenght = 5f;
		protected float _showDuration = 0.3f;
		protected float _hideDuration = 0.15f;
		/// <summary>
		/// Kills running tweens first so a Hide in progress can't deactivate the popup afterwards.
		/// It then starts 15% of its height below rest (30 units down for height 200), slides up
		/// over half of _showDuration and punches for the other half, while alpha fades over the
		/// full duration.
		/// </summary>
		public virtual void Show()
		{
			_rect.DOKill();
			_canvasGroup.DOKill();
			
			_rect.anchoredPosition = new Vector2(0,-_rect.rect.height*0.15f);
			_canvasGroup.alpha = 0;
			gameObject.SetActive(true);
			_rect.DOAnchorPosY(0, _showDuration * 0.5f).OnComplete(() =>
			{
				_rect.DOPunchAnchorPos(new Vector2(0, _bounceStrenght), _showDuration * 0.5f).SetEase(Ease.OutBounce);
			});
			_canvasGroup.DOFade(1, _showDuration);
		}

		public virtual void Hide()
		{
			Hide(null);
		}
		public virtual void Hide(System.Action callback = null)
		{
			_rect.DOKill();
			_canvasGroup.DOKill();
			
			// SetActive(false) and the callback wait for the fade to finish, and a later Show's
			// DOKill stops this fade so neither runs.
			_canvasGroup.DOFade(0, _hideDuration).OnComplete(() =>
			{
				gameObject.SetActive(false);
				callback?.Invoke();
			});
		}
	}

	public class CADPopupOnHoverAssetChanger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IStylableUI
	{
		[SerializeField] private SVGImage _assetToChange;
		[SerializeField] private SVGAsset _normalAsset;
		[SerializeField] private SVGAsset _hoverAsset;
		[SerializeField] private SVGAsset _pointerDownAsset;
		[SerializeField] private Color _normalColour;

		[SerializeField] private StyleColor _desiredHoverColour;
		[SerializeField] private StyleColor _desiredPointerDownColour;

		[SerializeField] private float _hoverAlpha = 1f;
		[SerializeField] private float _pointerDownAlpha = 1f;

		private Color _hoverColour;
		private Color _pointerDownColour;

		[SerializeField] private bool _keepPointerDownGraphicOnClick;
		private bool _hasClicked;

		private Selectable _selectable;

		/// <summary>
		/// Until this runs, both themed colours are default Color with every component zero. The
		/// Selectable gets the raw pointer-down theme colour, without _pointerDownAlpha applied.
		/// </summary>
		public void ApplyTheme(JigUIStyle theme)
		{
			var hover = theme.GetColor(_desiredHoverColour);
			var down = theme.GetColor(_desiredPointerDownColour);

			_hoverColour = hover.DuplicateWithAlpha(_hoverAlpha);
			_pointerDownColour = down.DuplicateWithAlpha(_pointerDownAlpha);

			if (_selectable == null)
				_selectable = GetComponent<Selectable>();
			
			if (_selectable)
				_selectable.ApplyStylableColor(theme.GetColor(_desiredPointerDownColour));
		}
		
		public void OnPointerEnter(PointerEventData eventData)
		{
			if (_hasClicked)
				return;

			_assetToChange.vectorGraphics = _hoverAsset;
			_assetToChange.color = _hoverColour;
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			if (_hasClicked)
				return;

			_assetToChange.vectorGraphics = _normalAsset;
			_assetToChange.color = _normalColour;
		}

		/// <summary>
		/// Each call flips _hasClicked, which locks the pressed look against pointer enter and
		/// exit. Switching it off shows the hover look rather than the normal one.
		/// </summary>
		public void OnDontAskAgainToggleClicked()
		{
			_hasClicked = !_hasClicked;
			if (_hasClicked)
			{
				_assetToChange.vectorGraphics = _pointerDownAsset;
				_assetToChange.color = _pointerDownColour;
			}
			else
			{
				_assetToChange.vectorGraphics = _hoverAsset;
				_assetToChange.color = _hoverColour;
			}
		}

		public void OnDisable()
		{
			// Resets the image but not _hasClicked, so after re-enabling, a clicked element still
			// ignores hover until it is toggled again.
			_assetToChange.vectorGraphics = _normalAsset;
			_assetToChange.color = _normalColour;
		}
	}
}
