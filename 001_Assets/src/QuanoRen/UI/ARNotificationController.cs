using UnityEngine;

namespace QuanoRen.UI
{
    /// <summary>The AR view's notice (recording started, surface found...).</summary>
    public class ARNotificationController : MonoBehaviour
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
