using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    /// <summary>
    /// A uGUI button that is on or off and flips when clicked; subclasses act on the click before calling the base.
    /// (The UI Toolkit one is QuanoRen.UIToolkit.JigToggleButton.)
    /// </summary>
    [RequireComponent(typeof(Button))]
    public class JigToggleButton : InterfaceElement
    {
        [SerializeField] private bool _isOn;

        public bool IsOn => _isOn;

        public override void Awake()
        {
            base.Awake();
            GetComponent<Button>().onClick.AddListener(OnButtonClicked);
        }

        public virtual void OnButtonClicked()
        {
            _isOn = !_isOn;
        }
    }
}
