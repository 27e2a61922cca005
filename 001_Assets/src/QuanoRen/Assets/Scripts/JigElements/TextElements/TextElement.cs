using System;
using DG.Tweening;
using QuanoRen.Workshop.TextBox;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.JigElements
{
    /// <summary>
    /// Represents a text box element in the AR space that can be placed and manipulated by users.
    /// Displays editable text with configurable font size, color, padding, and corner radius.
    /// The text panel size adjusts automatically based on the text content.
    /// </summary>
    public class TextElement : RenderedElement
    {
        /// <summary>
        /// Thickness of the generated panel mesh, in metres.
        /// </summary>
        public const float DEFAULT_BOX_THICKNESS = 0.015f;

        /// <summary>
        /// Gap between the visible text face and the inner surface of the panel,
        /// measured along the panel normal, in metres.
        /// </summary>
        private const float TEXT_OFFSET_FROM_PANEL = 0.002f;

        /// <summary>
        /// Smallest panel width or height we accept, in metres. Prevents zero-area meshes
        /// when the text resolves to nothing.
        /// </summary>
        private const float MIN_PANEL_WIDTH = 0.1f;
        private const float MIN_PANEL_HEIGHT = 0.05f;

        /// <summary>
        /// Canvas scale used when no world canvas is available.
        /// </summary>
        private const float CANVAS_SCALE_FALLBACK = 0.01f;

        /// <summary>
        /// Tolerance for size, padding and radius comparisons, so sub-pixel float noise
        /// does not count as a change.
        /// </summary>
        private const float SIZE_EPSILON = 0.0001f;

        /// <summary>
        /// Fraction of the font's margin compensation
        /// (<c>(ascentLine - capLine) + (-descentLine)</c>, scaled by font size)
        /// that is added to the horizontal margin on each side.
        /// </summary>
        private const float HORIZONTAL_SLACK_PERCENT = 0.5f;

        /// <summary>
        /// Minimum padding in canvas pixels added on top of any non-zero padding.
        /// </summary>
        private const float MIN_PADDING_PIXELS = 2f;

        /// <summary>
        /// Leading fraction subtracted from the padding fraction when computing the
        /// vertical padding.
        /// </summary>
        private const float INTER_MEDIUM_LEADING = 0.21f;

        /// <summary>
        /// Lower bound for the vertical padding, as a factor of the padding fraction.
        /// </summary>
        private const float VERTICAL_TRACKING_FACTOR = 0.62f;

        /// <summary>
        /// Extra canvas pixels added to the horizontal inset computed for rounded corners.
        /// </summary>
        private const float CORNER_INSET_SAFETY_PIXELS = 2f;

        /// <summary>
        /// The world canvas that hosts the TMP input field.
        /// </summary>
        [SerializeField]
        Canvas _worldCanvas;

        /// <summary>
        /// CanvasGroup on the world canvas used for fade animations.
        /// </summary>
        [SerializeField]
        CanvasGroup _worldCanvasGroup;


        TMP_InputField _inputField;
        TMP_Text _textMesh;
        TMP_Text _placeholderText;
        TextBoxCanvas _textBoxCanvas;
        RectTransform _canvasRect;
        MeshFilter _meshFilter;
        MeshCollider _meshCollider;
        Mesh _panelMesh;

        Tweener _canvasGroupTweener;
        Tweener _tweener;

        Vector3 _lastLossyScale;
        Vector2 _computedPanelSize;

        /// <summary>
        /// Current configuration as applied to the TMP input field.
        /// </summary>
        private TextBoxData _currentData = TextBoxData.Default;

        private float _appliedCornerRadius = -1f;

        /// <summary>
        /// Delegate for text change events.
        /// </summary>
        public delegate void TextChanged(string text);

        /// <summary>
        /// Event triggered when text changes.
        /// </summary>
        public event TextChanged OnTextChanged;

        /// <summary>
        /// Gets the element type identifier.
        /// </summary>
        public override JigElementType ElementType => JigElementType.Text;

        /// <summary>
        /// Returns the saved text for the current stage.
        /// </summary>
        public string SavedText => GetSavedDataForCurrentStage().Text;

        protected override void Awake()
        {
            base.Awake();

            TMP_InputField inputField = GetComponentInChildren<TMP_InputField>(true);
            if (inputField != null)
            {
                WireReferences(inputField);
            }
        }

        void LateUpdate()
        {
            if (_worldCanvas == null) return;

            // Only act when the world scale has changed since the last update.
            if (transform.lossyScale != _lastLossyScale)
            {
                UpdateCanvasPosition();
                UpdateTextCulling();
            }
        }

        /// <summary>
        /// Initializes the text element with a TMP input field. Wires references and applies
        /// the default text configuration.
        /// </summary>
        /// <param name="inputField">The TMP input field used for text editing</param>
        /// <returns>This instance for method chaining</returns>
        public TextElement Init(TMP_InputField inputField)
        {
            if (inputField == null)
            {
                Debug.LogError("TextElement.Init: InputField is required");
                return this;
            }

            if (_inputField == null)
            {
                WireReferences(inputField);
            }

            if (_meshCollider == null)
            {
                TryGetComponent(out _meshCollider);
            }

            UpdateCanvasPosition();
            Canvas.ForceUpdateCanvases();
            UpdatePanelSizeImmediate();

            return this;
        }

        private void WireReferences(TMP_InputField inputField)
        {
            _inputField = inputField;
            _textMesh = inputField.textComponent;
            if (inputField.placeholder != null)
            {
                inputField.placeholder.TryGetComponent(out _placeholderText);
            }
            _worldCanvas = inputField.GetComponentInParent<Canvas>(true);
            _textBoxCanvas = inputField.GetComponentInParent<TextBoxCanvas>(true);
            UpdateTextCulling();

            if (_worldCanvas != null)
            {
                _worldCanvasGroup = _worldCanvas.GetComponent<CanvasGroup>();
                _canvasRect = _worldCanvas.GetComponent<RectTransform>();
            }

            _inputField.onValueChanged.AddListener(OnInputFieldValueChanged);

            TryGetComponent(out _meshFilter);
            TryGetComponent(out _meshCollider);

            _textMesh.textWrappingMode = TextWrappingModes.NoWrap;
        }

        private void UpdateTextCulling()
        {
            if (_textBoxCanvas == null) return;

            bool outsideIn = transform.localToWorldMatrix.determinant < 0;
            Material targetMaterial = outsideIn
                ? _textBoxCanvas.CullFrontTextMaterial
                : _textBoxCanvas.CullBackTextMaterial;

            if (targetMaterial == null) return;

            if (_textMesh != null) _textMesh.fontSharedMaterial = targetMaterial;
            if (_placeholderText != null) _placeholderText.fontSharedMaterial = targetMaterial;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (_inputField != null)
            {
                _inputField.onValueChanged.RemoveListener(OnInputFieldValueChanged);
            }

            _tweener?.Kill();
            _canvasGroupTweener?.Kill();

            if (_panelMesh != null)
            {
                Destroy(_panelMesh);
            }
        }

        /// <inheritdoc/>
        public override void CompleteAllTweens(bool withCallbacks)
        {
            base.CompleteAllTweens(withCallbacks);
        }

        /// <inheritdoc/>
        public override void Show(bool setFlag)
        {
            bool stateChanged = IsHiddenInHierarchy;

            base.Show(setFlag);

            if (_worldCanvasGroup == null || stateChanged == IsHiddenInHierarchy)
                return;

            _canvasGroupTweener?.Kill();

            if (StageManager.Instance.IsLoadingStage)
            {
                _canvasGroupTweener = _worldCanvasGroup.DOFade(1, GameManager.Instance.TweenSpeed);
            }
            else
            {
                _worldCanvasGroup.alpha = 1;
            }
        }

        /// <inheritdoc/>
        public override void Hide(bool setFlag)
        {
            bool stateChanged = IsHiddenInHierarchy;

            base.Hide(setFlag);

            if (_worldCanvasGroup == null || stateChanged == IsHiddenInHierarchy)
                return;

            _canvasGroupTweener?.Kill();

            if (StageManager.Instance.IsLoadingStage)
            {
                _canvasGroupTweener = _worldCanvasGroup.DOFade(0, GameManager.Instance.TweenSpeed);
            }
            else
            {
                _worldCanvasGroup.alpha = 0;
            }
        }

        /// <inheritdoc/>
        public override void Fade(float value, float duration, Action callback = null)
        {
            base.Fade(value, duration, callback);

            _canvasGroupTweener?.Complete();

            if (_worldCanvasGroup != null)
            {
                _canvasGroupTweener = _worldCanvasGroup.DOFade(value, duration);
            }
        }

        /// <summary>
        /// Enters edit mode on the text element by selecting the input field.
        /// </summary>
        public void EnterEditMode()
        {
            if (_inputField != null)
            {
                _inputField.Select();
            }
        }

        /// <summary>
        /// Handles input field value changes during editing.
        /// </summary>
        /// <param name="value">The new text value</param>
        public void OnInputFieldValueChanged(string value)
        {
            if (GameManager.Instance.CurrentDevice == DeviceCategory.Desktop)
            {
                SetText(value);
            }
        }

        /// <summary>
        /// Configures the text element based on stage data.
        /// </summary>
        /// <param name="elementStageData">Element stage data containing text box configuration</param>
        /// <param name="doTween">Whether to animate the transition</param>
        public void SetForStage(ElementStageData elementStageData, bool doTween)
        {
            _tweener?.Kill();

            if (elementStageData == null) return;

            if (IsHiddenInHierarchy)
            {
                return;
            }

            var data = SanitizeStageData(elementStageData.TextBoxData);

            bool hiddenStateChanged = HiddenStateChanged;

            if (doTween && _currentData.IsConfigured && !hiddenStateChanged)
            {
                TweenTo(data, GameManager.Instance.TweenSpeed);
            }
            else
            {
                ApplyData(data);
            }
        }

        /// <summary>
        /// Returns data safe to apply: configured payloads keep their values with invalid
        /// fields replaced by defaults and padding clamped; unconfigured data becomes Default.
        /// </summary>
        private static TextBoxData SanitizeStageData(TextBoxData data)
        {
            if (!data.IsConfigured) return TextBoxData.Default;

            var def = TextBoxData.Default;
            if (data.Text == null) data.Text = def.Text;
            if (data.FontSize <= 0) data.FontSize = def.FontSize;
            if (data.FontColor.a <= 0f) data.FontColor = def.FontColor;
            data.Padding = Mathf.Clamp(data.Padding, 0f, 300f);
            if (data.CornerRadius < 0f || data.CornerRadius > 1f) data.CornerRadius = def.CornerRadius;
            return data;
        }

        private void ApplyData(TextBoxData data)
        {
            ApplyTextProperties(data);
            UpdatePanelSizeImmediate();
        }

        /// <summary>
        /// Applies text content, font size, and color. Text property changes can change the
        /// preferred size, so this is paired with <see cref="UpdatePanelSizeImmediate"/>.
        /// </summary>
        private void ApplyTextProperties(TextBoxData data)
        {
            _currentData = data;

            if (_textMesh == null) return;

            if (_inputField != null)
            {
                _inputField.SetTextWithoutNotify(data.Text);
                _inputField.SetGlobalPointSize(data.FontSize);
            }
            else
            {
                _textMesh.text = data.Text;
                _textMesh.fontSize = data.FontSize;
            }

            _textMesh.color = data.FontColor;
        }

        private void UpdatePanelSizeImmediate()
        {
            if (_textMesh == null) return;

            var panelSize = CalculatePanelSizeFromText(_currentData.Padding, _currentData.CornerRadius, _currentData.MaxWidth);
            float resolvedCornerRadius = ResolveCornerRadius(
                _currentData.CornerRadius,
                panelSize.x,
                panelSize.y);

            ApplyPanelMesh(panelSize.x, panelSize.y, resolvedCornerRadius);

            if (_meshCollider != null && _panelMesh != null)
            {
                _meshCollider.sharedMesh = _panelMesh;
            }

            UpdateCanvasPosition();
        }

        private float GetCanvasScale()
        {
            if (_worldCanvas == null) return CANVAS_SCALE_FALLBACK;
            return _worldCanvas.transform.localScale.x;
        }

        /// <summary>
        /// Horizontal slack in world units added to each side of the text:
        /// <c>(ascentLine - capLine) + (-descentLine)</c> of the font face, scaled by the
        /// live <c>fontSize</c> over <c>faceInfo.pointSize</c>, converted with the canvas
        /// scale and multiplied by <see cref="HORIZONTAL_SLACK_PERCENT"/>.
        /// </summary>
        private float GetAutoHorizontalSlack()
        {
            if (_textMesh == null || _textMesh.font == null) return 0f;
            var faceInfo = _textMesh.font.faceInfo;
            if (faceInfo.pointSize <= 0f) return 0f;
            float topGap = faceInfo.ascentLine - faceInfo.capLine;
            float bottomGap = -faceInfo.descentLine;
            return (topGap + bottomGap) * (_textMesh.fontSize / faceInfo.pointSize) * GetCanvasScale() * HORIZONTAL_SLACK_PERCENT;
        }

        /// <summary>
        /// Base horizontal padding in canvas pixels: zero when padding is off, otherwise
        /// <see cref="MIN_PADDING_PIXELS"/> plus the rounded <c>fontSize * paddingPercent / 100</c>.
        /// </summary>
        public static float ComputeBasePadXPixels(float fontSize, float paddingPercent)
        {
            if (paddingPercent <= 0f) return 0f;
            return MIN_PADDING_PIXELS + Mathf.Round(fontSize * paddingPercent / 100f);
        }

        private TextPadding ComputeBasePadding(float paddingPercent)
        {
            if (_textMesh == null) return default;
            if (paddingPercent <= 0f) return default;
            float paddingFraction = paddingPercent / 100f;
            float fontSize = _textMesh.fontSize;
            float padXBase = ComputeBasePadXPixels(fontSize, paddingPercent);
            float verticalTrackingFactor = Mathf.Max(paddingFraction - INTER_MEDIUM_LEADING, VERTICAL_TRACKING_FACTOR * paddingFraction);
            float padY = MIN_PADDING_PIXELS + Mathf.Round(fontSize * verticalTrackingFactor);
            return new TextPadding
            {
                PadXBase = padXBase,
                PadY = padY,
                PadX = padXBase,
            };
        }

        /// <summary>
        /// Corner-aware horizontal padding: widens PadX so the text clears the rounded
        /// corners. Unless the width is locked, the canvas width grows by the added
        /// padding on both sides.
        /// </summary>
        private void AdjustPaddingForCorner(ref TextPadding padding, ref float widthCanvas, float heightCanvas, float cornerRadiusPercent, bool widthLockedToMax)
        {
            float scalar = Mathf.Clamp01(cornerRadiusPercent);
            float radiusCanvas = (Mathf.Min(widthCanvas, heightCanvas) / 2f) * scalar;
            if (radiusCanvas <= padding.PadY) return;
            float offsetFromCenter = radiusCanvas - padding.PadY;
            float minimumRadius = radiusCanvas - Mathf.Sqrt(radiusCanvas * radiusCanvas - offsetFromCenter * offsetFromCenter);
            float inset = Mathf.Max(padding.PadXBase, Mathf.Ceil(minimumRadius) + CORNER_INSET_SAFETY_PIXELS);
            padding.PadX = inset;
            if (inset > padding.PadXBase && !widthLockedToMax)
            {
                widthCanvas += 2f * (inset - padding.PadXBase);
            }
        }

        /// <summary>
        /// Pushes margins to both the input field text and its placeholder. The horizontal
        /// value includes the slack from <see cref="GetAutoHorizontalSlack"/>.
        /// </summary>
        private void ApplyTextPadding(float padXCanvas, float padYCanvas, float autoSlackCanvas)
        {
            if (_textMesh == null) return;

            float totalPadXCanvas = padXCanvas + autoSlackCanvas;
            var margin = new Vector4(totalPadXCanvas, padYCanvas, totalPadXCanvas, padYCanvas);
            _textMesh.margin = margin;
            if (_placeholderText != null)
            {
                _placeholderText.margin = margin;
            }
        }

        /// <summary>
        /// Updates the world canvas width (in canvas pixels), preserving height.
        /// </summary>
        private void ApplyCanvasWidth(float widthWorld, float canvasScale)
        {
            if (_canvasRect == null) return;

            Vector2 size = _canvasRect.sizeDelta;
            _canvasRect.sizeDelta = new Vector2(widthWorld / canvasScale, size.y);
        }

        /// <summary>
        /// Single-line panel size from measured text and padding. <paramref name="textTarget"/>
        /// is the placeholder when the field is empty, otherwise the real text. Applies the
        /// corner-aware padding adjustment and, when it widened the padding, re-applies the
        /// margins and widens the panel.
        /// </summary>
        private Vector2 CalculateOneLinePanelSize(
            TMP_Text textTarget,
            TextPadding padding,
            Vector2 textSize,
            float canvasScale,
            float cornerRadiusPercent,
            bool hasPadding)
        {
            float nativeAutoSlackCanvas = hasPadding ? GetAutoHorizontalSlack() : 0f;
            float autoSlackCanvas = nativeAutoSlackCanvas / canvasScale;

            float vPaddingWorld = padding.PadY * canvasScale;
            float hPaddingWorld = (padding.PadXBase * canvasScale) + nativeAutoSlackCanvas;

            textTarget.textWrappingMode = TextWrappingModes.NoWrap;

            ApplyTextPadding(padding.PadXBase, padding.PadY, autoSlackCanvas);
            textTarget.ForceMeshUpdate();

            float panelWidth = Mathf.Max(textSize.x + (hPaddingWorld * 2), MIN_PANEL_WIDTH);
            float panelHeight = Mathf.Max(textSize.y + (vPaddingWorld * 2), MIN_PANEL_HEIGHT);
            float panelWidthCanvas = panelWidth / canvasScale;
            float panelHeightCanvas = panelHeight / canvasScale;

            if (hasPadding)
            {
                AdjustPaddingForCorner(
                    ref padding,
                    ref panelWidthCanvas,
                    panelHeightCanvas,
                    cornerRadiusPercent,
                    false);
            }

            bool paddingChanged = padding.PadX > padding.PadXBase;
            if (paddingChanged)
            {
                ApplyTextPadding(padding.PadX, padding.PadY, autoSlackCanvas);
                panelWidth = panelWidthCanvas * canvasScale;
            }

            return new Vector2(panelWidth, panelHeight);
        }

        /// <summary>
        /// Measures the text, or the placeholder when the field is empty, and returns the
        /// resulting panel size in world units (metres).
        ///
        /// Pass: measure the natural no-wrap single-line width; when it exceeds
        /// <paramref name="maxWidth"/>, flip to wrapping at that width, re-measure to get the
        /// wrapped height and re-apply any width change to the world canvas.
        /// maxWidth set to &lt;= 0 disables the cap.
        /// </summary>
        private Vector2 CalculatePanelSizeFromText(float paddingPercent, float cornerRadiusPercent, float maxWidth)
        {
            if (_textMesh == null) return new Vector2(MIN_PANEL_WIDTH, MIN_PANEL_HEIGHT);

            float canvasScale = GetCanvasScale();
            bool hasPadding = paddingPercent > 0f;
            bool widthLockedToMaxWidth = maxWidth > 0f;

            bool showingPlaceholder = string.IsNullOrEmpty(_inputField != null ? _inputField.text : _textMesh.text)
                && _placeholderText != null;

            bool autoSlackApplied = hasPadding && !widthLockedToMaxWidth;
            float autoSlackWorld = autoSlackApplied ? GetAutoHorizontalSlack() : 0f;
            float autoSlackCanvas = autoSlackWorld / canvasScale;
            TextPadding padding = ComputeBasePadding(paddingPercent);

            ApplyTextPadding(padding.PadXBase, padding.PadY, autoSlackCanvas); // Initial estimate
            _textMesh.textWrappingMode = TextWrappingModes.NoWrap;
            _textMesh.ForceMeshUpdate();

            Vector2 textSize;
            if (showingPlaceholder)
            {
                _placeholderText.textWrappingMode = TextWrappingModes.NoWrap;
                _placeholderText.ForceMeshUpdate();
                textSize = new Vector2(
                    _placeholderText.renderedWidth * canvasScale,
                    _placeholderText.renderedHeight * canvasScale);
            }
            else
            {
                textSize = _textMesh.GetRenderedValues() * canvasScale;
            }

            TMP_Text naturalTarget = showingPlaceholder ? _placeholderText : _textMesh;
            float naturalHPaddingWorld = (padding.PadXBase * canvasScale) + autoSlackWorld;
            float naturalVPaddingWorld = padding.PadY * canvasScale;

            float naturalPanelWidth = textSize.x + naturalHPaddingWorld * 2;
            float panelWidth;
            float panelHeight;

            if (widthLockedToMaxWidth && naturalPanelWidth > maxWidth)
            {
                float maxTextWidthWorld = Mathf.Max(maxWidth, MIN_PANEL_WIDTH);
                ApplyCanvasWidth(maxTextWidthWorld, canvasScale);

                naturalTarget.textWrappingMode = TextWrappingModes.Normal;
                naturalTarget.ForceMeshUpdate();

                int lineCount = naturalTarget.textInfo.lineCount;

                if (lineCount <= 1)
                {
                    return CalculateOneLinePanelSize(
                        naturalTarget,
                        padding,
                        textSize,
                        canvasScale,
                        cornerRadiusPercent,
                        hasPadding);
                }
                else
                {
                    Vector2 wrappedTextSize = naturalTarget.GetRenderedValues() * canvasScale;
                    panelHeight = Mathf.Max(wrappedTextSize.y + (naturalVPaddingWorld * 2), MIN_PANEL_HEIGHT);
                    panelWidth = maxTextWidthWorld;

                    float wrappedPanelWidthCanvas = panelWidth / canvasScale;
                    // Bound the re-measure: the adjusted width can alter wrapping, so solve
                    // at most twice instead of iterating until convergence.
                    for (int i = 0; hasPadding && i < 2; i++)
                    {
                        TextPadding trialPadding = padding;
                        float trialWidthCanvas = wrappedPanelWidthCanvas;
                        float trialHeightCanvas = panelHeight / canvasScale;
                        AdjustPaddingForCorner(
                            ref trialPadding,
                            ref trialWidthCanvas,
                            trialHeightCanvas,
                            cornerRadiusPercent,
                            false);
                        if (Mathf.Abs(trialPadding.PadX - padding.PadX) <= SIZE_EPSILON)
                        {
                            break;
                        }

                        padding = trialPadding;
                        panelWidth = trialWidthCanvas * canvasScale;

                        ApplyTextPadding(padding.PadX, padding.PadY, autoSlackCanvas);
                        ApplyCanvasWidth(panelWidth, canvasScale);
                        naturalTarget.ForceMeshUpdate();

                        wrappedTextSize = naturalTarget.GetRenderedValues() * canvasScale;
                        panelHeight = Mathf.Max(
                            wrappedTextSize.y + (naturalVPaddingWorld * 2),
                            MIN_PANEL_HEIGHT);
                    }
                }
            }
            else
            {
                return CalculateOneLinePanelSize(
                    naturalTarget,
                    padding,
                    textSize,
                    canvasScale,
                    cornerRadiusPercent,
                    hasPadding);
            }

            return new Vector2(panelWidth, panelHeight);
        }

        private struct TextPadding
        {
            public float PadXBase;
            public float PadY;
            public float PadX;
        }

        private void ApplyPanelMesh(float panelWidth, float panelHeight, float cornerRadius)
        {
            if (_meshFilter == null) return;

            bool sameSize = _panelMesh != null
                && Mathf.Abs(_computedPanelSize.x - panelWidth) <= SIZE_EPSILON
                && Mathf.Abs(_computedPanelSize.y - panelHeight) <= SIZE_EPSILON
                && Mathf.Abs(_appliedCornerRadius - cornerRadius) <= SIZE_EPSILON;
            if (sameSize) return;

            if (_panelMesh == null)
            {
                _panelMesh = TextBoxMeshGenerator.Create(panelWidth, panelHeight, DEFAULT_BOX_THICKNESS, cornerRadius, 32);
                _meshFilter.sharedMesh = _panelMesh;
            }
            else
            {
                TextBoxMeshGenerator.Populate(_panelMesh, panelWidth, panelHeight, DEFAULT_BOX_THICKNESS, cornerRadius, 32);
            }

            if (_canvasRect != null)
            {
                float canvasScale = GetCanvasScale();
                _canvasRect.sizeDelta = new Vector2(panelWidth / canvasScale, panelHeight / canvasScale);
            }

            _computedPanelSize = new Vector2(panelWidth, panelHeight);
            _appliedCornerRadius = cornerRadius;
        }

        /// <summary>
        /// Positions the world canvas in front of the panel's inner face so the text face
        /// is not coincident with the panel face.
        /// </summary>
        private void UpdateCanvasPosition()
        {
            if (_worldCanvas == null) return;

            // The inner-face gap is intended in world units, so convert it into local Z.
            float normalScale = Mathf.Abs(transform.lossyScale.z);
            float localGap = normalScale > SIZE_EPSILON
                ? TEXT_OFFSET_FROM_PANEL / normalScale
                : TEXT_OFFSET_FROM_PANEL;
            float panelCenterToTextZ = -(0.0075f + localGap);

            _worldCanvas.transform.localPosition = new Vector3(0, 0, panelCenterToTextZ);
            _lastLossyScale = transform.lossyScale;
        }

        /// <summary>
        /// Converts a v1 text canvas local Z into the v2 local Z, shifting it by half the
        /// panel thickness scaled by <paramref name="panelScaleZ"/> plus the text gap.
        /// </summary>
        public static float ComputeV1MigrationPanelZShift(
            float innerParentScaleZ,
            float panelScaleZ,
            float v1CanvasLocalZ)
        {
            float innerMetres = Mathf.Abs(innerParentScaleZ) > SIZE_EPSILON
                ? TEXT_OFFSET_FROM_PANEL / innerParentScaleZ
                : TEXT_OFFSET_FROM_PANEL;
            return v1CanvasLocalZ + 0.0075f * panelScaleZ + innerMetres;
        }

        private static float ResolveCornerRadius(float percent, float width, float height)
        {
            return Mathf.Clamp01(percent) * Mathf.Min(width, height) / 2f;
        }

        /// <summary>
        /// Gets the current data applied to the text element.
        /// </summary>
        /// <returns>TextBoxData with current state</returns>
        public TextBoxData GetCurrentData()
        {
            return _currentData;
        }

        /// <summary>
        /// Gets the saved data for the current stage from StageManager.
        /// </summary>
        /// <returns>TextBoxData saved for this element in the current stage</returns>
        public TextBoxData GetSavedDataForCurrentStage()
        {
            ElementStageData stageData = StageManager.Instance.GetElementDataForCurrentStage(gameObject);
            return stageData != null ? SanitizeStageData(stageData.TextBoxData) : GetCurrentData();
        }

        /// <summary>
        /// Sets the text box data and saves it to every stage that holds this element.
        /// </summary>
        /// <param name="data">Text box data to apply and save</param>
        public void SetDataOnAllStages(TextBoxData data)
        {
            CompleteStageTween();
            data = SanitizeStageData(data);

            foreach (StageData stageData in StageManager.Instance.Stages)
            {
                if (stageData?.Elements != null && stageData.Elements.TryGetValue(gameObject, out ElementStageData elementData) && elementData != null)
                {
                    elementData.TextBoxData = data;
                }
            }

            ApplyData(data);
        }

        private void SaveToStageData()
        {
            ElementStageData elementData = StageManager.Instance.GetElementDataForCurrentStage(gameObject);
            if (elementData != null)
            {
                elementData.TextBoxData = _currentData;
            }
        }

        /// <summary>
        /// Completes any in-flight stage tween so the current stage's full state is saved
        /// before the user edits one attribute.
        /// </summary>
        private void CompleteStageTween()
        {
            _tweener?.Complete(true);
        }

        /// <summary>
        /// Applies text box data and saves it to the current stage.
        /// </summary>
        /// <param name="data">Text box data to apply</param>
        public void SetData(TextBoxData data)
        {
            CompleteStageTween();

            ApplyData(SanitizeStageData(data));
            SaveToStageData();
            OnTextChanged?.Invoke(_currentData.Text);
        }

        /// <summary>
        /// Sets the text content by mutating the current data in place and saving.
        /// </summary>
        /// <param name="text">Text content</param>
        public void SetText(string text)
        {
            CompleteStageTween();

            _currentData.Text = text;

            if (_inputField != null)
            {
                _inputField.SetTextWithoutNotify(text);
            }
            else if (_textMesh != null)
            {
                _textMesh.text = text;
            }

            UpdatePanelSizeImmediate();
            SaveToStageData();
            OnTextChanged?.Invoke(text);
        }

        /// <summary>
        /// Sets the font size by mutating the current data in place and saving.
        /// </summary>
        /// <param name="fontSize">Font size in points</param>
        public void SetFontSize(float fontSize)
        {
            CompleteStageTween();

            _currentData.FontSize = Mathf.RoundToInt(fontSize);

            if (_inputField != null)
            {
                _inputField.SetGlobalPointSize(fontSize);
            }
            else if (_textMesh != null)
            {
                _textMesh.fontSize = fontSize;
            }

            UpdatePanelSizeImmediate();
            SaveToStageData();
        }

        /// <summary>
        /// Sets the font color by mutating the current data in place and saving.
        /// </summary>
        /// <param name="color">Font color</param>
        public void SetFontColor(Color color)
        {
            CompleteStageTween();

            _currentData.FontColor = color;

            if (_textMesh != null)
            {
                _textMesh.color = color;
            }

            SaveToStageData();
        }

        /// <summary>
        /// Sets the padding by mutating the current data in place and saving.
        /// </summary>
        /// <param name="padding">Padding percentage (0-300)</param>
        public void SetPadding(float padding)
        {
            CompleteStageTween();

            _currentData.Padding = padding;
            UpdatePanelSizeImmediate();
            SaveToStageData();
        }

        /// <summary>
        /// Sets the corner radius by mutating the current data in place and saving.
        /// </summary>
        /// <param name="radius">Corner radius percentage (0-1)</param>
        public void SetCornerRadius(float radius)
        {
            CompleteStageTween();

            _currentData.CornerRadius = radius;
            UpdatePanelSizeImmediate();
            SaveToStageData();
        }

        /// <summary>
        /// Sets the maximum horizontal text width by mutating the current data in place and saving.
        /// </summary>
        /// <param name="maxWidth">Maximum text width in world units; &lt;= 0 disables the cap</param>
        public void SetMaxWidth(float maxWidth)
        {
            CompleteStageTween();

            _currentData.MaxWidth = maxWidth > 0 ? maxWidth : -1;
            UpdatePanelSizeImmediate();
            SaveToStageData();
        }

        private struct TweenPlan
        {
            public TextBoxData Start;
            public TextBoxData Target;
            public bool TextChanged;
            public bool PaddingChanged;
            public bool RoundnessChanged;
            public bool FontSizeChanged;
            public bool NeedsPanelRecalc;
            public Vector2 StartSize;
            public Vector2 TargetSize;
            public float StartRadiusPercent;
            public float TargetRadiusPercent;
            public TextWrappingModes StartWrapMode;
            public TextWrappingModes TargetWrapMode;
        }

        private TweenPlan ComputeTweenPlan(TextBoxData target)
        {
            var start = GetCurrentData();
            bool textChanged = start.Text != target.Text;
            bool fontSizeChanged = start.FontSize != target.FontSize;
            bool paddingChanged = Mathf.Abs(start.Padding - target.Padding) > SIZE_EPSILON;
            bool roundnessChanged = Mathf.Abs(start.CornerRadius - target.CornerRadius) > SIZE_EPSILON;
            bool maxWidthChanged = Mathf.Abs(start.MaxWidth - target.MaxWidth) > SIZE_EPSILON;
            bool needsPanelRecalc = textChanged || fontSizeChanged || paddingChanged || roundnessChanged || maxWidthChanged;

            Vector2 startSize = _computedPanelSize == Vector2.zero
                ? new Vector2(MIN_PANEL_WIDTH, MIN_PANEL_HEIGHT)
                : _computedPanelSize;
            Vector2 targetSize = startSize;

            var startWrap = _textMesh != null ? _textMesh.textWrappingMode : TextWrappingModes.NoWrap;
            var targetWrap = startWrap;

            if (needsPanelRecalc)
            {
                ApplyTextProperties(target);
                Canvas.ForceUpdateCanvases();
                targetSize = CalculatePanelSizeFromText(target.Padding, target.CornerRadius, target.MaxWidth);
                targetWrap = _textMesh.textWrappingMode;

                ApplyTextProperties(start);
                Canvas.ForceUpdateCanvases();
                startSize = CalculatePanelSizeFromText(start.Padding, start.CornerRadius, start.MaxWidth);
                startWrap = _textMesh.textWrappingMode;

                if (_canvasRect != null)
                {
                    float canvasScale = GetCanvasScale();
                    _canvasRect.sizeDelta = new Vector2(startSize.x / canvasScale, startSize.y / canvasScale);
                }
            }

            return new TweenPlan
            {
                Start = start,
                Target = target,
                TextChanged = textChanged,
                PaddingChanged = paddingChanged,
                RoundnessChanged = roundnessChanged,
                FontSizeChanged = fontSizeChanged,
                NeedsPanelRecalc = needsPanelRecalc,
                StartSize = startSize,
                TargetSize = targetSize,
                StartRadiusPercent = start.CornerRadius,
                TargetRadiusPercent = target.CornerRadius,
                StartWrapMode = startWrap,
                TargetWrapMode = targetWrap,
            };
        }

        private void LerpFrame(TweenPlan plan, float t)
        {
            string frameText = plan.TextChanged
                ? (t < 0.5f ? plan.Start.Text : plan.Target.Text)
                : plan.Target.Text;
            float frameRadiusPercent = Mathf.Lerp(plan.StartRadiusPercent, plan.TargetRadiusPercent, t);
            float frameFontSize = Mathf.Lerp(plan.Start.FontSize, plan.Target.FontSize, t);
            Color frameColor = Color.Lerp(plan.Start.FontColor, plan.Target.FontColor, t);
            float framePadding = Mathf.Lerp(plan.Start.Padding, plan.Target.Padding, t);
            float frameMaxWidth = Mathf.Lerp(plan.Start.MaxWidth, plan.Target.MaxWidth, t);
            var frameWrap = plan.TextChanged && t >= 0.5f ? plan.TargetWrapMode : plan.StartWrapMode;

            if (_textMesh != null)
            {
                if (_textMesh.textWrappingMode != frameWrap)
                {
                    _textMesh.textWrappingMode = frameWrap;
                }

                if (_inputField != null)
                {
                    _inputField.SetTextWithoutNotify(frameText);
                    _inputField.SetGlobalPointSize(frameFontSize);
                }
                else
                {
                    _textMesh.text = frameText;
                    _textMesh.fontSize = frameFontSize;
                }

                _textMesh.color = frameColor;
            }

            _currentData.Text = frameText;
            _currentData.FontSize = Mathf.RoundToInt(frameFontSize);
            _currentData.FontColor = frameColor;
            _currentData.Padding = framePadding;
            _currentData.CornerRadius = frameRadiusPercent;
            _currentData.MaxWidth = frameMaxWidth;

            Vector2 frameSize;
            if (plan.TextChanged && t < 0.5f)
            {
                frameSize = plan.StartSize;
            }
            else if (plan.TextChanged)
            {
                float localT = (t - 0.5f) * 2f;
                frameSize = Vector2.Lerp(plan.StartSize, plan.TargetSize, localT);
            }
            else if (plan.NeedsPanelRecalc)
            {
                frameSize = Vector2.Lerp(plan.StartSize, plan.TargetSize, t);
            }
            else
            {
                frameSize = plan.StartSize;
            }

            if (plan.PaddingChanged || plan.FontSizeChanged || plan.RoundnessChanged)
            {
                float canvasScale = GetCanvasScale();
                float autoSlackCanvas = GetAutoHorizontalSlack() / canvasScale;
                TextPadding padding = ComputeBasePadding(framePadding);
                float widthCanvas = frameSize.x / canvasScale;
                float heightCanvas = frameSize.y / canvasScale;
                AdjustPaddingForCorner(
                    ref padding,
                    ref widthCanvas,
                    heightCanvas,
                    frameRadiusPercent,
                    true);
                ApplyTextPadding(padding.PadX, padding.PadY, autoSlackCanvas);
            }

            float resolvedCornerRadius = ResolveCornerRadius(
                frameRadiusPercent,
                frameSize.x,
                frameSize.y);
            ApplyPanelMesh(frameSize.x, frameSize.y, resolvedCornerRadius);

            if (plan.TextChanged && _textMesh != null)
            {
                _textMesh.alpha = t < 0.5f ? 1f - (t * 2f) : (t - 0.5f) * 2f;
            }
        }

        /// <summary>
        /// Animates font size, color, padding and roundness and, when the text differs,
        /// fades the old text out and swaps the string at t = 0.5 before fading the new one
        /// in. Panel size follows the old size until the swap when the text changes, then
        /// interpolates towards the target size.
        /// </summary>
        private void TweenTo(TextBoxData target, float duration)
        {
            var plan = ComputeTweenPlan(target);

            if (!plan.TextChanged &&
                plan.Start.FontSize == plan.Target.FontSize &&
                plan.Start.FontColor == plan.Target.FontColor &&
                !plan.NeedsPanelRecalc &&
                Mathf.Abs(plan.StartRadiusPercent - plan.TargetRadiusPercent) <= SIZE_EPSILON)
            {
                ApplyData(target);
                return;
            }

            _tweener = DOTween.To(
                () => 0f,
                t => LerpFrame(plan, t),
                1f,
                duration
            ).SetEase(Ease.InOutCubic).OnComplete(() => ApplyData(target));
        }
    }
}
