/*
 * Opens web pages through OpenUrlWrapper and has helpers that slide a toolbar in and out
 * vertically.
 */
using DG.Tweening;
using UnityEngine;

namespace QuanoRen.UI
{
	public class WebViewController : MonoBehaviour
	{
		[SerializeField] private RectTransform _toolbarRectTransform;
		[SerializeField] private RectTransform _webViewTargetRect;
		private UniWebView _webView_MOBILE;

		public async void ShowWebPage(string url)
		{
			OpenUrlWrapper.OpenUrl(url);
		}

		public void Hide()
		{
		}

		/// <summary>
		/// Puts the toolbar one height above its rest position, then slides it to y = 0 over 0.4 s.
		/// DOKill stops any running hide, so that hide's OnComplete never deactivates the toolbar.
		/// </summary>
		private void ShowToolbar()
		{
			if (_toolbarRectTransform == null)
			{
				return;
			}

			_toolbarRectTransform.DOKill();
			_toolbarRectTransform.anchoredPosition = new Vector2(_toolbarRectTransform.anchoredPosition.x, _toolbarRectTransform.sizeDelta.y);

			_toolbarRectTransform.gameObject.SetActive(true);
			_toolbarRectTransform.DOAnchorPosY(0f, .4f);
		}

		private void HideToolbar()
		{
			if (_toolbarRectTransform == null)
			{
				return;
			}

			// The toolbar is deactivated only after the slide finishes.
			_toolbarRectTransform.DOAnchorPosY(_toolbarRectTransform.sizeDelta.y, .4f).OnComplete(() =>
			{
				_toolbarRectTransform.gameObject.SetActive(false);
			});
		}

		public void OnQuitButtonClicked()
		{
			Hide();
		}
	}
}
