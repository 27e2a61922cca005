/*
 * Lets the user edit the pivot of the selected element through a pivot modifier held by the
 * element manager. OnEnable gets or creates that modifier and initialises it with the current
 * selection. Each frame, Update copies the pivot's local position and rotation into six input
 * fields, enables Save only while the pivot has changes, and cycles focus on Tab. The per-axis
 * handlers parse typed text and write back one component. Snap controller events swap the position
 * content for an instruction banner. Save calls Apply and then destroys the modifier, while Cancel
 * and OnDisable destroy it without calling Apply.
 */
using QuanoRen.Analytics;
using QuanoRen.Core;
using QuanoRen.UIToolkit;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class AdvancedPivotPanelController : MonoBehaviour
    {
        [SerializeField]
        AdvancedToolsPanelController _advancedToolsPanel;

        [SerializeField]
        Button _helpButton;

        [SerializeField]
        Button _saveButton;

        [SerializeField]
        HighlightedInputField _xPositionInputfield;

        [SerializeField]
        HighlightedInputField _yPositionInputfield;

        [SerializeField]
        HighlightedInputField _zPositionInputfield;

        [SerializeField]
        HighlightedInputField _xRotationInputfield;

        [SerializeField]
        HighlightedInputField _yRotationInputfield;

        [SerializeField]
        HighlightedInputField _zRotationInputfield;

        /// <summary>
        /// Shows up to three decimals and drops trailing zeros, so 1.23456 displays as "1.235" and
        /// 2 as "2".
        /// </summary>
        const string POSITION_STRING_FORMAT = "0.###";
        /// <summary>
        /// Appends a degree sign, so 45.5 displays as "45.5°"; the rotation handlers trim that sign
        /// before parsing, so the displayed text parses back.
        /// </summary>
        const string ROTATION_STRING_FORMAT = "0.##°";

        [SerializeField]
        GameObject _positionContent;

        [SerializeField]
        GameObject _snapNotificationBanner;
        /// <summary>
        /// Looked up from the banner's children in Start and stays null until then; ShowSnapUI
        /// writes to it.
        /// </summary>
        TextMeshProUGUI _snapNotificationText;

        [SerializeField]
        SimpleToggleV2 _snapToFaceToggle;

        [SerializeField]
        SimpleToggleV2 _snapToVertexToggle;

        /// <summary>
        /// The array order sets the Tab order: position x, y, z, then rotation x, y, z. A new array
        /// is built on every access.
        /// </summary>
        private HighlightedInputField[] AllInputfields
        {
            get
            {
                return new[] { _xPositionInputfield, _yPositionInputfield, _zPositionInputfield, _xRotationInputfield, _yRotationInputfield, _zRotationInputfield };
            }
        }

        void Start()
        {
            _snapNotificationText = _snapNotificationBanner.GetComponentInChildren<TextMeshProUGUI>();

            // The help hint is anchored to the help button only when a "PivotHelp" hint controller
            // is registered.
            if (JigSingleton<HintManager>.Instance.TryGetHintController("PivotHelp", out HintPanel hintController))
            {
                hintController.Hint.Target = _helpButton.gameObject;
            }

            var snapController = JigSingleton<GameManager>.Instance.SnapController;
            // The snap toggles and banner follow the snap controller's events, so they stay in
            // step even when snapping starts or stops outside this panel.
            snapController.OnStartedSnapPivotToFace += () => ShowSnapUI(SnapController.SnapMode.PivotToFace);
            snapController.OnStartedSnapPivotToVertex += () => ShowSnapUI(SnapController.SnapMode.PivotToVertex);
            snapController.OnEndedSnapping += () => HideSnapUI();
        }

        void Update()
        {
            // With no pivot modifier the whole refresh is skipped, so the fields and the Save
            // button keep their last state.
            if (!JigSingleton<ElementManager>.Instance.TryGetPivotModifier(out var pivot))
            {
                return;
            }

            _saveButton.interactable = pivot.HasChanges();

            if (Input.GetKeyDown(KeyCode.Tab) && EventSystem.current.currentSelectedGameObject != null && AllInputfields != null)
            {
                // Finds the focused object in the field list; anything outside the list gives -1
                // and Tab does nothing here. From z rotation at index 5 the index becomes 6 and
                // wraps to 0, x position.
                var currentIndex = Array.IndexOf(AllInputfields, EventSystem.current.currentSelectedGameObject.GetComponent<Selectable>());
                if (currentIndex >= 0)
                {
                    currentIndex++;
                    if (currentIndex >= AllInputfields.Length)
                    {
                        currentIndex = 0;
                    }

                    AllInputfields[currentIndex].Select();
                }
            }

            if (pivot.GetTargetElement(out var element))
            {
                _advancedToolsPanel.SetCustomSelectionLabel(element.GetDisplayName());
            }

            // Refreshing every frame keeps the fields in step with gizmo and snap edits made
            // elsewhere.
            Vector3 localPosition = pivot.GetLocalPosition();
            UpdateInputfield(_xPositionInputfield, localPosition.x.ToString(POSITION_STRING_FORMAT));
            UpdateInputfield(_yPositionInputfield, localPosition.y.ToString(POSITION_STRING_FORMAT));
            UpdateInputfield(_zPositionInputfield, localPosition.z.ToString(POSITION_STRING_FORMAT));

            Vector3 localRotation = pivot.GetLocalEulerAngle();
            UpdateInputfield(_xRotationInputfield, localRotation.x.ToString(ROTATION_STRING_FORMAT));
            UpdateInputfield(_yRotationInputfield, localRotation.y.ToString(ROTATION_STRING_FORMAT));
            UpdateInputfield(_zRotationInputfield, localRotation.z.ToString(ROTATION_STRING_FORMAT));
        }

        /// <summary>
        /// A focused field is not overwritten, so text being typed survives. SetTextWithoutNotify
        /// keeps the refresh from firing the value-changed handlers, which would write the
        /// displayed value back into the pivot.
        /// </summary>
        void UpdateInputfield(HighlightedInputField inputfield, string value)
        {
            if (!inputfield.isFocused)
            {
                inputfield.SetTextWithoutNotify(value);
            }
        }

        void ShowSnapHelperNotification(bool isOn)
        {
            // The banner and the position content are shown one at a time.
            _positionContent.SetActive(!isOn);
            _snapNotificationBanner.gameObject.SetActive(isOn);
        }

        void ShowSnapUI(SnapController.SnapMode mode)
        {
            // The toggles are set without notify so that syncing them does not call ToggleSnapping
            // again.
            _snapToFaceToggle.SetIsOnWithoutNotify(mode == SnapController.SnapMode.PivotToFace);
            _snapToVertexToggle.SetIsOnWithoutNotify(mode == SnapController.SnapMode.PivotToVertex);

            ShowSnapHelperNotification(true);

            // Reads the instruction text for the snap mode that has just started.
            _snapNotificationText.text = JigSingleton<GameManager>.Instance.SnapController.GetCurrentInstructionText();
        }

        /// <summary>
        /// Clears both toggles silently and brings the position fields back.
        /// </summary>
        void HideSnapUI()
        {
            _snapToFaceToggle.SetIsOnWithoutNotify(false);
            _snapToVertexToggle.SetIsOnWithoutNotify(false);
            ShowSnapHelperNotification(false);
        }

        public void OnXPositionValueChanged(string value)
        {
            // Each axis handler reads the current vector and replaces only its own component,
            // keeping the other two.
            ProcessValueChanged(value, (pivot, result) =>
            {
                Vector3 localPosition = pivot.GetLocalPosition();
                pivot.SetLocalPosition(result, localPosition.y, localPosition.z);
            });
        }

        public void OnYPositionValueChanged(string value)
        {
            ProcessValueChanged(value, (pivot, result) =>
            {
                Vector3 localPosition = pivot.GetLocalPosition();
                pivot.SetLocalPosition(localPosition.x, result, localPosition.z);
            });
        }

        public void OnZPositionValueChanged(string value)
        {
            ProcessValueChanged(value, (pivot, result) =>
            {
                Vector3 localPosition = pivot.GetLocalPosition();
                pivot.SetLocalPosition(localPosition.x, localPosition.y, result);
            });
        }

        public void OnXRotationValueChanged(string value)
        {
            // Trim removes degree signs only at the ends, so "45.5°" becomes "45.5".
            ProcessValueChanged(value.Trim('°'), (pivot, result) =>
            {
                Vector3 localEuler = pivot.GetLocalEulerAngle();
                pivot.SetLocalEulerAngle(result, localEuler.y, localEuler.z);
            });
        }

        public void OnYRotationValueChanged(string value)
        {
            ProcessValueChanged(value.Trim('°'), (pivot, result) =>
            {
                Vector3 localEuler = pivot.GetLocalEulerAngle();
                pivot.SetLocalEulerAngle(localEuler.x, result, localEuler.z);
            });
        }

        public void OnZRotationValueChanged(string value)
        {
            ProcessValueChanged(value.Trim('°'), (pivot, result) =>
            {
                Vector3 localEuler = pivot.GetLocalEulerAngle();
                pivot.SetLocalEulerAngle(localEuler.x, localEuler.y, result);
            });
        }

        /// <summary>
        /// Invokes the setter only when a pivot modifier exists and the text parses. On failure
        /// nothing changes, and Update puts the pivot's real value back once the field loses focus.
        /// </summary>
        void ProcessValueChanged(string value, Action<PivotModifier, float> action)
        {
            if (!JigSingleton<ElementManager>.Instance.TryGetPivotModifier(out PivotModifier pivotModifier))
            {
                return;
            }

            if (StringExtensions.TryParseFloatInput(value, out var result))
            {
                action.Invoke(pivotModifier, result);
            }
        }

        public void OnRestoreDefaultValuesButtonClicked()
        {
            if (JigSingleton<ElementManager>.Instance.TryGetPivotModifier(out var pivot))
            {
                // Resets the pivot through the modifier's own Reset.
                pivot.Reset();
            }
        }

        public void OnEditPositionButtonClicked()
        {
            // Switching to a gizmo also stops any active snapping, so gizmo and snap editing do
            // not run at the same time.
            JigSingleton<GizmoManager>.Instance.TurnOnGizmo(GizmoType.Position);
            JigSingleton<GameManager>.Instance.StopSnapping();
        }

        public void OnEditRotationButtonClicked()
        {
            JigSingleton<GizmoManager>.Instance.TurnOnGizmo(GizmoType.Rotation);
            JigSingleton<GameManager>.Instance.StopSnapping();
        }

        public void OnSaveButtonClicked()
        {
            if (JigSingleton<ElementManager>.Instance.TryGetPivotModifier(out var pivot))
            {
                // Apply comes before Destroy, because Destroy removes the modifier being saved.
                pivot.Apply();
                pivot.Destroy(true);
            }

            // The layout returns to Object mode even when no pivot modifier was found.
            _advancedToolsPanel.SetLayoutMode(AdvancedToolsMode.Object);
        }

        public void OnCancelButtonClicked()
        {
            if (JigSingleton<ElementManager>.Instance.TryGetPivotModifier(out var pivot))
            {
                pivot.Destroy(true);
            }

            _advancedToolsPanel.SetLayoutMode(AdvancedToolsMode.Object);
            // The cancellation is logged to analytics whether or not a modifier existed.
            JigAnalytics.LogCustomPivotCancelled();
        }

        public void OnCentreButtonClicked()
        {
            if (JigSingleton<ElementManager>.Instance.TryGetPivotModifier(out var pivot))
            {
                pivot.CenterPivot();
            }
        }

        public void OnHelpButtonClicked()
        {
            JigSingleton<HintManager>.Instance.Show("PivotHelp");
        }

        public void OnSnapToFaceToggleValueChanged(bool isOn)
        {
            // The toggle state and its snap mode are passed straight to the game manager.
            // ShowSnapUI and HideSnapUI later set the toggles silently from the resulting events.
            JigSingleton<GameManager>.Instance.ToggleSnapping(isOn, SnapController.SnapMode.PivotToFace);
        }

        public void OnSnapToVertexToggleValueChanged(bool isOn)
        {
            JigSingleton<GameManager>.Instance.ToggleSnapping(isOn, SnapController.SnapMode.PivotToVertex);
        }

        void OnEnable()
        {
            // GetOrCreate makes sure a modifier exists. Init runs only when the current selection
            // resolves to a JigElement.
            var pivotModifier = JigSingleton<ElementManager>.Instance.GetOrCreatePivotModifier();
            JigElement element = JigSingleton<SelectionManager>.Instance.SelectedElement.JigElement();
            if (element != null)
            {
                pivotModifier.Init(element);
            }

            // Save starts disabled, and Update enables it once the pivot reports changes.
            _saveButton.interactable = false;

            // Whenever the modifier is destroyed, by this panel or elsewhere, the tools panel goes
            // back to Object layout.
            pivotModifier.OnDestroyEvent += () =>
            {
                _advancedToolsPanel.SetLayoutMode(AdvancedToolsMode.Object);
            };
        }

        protected void OnDisable()
        {
            // Both singletons are null-checked before use, so teardown does not depend on them
            // still existing.
            if (JigSingleton<HintManager>.Instance != null)
            {
                JigSingleton<HintManager>.Instance.Hide("PivotHelp");
            }

            if (JigSingleton<ElementManager>.Instance != null && JigSingleton<ElementManager>.Instance.TryGetPivotModifier(out var pivot))
            {
                // Leaving the panel destroys any remaining modifier without calling Apply.
                pivot.Destroy(true);
            }
        }
    }
}
