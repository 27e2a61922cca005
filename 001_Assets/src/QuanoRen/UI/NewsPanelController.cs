using UnityEngine;

namespace QuanoRen.UI
{
    /// <summary>The "what's new" panel; LastUpdateId is the id of the news it shows.</summary>
    public class NewsPanelController : MonoBehaviour
    {
        [SerializeField] private int _lastUpdateId;

        public int LastUpdateId => _lastUpdateId;

        public bool Visible => gameObject.activeSelf;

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
