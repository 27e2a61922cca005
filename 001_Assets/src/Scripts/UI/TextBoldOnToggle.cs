/*
 * Shows a TextMeshPro label bold while the sibling Toggle is on, normal when off.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    [RequireComponent(typeof(Toggle))]
    public class TextBoldOnToggle : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _text = null;

        private void Awake() 
        {
            // This fires only on later changes, so the initial style isn't synced to the toggle's
            // starting state.
            GetComponent<Toggle>().onValueChanged.AddListener(MakeTextBold);
        }

        public void MakeTextBold(bool value)
        {
            _text.fontStyle = value ? FontStyles.Bold : FontStyles.Normal;
        }
    }
}
