using UnityEngine;

namespace QuanoRen.UI
{
    /// <summary>The popup inviting the user to the desktop app; it shows or hides on demand.</summary>
    public class DownloadDesktopPopupController : MonoBehaviour
    {
        public void Show(bool show)
        {
            gameObject.SetActive(show);
        }
    }
}
