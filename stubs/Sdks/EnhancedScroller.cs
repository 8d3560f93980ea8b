// Stand-in of the EnhancedScroller SDK (EnhancedUI.EnhancedScroller): a cell view per item, made through the delegate, no recycling.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace EnhancedUI.EnhancedScroller
{
    public interface IEnhancedScrollerDelegate
    {
        int GetNumberOfCells(EnhancedScroller scroller);
        float GetCellViewSize(EnhancedScroller scroller, int dataIndex);
        EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex);
    }

    /// <summary>Base class of the cells a scroller shows.</summary>
    public class EnhancedScrollerCellView : MonoBehaviour
    {
        [System.NonSerialized] public int cellIndex;
        [System.NonSerialized] public int dataIndex;
    }

    /// <summary>
    /// A vertical list: ReloadData asks the delegate for the number of cells and makes every cell
    /// (the delegate calls GetCellView with a prefab and fills the clone), stacked top-down under
    /// the content (the ScrollRect's content if one is set, else a child "Container").
    /// </summary>
    public class EnhancedScroller : MonoBehaviour
    {
        public IEnhancedScrollerDelegate Delegate { get; set; }

        private readonly List<EnhancedScrollerCellView> cells = new List<EnhancedScrollerCellView>();
        private RectTransform container;

        private RectTransform Container
        {
            get
            {
                if (container != null) return container;
                var scrollRect = GetComponent<ScrollRect>();
                if (scrollRect != null && scrollRect.content != null)
                {
                    container = scrollRect.content;
                }
                else
                {
                    var go = new GameObject("Container", typeof(RectTransform));
                    go.transform.SetParent(transform, false);
                    container = go.GetComponent<RectTransform>();
                    if (scrollRect != null) scrollRect.content = container;
                }
                return container;
            }
        }

        /// <summary>Clones the prefab's object under the content, active, and returns the clone's cell view.</summary>
        public EnhancedScrollerCellView GetCellView(EnhancedScrollerCellView cellPrefab)
        {
            if (cellPrefab == null) return null;
            var cell = Instantiate(cellPrefab);
            cell.transform.SetParent(Container, false);
            cell.gameObject.SetActive(true);
            return cell;
        }

        /// <summary>Rebuilds every cell; scrollPositionFactor 0 shows the top, 1 the bottom.</summary>
        public void ReloadData(float scrollPositionFactor = 0)
        {
            foreach (var cell in cells)
                if (cell != null) Destroy(cell.gameObject);
            cells.Clear();
            if (Delegate == null) return;

            var content = Container;
            int count = Delegate.GetNumberOfCells(this);
            float offset = 0;
            for (int i = 0; i < count; i++)
            {
                float size = Delegate.GetCellViewSize(this, i);
                var cell = Delegate.GetCellView(this, i, i);
                if (cell == null) continue;
                cell.dataIndex = i;
                cell.cellIndex = i;
                if (cell.transform.parent != content) cell.transform.SetParent(content, false);
                cell.transform.SetAsLastSibling();
                if (cell.transform is RectTransform rt)
                {
                    rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, -offset);
                    rt.sizeDelta = new Vector2(rt.sizeDelta.x, size);
                }
                cells.Add(cell);
                offset += size;
            }

            content.sizeDelta = new Vector2(content.sizeDelta.x, offset);
            var self = transform as RectTransform;
            float viewport = self != null ? self.rect.height : 0;
            float scrollable = Mathf.Max(0, offset - viewport);
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, Mathf.Clamp01(scrollPositionFactor) * scrollable);
        }
    }
}
