/*
 * A toggle switch control with a sliding handle and a fading fill. _isOn holds the state, and
 * SetUI draws it either instantly or with short tweens. The IsOn setter animates and always raises
 * the value-changed event. SetIsOn is silent and untweened by default. Clicks toggle through IsOn
 * and then invoke the click event. Hovering tints the handle and restores its remembered colour
 * afterwards. The interactable flag blocks clicks and hover, and it also greys the label.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

[Serializable]
public class UnityBoolEvent : UnityEvent<bool> { }

public class Switch : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    #region Editor Fields

    [SerializeField] private Graphic _fillGraphic;
    [SerializeField] private Graphic _handleGraphic;
    [SerializeField] private RectTransform _handleRect;
    [SerializeField] private TextMeshProUGUI _label;

    [SerializeField] private bool _isInteractable = true;
    [SerializeField] private bool _isOn;

    [SerializeField] private UnityEvent _onClick;
    [SerializeField] private UnityBoolEvent _onValueChanged;

    [Space]
    [SerializeField] private Color _textColor = new Color(23.1f, 23.1f, 23.1f);
    [SerializeField] private Color _disabledColor = new Color(72.2f, 72.2f, 72.2f);
    [SerializeField] [Range(0, 1)] private float _disabledOnFillOpacity = 0.2f;

    #endregion
    
    #region Fields and Properties

    public bool Interactable
    {
        set
        {
            _isInteractable = value;
            _label.color = _isInteractable ? _textColor : _disabledColor;
            // A disabled switch that is on keeps its fill visible at reduced opacity. Any fill
            // tween is killed first, so it cannot overwrite that opacity.
            if (!_isInteractable && _isOn)
            {
                DOTween.Kill(_fillGraphic);
                _fillGraphic.enabled = true;
                _fillGraphic.color = _fillGraphic.color.DuplicateWithAlpha(_disabledOnFillOpacity);
            }
            else
            {
                // In every other case, the state is redrawn instantly at full fill or with no
                // fill.
                SetUI(false);
            }

        }
        get => _isInteractable;
    }

    public TextMeshProUGUI Label => _label;

    /// <summary>
    /// Brightness shifts by 0.07 toward the middle. For example, a value of 0.8 becomes 0.73 and a
    /// value of 0.3 becomes 0.37.
    /// </summary>
    public Color HandleHighlightedColor
    {
        get
        {
            Color.RGBToHSV(_handleGraphic.color, out var h, out var s, out var v);
            return Color.HSVToRGB(h, s, v >= 0.5f ? v - 0.07f : v + 0.07f);
        }
    }

    /// <summary>
    /// Holds the handle colour from before the latest hover, so it can be restored on pointer exit.
    /// It has no value until the first hover.
    /// </summary>
    private Color? _handleBaseColor;
    
    public bool IsOn
    {
        get => _isOn;
        set
        {
            // Setting the property animates the change and always invokes the value-changed event,
            // even when the value is unchanged.
            _isOn = value;
            SetUI(true);
            
            _onValueChanged.Invoke(_isOn);
        }
    }

    #endregion

    #region Event Methods

    /// <summary>
    /// Restores the handle colour if a hover colour may still be applied, so a switch hidden
    /// mid-hover does not reappear tinted.
    /// </summary>
    public void OnDisable()
    {
        if (_handleBaseColor.HasValue)
        {
            OnPointerExit(null);
        }
    }
    
    #endregion

    #region Public Methods

    /// <summary>
    /// By default this neither raises the value-changed event nor animates. Callers such as panel
    /// resets use it to change state silently.
    /// </summary>
    public void SetIsOn(bool isOn, bool callEvent = false, bool doTransition = false)
    {
        _isOn = isOn;
        SetUI(doTransition);
        
        if(callEvent)
            _onValueChanged.Invoke(_isOn);
    }

    public void SetLabel(string text)
    {
        if (_label == null)
            return;
        _label.text = text;
    }
    #endregion
    
    #region Private Methods

    private void SetUI(bool useTransition)
    {
        // Running tweens are killed first, so a rapid toggle cannot leave an older tween fighting
        // the new state.
        DOTween.Kill(_fillGraphic);
        DOTween.Kill(_handleRect);

        if (useTransition)
        {
            if (_isOn)
            {
                _fillGraphic.enabled = true;
                _fillGraphic.DOFade(1, 0.1f);
                // The anchors move to x = 1, which puts the handle at the right edge, while the y
                // anchors are kept. Off moves them to x = 0.
                _handleRect.DOAnchorMin(new Vector2(1, _handleRect.anchorMin.y), 0.1f).SetEase(Ease.OutCirc);
                _handleRect.DOAnchorMax(new Vector2(1, _handleRect.anchorMax.y), 0.1f).SetEase(Ease.OutCirc);
            }
            else
            {
                // The fill is disabled only after its fade-out completes, so it stays visible
                // during the tween.
                _fillGraphic.DOFade(0, 0.1f).OnComplete(() => _fillGraphic.enabled = false);
                _handleRect.DOAnchorMin(new Vector2(0, _handleRect.anchorMin.y), 0.1f).SetEase(Ease.OutCirc);
                _handleRect.DOAnchorMax(new Vector2(0, _handleRect.anchorMax.y), 0.1f).SetEase(Ease.OutCirc);
            }
        }
        else
        {
            if (_isOn)
            {
                _fillGraphic.enabled = true;
                // The instant path sets alpha directly to 1 or 0, matching where the fade tween
                // would end.
                _fillGraphic.color = _fillGraphic.color.DuplicateWithAlpha(1);

                _handleRect.anchorMin = new Vector2(1, _handleRect.anchorMin.y);
                _handleRect.anchorMax = new Vector2(1, _handleRect.anchorMax.y);
            }
            else
            {
                _fillGraphic.color = _fillGraphic.color.DuplicateWithAlpha(0);
                _fillGraphic.enabled = false;

                _handleRect.anchorMin = new Vector2(0, _handleRect.anchorMin.y);
                _handleRect.anchorMax = new Vector2(0, _handleRect.anchorMax.y);
            }
        }
    }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (!_isInteractable)
                return;
            
            // The change goes through the IsOn setter, so the state change animates and raises the
            // value-changed event before _onClick.
            IsOn = !_isOn;
            
            _onClick?.Invoke();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!_isInteractable)
                return;
            
            // The current colour is saved just before tinting, so exit restores exactly that
            // colour.
            _handleBaseColor = _handleGraphic.color;
            _handleGraphic.color = HandleHighlightedColor;
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            if (!_isInteractable)
                return;
            
            // If no hover was recorded, GetValueOrDefault gives a zero colour.
            _handleGraphic.color = _handleBaseColor.GetValueOrDefault();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
        }

        public void OnPointerUp(PointerEventData eventData)
        {
        }

        #endregion
}
