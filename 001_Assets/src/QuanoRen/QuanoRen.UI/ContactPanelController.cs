/*
 * Drives the contact panel: showing it also switches the home sidebar to its Settings entry and
 * logs entry to analytics, hiding it logs exit, and its buttons open external pages. Both
 * analytics calls pass the current login state and pro status.
 */
using QuanoRen.Analytics;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace QuanoRen.UI
{
	public class ContactPanelController : UIPanel
	{
		[SerializeField] private GameObject UpgradeDriver;

		public override void Show()
		{
			base.Show();
			// Runs after the base show, so each time this panel appears the sidebar is moved to
			// Settings.
			UIController.HomePanelController.HomeSideBarController.Show(HomeSideBarPanel.Settings);
			JigAnalytics.LogEnteredContactTab(Security.IsLoggedIn(), JigSingleton<AccountManager>.Instance.IsPro);
		}

		public override void Hide()
		{
			base.Hide();
			JigAnalytics.LogLeftContactTab(Security.IsLoggedIn(), JigSingleton<AccountManager>.Instance.IsPro);
		}

		public void RecalculatePanelSize()
		{
			// The offset passed is the home bar width with its offset plus the app options panel's
			// target width, e.g. 80 + 240 = 320.
			UIController.StretchRightOf(
				Rect,
				UIController.HomePanelController.HomeBarPanelController.WidthWithOffset +
				UIController.HomePanelController.AppOptionsPanelController.TargetWidth);
		}

		public void OnBugButtonClicked()
		{
			// Each button handler only hands a fixed link to OpenUrlWrapper and changes no panel
			// state.
			OpenUrlWrapper.OpenUrl("https://links.example/e/contact-us");
		}

		public void OnRequestFeatureButtonClicked()
		{
			OpenUrlWrapper.OpenUrl("https://links.example/e/feature-request");
		}

		public void OnBookADemoButtonClicked()
		{
			OpenUrlWrapper.OpenUrl("https://links.example/e/book-a-demo");
		}

		public void OnWriteAReviewButtonClicked()
		{
			OpenUrlWrapper.OpenUrl("https://links.example/e/review-invite");
		}
	}
}
