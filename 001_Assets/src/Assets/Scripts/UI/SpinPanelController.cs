/*
 * Drives the panel for auto-spin settings on the selected jig elements. Whenever the panel is
 * enabled, or the selection or stage changes, it first resets every switch and hides the controls.
 * It then rebuilds the display from the current stage's saved spin data for the selected elements.
 * User edits to the master switch, the axis switches, the slider or the text field all go through
 * SpinElements. SpinElements applies one axis and speed to every selected element and broadcasts
 * an effect-changed event. Disabling the panel unsubscribes and clears every spin preview.
 */
using System.Collections.Generic;
using QuanoRen.Analytics;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using QuanoRen.UI;

public class SpinPanelController : JigResizingPanel
{
	#region Classes
	#endregion

	#region Event Methods
	/// <summary>
	/// The UI is rebuilt before the event subscriptions are added, so the panel reflects the
	/// selection that exists at the moment it opens.
	/// </summary>
	void OnEnable()
	{
		base.OnEnable();
		ResetUIThenCheckSpin();
		EventManager.StartListening(Events.ElementSelected, OnElementSelected);
		EventManager.StartListening(Events.ElementUnSelected, OnElementUnselected);
		EventManager.StartListening(Events.StageChanged, OnStageChanged);
		_spinSpeedInputField.onEndEdit.AddListener(OnSpeedInputFieldEndEdit);
	}

    void OnDisable()
    {
	    base.OnDisable();
	    EventManager.StopListening(Events.ElementSelected, OnElementSelected);
	    EventManager.StopListening(Events.ElementUnSelected, OnElementUnselected);
	    EventManager.StopListening(Events.StageChanged, OnStageChanged);
	    _spinSpeedInputField.onEndEdit.RemoveListener(OnSpeedInputFieldEndEdit);
	    
	    // Previews are cleared before the UI reset, so selected elements stop previewing once the
	    // panel closes.
	    ResetSpinEffect();
	    ResetUIState();
    }

    void OnElementSelected(object target, object data)
    {
	    ResetUIThenCheckSpin();
    }

    void OnElementUnselected(object target, object data)
    {
	    ResetUIThenCheckSpin();
    }

    void OnStageChanged(object target, object data)
    {
	    ResetUIThenCheckSpin();
    }
    #endregion

    #region State Methods

    /// <summary>
    /// The reset must come first, because CheckForExistingSpin only ever turns switches on and
    /// never turns them off.
    /// </summary>
    private void ResetUIThenCheckSpin()
    {
	    ResetUIState();
	    CheckForExistingSpin();
    }
    private void ResetUIState()
    {
	    _spinSwitch.SetIsOn(false, doTransition: false);
	    _xSwitch.SetIsOn(false, doTransition: false);
	    _ySwitch.SetIsOn(false, doTransition: false);
	    _zSwitch.SetIsOn(false, doTransition: false);
	    
	    ShowUI(false);
	    ResetStatusMessage();
    }

    private void ResetStatusMessage()
    {
	    _statusText.text = "";
	    _statusText.gameObject.SetActive(false);
    }

    private void ResetSpinEffect()
    {
	    // Returns quietly when no SelectionManager instance exists.
	    if(SelectionManager.Instance == null)
		    return;
	    
	    var _selectedElements = SelectionManager.Instance.SelectedJigElements;

	    var _count = _selectedElements.Count;
	    for (int _i = 0; _i < _count; _i++)
	    {
		    var _element = _selectedElements[_i];
            if (_element.IsPreviewingSpin)
                _element.IsPreviewingSpin = false;
        }	    
    }

