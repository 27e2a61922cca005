using UnityEngine;

namespace QuanoRen.UI
{
    /// <summary>The popup that offers to open the jig on an Apple Vision Pro.</summary>
    public class OpenInAVPPopupController : MonoBehaviour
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
