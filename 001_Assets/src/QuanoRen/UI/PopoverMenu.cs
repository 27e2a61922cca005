/*
 * Shows and hides a popover by fading its CanvasGroup over 0.3 seconds and keeps a toggle in step
 * with it. A left click on UI outside the toggle target closes it, except during a tutorial. A
 * close callback given when opening runs once, after the fade-out finishes and the object is
 * deactivated.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
	[RequireComponent(typeof(CanvasGroup))]
	public class PopoverMenu : MonoBehaviour
	{
		[SerializeField]
		private GameObject _toggleTarget;

		[SerializeField]
		private SimpleToggleV2 _popoverToggle;

		private CanvasGroup _canvasGroup;

		private Tween _popoverTween;

		private Action _onCloseCallback;

		private void Awake()
		{
			_canvasGroup = GetComponent<CanvasGroup>();
		}

		protected virtual void Update()
		{
			// Closes on a left-button press when no tutorial runs and IsPointerOverUIExcept, with
			// _toggleTarget as the exception, returns true.
			if (Input.GetMouseButtonDown(0) && !JigSingleton<UIController>.Instance.TutoController.IsTutorial && JigSingleton<InputManager>.Instance.IsPointerOverUIExcept(new System.Collections.Generic.List<GameObject> { _toggleTarget }, out InputManager.PointerCollisionData _))
			{
				SetVisible(false);
			}
		}

		public virtual void SetVisible(bool isOn, Action onCloseCallback = null)
		{
			if (_canvasGroup == null)
			{
				_canvasGroup = GetComponent<CanvasGroup>();
			}
			if (isOn)
			{
				_onCloseCallback = onCloseCallback;
			}
			// Killing the earlier tween stops a pending fade-out's OnComplete from deactivating
			// the popover after it has been reopened.
			_popoverTween?.Kill();
			if (isOn)
			{
				if (_canvasGroup.alpha > 0f)
				{
					_canvasGroup.alpha = 0f;
				}
				base.gameObject.SetActive(isOn);
				_popoverTween = _canvasGroup.DOFade(1f, 0.3f);
			}
			else
			{
				_popoverTween = _canvasGroup.DOFade(0f, 0.3f).OnComplete(delegate
				{
					base.gameObject.SetActive(false);
					_onCloseCallback?.Invoke();
					_onCloseCallback = null;
				});
			}
			// Updating without notify keeps the toggle from calling back into SetVisible.
			_popoverToggle.SetIsOnWithoutNotify(isOn);
		}
	}
}
