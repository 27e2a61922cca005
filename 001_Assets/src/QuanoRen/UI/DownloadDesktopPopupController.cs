using UnityEngine;

namespace QuanoRen.UI
{
    /// <summary>The popup inviting the user to the desktop app; it shows when asked (forced or after its delay) and
    /// marks itself displayed for the session.</summary>
    public class DownloadDesktopPopupController : MonoBehaviour
    {
        public void Show(bool forceShow)
        {
            gameObject.SetActive(true);
            UIController.Instance.WasDesktopPopupDisplayed = true;
        }
    }
}
