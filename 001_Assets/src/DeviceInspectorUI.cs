/*
 * Exposes the label and input field of an inspector control prefab so the panel controller can
 * reach them directly.
 */
using TMPro;
using UnityEngine;

public class DeviceInspectorUI : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI _label;
    [SerializeField] private TMP_InputField _inputField;

    public TextMeshProUGUI Label => _label;
    public TMP_InputField InputField => _inputField;

}
