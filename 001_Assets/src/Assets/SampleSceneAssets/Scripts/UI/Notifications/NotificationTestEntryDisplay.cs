/*
 * Fills one list entry's three text fields from a NotificationDetails value: its name, its
 * notification text, and a fixed label saying whether the notice is dismissible.
 */
using QuanoRen.Notification;
using TMPro;
using UnityEngine;

namespace QuanoRen.UI
{
    public class NotificationTestEntryDisplay : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _nameDisplay;
        [SerializeField] private TextMeshProUGUI _textDisplay;
        [SerializeField] private TextMeshProUGUI _plansDisplay;

        public void DisplayNotice(NotificationDetails notice)
        {
            _nameDisplay.text = notice.Name;
            _textDisplay.text = notice.NotificationText;
            _plansDisplay.text = notice.Dismissible ? "Dismissible" : "Undismissible";
        }
    }
}
