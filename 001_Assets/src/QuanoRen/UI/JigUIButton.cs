using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    // A button of the app's panels with its label.
    public class JigUIButton : Button
    {
        [SerializeField] private TMP_Text _label;

        public string Text
        {
            get => _label != null ? _label.text : "";
            set
            {
                if (_label != null) _label.text = value;
            }
        }
    }
}
