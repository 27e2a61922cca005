using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI.ElementTree
{
    /// <summary>The object list: one row per element under the jig's root, by the name the app gives it, indented by depth;
    /// a row's click selects its element.</summary>
    public class ElementTreePanelController : MonoBehaviour
    {
        [SerializeField] private Transform _rowsContainer;
        [SerializeField] private TextMeshProUGUI _rowTemplate;

        private readonly List<TextMeshProUGUI> _rows = new List<TextMeshProUGUI>();

        public bool IsOn { get; private set; }

        public IReadOnlyList<TextMeshProUGUI> Rows => _rows;

        public void Show(GameObject root, bool doTransition)
        {
            foreach (var row in _rows)
            {
                Destroy(row.gameObject);
            }

            _rows.Clear();
            if (root != null)
            {
                AddRows(root.transform, 0);
            }

            IsOn = true;
            gameObject.SetActive(true);
        }

        public void Hide(bool doTransition)
        {
            IsOn = false;
            gameObject.SetActive(false);
        }

        private void AddRows(Transform parent, int depth)
        {
            foreach (Transform child in parent)
            {
                // Not an element (the selection's pivot): only the elements inside it are listed.
                var element = child.GetComponent<JigElement>();
                if (element == null)
                {
                    AddRows(child, depth);
                    continue;
                }

                var row = Instantiate(_rowTemplate, _rowsContainer);
                row.name = child.name;   // rows told apart by their element
                row.text = new string(' ', depth * 2) + element.GetDisplayName();
                row.GetComponent<Button>().onClick.AddListener(() => JigSingleton<SelectionManager>.Instance.SelectElement(element, true));
                _rows.Add(row);
                AddRows(child, depth + 1);
            }
        }
    }
}
