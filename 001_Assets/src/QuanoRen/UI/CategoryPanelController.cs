using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static QuanoRen.UI.ModelStorePanelController;

namespace QuanoRen.UI
{
    /// <summary>
    /// The model store's category buttons, one per category of the library shown, and the category
    /// chosen in each library; choosing one loads it.
    /// </summary>
    public class CategoryPanelController : MonoBehaviour
    {
        [SerializeField] private Transform _buttonsContainer;
        [SerializeField] private Toggle _categoryButtonTemplate;
        [SerializeField] private RectTransform _scrollView;

        private readonly List<Toggle> _buttons = new List<Toggle>();
        private readonly List<int> _categories = new List<int>();
        private LibraryTypes _libraryType;

        public int CurrentPublicCategoryIndex { get; private set; }

        public int CurrentTenantCategoryIndex { get; private set; }

        public void SetCurrentCategoryIndex(LibraryTypes library, int category)
        {
            if (library == LibraryTypes.TenantLibrary)
            {
                CurrentTenantCategoryIndex = category;
            }
            else
            {
                CurrentPublicCategoryIndex = category;
            }
        }

        public void SetCategoryButtons(LibraryTypes library, List<int> categories, int currentCategory)
        {
            _libraryType = library;
            foreach (var button in _buttons)
            {
                Destroy(button.gameObject);
            }

            _buttons.Clear();
            _categories.Clear();

            foreach (var category in categories)
            {
                var button = Instantiate(_categoryButtonTemplate, _buttonsContainer);
                button.name = category.ToString();
                var label = button.GetComponentInChildren<TextMeshProUGUI>(true);
                if (label != null)
                {
                    var store = JigSingleton<UIController>.Instance.MainCanvasController.ModelStorePanelController;
                    label.text = store.GetLibraryCategoryList(library)?.Category(category)?.DisplayName ?? category.ToString();
                }

                int chosen = category;
                button.onValueChanged.AddListener(isOn =>
                {
                    if (isOn)
                    {
                        SetCurrentCategoryIndex(_libraryType, chosen);
                        EventManager.TriggerEvent(Events.ModelCategorySelected, null, chosen);
                    }
                });
                _buttons.Add(button);
                _categories.Add(category);
            }

            SelectCategoryButton(currentCategory, false, false);
        }

        public void SelectCategoryButton(int category, bool notify, bool animate)
        {
            for (int i = 0; i < _buttons.Count; i++)
            {
                bool isOn = _categories[i] == category;
                if (notify)
                {
                    _buttons[i].isOn = isOn;
                }
                else
                {
                    _buttons[i].SetIsOnWithoutNotify(isOn);
                }
            }
        }

        public void SetScrollViewBottomAnchor(float bottom)
        {
            var min = _scrollView.anchorMin;
            min.y = bottom;
            _scrollView.anchorMin = min;
        }
    }
}
