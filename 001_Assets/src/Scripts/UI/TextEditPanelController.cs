/*
 * Mirrors the text box settings of the current selection into UI controls and pushes the user's
 * edits back to every selected text element. On enable it fills the controls from the saved data
 * of the single selected element for the current stage, or from defaults when several are
 * selected. It then listens for selection and stage events that repeat this refresh. Each UI
 * callback applies its value to each selected TextElement and writes the normalized value back
 * into its control without firing callbacks again. On disable it compares the font color and size
 * against the snapshot from the last refresh, logs analytics for each that differs, and stops
 * listening.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using QuanoRen.Analytics;
using QuanoRen.JigElements;

namespace QuanoRen.UI
{
    public class TextEditPanelController : MonoBehaviour
    {
        [SerializeField] private TMP_InputField _textInputField;
        [SerializeField] private Scrollbar _textScrollbar;
        [SerializeField] private GameObject _textScrollbarLayout;
        [SerializeField] private Graphic _textColorFeedbackGraphic;
        [SerializeField] private TMP_InputField _textSizeInputField;
        [SerializeField] private Slider _textSizeSlider;

        // NEW (V2) Panel settings
        [Header("Panel Settings (V2)")]
        [SerializeField] private TMP_InputField _cornerRadiusInputField; // 0-100 percent UI
        [SerializeField] private TMP_InputField _paddingInputField;       // 0-300 UI

        private const float DEFAULT_FONT_SIZE = 10f;
        private const int MIN_CORNER_RADIUS_PERCENT = 0;
        private const int MAX_CORNER_RADIUS_PERCENT = 100;
        
        /// <summary>
        /// Snapshot written by SaveOriginalSettings on every refresh and read only by
        /// CheckTextSettingsChanged when the panel is disabled.
        /// </summary>
        private float _originalFontSize;
        private Color _originalFontColor;

        #region Private Methods

        private void SaveOriginalSettings(float size, Color color)
        {
            _originalFontSize = size;
            _originalFontColor = color;
        }

        private void CheckTextSettingsChanged()
        {
            // The feedback graphic is updated by the color picker callback, so any picked color
            // that differs from the snapshot counts as a change.
            if (_originalFontColor != _textColorFeedbackGraphic.color)
            {
                JigAnalytics.LogTextBoxFontColorChanged();
            }

            if (_originalFontSize != _textSizeSlider.value)
            {
                JigAnalytics.LogTextBoxFontSizeChanged();
            }
        }

        /// <summary>
        /// Uses the first TextElement found on each selected object or its children. Null entries
        /// and objects without one are skipped, and a null selection list does nothing. Edits
        /// therefore reach all selected text boxes even while the panel shows defaults for a
        /// multi-selection.
        /// </summary>
        private void ForEachSelectedTextElement(System.Action<TextElement> action)
        {
            if (JigSingleton<SelectionManager>.Instance.SelectedElements == null)
            {
                return;
            }

            foreach (GameObject element in JigSingleton<SelectionManager>.Instance.SelectedElements)
            {
                if (element == null)
                {
                    continue;
                }

                TextElement textElement = element.GetComponentInChildren<TextElement>();
                if (textElement != null)
                {
                    action(textElement);
                }
            }
        }

        private TextElement GetSelectedTextElement()
        {
            var selectedElement = JigSingleton<SelectionManager>.Instance.SelectedElement;
            if (selectedElement == null)
            {
                return null;
            }

            return selectedElement.GetComponentInChildren<TextElement>();
        }

        /// <summary>
        /// With nothing selected the controls keep their previous values. With more than one
        /// selected, a placeholder text and default size and color are shown, and the snapshot is
        /// reset to those defaults. In that case the corner radius and padding fields are left as
        /// they were.
        /// </summary>
        private void UpdateForCurrentSelection()
        {
            if (JigSingleton<SelectionManager>.Instance.SelectedElement == null)
            {
                return;
            }

            if (JigSingleton<SelectionManager>.Instance.SelectedElements.Count > 1)
            {
                SetPanel("Multiple text boxes selected", DEFAULT_FONT_SIZE, TextBoxData.DEFAULT_FONT_COLOR);
                SaveOriginalSettings(DEFAULT_FONT_SIZE, TextBoxData.DEFAULT_FONT_COLOR);
                return;
            }

            var selectedElement = GetSelectedTextElement();
            if (selectedElement == null)
            {
                return;
            }

            // Data is read per stage, which is why a stage change also triggers this refresh.
            TextBoxData data = selectedElement.GetSavedDataForCurrentStage();
            SetPanel(data.Text, data.FontSize, data.FontColor);

            // Also populate new settings inputs (no feedback callback)
            SetPanelSettingsFromData(data);

            SaveOriginalSettings(data.FontSize, data.FontColor);
        }

        private void SetPanelSettingsFromData(TextBoxData data)
        {
            // Corner radius: UI is 0–100 → stored 0–1
            if (_cornerRadiusInputField != null)
            {
                // Stored radius is a fraction, so 0.25 is shown as "25".
                _cornerRadiusInputField.SetTextWithoutNotify(Mathf.RoundToInt(data.CornerRadius * 100f).ToString());
            }

            if (_paddingInputField != null)
            {
                _paddingInputField.SetTextWithoutNotify(Mathf.RoundToInt(data.Padding).ToString());
            }
        }

        private void UpdateScrollbarVisibility()
        {
            // Scrollbar size is the visible fraction of the content, so a value below 1 means the
            // text overflows and the scrollbar is needed.
            _textScrollbarLayout.SetActive(_textScrollbar.size < 1f);
        }
        
        private void SetPanel(string text, float fontSize, Color textColor)
        {
            _textInputField.SetTextWithoutNotify(text);

            _textColorFeedbackGraphic.color = textColor;

            // Size is truncated for display, so a saved 12.7 shows as 12 on both the slider and
            // the field.
            _textSizeSlider.SetValueWithoutNotify((int)fontSize);
            _textSizeInputField.SetTextWithoutNotify(((int)fontSize).ToString());

            UpdateScrollbarVisibility();
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// In a multi-selection this writes the same text to every selected box.
        /// </summary>
        public void OnTextInputFieldValueChanged(string text)
        {
            ForEachSelectedTextElement(te => te.SetText(text));
            UpdateScrollbarVisibility();
        }

        public void OnTextColorButtonClicked()
        {
            // The picker starts at the toolbar position. When the toolbar is pinned or on the left
            // side, it is moved left by the picker width plus the sub-panel offset, in canvas
            // scale. For example, a width of 300, an offset of 20 and a scale of 2 shift it 640
            // units.
            var position = UIController.Instance.MainCanvasController.ToolBarController.transform.position;
            if (UIController.Instance.MainCanvasController.ToolBarController.Settings.HasFlag(ToolBarController.ToolbarSettings.Pinned) ||
                UIController.Instance.MainCanvasController.ToolBarController.IsOnLeftSide())
            {
                position.x -= (UIController.Instance.MainCanvasController.GenericColorPicker.RectTransform.rect.width + UIController.Instance.MainCanvasController.ToolBarController.SubPanelOffset) * UIController.CanvasScaleFactor;
            }
            
            // Each picked color goes to every selected element and to the swatch. The swatch's
            // current color is passed in as the starting color.
            UIController.Instance.MainCanvasController.GenericColorPicker.Show(position, true, color =>
            {
                ForEachSelectedTextElement(te => te.SetFontColor(color));
                _textColorFeedbackGraphic.color = color;
            }, _textColorFeedbackGraphic.color);
        }

        public void OnCornerRadiusInputFieldValueChanged(string text)
        {
            // Unparsable text, such as an empty field, becomes 0. The value is then clamped to
            // 0–100 and written back, so "150" shows as "100" and is applied as 1.0.
            if (!int.TryParse(text, out int valuePercent))
            {
                valuePercent = MIN_CORNER_RADIUS_PERCENT;
            }
            
            valuePercent = Mathf.Clamp(valuePercent, MIN_CORNER_RADIUS_PERCENT, MAX_CORNER_RADIUS_PERCENT);
            _cornerRadiusInputField.SetTextWithoutNotify(valuePercent.ToString());

            ForEachSelectedTextElement(te => te.SetCornerRadius(valuePercent / 100f));
        }

        public void OnPaddingInputFieldValueChanged(string text)
        {
            // Same parse, clamp and write-back as corner radius, but the range is 0–300 and the
            // integer is applied unscaled.
            if (!int.TryParse(text, out int valuePercent))
            {
                valuePercent = 0;
            }

            valuePercent = Mathf.Clamp(valuePercent, 0, 300);
            _paddingInputField.SetTextWithoutNotify(valuePercent.ToString());

            ForEachSelectedTextElement(te => te.SetPadding(valuePercent));
        }

        public void OnTextSizeInputFieldValueChanged(string text)
        {
            // Valid sizes are clamped to the slider's range before use. Invalid text only resets
            // both controls to the slider minimum and leaves the elements unchanged.
            if (int.TryParse(text, out int size))
            {
                size = (int)Mathf.Clamp(size, _textSizeSlider.minValue, _textSizeSlider.maxValue);
                ForEachSelectedTextElement(te => te.SetFontSize(size));
                _textSizeSlider.SetValueWithoutNotify(size);
                _textSizeInputField.SetTextWithoutNotify(size.ToString());
            }
            else
            {
                int defaultSize = Mathf.RoundToInt(_textSizeSlider.minValue);
                _textSizeSlider.SetValueWithoutNotify(defaultSize);
                _textSizeInputField.SetTextWithoutNotify(defaultSize.ToString());
            }
        }

        public void OnTextSizeSliderValueChanged(float value)
        {
            // The float slider value is truncated to an int for the elements.
            ForEachSelectedTextElement(te => te.SetFontSize((int)value));
            _textSizeInputField.SetTextWithoutNotify(value.ToString());
        }

        #endregion
        
        #region Unity Callbacks
        private void OnEnable()
        {
            // The refresh runs before subscribing, so the panel shows the current state as soon as
            // it opens.
            UpdateForCurrentSelection();
            EventManager.StartListening(Events.ElementSelected, OnSelectionChanged);
            EventManager.StartListening(Events.ElementUnSelected, OnSelectionChanged);
            EventManager.StartListening(Events.StageChanged, OnStageChanged);
        }
        
        private void OnDisable()
        {
            // Only differences from the latest refresh are detected, because a selection or stage
            // change takes a new snapshot.
            CheckTextSettingsChanged();

            EventManager.StopListening(Events.ElementSelected, OnSelectionChanged);
            EventManager.StopListening(Events.ElementUnSelected, OnSelectionChanged);
            EventManager.StopListening(Events.StageChanged, OnStageChanged);
        }
        
        private void OnSelectionChanged(object arg0, object arg1)
        {
            UpdateForCurrentSelection();
        }

        private void OnStageChanged(object arg0, object arg1)
        {
            UpdateForCurrentSelection();
        }
        #endregion
    }
}
