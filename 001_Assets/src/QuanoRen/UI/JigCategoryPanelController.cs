using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    /// <summary>A category of the jig list: its name, its count and the grid holding its jig tiles.</summary>
    public class JigCategoryPanelController : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _categoryName;
        [SerializeField] private GridLayoutGroup _contentLayoutGroup;

        public GridLayoutGroup ContentLayoutGroup => _contentLayoutGroup;

        public void SetCategoryName(string categoryName, int count)
        {
            _categoryName.text = count > 0 ? $"{categoryName} ({count})" : categoryName;
        }

        /// <summary>Waits a frame for the tiles to be laid out, then shows the panel only if it has any.</summary>
        public IEnumerator CRWaitAndSetPanel()
        {
            yield return null;
            gameObject.SetActive(_contentLayoutGroup.transform.childCount > 0);
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
        }
    }
}
