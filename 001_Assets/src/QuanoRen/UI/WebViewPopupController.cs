using UnityEngine;

namespace QuanoRen.UI
{
    /// <summary>The home screen's popup for a web page; the home panel holds it for its screens.</summary>
    public class WebViewPopupController : MonoBehaviour
    {
    }
}
