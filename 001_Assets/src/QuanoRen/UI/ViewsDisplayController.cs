using TMPro;
using UnityEngine;

namespace QuanoRen.UI
{
    /// <summary>The view count shown on a jig's hero panel ("1.2k views").</summary>
    public class ViewsDisplayController : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _viewCountLabel;

        public void SetViewCount(long views)
        {
            _viewCountLabel.text = Format(views) + (views == 1 ? " view" : " views");
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        public static string Format(long views)
        {
            if (views >= 1000000)
            {
                return (views / 1000000f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "M";
            }

            if (views >= 1000)
            {
                return (views / 1000f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "k";
            }

            return views.ToString();
        }
    }
}
