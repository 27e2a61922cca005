using UnityEngine;

namespace QuanoRen.UI
{
    /// <summary>The toast telling a desktop user that an update was installed and takes effect on restart.</summary>
    public class AutoUpdateToastNotificationController : MonoBehaviour
    {
        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }
    }
}
