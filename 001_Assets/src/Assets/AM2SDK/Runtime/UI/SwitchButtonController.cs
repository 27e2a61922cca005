/*
 * Runs a switch control in which at most one child button is selected at a time. Awake gathers the
 * child SwitchButton components and wires each click to the selection logic by list index. On each
 * selection a shared selector rect is moved under the chosen button, the old and new buttons' text
 * colours are faded, and the button's and the index events are fired. _isOn records whether
 * anything is selected, which decides whether the selector is shown and snapped or slid across.
 * ApplyTheme reloads the text colours from a style and repaints every button at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using QuanoRen.Darwin;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Vectrosity;

namespace QuanoRen.UI
{
    public class SwitchButtonController : MonoBehaviour, IStylableUI
    {
        /// <summary>
        /// Shown only while a button is selected; on each selection it is reparented under that
        /// button.
        /// </summary>
        [SerializeField] private RectTransform _selecterRect;
        /// <summary>
        /// Used both for the selector slide and for the text colour fade.
        /// </summary>
        [SerializeField, Range(0f,1f)] private float _slideDuration = 0.1f;
        [SerializeField] private AnimationCurve _slideCurve;
        [SerializeField] private Color _selectedTextColor = Color.black;
        [SerializeField] private Color _unselectedTextColor = Color.white;
        [SerializeField] private bool _invokeClickOnStart = true;
        [SerializeField] private bool _invokeButtonSelectedOnStart = true;
        [SerializeField] private StyleColor _selectedTextStyleColor;
        [SerializeField] private StyleColor _unselectedTextStyleColor;
        [SerializeField] private bool _horizontalSwipe = true;
        [SerializeField] private bool _verticalSwipe;
        [SerializeField] private bool _fitButtonWidth;
        [SerializeField] private bool _fitButtonHeight;
        [SerializeField] private bool _useUnselectedStyleColor;
        [SerializeField] private bool _useSelectedStyleColor = true;
        /// <summary>
        /// Set in the inspector as the first selection; after that it holds the current selection,
        /// and TurnOff keeps it.
        /// </summary>
        [SerializeField] private SwitchButton _selectedButton;

        private List<SwitchButton> _buttons = new List<SwitchButton>();
        /// <summary>
        /// Keeps the exact delegate added to each button, because RemoveListener only removes a
        /// delegate equal to the one added.
        /// </summary>
        private readonly Dictionary<SwitchButton, UnityAction> _clickListeners = new Dictionary<SwitchButton, UnityAction>();
        /// <summary>
        /// False until the first selection and after TurnOff; decides between showing the selector
        /// and moving it.
        /// </summary>
        private bool _isOn;

        [SerializeField]
        private bool _ignoreStyle;

        public bool IgnoreStyle
        {
            get => _ignoreStyle;
            set => _ignoreStyle = value;
        }

        [SerializeField]
        private UnityEvent<int> _onSwitchButtonSelected;

        void Awake()
        {
            // Includes inactive children; the order found here gives the indices passed to
            // _onSwitchButtonSelected.
            _buttons = GetComponentsInChildren<SwitchButton>(true).ToList();
            for (var i = 0; i < _buttons.Count; i++)
            {
                // A C# for loop shares one i across iterations, so without this copy every click
                // would see the final count and fail the range check.
                var index = i;
                _buttons[index].Init(this);
                UnityAction onClick = () =>
                {
                    OnButtonSelected(index, true);
                };
                _buttons[index].Button.onClick.AddListener(onClick);
                _clickListeners[_buttons[index]] = onClick;
            }
            
            if (_selecterRect != null)
            {
                _selecterRect.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// With no initial button nothing is selected or shown; otherwise the first selection waits
        /// until the end of the first frame.
        /// </summary>
        private IEnumerator Start()
        {
            if (_selectedButton == null)
            {
                _isOn = false;
                yield break;
            }
            yield return new WaitForEndOfFrame();
            
            if (_invokeClickOnStart)
            {
                // Runs the listener added in Awake, so the events fire; because _isOn is still
                // false, the selector snaps into place.
                _selectedButton.Button.onClick.Invoke();
            }
            else
            {
                // If the button is not in the list, IndexOf gives -1, so the range check logs a
                // message and nothing is selected.
                OnButtonSelected(_buttons.ToList().IndexOf(_selectedButton), _invokeButtonSelectedOnStart);
            }
        }

        public void Clear()
        {
            // Going backwards lets RemoveAt drop entries without shifting ones not yet visited.
            for (int i = _buttons.Count - 1; i >= 0; i--)
            {
                if (_clickListeners.TryGetValue(_buttons[i], out var onClick))
                {
                    _buttons[i].Button.onClick.RemoveListener(onClick);
                    _clickListeners.Remove(_buttons[i]);
                }
                _buttons[i].Init(null);
                _buttons.RemoveAt(i);
            }
        }
        
        public void AddButton(SwitchButton button)
        {
            // A button already in the list is ignored, so it never gets a second listener.
            if (!_buttons.Contains(button))
            {
                _buttons.Add(button);
                button.Init(this);
                UnityAction onClick = () =>
                {
                    // The index is looked up at click time instead of being captured, so it
                    // follows the button's current place in the list.
                    OnButtonSelected(_buttons.IndexOf(button), true);
                };
                button.Button.onClick.AddListener(onClick);
                _clickListeners[button] = onClick;
            }
        }
        
        public void SelectButton(SwitchButton button, bool triggerEvent = true, bool shouldAnimate = true)
        {
            OnButtonSelected(button, triggerEvent, shouldAnimate);
        }

        /// <summary>
        /// This overload always fires the selection events.
        /// </summary>
        public void SelectButton(int buttonIndex, bool shouldAnimate = true)
        {
            OnButtonSelected(buttonIndex, true, shouldAnimate);
        }
        
        public void TurnOff()
        {
            // Does nothing when nothing is selected; OnSelected and the index event are not fired
            // here.
            if (!_isOn)
            {
                return;
            }
            _selectedButton.SetContentColor(_unselectedTextColor, _slideDuration);
            if (_selecterRect != null)
            {
                _selecterRect.gameObject.SetActive(false);
            }
            _selectedButton.OnDeselect.Invoke();
            _isOn = false;
        }

        private void OnButtonSelected(SwitchButton button, bool triggerEvent, bool shouldAnimate = true)
        {
            // Null buttons and buttons this controller does not hold are ignored without a
            // message.
            if (button == null || !_buttons.Contains(button)) return;
            OnButtonSelected(_buttons.ToList().IndexOf(button), triggerEvent, shouldAnimate);
        }

        private void OnButtonSelected(int index, bool triggerEvent, bool shouldAnimate = true)
        {
            // For example, index 3 in a list of three buttons is logged and ignored.
            if (index < 0 || index >= _buttons.Count)
            {
                Debug.Log($"JIG WARNING: switch button out of range, " +
                    $"trying access {index} in a list of {_buttons.Count} lenght");
                return;
            }

            var button = _buttons[index];
            
            // On the first selection, AnimateSelecterRect runs while _isOn is still false, so it
            // shows the selector and snaps it instead of tweening it.
            if (!_isOn)
            {
                AnimateSelecterRect();
                button.SetContentColor(_selectedTextColor, shouldAnimate ? _slideDuration : 0f);
                _isOn = true;
            }
            else
            {
                
                // Choosing the current button again fires no events and changes no colours.
                if (button == _selectedButton)
                {
                    return;
                }
                
                // Stops any slide or resize still running on the selector so that the new tweens
                // do not compete with it.
                DOTween.Kill(_selecterRect);
                
                _selectedButton.SetContentColor(_unselectedTextColor, shouldAnimate ? _slideDuration : 0f);
                _selectedButton.OnDeselect.Invoke();
                
                AnimateSelecterRect();
                button.SetContentColor(_selectedTextColor, shouldAnimate ? _slideDuration : 0f);
            }

            // Stored before the events are raised, so handlers already see the new selection.
            _selectedButton = button;

            if (triggerEvent)
            {
                _selectedButton.OnSelected?.Invoke();
                _onSwitchButtonSelected?.Invoke(index);
            }

            // The local function reads the chosen button and shouldAnimate from the enclosing
            // call.
            void AnimateSelecterRect()
            {
                if (_selecterRect != null)
                {
                    if (!_isOn)
                    {
                        _selecterRect.gameObject.SetActive(true);
                    }

                    // SetParent keeps the world position by default, so the local position becomes
                    // the offset from the new button; if the old button sits 100 units to the
                    // left, local x becomes -100 and then slides to 0.
                    _selecterRect.SetParent(button.transform);
                    // As the first sibling the selector draws behind the button's other children.
                    _selecterRect.SetAsFirstSibling();
                    if (_horizontalSwipe)
                    {
                        // Snaps on first show or when animation is off; otherwise it slides.
                        if (!_isOn || !shouldAnimate)
                        {
                            _selecterRect.localPosition = new Vector3(0f, _selecterRect.localPosition.y,
                                _selecterRect.localPosition.z);
                        }
                        else
                        {
                            _selecterRect.DOLocalMoveX(0f, _slideDuration).SetEase(_slideCurve);
                        }
                    }

                    if (_verticalSwipe)
                    {
                        if (!_isOn || !shouldAnimate)
                        {
                            _selecterRect.localPosition = new Vector3(_selecterRect.localPosition.x, 0f,
                                _selecterRect.localPosition.z);
                        }
                        else
                        {
                            _selecterRect.DOLocalMoveY(0f, _slideDuration).SetEase(_slideCurve);
                        }

                    }

                    // A sizeDelta of zero makes the rect the size of its parent only when its
                    // anchors stretch to the parent's edges.
                    if (_fitButtonWidth)
                    {
                        if (!_isOn || !shouldAnimate)
                        {
                            _selecterRect.sizeDelta = new Vector2(0f, _selecterRect.sizeDelta.y);
                        }
                        else
                        {
                            // The y size kept here is read when the tween starts, so only the
                            // width changes.
                            _selecterRect.DOSizeDelta(new Vector2(0f, _selecterRect.sizeDelta.y),  _slideDuration);
                        }
                    }

                    if (_fitButtonHeight)
                    {
                        if (!_isOn || !shouldAnimate)
                        {
                            _selecterRect.sizeDelta = new Vector2(_selecterRect.sizeDelta.x, 0f);
                        }
                        else
                        {
                            _selecterRect.DOSizeDelta(new Vector2(_selecterRect.sizeDelta.x, 0f), _slideDuration);
                        }
                    }
                }
            }
        }
        
        public void ApplyTheme(JigUIStyle theme)
        {
            // When the style is ignored, the colours set in the inspector stay in use.
            if (_ignoreStyle)
            {
                return;
            }
            if (_useSelectedStyleColor)
            {
                _selectedTextColor = theme.GetColor(_selectedTextStyleColor);
            }
            
            if (_useUnselectedStyleColor)
            {
                _unselectedTextColor = theme.GetColor(_unselectedTextStyleColor);
            }

            // Colours are applied with zero duration, so the theme change shows at once; the
            // stored selected button gets the selected colour.
            if (_buttons != null && _buttons.Count > 0)
            {
                foreach (var button in _buttons)
                {
                    if (_selectedButton == button)
                    {
                        button.SetContentColor(_selectedTextColor, 0);
                    }
                    else
                    {
                        button.SetContentColor(_unselectedTextColor, 0);
                    }
                }
            }
        }
    }
}
