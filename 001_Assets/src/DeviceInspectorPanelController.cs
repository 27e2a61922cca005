/*
 * Builds a runtime tuning panel. When Start runs, which is the first time the panel object is
 * active, it scans the active MonoBehaviours for public instance fields tagged with
 * DeviceInspectorAttribute and adds one control per field under the content transform.
 * ProcessAttributeType picks the control from the field's type: a slider with a linked input field
 * for numbers, a toggle for bool, and a dropdown for enums. Each control's listeners write
 * straight back into the field through reflection, so edits act on the live component. Toggle and
 * OnHideButtonClicked show and hide the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using QuanoRen.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class DeviceInspectorPanelController : MonoBehaviour
{
    [Header("References to UI prefabs.")]
    [SerializeField] private Transform _contentPanelTransform;
    [SerializeField] private GameObject _togglePrefab;
    [SerializeField] private GameObject _sliderPrefab;
    [SerializeField] private GameObject _dropdownPrefab;

    /// <summary>
    /// This reads only this object's own active flag, so it stays true even while a parent is
    /// inactive.
    /// </summary>
    public bool IsPanelOn => gameObject.activeSelf;
    
    private void Start()
    {
        // The scan runs once, so components created or activated later get no controls.
        MonoBehaviour[] monos = Object.FindObjectsOfType<MonoBehaviour>();

        foreach (MonoBehaviour mono in monos)
        {
            // Only public instance fields are found; private [SerializeField] fields and static
            // fields are skipped even when tagged.
            FieldInfo[] fields = mono.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
            foreach (FieldInfo field in fields)
            {
                if (Attribute.GetCustomAttribute(field, typeof(DeviceInspectorAttribute)) is DeviceInspectorAttribute attribute)
                {
                    Debug.Log(field.Name);
                    
                    ProcessAttributeType(field, mono, attribute);
                }
            }
        }
        
    }

    public void Toggle()
    {
        gameObject.SetActive(!gameObject.activeSelf);
    }

    private void ProcessAttributeType(FieldInfo field, object monobehaviourInstance, DeviceInspectorAttribute attribute)
    {
        // A field whose type matches no branch, such as string, gets no control and logs nothing.
        if (field.FieldType.Equals(typeof(int)))
        {
            CreateSlider(field, monobehaviourInstance, true, attribute);
        }
        else if (field.FieldType.Equals(typeof(decimal)))
        {
            CreateSlider(field, monobehaviourInstance, false, attribute);
        }
        else if (field.FieldType.Equals(typeof(float)))
        {
            CreateSlider(field, monobehaviourInstance, false, attribute);
        }
        else if (field.FieldType.Equals(typeof(bool)))
        {
            CreateCheckBox(field, monobehaviourInstance, attribute);
        }
        else if(field.FieldType.IsEnum)
        {
            CreateDropdown(field, monobehaviourInstance, attribute);
        }
    }

    /// <summary>
    /// wholeNumbers makes the slider snap to integers, and its range comes from the attribute, so
    /// an int field left at the default range can only be 0 or 1.
    /// </summary>
    private void CreateSlider(FieldInfo field, object monobehaviourInstance, bool wholeNumbers, DeviceInspectorAttribute attribute)
    {
        GameObject sliderGameObject = Instantiate(_sliderPrefab);
        Slider slider = sliderGameObject.GetComponent<Slider>();
        TMP_InputField inputField = sliderGameObject.GetComponentInChildren<TMP_InputField>();
        slider.wholeNumbers = wholeNumbers;

        // SetParent keeps the world transform by default, so the local scale is reset afterwards
        // to undo the parent's scaling.
        sliderGameObject.transform.SetParent(_contentPanelTransform);
        sliderGameObject.transform.localScale = Vector3.one;

        slider.minValue = attribute.Min;
        slider.maxValue = attribute.Max;

        sliderGameObject.GetComponentInChildren<TextMeshProUGUI>().text = field.Name;
        
        // The slider prefab must carry DeviceInspectorUI, whose InputField the slider listeners
        // below update.
        DeviceInspectorUI deviceUI = sliderGameObject.GetComponent<DeviceInspectorUI>();

        // When editing ends, the text is replaced by the field's actual value, so clamped input is
        // shown as stored; for example, typing 15 with Max 10 leaves 10 shown.
        inputField.onEndEdit.AddListener((string value) =>
        {
            inputField.text = field.GetValue(monobehaviourInstance).ToString();
        });

        // The slider and the input field drive each other: moving the slider writes the field and
        // the text, and a text change parses, clamps and writes the field and the slider again.
        if (field.FieldType.Equals(typeof(int)))
        {
            slider.onValueChanged.AddListener((float value) =>
            {
                // The float slider value is truncated when cast, so 3.9 would become 3, although
                // wholeNumbers already keeps it whole.
                field.SetValue(monobehaviourInstance, (int)value);
                deviceUI.InputField.text = value.ToString();
            });

            inputField.onValueChanged.AddListener(value =>
            {
                // Text that fails to parse leaves the field and the slider as they are.
                if (value.TryParseFloatInput(out float result))
                {
                    // Typed values are clamped to the attribute's range before being stored,
                    // matching the slider's own limits.
                    result = Mathf.Clamp(result, attribute.Min, attribute.Max);
                    field.SetValue(monobehaviourInstance, (int)result);
                    slider.value = (int)result;
                }
            });
            
            // Because this runs after the listeners are attached, setting the slider here can run
            // them and fill the input field with the current value.
            var fieldVal = field.GetValue(monobehaviourInstance).ToString();
            if (int.TryParse(fieldVal, out int val))
            {
                slider.value = val;
            }
        }
        else if (field.FieldType.Equals(typeof(float)))
        {
            slider.onValueChanged.AddListener((float value) =>
            {
                field.SetValue(monobehaviourInstance, value);
                deviceUI.InputField.text = value.ToString();
            });

            inputField.onValueChanged.AddListener(value =>
            {
                if (value.TryParseFloatInput(out float result))
                {
                    result = Mathf.Clamp(result, attribute.Min, attribute.Max);
                    field.SetValue(monobehaviourInstance, result);
                    slider.value = result;
                }
            });
            
            object fieldVal = field.GetValue(monobehaviourInstance);
            if (fieldVal is float val)
            {
                slider.value = val;
            }
        }
        else
        {
            Debug.LogError("CreateSlider received a type that is not supported!");
        }
    }

    private void CreateCheckBox(FieldInfo field, object monobehaviourInstance, DeviceInspectorAttribute attribute)
    {
        GameObject toggleGameObject = Instantiate(_togglePrefab);

        // The local scale is set again after SetParent, because reparenting keeps the world scale
        // and changes the local one.
        toggleGameObject.transform.localScale = Vector3.one;
        toggleGameObject.transform.SetParent(_contentPanelTransform);
        toggleGameObject.transform.localScale = Vector3.one;

        Toggle toggle = toggleGameObject.GetComponent<Toggle>();
        // The initial state is assigned before the listener is added, so it does not write back
        // into the field.
        toggle.isOn = (bool)field.GetValue(monobehaviourInstance);

        toggleGameObject.GetComponentInChildren<TextMeshProUGUI>().text = field.Name;

        toggle.onValueChanged.AddListener((bool value) => field.SetValue(monobehaviourInstance, value));
    }

    /// <summary>
    /// Called by the panel's hide button; it also turns off the options switch so the switch
    /// matches the now-hidden panel.
    /// </summary>
    public void OnHideButtonClicked()
    {
        Toggle();
        UIController.HomePanelController.AppOptionsPanelController.DeviceInspectorSwitch.SetIsOn(false);
    }

    private void CreateDropdown(FieldInfo field, object monobehaviourInstance, DeviceInspectorAttribute attribute)
    {
        GameObject dropdownGameObject = Instantiate(_dropdownPrefab);
        
        dropdownGameObject.transform.localScale = Vector3.one;
        dropdownGameObject.transform.SetParent(_contentPanelTransform);
        dropdownGameObject.transform.localScale = Vector3.one;

        TMP_Dropdown dropdown = dropdownGameObject.GetComponentInChildren<TMP_Dropdown>();

        List<string> dropdownMenuOptions = field.FieldType.GetEnumNames().ToList();
        
        dropdown.ClearOptions();
        dropdown.AddOptions(dropdownMenuOptions);

        // The options are the enum names in declaration order, and the index is the enum's integer
        // value, so they line up only for enums numbered 0, 1, 2… in order; for example, a value
        // of 1 selects the second name.
        dropdown.value = (int)field.GetValue(monobehaviourInstance);

        dropdownGameObject.GetComponent<DeviceInspectorUI>().Label.text = field.Name;
        // The label is reached through DeviceInspectorUI, so the dropdown prefab must carry that
        // component on its root.
        dropdown.onValueChanged.AddListener((int value) => field.SetValue(monobehaviourInstance, value));
    }
}
