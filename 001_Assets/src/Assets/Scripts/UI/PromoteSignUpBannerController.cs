/*
 * Shows or hides the sign-up promotion banner. When its button is clicked, it switches the home
 * panel to Create and logs the click.
 */
using QuanoRen.Analytics;
using UnityEngine;

namespace QuanoRen.UI
{
    public class PromoteSignUpBannerController : MonoBehaviour
    {
        public void SetVisibility(bool isOn)
        {
            gameObject.SetActive(isOn);

            if (isOn)
            {
                // Moved to sibling index 2 each time it is shown.
                transform.SetSiblingIndex(2);
            }
        }

        public void OnSignupPromoteBannerButtonClicked()
        {
            UIController.HomePanelController.SetCurrentPanel(HomePanelType.Create);
            JigAnalytics.LogExplorePromoteSignUpButtonClicked();
        }
    }
}
