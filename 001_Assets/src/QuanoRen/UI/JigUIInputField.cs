using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    // A text field of the app's panels that can show an error state (its outline turns to the error colour).
    public class JigUIInputField : TMP_InputField
    {
        [SerializeField] private Graphic _outline;
        [SerializeField] private Color _normalOutlineColor = new Color(0.85f, 0.86f, 0.9f, 1f);
        [SerializeField] private Color _errorOutlineColor = new Color(0.86f, 0.2f, 0.2f, 1f);
        [SerializeField] private GameObject _errorMessage;

        public bool IsInErrorState { get; private set; }

        public void ShowErrorState(bool show)
        {
            IsInErrorState = show;
            if (_outline != null) _outline.color = show ? _errorOutlineColor : _normalOutlineColor;
            if (_errorMessage != null) _errorMessage.SetActive(show);
        }
    }
}