    private void CheckForExistingSpin()
    {
	    Debug.LogFormat("[SpinPanelController] - Check for existing spin");
	    // The loop combines every selected element's stage data into one display. The axis
	    // switches end up as the union of all spinning axes. The speed field and slider show the
	    // last spinning element's speed. A status message is flagged when the axes differ, or once
	    // a nonzero speed has already been recorded.
	    int _spunObjectCount = 0;
	    Vector3 _spinAxis = Vector3.zero;
	    float _speed = 0f;
	    bool _isStatusMessageRequired = false;
	    bool _isRequiredForChildScale = false;
	    
	    var _selectedElements = SelectionManager.Instance.SelectedJigElements;
	    for (int _i = 0, _count = _selectedElements.Count; _i < _count; _i++)
	    {
		    var _element = _selectedElements[_i];  
		    
		    var _stageElementData = StageManager.Instance.GetElementDataForCurrentStage(_selectedElements[_i].gameObject);
		    // Elements with no data for the current stage, or without auto-spin on it, leave the
		    // switches untouched.
		    if (_stageElementData != null && _stageElementData.AutoSpinOnThisStage)
		    {
			    _spunObjectCount++;

			    var _axis = _stageElementData.AutoSpinAxis;
			    if (_spunObjectCount == 1)
			    {
				    _spinAxis = _axis;
			    }
			    else if (_spinAxis != _axis)
			    {
				    _isStatusMessageRequired = true;
			    }

			    // Only a positive component turns its switch on. SetIsOn is called with its
			    // defaults, so no value-changed event fires and no transition plays.
			    if(_axis.x > 0)
				    _xSwitch.SetIsOn(true);
			    if(_axis.y > 0)
					    _ySwitch.SetIsOn(true);
			    if(_axis.z > 0)
					    _zSwitch.SetIsOn(true);

			    _spinSpeedInputField.SetTextWithoutNotify(_stageElementData.AutoSpinSpeed.ToString());
			    _spinSpeedSlider.Set(_stageElementData.AutoSpinSpeed);

			    // For example, with two spinning elements at speeds 50 and 50, the first sets
			    // _speed to 50 and the second flags the message.
			    if (_speed == 0)
			    {
				    _speed = _stageElementData.AutoSpinSpeed;
			    }
			    else
			    {
				    _isStatusMessageRequired = true;
			    }
			    
			    _spinSwitch.SetIsOn(true);
			    ShowUI(true);
		    }
		    // Every selected element is marked as previewing, whether or not it spins on this
		    // stage.
		    _element.IsPreviewingSpin = true;
		    
		    // The child search stops at the first spinning descendant. It also runs only until any
		    // one element has found one. GetComponentsInChildren includes the element itself, so
		    // the inequality check excludes it.
		    if (_element.IsInnerParent() && !_isRequiredForChildScale)
		    {
			    var _children = _element.GetComponentsInChildren<JigElement>();
			    foreach (var _child in _children)
			    {
				    if(_element != _child && _child.IsSpinning)
				    {
					    _isRequiredForChildScale = true;
					    break;
				    }
			    }
		    }
	    }

	    if (_isStatusMessageRequired)
	    {
		    _statusText.text = _multipleSpinSettingsMessage;
	    }
	    
	    // When both messages apply, they are joined by a newline, with the multiple-spins message
	    // first.
	    if (_isRequiredForChildScale)
	    {
		    if (_isStatusMessageRequired)
			    _statusText.text += "\n";
		    
		    _statusText.text += _childIsSpinningMessage;
	    }

	    _statusText.gameObject.SetActive(_isStatusMessageRequired || _isRequiredForChildScale);
    }

    #endregion

    #region UI Methods

    /// <summary>
    /// Turning the switch on applies the default speed and axes straight away. Turning it off
    /// cancels auto-spin on all selected elements. Both paths also show or hide the extra controls
    /// and log the toggle to analytics.
    /// </summary>
    public void OnToggleSpinSwitch(bool value)
    {
	    if (value)
	    {
		    SetDefaultSpinSettings();
	    }
	    else {
		    SpinToggleOff();
	    }
	    
	    ShowUI(value);
	    
	    JigAnalytics.LogElementSpinToggled(value);
    }

    void ShowUI(bool state)
    {
	    for (int _i = 0, _count = _UItoHide.Count; _i < _count; _i++)
	    {
		    _UItoHide[_i].SetActive(state);
	    }
    }

    void SetDefaultSpinSettings()
    {
	    // The text is set without notification, so OnSpeedInputFieldChanged does not fire a second
	    // SpinElements call.
	    _spinSpeedInputField.SetTextWithoutNotify(_defaultSpeed.ToString());
	    _spinSpeedSlider.Set(_defaultSpeed);
	    _xSwitch.SetIsOn(_defaultToggleX);
	    _ySwitch.SetIsOn(_defaultToggleY);
	    _zSwitch.SetIsOn(_defaultToggleZ);
	    SpinElements(_defaultSpeed);
    }

    public void OnSpeedSliderValueChanged(float value)
    {
	    _spinSpeedInputField.SetTextWithoutNotify(value.ToString());
	    SpinElements(value);
    }

