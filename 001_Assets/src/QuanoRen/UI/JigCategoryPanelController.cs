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
            SetPanel(false);
        }

        /// <summary>Shows the panel only if it has tiles and lays it out, now or after a frame.</summary>
        public void SetPanel(bool waitAFrame)
        {
            if (waitAFrame)
            {
                StartCoroutine(CRWaitAndSetPanel());
                return;
            }

            gameObject.SetActive(_contentLayoutGroup.transform.childCount > 0);
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
        }

        /// <summary>With a fixed column count, sizes the tiles to fill the grid's width, keeping their aspect ratio.</summary>
        public void SetTilesSize()
        {
            if (_contentLayoutGroup.constraint != GridLayoutGroup.Constraint.FixedColumnCount)
            {
                return;
            }

            int columns = _contentLayoutGroup.constraintCount;
            float width = ((RectTransform)_contentLayoutGroup.transform).rect.width - _contentLayoutGroup.padding.horizontal - _contentLayoutGroup.spacing.x * (columns - 1);
            float tileWidth = width / columns;
            Vector2 cell = _contentLayoutGroup.cellSize;
            float ratio = cell.x > 0f ? cell.y / cell.x : 1f;
            _contentLayoutGroup.cellSize = new Vector2(tileWidth, tileWidth * ratio);
        }
    }
}
