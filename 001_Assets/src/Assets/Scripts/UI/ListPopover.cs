/*
 * Drives a popover that lists tappable option rows, or a single spinning loading row, inside a
 * scroll view that fades in and out through a CanvasGroup. The Show overloads store a target
 * screen Y, then either switch the loading row on or off or rebuild the option rows from Cell
 * data, and finally fade the panel in. Each rebuild and loading change ends in SetYPosition, which
 * sizes the scroll view to the row count and clamps it inside the panel. The container width comes
 * from the widest measured label. _currentOptionCells and IsLoading together give the row count
 * that positioning relies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class ListPopover : UIPanel
    {
        #region Private Members

        /// <summary>
        /// Plain data for one row. CreateCells copies its sprite, colours and text into the
        /// template and wires OnButtonClickedAction to the new row's Button.
        /// </summary>
        public class Cell
        {
            public Sprite Sprite;
            public Color SpriteColor;
            public string Text;
            public Color TextColor;
            public Action OnButtonClickedAction;

            /// <summary>
            /// Defaults the sprite tint to white and the text colour to JigColors.DefaultText.
            /// </summary>
            public Cell(Sprite sprite, string text, Action onButtonClickedAction)
            {
                Sprite = sprite;
                SpriteColor = Color.white;
                Text = text;
                TextColor = JigColors.DefaultText;
                OnButtonClickedAction = onButtonClickedAction;
            }

            public Cell(Sprite sprite, Color spriteColor, string text, Color textColor, Action onButtonClickedAction)
            {
                Sprite = sprite;
                SpriteColor = spriteColor;
                Text = text;
                TextColor = textColor;
                OnButtonClickedAction = onButtonClickedAction;
            }
        }

        public enum ArrowPosition
        {
            UpperLeft,
            TopRight,
        }

        /// <summary>
        /// Label font size for other devices; CreateCells and SetLoading use _textFontSize_IPAD
        /// instead when the device is Tablet or Desktop.
        /// </summary>
        [SerializeField] private int _textFontSize_IPHONE = 42;
        [SerializeField] private int _textFontSize_IPAD = 30;

        [SerializeField] private RectTransform _rectTransform;
        [SerializeField] private RectTransform _scrollViewRectTransform;
        [Header("Option cell")] 
        [SerializeField] private UICell _optionCellPrefab;
        /// <summary>
        /// Its height is the per-row height that SetYPosition multiplies by the row count.
        /// </summary>
        [SerializeField] private RectTransform _optionCellRectTransform;
        /// <summary>
        /// Template image and label that CreateCells fills with each Cell before instantiating, so
        /// the label's preferredWidth can be measured. Their sizes also feed the width sums.
        /// </summary>
        [SerializeField] private Image _optionCellImage;
        [SerializeField] private TextMeshProUGUI _optionCellLabel;
        [SerializeField] private HorizontalLayoutGroup _optionCellLayoutGroup;
        [SerializeField] private RectTransform _optionCellsContainer;
        [Header("Loading cell")] 
        [SerializeField] private GameObject _loadingPrefab;
        [SerializeField] private Image _loadingImage;
        [SerializeField] private TextMeshProUGUI _loadingLabel;
        [SerializeField] private HorizontalLayoutGroup _loadingLayoutGroup;
        [Header("")]
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private float _transitionDuration = 0.3f;
        [SerializeField] private AnimationCurve _fadeCurve;
        /// <summary>
        /// Gap kept above and below the scroll view inside _rectTransform. SetYPosition uses it
        /// both to cap the height and as the minimum offset.
        /// </summary>
        [SerializeField] private float _topBottomPadding = 5f;
        /// <summary>
        /// Last Y passed to a Show overload. SetLoading and Populate reapply it after the row count
        /// changes.
        /// </summary>
        private float _targetYPosition;

        /// <summary>
        /// Rows instantiated by CreateCells, destroyed by Clear.
        /// </summary>
        private readonly List<UICell> _currentOptionCells = new List<UICell>();

        #endregion

        #region Public Members

        /// <summary>
        /// True while the loading row is shown; SetYPosition counts it as one extra row.
        /// </summary>
        public bool IsLoading { get; private set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Shows this panel.
        /// </summary>
        public override void Show()
        {
            base.Show();
            // Kills any running fade, such as a fade-out from Hide(true), so its OnComplete cannot
            // hide the panel after it reappears. The fade-in starts from the current alpha.
            _canvasGroup.DOKill();
            _canvasGroup.DOFade(1, _transitionDuration).SetEase(_fadeCurve);
        }

        /// <summary>
        /// Shows this panel and setup its loading state.
        /// </summary>
        /// <param name="loading">Sets the loading state for this panel. True to show the loading button.</param>
        /// <param name="yScreenPosition">Sets an absolute screen position to start rendering the popover buttons.</param>
        public void Show(bool loading, float yScreenPosition = 0f)
        {
            // Stored before SetLoading so that its SetYPosition call uses the new position.
            _targetYPosition = yScreenPosition;
            SetLoading(loading);
            Show();
        }

        /// <summary>
        /// Shows this panel and repopulated it with new cells.
        /// </summary>
        /// <param name="cells">The list of cells to be populated on this panel.</param>
        /// <param name="yScreenPosition">Sets an absolute screen position to start rendering the popover buttons.</param>
        public void Show(List<Cell> cells, float yScreenPosition = 0f)
        {
            // Stored before Populate, because Populate positions the rows with _targetYPosition.
            _targetYPosition = yScreenPosition;
            Populate(cells);
            Show();
        }

        /// <summary>
        /// Hides this panel.
        /// </summary>
        /// <param name="doTransition">True to fade the panel out before hiding it.</param>
        public void Hide(bool doTransition)
        {
            // Stops a fade-in still running from Show so it cannot pull the alpha back up.
            _canvasGroup.DOKill();
            if (doTransition)
            {
                // The panel is hidden only once the fade reaches zero.
                _canvasGroup.DOFade(0, _transitionDuration).SetEase(_fadeCurve).OnComplete((() => Hide()));
            }
            else
            {
                Hide();
            }
        }

        /// <summary>
        /// Sets a screen Y position to this panel and recalculates the scroll rect position.
        /// </summary>
        /// <param name="yScreenPosition">The screen Y position to start rendering the popover buttons.</param>
        public void SetYPosition(float yScreenPosition)
        {
            var options = _currentOptionCells.Count + (IsLoading ? 1 : 0);
            
            // Height is the rows' total height, capped to the panel height minus both paddings.
            // For example, 4 rows of 100 in a 300 panel with padding 5 give min(400, 290) = 290.
            _scrollViewRectTransform.sizeDelta = new Vector2(_scrollViewRectTransform.sizeDelta.x,
                Mathf.Min(options * _optionCellRectTransform.rect.size.y, _rectTransform.rect.size.y - _topBottomPadding * 2)
            );
            
            // |y| is clamped between the padding and the space left below the list, then negated.
            // For example, 2 rows (height 200), panel 300 and y 150 give clamp(150, 5, 95) = 95,
            // so -95. Max keeps the upper bound no lower than the padding when the list fills the
            // panel. This relies on the sizeDelta set just above.
            _scrollViewRectTransform.anchoredPosition = new Vector2(_scrollViewRectTransform.anchoredPosition.x,
                -Mathf.Clamp(Mathf.Abs(yScreenPosition), _topBottomPadding,
                    Mathf.Max(_topBottomPadding, _rectTransform.rect.size.y - _scrollViewRectTransform.sizeDelta.y - _topBottomPadding))
            );
        }

        /// <summary>
        /// Recalculates the panel width based on the current cells width.
        /// </summary>
        public void RecalculatePanelSize()
        {
            
            // Stretches the panel to sit right of the home bar plus the app options width before
            // measuring, since the clamp below reads Rect's width.
            UIController.StretchRightOf(Rect, UIController.HomePanelController.HomeBarPanelController.WidthWithOffset +
                                          UIController.HomePanelController.AppOptionsPanelController.TargetWidth);
            
            // Only active labels are found by default, so a hidden loading row is skipped. With no
            // labels, the width is left unchanged.
            var textFields = _optionCellsContainer.GetComponentsInChildren<TextMeshProUGUI>();
            if (textFields == null || textFields.Length == 0) return;

            var longestOption = textFields.OrderByDescending(x => x.preferredWidth).First();
            // Widest label plus icon width, both horizontal paddings and one spacing, e.g. 200 +
            // 48 + 20 + 20 + 10 = 298.
            var requiredWidth = longestOption.preferredWidth + _optionCellImage.rectTransform.rect.width +
                                _optionCellLayoutGroup.padding.left + _optionCellLayoutGroup.padding.right +
                                _optionCellLayoutGroup.spacing;
            _optionCellsContainer.sizeDelta = new Vector2(Mathf.Clamp(requiredWidth, 0, Rect.rect.width - 60), _optionCellsContainer.sizeDelta.y);
        }

        private void SetLoading(bool isOn)
        {
            if (isOn)
            {
                _loadingLabel.fontSize = JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Tablet ||
                                         JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Desktop
                    ? _textFontSize_IPAD
                    : _textFontSize_IPHONE;
                
                // Parenting it to the container lets the loading row be laid out with the rows.
                _loadingPrefab.transform.SetParent(_optionCellsContainer);
                _loadingPrefab.gameObject.SetActive(true);
                var requiredWidth = _loadingLabel.preferredWidth + _loadingImage.rectTransform.rect.width +
                                    _loadingLayoutGroup.padding.left + _loadingLayoutGroup.padding.right +
                                    _loadingLayoutGroup.spacing;
                // The container width fits the loading label alone and replaces any width set by
                // option rows.
                _optionCellsContainer.sizeDelta = new Vector2(requiredWidth, _optionCellsContainer.sizeDelta.y);
                // Spins the icon one full turn every 2 seconds, linearly and looping until the
                // DOKill in the off branch.
                _loadingImage.transform.DOBlendableLocalRotateBy(new Vector3(0, 0, -360), 2, RotateMode.FastBeyond360).SetEase(Ease.Linear).SetLoops(-1, LoopType.Restart);
            }
            else
            {
                _loadingPrefab.gameObject.SetActive(false);
                // Moved back under this panel so it is no longer among the container's children.
                _loadingPrefab.transform.SetParent(transform);
                _loadingImage.transform.DOKill();
            }

            // Set before SetYPosition so that the row count reflects the new state.
            IsLoading = isOn;
            SetYPosition(_targetYPosition);
        }

        /// <summary>
        /// Clears the current populated list on this panel.
        /// </summary>
        public void Clear()
        {
            if (_currentOptionCells != null && _currentOptionCells.Count > 0)
            {
                // Destroy takes effect at the end of the frame, but the list is emptied at once,
                // so the row count drops immediately.
                for (int i = _currentOptionCells.Count - 1; i >= 0; i--)
                {
                    Destroy(_currentOptionCells[i].gameObject);
                }
                _currentOptionCells.Clear();
            }
        }

        /// <summary>
        /// Populate a new list of cells on this panel and returns the cells created.
        /// </summary>
        /// <param name="cells">The list of cells to be populated.</param>
        /// <returns>The cells currently shown on this panel.</returns>
        public UICell[] Populate(List<Cell> cells)
        {
            // The order matters: old rows go, the loading row is removed (which repositions for
            // zero rows), new rows are built, then the list is repositioned for the new count.
            Clear();
            SetLoading(false);
            var createdCells = CreateCells(cells);
            SetYPosition(_targetYPosition);
            return createdCells;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// A null list builds nothing and returns the current rows, which are empty after
        /// Populate's Clear.
        /// </summary>
        private UICell[] CreateCells(List<Cell> cells)
        {
            if (cells != null)
            {
                var requiredWidth = 0f;
                foreach (var cell in cells)
                {
                    // The template is filled per cell so its label width can be measured with that
                    // text and font size.
                    _optionCellImage.sprite = cell.Sprite;
                    _optionCellImage.color = cell.SpriteColor;
                    _optionCellLabel.text = cell.Text;
                    _optionCellLabel.color = cell.TextColor;
                    _optionCellLabel.fontSize = JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Tablet || JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Desktop ? _textFontSize_IPAD : _textFontSize_IPHONE;
                    if (_optionCellLabel.preferredWidth > requiredWidth)
                        requiredWidth = _optionCellLabel.preferredWidth;
                    var instantiatedCell = Instantiate(_optionCellPrefab, _optionCellsContainer);
                    instantiatedCell.name = cell.Text;
                    // Each listener captures its own Cell, and a null action makes the click do
                    // nothing.
                    instantiatedCell.GetComponent<Button>().onClick.AddListener(() => cell.OnButtonClickedAction?.Invoke());
                    _currentOptionCells.Add(instantiatedCell);
                    instantiatedCell.gameObject.SetActive(true);
                }

                // The widest label plus the same icon, padding and spacing terms as
                // RecalculatePanelSize, clamped to 60 less than the panel width.
                requiredWidth += _optionCellImage.rectTransform.rect.width + _optionCellLayoutGroup.padding.left +
                                 _optionCellLayoutGroup.padding.right + _optionCellLayoutGroup.spacing;
                _optionCellsContainer.sizeDelta = new Vector2(Mathf.Clamp(requiredWidth, 0, Rect.rect.width - 60),
                    _optionCellsContainer.sizeDelta.y);
            }

            // Returns a new array, so callers cannot change _currentOptionCells through it.
            return _currentOptionCells.ToArray();
        }

        #endregion
    }
}
