/*
 * Shows a password prompt for a protected jig and reports the outcome through a callback. Show
 * stores the callback and jig id, loads the tenant logo and clears the input. OnSubmitClicked
 * sends the password in a token request and waits for the server reply. A reply with status
 * "success" stores the token, reports true and closes the popup; any other reply reports false and
 * leaves the popup open for another try. OnEnable picks a desktop or compact layout, and Cancel
 * abandons the pending jig.
 */
using System;
using QuanoRen.Core.Helpers;
using QuanoRen.Core.ServerRequest;
using QuanoRen.Core.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
	public class PasswordPromptPopupController : PopupBase
	{
		[SerializeField]
		private TextMeshProUGUI _titleText;

		[SerializeField]
		private VerticalLayoutGroup _headerLayout;

		[SerializeField]
		private GameObject _headerIcon;

		[SerializeField]
		private HorizontalLayoutGroup _tenantLayout;

		[SerializeField]
		private LayoutElement _popupLayoutElement;

		/// <summary>
		/// Sizes applied to _popupLayoutElement: 800x550 for the desktop layout, 874x358 for the
		/// other layout.
		/// </summary>
		[Header("Platform specific settings")]
		private float _desktopPopupPrefHeight = 550f;

		private float _iosPopupPrefHeight = 358f;

		private float _desktopPopupPrefWidth = 800f;

		private float _iosPopupPrefWidth = 874f;

		[SerializeField]
		private JigTenantLogoImage _tenantLogo;

		[SerializeField]
		private SimpleButton _submitButton;

		[SerializeField]
		private SimpleInputField _inputField;

		/// <summary>
		/// Sent as the ResourceId of the token request and logged with each password attempt.
		/// </summary>
		private string _currentJigHashId;

		/// <summary>
		/// Called once for every server reply, so several failed tries call it several times with
		/// false before any true.
		/// </summary>
		private Action<bool> _callback;

		public void OnEnable()
		{
			// The layout is chosen again on every enable, and an unknown (Null) device gets the
			// desktop layout.
			if (JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Desktop || JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Null)
			{
				SetDesktop();
			}
			else
			{
				SetiOS();
			}
		}

		/// <summary>
		/// The field is cleared and set back to Normal so an earlier failed attempt does not show
		/// as an error.
		/// </summary>
		public void Show(int tenantId, string jigId, Action<bool> callback)
		{
			Show();
			_callback = callback;
			_currentJigHashId = jigId;
			_tenantLogo.RetrieveImage(jigId, tenantId);
			_inputField.text = "";
			_inputField.SetState(SelectableStateTransition.SelectionState.Normal, true, "", false);
		}

		public override void Hide()
		{
			base.Hide();
		}

		/// <summary>
		/// Unlike Hide, this also clears the pending jig in LinkManager and, in AR, runs the AR
		/// panel's back action.
		/// </summary>
		public void Cancel()
		{
			JigSingleton<QuanoRen.Core.Sharing.LinkManager>.Instance.ClearPendingJig();
			if (JigSingleton<GameManager>.Instance.IsAR)
			{
				JigSingleton<UIController>.Instance.MainCanvasController.ARUIPanelController.OnBackButtonClicked();
			}
			base.Hide();
		}

		private void SetDesktop()
		{
			_titleText.alignment = TextAlignmentOptions.Center;
			_headerLayout.spacing = 48f;
			_headerIcon.SetActive(false);
			_tenantLayout.gameObject.SetActive(true);
			_popupLayoutElement.preferredHeight = _desktopPopupPrefHeight;
			_popupLayoutElement.preferredWidth = _desktopPopupPrefWidth;
		}

		private void SetiOS()
		{
			_titleText.alignment = TextAlignmentOptions.Left;
			_headerLayout.spacing = 0f;
			_headerIcon.SetActive(true);
			_tenantLayout.gameObject.SetActive(false);
			_popupLayoutElement.preferredHeight = _iosPopupPrefHeight;
			_popupLayoutElement.preferredWidth = _iosPopupPrefWidth;
		}

		public void OnSubmitClicked()
		{
			// The button stays in Loading until the server replies, and then returns to Normal on
			// either outcome.
			_submitButton.SetState(SelectableStateTransition.SelectionState.Loading, true);
			GenerateTokenRequest generateTokenRequest = default(GenerateTokenRequest);
			generateTokenRequest.ResourceType = "jig";
			generateTokenRequest.ResourceId = _currentJigHashId;
			generateTokenRequest.Password = _inputField.text;
			JigSingleton<ServerManager>.Instance.PostPasswordToken(generateTokenRequest, delegate(QuanoRen.Core.ServerResponse.GenerateTokenResponse tokenResponse)
			{
				// The validator is replaced on every reply and closes over that reply, so Validate
				// judges the server status and not the typed text.
				_inputField.ValidationLogic = delegate
				{
					InputValidationResult result = new InputValidationResult();
					if (tokenResponse.Status == "success")
					{
						result.success = true;
					}
					else
					{
						result.success = false;
					}
					return result;
				};
				_inputField.Validate();
				if (_inputField.IsInputValid)
				{
					// The token is stored before the callback runs, so a callback that reads it
					// sees the new value.
					Security.JigPasswordToken = tokenResponse.Token;
					_callback?.Invoke(true);
					Hide();
					QuanoRen.Analytics.JigAnalytics.LogJigPasswordEntered(_currentJigHashId, true);
				}
				else
				{
					_callback?.Invoke(false);
					QuanoRen.Analytics.JigAnalytics.LogJigPasswordEntered(_currentJigHashId, false);
				}
				_submitButton.SetState(SelectableStateTransition.SelectionState.Normal, true);
			});
		}
	}
}
