/*
 * Shows and edits the local position, rotation and scale of the currently selected elements, and
 * hosts copy/paste and snapping controls for them. Each frame, Update reads the selection's
 * transforms and writes formatted text into the input fields; with several elements selected, any
 * component whose formatted values differ is shown as the mismatch indicator. Edits flow the other
 * way: the value-changed handlers parse the typed text and write that single component into every
 * selected element's transform. InitPanel runs on enable and on selection or stage events; it
 * re-reads the selection list from SelectionManager and decides which controls are visible and
 * interactable. Snap controller events subscribed in Awake drive the snap toggles and the
 * notification banner.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using QuanoRen.Core;
using QuanoRen.Analytics;

namespace QuanoRen.UI
{
    public class AdvancedTransformPanelController : MonoBehaviour
    {
        /// <summary>
        /// Its interactable flag is set in InitPanel from AccountManager.IsPropertyPanelAllowed, so
        /// every control under the group is locked together.
        /// </summary>
        [SerializeField] private CanvasGroup _canvasGroup;

        /// <summary>
        /// Shown only when the selection supports pivot editing, and clickable only when exactly
        /// one element is selected.
        /// </summary>
        [SerializeField] private Button _modifyPivotButton;
        /// <summary>
        /// Enabled whenever the selection count is not exactly one.
        /// </summary>
        [SerializeField] private Tooltip _modifyPivotTooltip;

        [Header("Position")]
        [SerializeField] private HighlightedInputField _xPositionInputfield;
        [SerializeField] private HighlightedInputField _yPositionInputfield;
        [SerializeField] private HighlightedInputField _zPositionInputfield;
        [Space]
        [SerializeField] private SimpleButton _positionCopyButton;
        [SerializeField] private SimpleButton _positionPasteButton;

        [Header("Rotation")]
        [SerializeField] private HighlightedInputField _xRotationInputfield;
        [SerializeField] private HighlightedInputField _yRotationInputfield;
        [SerializeField] private HighlightedInputField _zRotationInputfield;
        [Space]
        [SerializeField] private SimpleButton _rotationCopyButton;
        [SerializeField] private SimpleButton _rotationPasteButton;

        [Header("Scale")]
        [SerializeField] private HighlightedInputField _xScaleInputfield;
        [SerializeField] private HighlightedInputField _yScaleInputfield;
        [SerializeField] private HighlightedInputField _zScaleInputfield;
        [Space]
        [SerializeField] private JigToggleButtons _scaleUniformToggle;
        [SerializeField] private SimpleButton _scaleCopyButton;
        [SerializeField] private SimpleButton _scalePasteButton;

        [Space]
        [Header("Snapping")]
        [SerializeField] private SimpleToggleV2 _snapToFaceToggle;
        [SerializeField] private Tooltip _snapToFaceTooltip;
        [SerializeField] private SimpleToggleV2 _snapToVertexToggle;
        [SerializeField] private Tooltip _snapToVertexTooltip;
        [SerializeField] private SimpleButton _snapToFloorButton;
        /// <summary>
        /// Hidden while the snap notification banner is visible, so the two take the same space in
        /// turn.
        /// </summary>
        [SerializeField] private GameObject _positionContent;
        [SerializeField] private NotificationBannerStepController _snapNotificationBanner;

        /// <summary>
        /// Shows up to three decimals and drops trailing zeros, e.g. 1.23456 shows as "1.235" and
        /// 2.5 as "2.5". The same formats also define equality between multiple selected elements.
        /// </summary>
        private const string POSITION_STRING_FORMAT = "0.###";
        /// <summary>
        /// The degree sign is a literal suffix, e.g. 90 shows as "90°"; the rotation handlers trim
        /// it before parsing.
        /// </summary>
        private const string ROTATION_STRING_FORMAT = "0.##°";
        /// <summary>
        /// The % specifier multiplies by 100, so a scale of 1.25 shows as "125%". This is why the
        /// scale handlers divide parsed input by 100.
        /// </summary>
        private const string SCALE_STRING_FORMAT = "0.#%";

        /// <summary>
        /// Written into a field when the selected elements disagree on that component.
        /// </summary>
        private const string MISMATCH_VALUE_INDICATOR = "-";

        /// <summary>
        /// Null until InitPanel first runs; HasNoSelection guards every handler that reads it.
        /// </summary>
        private List<JigElement> _selectedJigElements;
        /// <summary>
        /// Collected once in Awake, in hierarchy order, and used only for Tab cycling.
        /// </summary>
        private List<GameObject> _allInputfields;

        private bool HasNoSelection => _selectedJigElements is null || _selectedJigElements.Count == 0;

        private void Awake()
        {
            // GetComponentsInChildren skips inactive children by default, so fields inactive at
            // Awake are left out of the Tab order.
            _allInputfields = GetComponentsInChildren<HighlightedInputField>().Select(x => x.gameObject).ToList();

            // Subscribed once in Awake rather than in OnEnable, so these handlers stay attached
            // across disable and enable cycles.
            SnapController snapController = JigSingleton<GameManager>.Instance.SnapController;
            // The lambdas turn the parameterless start events into a call with the matching snap
            // mode.
            snapController.OnStartedSnapObjectToFace += () => ShowSnapUI(SnapController.SnapMode.ObjectToFace);
            snapController.OnStartedSnapObjectToVertex += () => ShowSnapUI(SnapController.SnapMode.ObjectToVertex);
            snapController.OnPlacedFirstSnapPoint += ProgressSnapUI;
            snapController.OnPlacedSecondSnapPoint += ProgressSnapUI;
            snapController.OnEndedSnapping += HideSnapUI;
            snapController.OnSnapAllowed += OnSnapAllowed;
            snapController.OnSnapDisabled += OnSnapDisabled;
        }


        private void Update()
        {
            if (HasNoSelection) return;

            // Tab moves focus to the next panel field, wrapping from the last to the first. With
            // nine fields, index 8 becomes 9 and wraps to 0. If focus is not on one of these
            // fields, IndexOf returns -1 and nothing happens.
            if (Input.GetKeyDown(KeyCode.Tab) && _allInputfields != null)
            {
                var currentSelectionIndex = _allInputfields.IndexOf(EventSystem.current.currentSelectedGameObject);
                if (currentSelectionIndex >= 0)
                {
                    currentSelectionIndex++;
                    if (currentSelectionIndex >= _allInputfields.Count)
                    {
                        currentSelectionIndex = 0;
                    }
                    _allInputfields[currentSelectionIndex].GetComponent<HighlightedInputField>().Select();
                }
            }

            // The fields are refreshed every frame, so transform changes made elsewhere, such as
            // by gizmos or snapping, appear without any event.
            var selectedJigElementsCount = _selectedJigElements.Count;
            if (selectedJigElementsCount == 1)
            {
                //Position
                var element = _selectedJigElements[0];
                // Local values are relative to the element's parent.
                var position = element.transform.localPosition;
                _positionCopyButton.interactable = true;
                UpdateInputfield(_xPositionInputfield, position.x.ToString(POSITION_STRING_FORMAT));
                UpdateInputfield(_yPositionInputfield, position.y.ToString(POSITION_STRING_FORMAT));
                UpdateInputfield(_zPositionInputfield, position.z.ToString(POSITION_STRING_FORMAT));

                //Rotation
                var rotation = element.transform.localEulerAngles;
                _rotationCopyButton.interactable = true;
                UpdateInputfield(_xRotationInputfield, rotation.x.ToString(ROTATION_STRING_FORMAT));
                UpdateInputfield(_yRotationInputfield, rotation.y.ToString(ROTATION_STRING_FORMAT));
                UpdateInputfield(_zRotationInputfield, rotation.z.ToString(ROTATION_STRING_FORMAT));

                //Scale
                var scale = GetElementScale(element);
                _scaleCopyButton.interactable = true;
                UpdateInputfield(_xScaleInputfield, scale.x.ToString(SCALE_STRING_FORMAT));
                UpdateInputfield(_yScaleInputfield, scale.y.ToString(SCALE_STRING_FORMAT));
                UpdateInputfield(_zScaleInputfield, scale.z.ToString(SCALE_STRING_FORMAT));
            }
            else if (selectedJigElementsCount > 1)
            {
                // Every other element is compared against the first; the first element's values
                // are shown wherever all of them agree.
                var firstElement = _selectedJigElements[0];
                var xPosIsSame = true;
                var yPosIsSame = true;
                var zPosIsSame = true;
                var xRotIsSame = true;
                var yRotIsSame = true;
                var zRotIsSame = true;
                var xScaleIsSame = true;
                var yScaleIsSame = true;
                var zScaleIsSame = true;

                var firstPosition = firstElement.transform.localPosition;
                var firstRotation = firstElement.transform.localEulerAngles;
                var firstScale = GetElementScale(firstElement);
                for (var i = 1; i < selectedJigElementsCount; i++)
                {
                    var nextElement = _selectedJigElements[i];
                    var nextPosition = nextElement.transform.localPosition;
                    var nextRotation = nextElement.transform.localEulerAngles;
                    var nextScale = GetElementScale(_selectedJigElements[i]);

                    // Comparison uses the formatted strings, so differences below display
                    // precision count as a match; 1.0001 and 1.0004 both format as "1".
                    CheckVectorsForMatch(nextPosition, firstPosition, POSITION_STRING_FORMAT, ref xPosIsSame, ref yPosIsSame, ref zPosIsSame);
                    CheckVectorsForMatch(nextRotation, firstRotation, ROTATION_STRING_FORMAT, ref xRotIsSame, ref yRotIsSame, ref zRotIsSame);
                    CheckVectorsForMatch(nextScale, firstScale, SCALE_STRING_FORMAT, ref xScaleIsSame, ref yScaleIsSame, ref zScaleIsSame);
                }

                //Position
                _positionCopyButton.interactable = xPosIsSame && yPosIsSame && zPosIsSame;
                UpdateInputfield(_xPositionInputfield, xPosIsSame ? firstPosition.x.ToString(POSITION_STRING_FORMAT) : MISMATCH_VALUE_INDICATOR);
                UpdateInputfield(_yPositionInputfield, yPosIsSame ? firstPosition.y.ToString(POSITION_STRING_FORMAT) : MISMATCH_VALUE_INDICATOR);
                UpdateInputfield(_zPositionInputfield, zPosIsSame ? firstPosition.z.ToString(POSITION_STRING_FORMAT) : MISMATCH_VALUE_INDICATOR);

                //Rotation
                _rotationCopyButton.interactable = xRotIsSame && yRotIsSame && zRotIsSame;
                UpdateInputfield(_xRotationInputfield, xRotIsSame ? firstRotation.x.ToString(ROTATION_STRING_FORMAT) : MISMATCH_VALUE_INDICATOR);
                UpdateInputfield(_yRotationInputfield, yRotIsSame ? firstRotation.y.ToString(ROTATION_STRING_FORMAT) : MISMATCH_VALUE_INDICATOR);
                UpdateInputfield(_zRotationInputfield, zRotIsSame ? firstRotation.z.ToString(ROTATION_STRING_FORMAT) : MISMATCH_VALUE_INDICATOR);

                //Scale
                _scaleCopyButton.interactable = xScaleIsSame && yScaleIsSame && zScaleIsSame;
                UpdateInputfield(_xScaleInputfield, xScaleIsSame ? firstScale.x.ToString(SCALE_STRING_FORMAT) : MISMATCH_VALUE_INDICATOR);
                UpdateInputfield(_yScaleInputfield, yScaleIsSame ? firstScale.y.ToString(SCALE_STRING_FORMAT) : MISMATCH_VALUE_INDICATOR);
                UpdateInputfield(_zScaleInputfield, zScaleIsSame ? firstScale.z.ToString(SCALE_STRING_FORMAT) : MISMATCH_VALUE_INDICATOR);
            }
        }

        /// <summary>
        /// A non-null model with IsTrueScale false has its local scale divided by
        /// LegacyGlobalScale. A null model makes the comparison null == false, which is false, so
        /// the raw scale is returned. With a factor of 2, a localScale of 4 would display as 200%.
        /// </summary>
        private Vector3 GetElementScale(JigElement element)
        {
            if (element.GetJigModel()?.IsTrueScale == false)
            {
                return element.transform.localScale / GlobalSettings.LegacyGlobalScale;
            }

            return element.transform.localScale;
        }

        /// <summary>
        /// Each flag is checked only while still true, so across the loop in Update a component
        /// that mismatched once stays false without being compared again.
        /// </summary>
        private void CheckVectorsForMatch(Vector3 a, Vector3 b, string format, ref bool xMatches, ref bool yMatches, ref bool zMatches)
        {
            if (xMatches)
            {
                xMatches = CheckFloatsMatch(a.x, b.x, format);
            }
            if (yMatches)
            {
                yMatches = CheckFloatsMatch(a.y, b.y, format);
            }
            if (zMatches)
            {
                zMatches = CheckFloatsMatch(a.z, b.z, format);
            }
        }

        /// <summary>
        /// Both values are formatted with the same current culture, so the comparison stays
        /// consistent even where the decimal separator differs.
        /// </summary>
        private bool CheckFloatsMatch(float a, float b, string format)
        {
            return a.ToString(format) == b.ToString(format);
        }

        /// <summary>
        /// A focused field is skipped so the per-frame refresh does not overwrite text the user is
        /// typing. SetTextWithoutNotify keeps the refresh from firing the value-changed handlers,
        /// which would write back into the transforms.
        /// </summary>
        private void UpdateInputfield(HighlightedInputField inputfield, string value)
        {
            if (!inputfield.isFocused)
            {
                inputfield.SetTextWithoutNotify(value);
            }
        }

        private void InitPanel()
        {
            // Update and the handlers read this reference on every use, so its Count is checked
            // again each time.
            _selectedJigElements = JigSingleton<SelectionManager>.Instance.SelectedJigElements;
            _canvasGroup.interactable = JigSingleton<AccountManager>.Instance.IsPropertyPanelAllowed;
            _scaleUniformToggle.IsInteractable = JigSingleton<AccountManager>.Instance.IsPropertyPanelAllowed;

            // The count for the pivot button comes from SelectionManager.SelectionCount rather
            // than from the list.
            int selectionCount = JigSingleton<SelectionManager>.Instance.SelectionCount;
            var pivotSupported = JigSingleton<SelectionManager>.Instance.SelectionSupportsPivotEditing;
            _modifyPivotButton.gameObject.SetActive(pivotSupported);
            _modifyPivotButton.interactable = pivotSupported && selectionCount == 1;
            _modifyPivotTooltip.enabled = selectionCount != 1;

            var snappingSupported = JigSingleton<SelectionManager>.Instance.SelectionSupportsSnapping;
            _snapToFaceToggle.gameObject.SetActive(snappingSupported);
            _snapToVertexToggle.gameObject.SetActive(snappingSupported);
            _snapToFloorButton.gameObject.SetActive(snappingSupported);

            var copyPasteSupported = JigSingleton<SelectionManager>.Instance.SelectionSupportsTransformCopyPaste;
            _positionCopyButton.gameObject.SetActive(copyPasteSupported);
            _positionPasteButton.gameObject.SetActive(copyPasteSupported);
            _rotationCopyButton.gameObject.SetActive(copyPasteSupported);
            _rotationPasteButton.gameObject.SetActive(copyPasteSupported);
            _scaleCopyButton.gameObject.SetActive(copyPasteSupported);
            _scalePasteButton.gameObject.SetActive(copyPasteSupported);

            // Any snap in progress is stopped whenever the panel is enabled or the selection or
            // stage changes.
            if (JigSingleton<GameManager>.Instance.IsSnapping)
            {
                JigSingleton<GameManager>.Instance.StopSnapping();
            }
        }

        #region Position input
        /// <summary>
        /// Runs on each text change. An empty field is treated as "0", so clearing it moves the
        /// selection to 0 on X. If parsing fails nothing is written. The parsed X is applied to
        /// every selected element while each keeps its own Y and Z.
        /// </summary>
        public void OnXPosInputfieldValueChanged(string value)
        {
            if (HasNoSelection) return;

            if (value.IsNullOrEmpty())
            {
                value = "0";
            }

            if (value.TryParseFloatInput(out float num))
            {
                for (int i = 0; i < _selectedJigElements.Count; i++)
                {
                    JigElement element = _selectedJigElements[i];

                    // transform.localPosition returns a copy of the struct, so a whole new vector
                    // has to be assigned for the change to take effect.
                    Vector3 newPosition = new Vector3(num, element.transform.localPosition.y, element.transform.localPosition.z);
                    element.transform.localPosition = newPosition;
                }
            }
        }

        /// <summary>
        /// Same as the X handler, but writes only the Y component.
        /// </summary>
        public void OnYPosInputfieldValueChanged(string value)
        {
            if (HasNoSelection) return;

            if (value.IsNullOrEmpty())
            {
                value = "0";
            }

            if (value.TryParseFloatInput(out float num))
            {
                for (int i = 0; i < _selectedJigElements.Count; i++)
                {
                    JigElement element = _selectedJigElements[i];

                    Vector3 newPosition = new Vector3(element.transform.localPosition.x, num, element.transform.localPosition.z);
                    element.transform.localPosition = newPosition;
                }
            }
        }

        /// <summary>
        /// Same as the X handler, but writes only the Z component.
        /// </summary>
        public void OnZPosInputfieldValueChanged(string value)
        {
            if (HasNoSelection) return;

            if (value.IsNullOrEmpty())
            {
                value = "0";
            }

            if (value.TryParseFloatInput(out float num))
            {
                for (int i = 0; i < _selectedJigElements.Count; i++)
                {
                    JigElement element = _selectedJigElements[i];

                    Vector3 newPosition = new Vector3(element.transform.localPosition.x, element.transform.localPosition.y, num);
                    element.transform.localPosition = newPosition;
                }
            }
        }

        /// <summary>
        /// The analytics entry records the first element's resulting position to three decimals,
        /// not the text that was typed.
        /// </summary>
        public void OnPositionInputfieldEndEdit(string value)
        {
            if (HasNoSelection) return;

            JigAnalytics.LogElementPropertyModified("Property panel", "Position", _selectedJigElements[0].transform.localPosition.ToString("F3"));
        }

        /// <summary>
        /// ElementManager stores the first element's properties; the three fields are highlighted
        /// as visual feedback.
        /// </summary>
        public void OnCopyPositionButtonClicked()
        {
            if (HasNoSelection) return;

            JigSingleton<ElementManager>.Instance.CopyElementProperties(_selectedJigElements[0]);
            _xPositionInputfield.Highlight(0.3f);
            _yPositionInputfield.Highlight(0.3f);
            _zPositionInputfield.Highlight(0.3f);
            JigAnalytics.LogCopyButtonClicked("Property panel", "Position");
        }

        /// <summary>
        /// No selection guard here, so ElementManager alone decides what the pasted position
        /// applies to.
        /// </summary>
        public void OnPastePositionButtonClicked()
        {
            JigSingleton<ElementManager>.Instance.PasteElementProperties(usePosition: true);
            JigAnalytics.LogPasteButtonClicked("Property panel", "Position");
        }
        #endregion

        #region Rotation input
        /// <summary>
        /// Degree signs are trimmed from both ends, so "45°" parses as 45. An empty field becomes
        /// 0.
        /// </summary>
        public void OnXRotationInputfieldValueChanged(string value)
        {
            if (HasNoSelection) return;

            value = value.Trim('°');

            if (value.IsNullOrEmpty())
            {
                value = "0";
            }

            if (value.TryParseFloatInput(out float num))
            {
                for (int i = 0; i < _selectedJigElements.Count; i++)
                {
                    JigElement element = _selectedJigElements[i];

                    // The other two components are read back from localEulerAngles, which Unity
                    // may report as a different but equivalent Euler triple, so the displayed Y
                    // and Z can change after an X edit.
                    Vector3 newRotation = new Vector3(num, element.transform.localEulerAngles.y, element.transform.localEulerAngles.z);
                    element.transform.localEulerAngles = newRotation;
                }
            }
        }

        /// <summary>
        /// Same as the X rotation handler, but writes only the Y component.
        /// </summary>
        public void OnYRotationInputfieldValueChanged(string value)
        {
            if (HasNoSelection) return;

            value = value.Trim('°');

            if (value.IsNullOrEmpty())
            {
                value = "0";
            }

            if (value.TryParseFloatInput(out float num))
            {
                for (int i = 0; i < _selectedJigElements.Count; i++)
                {
                    JigElement element = _selectedJigElements[i];

                    Vector3 newRotation = new Vector3(element.transform.localEulerAngles.x, num, element.transform.localEulerAngles.z);
                    element.transform.localEulerAngles = newRotation;
                }
            }
        }

        /// <summary>
        /// Same as the X rotation handler, but writes only the Z component.
        /// </summary>
        public void OnZRotationInputfieldValueChanged(string value)
        {
            if (HasNoSelection) return;

            value = value.Trim('°');

            if (value.IsNullOrEmpty())
            {
                value = "0";
            }

            if (value.TryParseFloatInput(out float num))
            {
                for (int i = 0; i < _selectedJigElements.Count; i++)
                {
                    JigElement element = _selectedJigElements[i];

                    Vector3 newRotation = new Vector3(element.transform.localEulerAngles.x, element.transform.localEulerAngles.y, num);
                    element.transform.localEulerAngles = newRotation;
                }
            }
        }

        /// <summary>
        /// Logs the first element's Euler angles to two decimals.
        /// </summary>
        public void OnRotationInputfieldEndEdit(string value)
        {
            if (HasNoSelection) return;

            JigAnalytics.LogElementPropertyModified("Property panel", "Rotation", _selectedJigElements[0].transform.localEulerAngles.ToString("F2"));
        }

        /// <summary>
        /// Copies from the first element just as the position copy does; only the highlighted
        /// fields and the logged property name differ.
        /// </summary>
        public void OnCopyRotationButtonClicked()
        {
            if (HasNoSelection) return;

            JigSingleton<ElementManager>.Instance.CopyElementProperties(_selectedJigElements[0]);
            _xRotationInputfield.Highlight(0.3f);
            _yRotationInputfield.Highlight(0.3f);
            _zRotationInputfield.Highlight(0.3f);
            JigAnalytics.LogCopyButtonClicked("Property panel", "Rotation");
        }

        /// <summary>
        /// No selection guard; ElementManager applies only the rotation from whatever it stored.
        /// </summary>
        public void OnPasteRotationButtonClicked()
        {
            JigSingleton<ElementManager>.Instance.PasteElementProperties(useRotation: true);
            JigAnalytics.LogPasteButtonClicked("Property panel", "Rotation");
        }
        #endregion

        #region Scale input
        /// <summary>
        /// The percent sign is trimmed and an empty field becomes "100", meaning a scale of 1. For
        /// a model with IsTrueScale false the value is first multiplied by LegacyGlobalScale, the
        /// inverse of GetElementScale. Then it is divided by 100: "150%" gives 1.5 on a true-scale
        /// element.
        /// </summary>
        public void OnXScaleInputfieldValueChanged(string value)
        {
            if (HasNoSelection) return;

            value = value.Trim('%');

            if (value.IsNullOrEmpty())
            {
                value = "100";
            }

            if (value.TryParseFloatInput(out float num))
            {
                for (int i = 0; i < _selectedJigElements.Count; i++)
                {
                    JigElement element = _selectedJigElements[i];

                    var scaleAmount = element.GetJigModel()?.IsTrueScale == false
                        ? num * GlobalSettings.LegacyGlobalScale
                        : num;
                    scaleAmount /= 100;
                    // With the uniform toggle off, Y and Z keep their raw localScale values, which
                    // for legacy models already include the legacy factor.
                    Vector3 newScale = new Vector3(scaleAmount, _scaleUniformToggle.IsOn ? scaleAmount : element.transform.localScale.y, _scaleUniformToggle.IsOn ? scaleAmount : element.transform.localScale.z);
                    element.transform.localScale = newScale;
                }
            }
        }

        /// <summary>
        /// Same as the X scale handler, with Y as the edited axis.
        /// </summary>
        public void OnYScaleInputfieldValueChanged(string value)
        {
            if (HasNoSelection) return;

            value = value.Trim('%');

            if (value.IsNullOrEmpty())
            {
                value = "100";
            }

            if (value.TryParseFloatInput(out float num))
            {
                for (int i = 0; i < _selectedJigElements.Count; i++)
                {
                    JigElement element = _selectedJigElements[i];

                    var scaleAmount = element.GetJigModel()?.IsTrueScale == false
                        ? num * GlobalSettings.LegacyGlobalScale
                        : num;
                    scaleAmount /= 100;
                    Vector3 newScale = new Vector3(_scaleUniformToggle.IsOn ? scaleAmount : element.transform.localScale.x, scaleAmount, _scaleUniformToggle.IsOn ? scaleAmount : element.transform.localScale.z);
                    element.transform.localScale = newScale;
                }
            }
        }

        /// <summary>
        /// Same as the X scale handler, with Z as the edited axis.
        /// </summary>
        public void OnZScaleInputfieldValueChanged(string value)
        {
            if (HasNoSelection) return;

            value = value.Trim('%');

            if (value.IsNullOrEmpty())
            {
                value = "100";
            }

            if (value.TryParseFloatInput(out float num))
            {
                for (int i = 0; i < _selectedJigElements.Count; i++)
                {
                    JigElement element = _selectedJigElements[i];

                    var scaleAmount = element.GetJigModel()?.IsTrueScale == false
                        ? num * GlobalSettings.LegacyGlobalScale
                        : num;
                    scaleAmount /= 100;
                    Vector3 newScale = new Vector3(_scaleUniformToggle.IsOn ? scaleAmount : element.transform.localScale.x, _scaleUniformToggle.IsOn ? scaleAmount : element.transform.localScale.y, scaleAmount);
                    element.transform.localScale = newScale;
                }
            }
        }

        /// <summary>
        /// Logs the raw local scale of the first element, which for legacy models still includes
        /// the legacy factor and so differs from the displayed percentage.
        /// </summary>
        public void OnScaleInputfieldEndEdit(string value)
        {
            if (HasNoSelection) return;

            JigAnalytics.LogElementPropertyModified("Property panel", "Scale", _selectedJigElements[0].transform.localScale.ToString("F3"));
        }

        /// <summary>
        /// Copies from the first element just as the other copy buttons do; only the highlighted
        /// fields and the logged property name differ.
        /// </summary>
        public void OnCopyScaleButtonClicked()
        {
            if (HasNoSelection) return;

            JigSingleton<ElementManager>.Instance.CopyElementProperties(_selectedJigElements[0]);
            _xScaleInputfield.Highlight(0.3f);
            _yScaleInputfield.Highlight(0.3f);
            _zScaleInputfield.Highlight(0.3f);
            JigAnalytics.LogCopyButtonClicked("Property panel", "Scale");
        }

        /// <summary>
        /// No selection guard; ElementManager applies only the scale from whatever it stored.
        /// </summary>
        public void OnPasteScaleButtonClicked()
        {
            JigSingleton<ElementManager>.Instance.PasteElementProperties(useScale: true);
            JigAnalytics.LogPasteButtonClicked("Property panel", "Scale");
        }
        #endregion

        /// <summary>
        /// Swaps the position content and the snap banner, so exactly one of them is visible.
        /// </summary>
        private void ShowSnapHelperNotification(bool isOn)
        {
            _positionContent.SetActive(!isOn);
            _snapNotificationBanner.gameObject.SetActive(isOn);
        }

        /// <summary>
        /// Sets the toggle matching the started mode on and the other off, then shows the banner at
        /// step 1 with the controller's current instruction.
        /// </summary>
        private void ShowSnapUI(SnapController.SnapMode mode)
        {
            _snapToFaceToggle.SetIsOnWithoutNotify(mode == SnapController.SnapMode.ObjectToFace);
            _snapToVertexToggle.SetIsOnWithoutNotify(mode == SnapController.SnapMode.ObjectToVertex);
            ShowSnapHelperNotification(true);
            _snapNotificationBanner.SetText(JigSingleton<GameManager>.Instance.SnapController.GetCurrentInstructionText());
            _snapNotificationBanner.SetStep(1);
        }

        /// <summary>
        /// Clears both toggles and resets the banner to step 1, so the next snap starts from the
        /// first step.
        /// </summary>
        private void HideSnapUI()
        {
            _snapToFaceToggle.SetIsOnWithoutNotify(false);
            _snapToVertexToggle.SetIsOnWithoutNotify(false);
            ShowSnapHelperNotification(false);
            _snapNotificationBanner.SetStep(1);
        }

        /// <summary>
        /// Both the first and the second snap point call this, so the banner stays on step 2 and
        /// only its instruction text is refreshed.
        /// </summary>
        private void ProgressSnapUI()
        {
            _snapNotificationBanner.SetText(JigSingleton<GameManager>.Instance.SnapController.GetCurrentInstructionText());
            _snapNotificationBanner.SetStep(2);
        }

        #region Snapping Control
        /// <summary>
        /// Turning the toggle on or off starts or stops face snapping through GameManager; the UI
        /// then follows from the snap controller events.
        /// </summary>
        public void OnSnapToFaceToggleValueChanged(bool isOn)
        {
            JigSingleton<GameManager>.Instance.ToggleSnapping(isOn, SnapController.SnapMode.ObjectToFace);
        }

        /// <summary>
        /// Same as the face toggle, for vertex snapping.
        /// </summary>
        public void OnSnapToVertexToggleValueChanged(bool isOn)
        {
            JigSingleton<GameManager>.Instance.ToggleSnapping(isOn, SnapController.SnapMode.ObjectToVertex);
        }

        /// <summary>
        /// Snap-to-floor is always requested with true, since a button has no off state.
        /// </summary>
        public void OnSnapToFloorButtonClicked()
        {
            JigSingleton<GameManager>.Instance.ToggleSnapping(true, SnapController.SnapMode.SnapToFloor);
        }

        /// <summary>
        /// Re-enables both snap toggles and restores their default tooltip texts.
        /// </summary>
        private void OnSnapAllowed()
        {
            _snapToFaceToggle.interactable = true;
            _snapToVertexToggle.interactable = true;
            _snapToFaceTooltip.SetText("Snap object to face", "");
            _snapToVertexTooltip.SetText("Snap object to vertex", "");
        }

        /// <summary>
        /// Disables both snap toggles and puts the controller's explanation into both tooltips.
        /// </summary>
        private void OnSnapDisabled()
        {
            _snapToFaceToggle.interactable = false;
            _snapToVertexToggle.interactable = false;
            _snapToFaceTooltip.SetText(JigSingleton<GameManager>.Instance.SnapController.GetSnapDisabledText(), "");
            _snapToVertexTooltip.SetText(JigSingleton<GameManager>.Instance.SnapController.GetSnapDisabledText(), "");
        }
        #endregion

        #region Components
        /// <summary>
        /// InitPanel runs before listening starts, so the panel reflects the current selection as
        /// soon as it is shown.
        /// </summary>
        private void OnEnable()
        {
            InitPanel();
            EventManager.StartListening(Events.ElementSelected, OnSelectionChanged);
            EventManager.StartListening(Events.ElementUnSelected, OnSelectionChanged);
            EventManager.StartListening(Events.StageChanged, OnStageChanged);
        }

        /// <summary>
        /// Stops the three listeners started in OnEnable; the snap controller subscriptions from
        /// Awake stay attached.
        /// </summary>
        private void OnDisable()
        {
            EventManager.StopListening(Events.ElementSelected, OnSelectionChanged);
            EventManager.StopListening(Events.ElementUnSelected, OnSelectionChanged);
            EventManager.StopListening(Events.StageChanged, OnStageChanged);
        }

        /// <summary>
        /// Both event arguments are ignored; the panel re-reads everything from SelectionManager.
        /// </summary>
        private void OnSelectionChanged(object arg0, object arg1)
        {
            InitPanel();
        }

        /// <summary>
        /// A stage change rebuilds the panel the same way a selection change does.
        /// </summary>
        private void OnStageChanged(object arg0, object arg1)
        {
            InitPanel();
        }
        #endregion
    }
}
