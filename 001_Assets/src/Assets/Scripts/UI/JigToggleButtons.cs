/*
 * Implements a button that either fires once per click or holds an on/off state, recolors and
 * swaps its SVG background and content to match that state, and reports long presses. Pointer down
 * starts a timer that Update advances until it reaches the global long-press duration, and pointer
 * up then decides whether to toggle, asking the Group to clear other buttons first. State changes
 * go through the IsOn or IsInteractable setters, which call SetButton to redraw, while hover
 * applies a temporary highlight that SetButton later overwrites. Drag events are passed to a
 * parent ScrollRect so the list behind the button can still scroll.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using SVGImporter;
using TMPro;

namespace QuanoRen.UI
{
    public class JigToggleButtons : MonoBehaviour, IStylableUI,
        IPointerDownHandler, IPointerUpHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, IPointerEnterHandler,
        IPointerExitHandler
    {
        #region Public Types

        /// <summary>
        /// Chooses which parts get the hover highlight: None skips it, Target only the background
        /// image, Content only the content image, All both; the content text is never highlighted.
        /// </summary>
        public enum Target
        {
            None,
            Target,
            Content,
            All,
        }

        #endregion

        #region Private Members

        private RectTransform _rect;

        [SerializeField] private bool _ignoreStyle;

        public bool ToggleMode = true; //设置是否采用 toggle 模式. 在 toggle 模式下, 组件在点击后会保持相应的状态. 否则, 组件只能被点击.

        [SerializeField]
        private bool _isInteractable = true; //设置用户是否能与此组件交互. 如果设置成 False ,则无法进行交互.

        public bool IsDeselectable =
            true; //设置为 true 时, 如果组件已选中, 用户能通过按下组件来再次取消选中. 如果设置为 false 时, 选中的组件只能通过程序或与其他组件交互来取消选中. 此属性只有 ToggleMode 设置为 true 时才起效果.

        /// <summary>
        /// When false, Select, Deselect and a click toggle change the state without firing
        /// OnSelected or OnDeselected, and Select no longer clears the rest of the group.
        /// </summary>
        public bool EventCallable = true;

        private bool _longPressed; //用于触发 Pointer Up 事件的布尔值

        [SerializeField]
        private bool
            _invokeMouseUpAfterLongPressed =
                true; //当设置为 false 时, JigToggleButtons 不会调用 Pointer Up 事件, 如果先行调用了长按事件. 如果设置为 true 时, 长按事件之后 Pointer Up 事件仍会正常触发.

        public bool
            MultiSelection; //设置为 true 时, 此按钮可以被添加到 JigToggleButtonGroup 中, 并且能通过这个组来实现多选 JigToggleButtons. 如果设置为 false, 则添加到此组件的非多选 JigToggleButtons 会因选中与该按钮一样的操作而被设置为非选中状态.

        [SerializeField]
        protected SVGImage _targetImage;

        [SerializeField] protected SVGAsset _offImage;
        [SerializeField] protected SVGAsset _onImage;
        [SerializeField] protected SVGAsset _disabledImage;

        [SerializeField]
        protected
            bool _setTargetOnDisable; //设置为 true 时, 如果 IsInteractable 为 false, _targetImage 的颜色会被设置为 _disableColor, 图片会被设置为 _disabledImage.

        public Color OffColor; //JigToggleButtons 的正常状态的背景颜色.
        public Color OnColor; //JigToggleButtons 的被按下状态的背景颜色.
        public Color HighlightedColor; //JigToggleButtons 的 Highlighted 状态的背景颜色, Highlighted 状态发生在鼠标悬浮光标时.
        public Color ContentOffColor; //JigToggleButtons 的正常状态的内容颜色.
        public Color ContentOnColor; //JigToggleButtons 的被按下状态的内容颜色.
        public Color HighlightedContentColor; //JigToggleButtons 的 Highlighted 状态的内容颜色.

        [SerializeField] private bool _useStylableOffColor; //设置为 true 时, OffColor 将设置为主题中设置的关联属性
        [SerializeField] private bool _useStylableOnColor; //设置为 true 时, OnColor 将设置为主题中设置的关联属性
        [SerializeField] private bool _useStylableContentOffColor; //设置为 true 时, ContentOffColor 将设置为主题中设置的关联属性
        [SerializeField] private bool _useStylableContentOnColor; //设置为 true 时, ContentOnColor 将设置为主题中设置的关联属性
        [SerializeField] private StyleColor _offStyleColor; //OffColor 将设置为主题中设置的的关联属性
        [SerializeField] private StyleColor _onStyleColor; //OnColor 将设置为主题中设置的关联属性
        [SerializeField] private StyleColor _offContentStyleColor; //ContentOffColor 将设置为主题中设置的关联属性
        [SerializeField] private StyleColor _onContentStyleColor; //ContentOnColor 将设置为主题中设置的关联属性

        [SerializeField]
        private Color _disableColor; //设置为 IsInteractable 为 false 时，这个按钮的 _targetImage 会变为它

        [SerializeField]
        protected SVGImage
            _contentImage; //开关内部的图标.

        [SerializeField] protected TextMeshProUGUI _contentText;

        [SerializeField]
        protected
            bool _setContentOnDisable =
                true; //设置为 true 时, 如果 IsInteractable 为 false ,  _contentImage和 _contentText 的颜色会被设置为 _disableColor.

        [SerializeField] protected bool _useColor = true; //设置组件是否显示动态颜色
        [SerializeField] protected bool _useImage; //设置组件是否显示动态背景图片

        [SerializeField]
        private bool
            _autoHighlightTarget =
                true; //设置为 true 时, 此组件颜色会被自动决定为 OffColor 或 OnColor 来做为高亮颜色. 设置为 false, 此组件会使用开发者设置好的 HighlightedColor 来做为高亮颜色.

        [SerializeField]
        private bool
            _autoHighlightContent =
                true; //设置为 true 时, 内部内容颜色会被自动决定为 ContentOffColor 或 ContentOnColor 来做为高亮颜色. 设置为 false, 内部内容会使用开发者设置好的 HighlightedContentColor 来做为高亮颜色.

        [SerializeField]
        private Target
            _highlightTarget =
                Target.All; //设置组件中高亮效果怎样被应用的 Target 切换 None 表示不会显示高亮颜色; Target 表示只有 JigToggleButtons 这个游戏物体本身的高亮颜色会被应用; Content 表示只有 _contentImage 的高亮颜色会被应用; All 表示 JigToggleButtons 本身与 _contentImage 的高亮颜色都会被应用.

        [SerializeField] private bool _isOn; //此组件是否处于选中状态

        #endregion

        #region Public Members

        /// <summary>
        /// Set by JigToggleButtonGroup.AddButton and cleared by RemoveButton or Clear; a group
        /// assigned in the Inspector registers this button in Init.
        /// </summary>
        public JigToggleButtonGroup Group;

        public UnityEvent OnSelected;
        public UnityEvent OnDeselected;
        public UnityEvent OnLongPressed;
        /// <summary>
        /// Invoked without a null check in OnPointerUp, Select and Deselect, unlike in
        /// SetIsOnWithNotify.
        /// </summary>
        public UnityBoolEvent OnToggleValueChanged;

        public UnityEvent OnMouseDown;
        public UnityEvent OnMouseUp;

        public RectTransform Rect
        {
            get
            {
                // Looked up on first use and then cached.
                if (_rect == null) _rect = GetComponent<RectTransform>();
                return _rect;
            }
        }

        public bool IgnoreStyle
        {
            get => _ignoreStyle;
            set => _ignoreStyle = value;
        }

        public bool IsInteractable
        {
            get => _isInteractable;
            set
            {
                _isInteractable = value;
                // Redraws at once through SetButton, so the disabled look appears as soon as the
                // value changes.
                SetButton();
            }
        }

        public StyleColor OffStyleColor
        {
            get => _offStyleColor;
            set => _offStyleColor = value;
        }
        
        public StyleColor OnStyleColor
        {
            get => _onStyleColor;
            set => _onStyleColor = value;
        }
        
        public StyleColor OffContentStyleColor
        {
            get => _offContentStyleColor;
            set => _offContentStyleColor = value;
        }
        
        public StyleColor OnContentStyleColor
        {
            get => _onContentStyleColor;
            set => _onContentStyleColor = value;
        }

        public bool IsOn
        {
            get => _isOn;
            set
            {
                _isOn = value;
                // Setting IsOn only redraws; it fires no events and ignores the group, so callers
                // that need notifications use Select, Deselect or SetIsOnWithNotify.
                SetButton();
            }
        }

        #endregion
        
        #region Unity events

        private Button _button; //当前 MonoBehaviour 上 Button 的引用
        private ScrollRect _scrollRectParent;

        private bool _isHover; //鼠标是否移动到此组件上
        /// <summary>
        /// Seconds the pointer has been held; reset on pointer down and advanced in
        /// UpdatePressedTimer.
        /// </summary>
        private float _longPressTimer;
        /// <summary>
        /// True from pointer down until either pointer up or the long press fires, which limits the
        /// long press to one call per press.
        /// </summary>
        private bool _isPressed;
        /// <summary>
        /// Set only while a drag is forwarded to a parent ScrollRect; it makes OnPointerUp ignore
        /// the release so that a scroll does not toggle the button.
        /// </summary>
        private bool _isDragging;

        public virtual void Awake()
        {
            Init();
        }

        public virtual void Update()
        {
            UpdatePressedTimer();
        }

        #endregion

        #region Private methods

        private void Init()
        {
            _scrollRectParent = GetComponentInParent<ScrollRect>();
            _button = GetComponent<Button>();
            // Turns off the Button's own transition so it does not tint the graphics on top of the
            // colors SetButton applies.
            if (_button != null) _button.transition = Selectable.Transition.None;
            // Draws the starting state from the serialized _isOn before the button joins its
            // group.
            SetButton();
            if (Group) Group.AddButton(this);
        }

        #endregion

        #region Public Methods

        public void ApplyTheme(JigUIStyle theme)
        {
            // Each flag below picks which colors come from the theme, and the rest keep their
            // Inspector values; SetButton then redraws with the new colors.
            if (_ignoreStyle) return;
            if (_useStylableContentOffColor) ContentOffColor = theme.GetColor(_offContentStyleColor);
            if (_useStylableContentOnColor) ContentOnColor = theme.GetColor(_onContentStyleColor);
            if (_useStylableOffColor) OffColor = theme.GetColor(_offStyleColor);
            if (_useStylableOnColor) OnColor = theme.GetColor(_onStyleColor);
            SetButton();
        }

        public void OnPointerDown(PointerEventData data)
        {
            OnMouseDown.Invoke();

            //reset long press timer
            _longPressTimer = 0;
            _isPressed = true;
            // Cleared so that a long press from an earlier press no longer suppresses this
            // release.
            _longPressed = false;
        }

        public void OnPointerUp(PointerEventData data)
        {
            // Cleared before the early returns so that the long-press timer stops on any release.
            _isPressed = false;
            // The release counts only if the pointer is still over the button and no scroll drag
            // is running, so pressing and then sliding off cancels the click.
            if (!IsInteractable || !_isHover || _isDragging) return;
            // After a long press the click is dropped unless _invokeMouseUpAfterLongPressed allows
            // it.
            if (!_invokeMouseUpAfterLongPressed && _longPressed) return;
            
            // Without toggle mode the button keeps no state: only OnSelected fires, and
            // OnToggleValueChanged and OnMouseUp do not.
            if (!ToggleMode)
            {
                OnSelected.Invoke();
                return;
            }

            // Before turning on, a single-select button clears the whole group and a multi-select
            // button clears only the single-select members; a button that is on but not
            // deselectable ignores the click. For example, with A on and B off, both single-select
            // in one group, clicking B deselects A, firing A's events, and then turns B on.
            if (!IsOn && !MultiSelection && Group != null) Group.DeselectAll();
            else if (!IsOn && MultiSelection && Group != null) Group.DeselectUniselectable();
            else if (IsOn && !IsDeselectable) return;

            IsOn = !IsOn;
            OnToggleValueChanged.Invoke(IsOn);

            OnMouseUp?.Invoke();

            // OnSelected or OnDeselected fires last, after OnToggleValueChanged and OnMouseUp, and
            // matches the new state.
            if (EventCallable)
            {
                if (IsOn && OnSelected != null) OnSelected.Invoke();
                else if (!IsOn && OnDeselected != null) OnDeselected.Invoke();
            }
        }

        public Color GetHighlightedColor(Color originalColor)
        {
            // Moves brightness 0.07 toward the middle: a value of 0.8 becomes 0.73 and 0.3 becomes
            // 0.37, so bright colors darken and dark colors lighten on hover.
            Color.RGBToHSV(originalColor, out var h, out var s, out var v);
            return Color.HSVToRGB(h, s, v >= 0.5f ? v - 0.07f : v + 0.07f);
        }
        public void OnPointerEnter(PointerEventData eventData)
        {
            // Hover is tracked even when the button is not interactable, because OnPointerUp needs
            // it.
            _isHover = true;
            if (!IsInteractable || _highlightTarget == Target.None) return;
            if (_targetImage != null)
            {
                if (_highlightTarget == Target.All || _highlightTarget == Target.Target)
                {
                    // The automatic highlight is derived from the current on or off color;
                    // otherwise the fixed highlight color is used.
                    if (_autoHighlightTarget) _targetImage.color = GetHighlightedColor(_isOn ? OnColor : OffColor);
                    else _targetImage.color = HighlightedColor;
                }
            }

            if (_contentImage != null)
            {
                if (_highlightTarget == Target.All || _highlightTarget == Target.Content)
                {
                    if (_autoHighlightContent) _contentImage.color = GetHighlightedColor(_isOn ? ContentOnColor : ContentOffColor);
                    else _contentImage.color = HighlightedContentColor;
                }
            }
        }


        public void OnPointerExit(PointerEventData eventData)
        {
            // SetButton restores the plain state colors, which removes the hover highlight.
            _isHover = false;
            SetButton();
        }

        //当长按打开 Scroll View 下某个组件的右键菜单时, 打开窗口后然后直接移动光标, 会导致 Scroll View 也一起被移动. 需要将 Begin Drag 动作的 data 传递给 Scroll Rect 组件.
        public void OnBeginDrag(PointerEventData data)
        {
            // Without a ScrollRect parent _isDragging stays false, so dragging never cancels the
            // click.
            if (_scrollRectParent == null) return;
            _isDragging = true;
            _scrollRectParent.OnBeginDrag(data);
        }

        public void OnEndDrag(PointerEventData data)
        {
            if (_scrollRectParent == null) return;
            _isDragging = false;
            _scrollRectParent.OnEndDrag(data);
        }

        public void OnDrag(PointerEventData data)
        {
            if (_scrollRectParent == null) return;
            _scrollRectParent.OnDrag(data);
        }

        public void SetIsOnWithNotify(bool isOn)
        {
            // Unlike Select and Deselect, this skips the interactable check, the group and
            // OnSelected or OnDeselected, and it fires OnToggleValueChanged even when the value
            // did not change.
            IsOn = isOn;
            OnToggleValueChanged?.Invoke(IsOn);
        }

        public void Toggle()
        {
            // Goes through Select or Deselect, so a button that is not interactable does not
            // change.
            if (_isOn) Deselect();
            else Select();
        }

        public void Select(bool invokeAction = true)
        {
            // Does nothing when the button is disabled or already on, so no events repeat.
            if (!IsInteractable || IsOn) return;
            // The group is cleared before IsOn is set, so this button is not yet on while the
            // other buttons fire their deselect events.
            if (EventCallable && !MultiSelection && Group != null) Group.DeselectAll();
            IsOn = true;
            if (invokeAction) OnToggleValueChanged.Invoke(IsOn);
            if (EventCallable && OnSelected != null && invokeAction) OnSelected.Invoke();
        }

        public void Deselect(bool invokeAction = true)
        {
            if (!IsInteractable || !IsOn) return;
            // OnDeselected fires while IsOn is still true; OnToggleValueChanged fires after the
            // change.
            if (EventCallable && OnDeselected != null && invokeAction) OnDeselected.Invoke();
            IsOn = false;
            if (invokeAction) OnToggleValueChanged.Invoke(IsOn);
        }

        public void SetButton()
        {
            // The disabled branch returns early, so on and off images and colors are not applied;
            // with _setTargetOnDisable false the background keeps whatever it showed before.
            if (!IsInteractable)
            {
                if (_targetImage != null && _setTargetOnDisable)
                {
                    _targetImage.color = _disableColor;
                    if (_disabledImage != null)
                    {
                        _targetImage.vectorGraphics = _disabledImage;
                    }
                }
                if (_setContentOnDisable) SetContentColor(_disableColor);
                return;
            }
            if (_useImage)
            {
                if (_targetImage != null)
                {
                    // Images and colors are independent: _useImage swaps the SVG and _useColor
                    // tints it, and both may be on.
                    _targetImage.vectorGraphics = IsOn ? _onImage : _offImage;
                }
            }
            if (_useColor)
            {
                if (_targetImage != null) _targetImage.color = IsOn ? OnColor : OffColor;
                SetContentColor(IsOn ? ContentOnColor : ContentOffColor);
            }
        }

        private void SetContentColor(Color color)
        {
            // The content image and the text get the same color.
            if (_contentImage != null) _contentImage.color = color;
            if (_contentText != null) _contentText.color = color;
        }

        private void UpdatePressedTimer()
        {
            // Advances only while the button is interactable and pressed; disabling it pauses the
            // timer without resetting it.
            if (IsInteractable && _isPressed)
            {
                _longPressTimer += Time.deltaTime;
                // For example, with a duration of 0.5 and frames of 0.016 seconds, the sum reaches
                // 0.512 on the 32nd frame and OnLongPressed fires there.
                if (_longPressTimer >= GlobalSettings.LongPressDuration)
                {
                    OnLongPressed.Invoke();
                    // Clearing _isPressed makes the long press fire once per press, and
                    // _longPressed tells OnPointerUp that it happened.
                    _isPressed = false;
                    _longPressed = true;
                }
            }
        }

        #endregion
    }
}
