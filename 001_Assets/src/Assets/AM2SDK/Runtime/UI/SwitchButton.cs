/*
 * Acts as a button in a group run by a SwitchButtonController: Init stores the controller, both
 * select methods forward to it and do nothing before Init, and SetContentColor fades or sets the
 * colors of the listed graphics.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Vectrosity;

namespace QuanoRen.UI
{
    public class SwitchButton : MonoBehaviour
    {
        [SerializeField]
        private Graphic[] _graphicTargets;

        [SerializeField] private UnityEvent _onDeselected;
        [SerializeField] private UnityEvent _onSelected;
        
        private SwitchButtonController _controller;
        private Button _button;
        private RectTransform _rectTransform;

        /// <summary>
        /// Events exposed for the controller or other code to invoke; this class never fires them
        /// itself.
        /// </summary>
        public UnityEvent OnDeselect => _onDeselected;
        
        public UnityEvent OnSelected => _onSelected;
        public Button Button
        {
            get
            {
                if (_button == null)
                {
                    _button = GetComponent<Button>();
                }

                return _button;
            }
        }

        public RectTransform RectTransform
        {
            get
            {
                if (_rectTransform == null)
                {
                    _rectTransform = GetComponent<RectTransform>();
                }

                return _rectTransform;
            }
        }

        public void Init(SwitchButtonController controller)
        {
            _controller = controller;
        }
        
        public void Select()
        {
            if (_controller != null)
            {
                _controller.SelectButton(this);
            }
        }
        
        public void SelectWithoutNotify(bool shouldAnimate = true)
        {
            if (_controller != null)
            {
                // Makes the same call as Select, but with false for the second argument and the
                // given animation flag.
                _controller.SelectButton(this, false, shouldAnimate);
            }
        }

        public void SetContentColor(Color color, float duration)
        {
            if (_graphicTargets == null || _graphicTargets.Length == 0)
            {
                return;
            }
            for (int i = 0; i < _graphicTargets.Length; i++)
            {
                // Stops any running color tween on this target first, so a new fade does not
                // compete with an older one.
                DOTween.Kill(_graphicTargets[i]);
                if (_graphicTargets[i] != null)
                {
                    // Tweens are started only while the component is active and enabled; otherwise
                    // the color is set instantly.
                    if (isActiveAndEnabled)
                    {
                        _graphicTargets[i].DOColor(color, duration);
                    }
                    else
                    {
                        _graphicTargets[i].color = color;
                    }
                }
            }
            
        }
    }
}
