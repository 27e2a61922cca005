/*
 * Drives a small project-visibility badge. Show resets it to the public look and activates it.
 * UpdateIconIsOverJigLimit then either swaps in the deactivated icon with the over-limit tooltip,
 * or picks the sprite and tooltip text from the visibility string. Each path that touches the two
 * Image objects leaves exactly one of them active.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class JigVisibilityIconController : MonoBehaviour
    {
        [Header("Visibility Icon Setup")]
        [SerializeField] private Image _visibilityIcon;
        [SerializeField] private Image _deactivatedIcon;
        [SerializeField] private Tooltip _visibilityIconTooltip;

        [Header("Sprites")]
        [SerializeField] private Sprite _anyoneWithLinkImage;
        [SerializeField] private Sprite _privateImage;
        [SerializeField] private Sprite _passwordImage;

        public void Show()
        {
            _deactivatedIcon.gameObject.SetActive(false);
            _visibilityIcon.gameObject.SetActive(true);
            _visibilityIcon.sprite = _anyoneWithLinkImage;
            _visibilityIconTooltip.SetText("Anyone with the link can view");
            gameObject.SetActive(true);
        }

        public void UpdateIconIsOverJigLimit(OverLimitWarning overLimitWarning, string projectVisibility)
        {
            // The over-limit state takes priority over visibility: projectVisibility is ignored
            // here and the sprite on the hidden visibility icon is left as it was.
            if (overLimitWarning.IsOverJigLimit)
            {
                _deactivatedIcon.gameObject.SetActive(true);
                _visibilityIcon.gameObject.SetActive(false);
                _visibilityIconTooltip.SetText(overLimitWarning.LimitedJigsTooltip);
            }
            else
            {
                _deactivatedIcon.gameObject.SetActive(false);
                _visibilityIcon.gameObject.SetActive(true);
                switch (projectVisibility)
                {
                    // Any string not matched below falls into this shared branch and shows the
                    // public look, including null or a different casing such as "Private".
                    case "public":
                    default:
                        _visibilityIcon.sprite = _anyoneWithLinkImage;
                        _visibilityIconTooltip.SetText("Anyone with the link can view");
                        break;
                    case "private":
                        _visibilityIcon.sprite = _privateImage;
                        _visibilityIconTooltip.SetText("Private (invite only)");
                        break;
                    case "link-password":
                        _visibilityIcon.sprite = _passwordImage;
                        _visibilityIconTooltip.SetText("Password protected");
                        break;
                }
            }
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }
    }
}
