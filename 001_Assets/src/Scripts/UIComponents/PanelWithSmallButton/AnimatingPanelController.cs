/*
 * Drives a set of panel components together, forwarding each show or hide to every one of them,
 * either instantly or with each component's own tween. Subclasses can override the two virtual
 * methods to add steps around that forwarding; an empty array makes every call do nothing.
 */
using DG.Tweening;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class AnimatingPanelController : MonoBehaviour
    {
        [Header("Animating Panel Setup")]
        [SerializeField] PanelControllerComponent[] _panelControllers;

        public void ShowImmediate() => SetPanelVisibleImmediate(true);

        public void HideImmediate() => SetPanelVisibleImmediate(false);

        protected virtual void SetPanelVisibleImmediate(bool isOn)
        {
            foreach (var panelController in _panelControllers)
            {
                panelController.SetVisibleImmediate(isOn);
            }
        }

        public void Show() => SetPanelVisible(true);

        public void Hide() => SetPanelVisible(false);

        protected virtual void SetPanelVisible(bool isOn)
        {
            foreach (var panelController in _panelControllers)
            {
                panelController.SetVisible(isOn);
            }
        }
    }
}
