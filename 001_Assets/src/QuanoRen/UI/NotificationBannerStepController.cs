using TMPro;
using UnityEngine;

namespace QuanoRen.UI
{
    /// <summary>
    /// A banner that walks the user through a numbered tool's steps ("1. Pick a face...").
    /// </summary>
    public class NotificationBannerStepController : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _text;
        [SerializeField] private TextMeshProUGUI _stepLabel;

        public int Step { get; private set; }

        public void SetText(string text)
        {
            _text.text = text;
        }

        public void SetStep(int step)
        {
            Step = step;
            _stepLabel.text = step.ToString();
        }
    }
}