    public void OnSpeedInputFieldChanged(string input)
    {
	    float _value = 0f;
	    // Empty or whitespace input is treated as speed 0. Text that fails to parse is ignored, so
	    // the elements keep their current speed.
	    if (!string.IsNullOrWhiteSpace(input) && !StringExtensions.TryParseFloatInput(input, out _value))
		    return;

	    // Out-of-range values are clamped and written back as a whole number. For example, 12000
	    // with the default limit of 9999 becomes "9999".
	    if (_value > _maxSpeed || _value < -_maxSpeed)
	    {
		    _value = Mathf.Clamp(_value, -_maxSpeed, _maxSpeed);
		    _spinSpeedInputField.SetTextWithoutNotify(_value.ToString("0"));
	    }
	    _spinSpeedSlider.Set(_value);
	    SpinElements(_value);
    }

    private void OnSpeedInputFieldEndEdit(string input)
    {
	    // Acts only when editing ends on text that cannot be parsed. In that case it restores the
	    // first selected element's saved stage speed.
	    if (string.IsNullOrWhiteSpace(input) || StringExtensions.TryParseFloatInput(input, out float _value))
		    return;
	    
	    var _selectedElements = SelectionManager.Instance.SelectedJigElements;
	    if (_selectedElements.Count == 0)
		    return;
	    var _data = StageManager.Instance.GetElementDataForCurrentStage(_selectedElements[0].gameObject);
	    if(_data != null)
		    _spinSpeedInputField.SetTextWithoutNotify(_data.AutoSpinSpeed.ToString());
    }

    public void OnSpinAxisSwitchChanged (bool value)
    {
	    SpinElements(_spinSpeedSlider.value);
    }

    void SpinElements(float speed)
    {
	    ResetStatusMessage();
	    
	    // Each axis component is 1 or 0 according to its switch. For example, X and Z on gives (1,
	    // 0, 1).
	    Vector3 _axis = new Vector3(_xSwitch.IsOn?1:0, _ySwitch.IsOn?1:0, _zSwitch.IsOn?1:0);
	    
		foreach (var _element in SelectionManager.Instance.SelectedJigElements)
		{
			// An element whose current axis differs has its spin effect reset before the new axis
			// and speed are applied.
			if (_element.SpinAxis != _axis)
			{
				_element.ResetSpinEffect();
			}
			
			_element.SetAutoSpin(_axis, speed);
		}

		// Every change triggers the effect-changed event, whether speed or axis.
		EventManager.TriggerEvent("EffectChangedOnJig", null, null);
    }

    void SpinToggleOff()
    {
	    foreach (var _element in SelectionManager.Instance.SelectedJigElements)
	    {
		    _element.CancelAutoSpin();
	    }
	    
	    EventManager.TriggerEvent("EffectChangedOnJig", null, null);
    }


    #endregion

    #region Public Methods

    public void Show()
    {
	    gameObject.SetActive(true);
    }
    public void Hide()
    {
    }

    #endregion

    #region Fields & Properties

    #region Editor Fields
    /// <summary>
    /// These objects are shown and hidden together by ShowUI whenever the master spin switch
    /// changes.
    /// </summary>
    [SerializeField] List<GameObject> _UItoHide = new List<GameObject>();
    
    [Header("Spin Setup")]
    [SerializeField] Switch _spinSwitch;
    [SerializeField] QuanoRen.UI.JigUIInputField _spinSpeedInputField;
    [SerializeField] JigCentreSlider _spinSpeedSlider;

    [Header("Spin Settings")]
    [SerializeField] float _defaultSpeed = 100f;
    [SerializeField] bool _defaultToggleX = true;
    /// <summary>
    /// Speeds are limited to the range from −_maxSpeed to +_maxSpeed, so negative values are
    /// allowed.
    /// </summary>
    [SerializeField] float _maxSpeed = 9999f;

    [Header("Axis Switches")]
    [SerializeField] Switch _xSwitch;
    [SerializeField] Switch _ySwitch;
    [SerializeField] Switch _zSwitch;

    [Header("Messages")]
    [SerializeField] private string _multipleSpinSettingsMessage = "Multiple spins selected! Changes will apply to all";
    [SerializeField] private string _childIsSpinningMessage = "Child element has spin enabled, this is not previewed selecting the parent";

    [Header("UI Setup")]
    [SerializeField] private TextMeshProUGUI _statusText;
    [SerializeField] private bool _defaultToggleY;
    [SerializeField] private bool _defaultToggleZ;

    #endregion

    #endregion
}
