using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    // An on/off switch with a "Pro" tag for features of the paid plans.
    public class ProTagSwitch : MonoBehaviour
    {
        [SerializeField] private Toggle _toggle;
        [SerializeField] private GameObject _proTag;

        public Toggle Toggle => _toggle;

        public bool IsOn => _toggle != null && _toggle.isOn;

        public bool interactable
        {
            get => _toggle != null && _toggle.interactable;
            set
            {
                if (_toggle != null) _toggle.interactable = value;
            }
        }

        public void ShowProTag(bool show)
        {
            if (_proTag != null) _proTag.SetActive(show);
        }

        public void SetIsOn(bool isOn, bool notify)
        {
            if (_toggle == null) return;
            if (notify) _toggle.isOn = isOn;
            else _toggle.SetIsOnWithoutNotify(isOn);
        }
    }
}
