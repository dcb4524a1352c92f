using System.Collections;
using NetworkUI.Items;
using UnityEngine;
using UnityEngine.UI;

namespace NetworkUI
{
    // attached to any Table gameobjects on the client side
    public class TableMonobehaviour : MonoBehaviour
    {
        // required for auto-sizing the ScrollRect, which is weird because layout elements don't work properly on ScrollRect contents
        public RectTransform HeaderRect;
        public RectTransform ViewportRect;
        public RectTransform ContentRect;
        
        public SpawnResult Set(NetworkMenu menu, Table table)
        {
            RectTransform rt = this.GetComponent<RectTransform>();
            
            float height = rt.rect.height;
            // leave space for the scrollbar and some margin between the edge and the items
            float width = rt.rect.width - Table.SCROLL_BAR_WIDTH - table.InternalMarginHorizontal * 2;

            // Build the header, get its height
            CommonMethods.SetInsetAndSize(HeaderRect, table.InternalMarginHorizontal, 0f, width, 0f);
            if(table.Header != null)
            {
                SpawnResult headerResult = table.Header.Spawn(menu, HeaderRect, table.InternalMarginVertical, 0f, width);
                CommonMethods.SetInsetAndSize(HeaderRect, table.InternalMarginHorizontal, 0f, width,
                    headerResult.Height + table.InternalMarginVertical * 2);
            }

            float headerHeight = HeaderRect.rect.height;
            // Only one vertical margin is taken off here because the header height already
            // includes its own two.
            float viewportHeight = height - headerHeight - table.InternalMarginVertical;

            // Using the header height we can set up the viewport rectangle
            CommonMethods.SetInsetAndSize(ViewportRect, table.InternalMarginHorizontal, headerHeight, width, viewportHeight);
            // set height correctly on content rect - width always follows the viewport
            CommonMethods.SetInsetAndSize(ContentRect, 0, 0, width, 10);

            // Then build the content, and get the total height for the content
            float cachedTotalContentHeight = 0f;
            if(table.Rows != null && table.Rows.Count > 0)
            {
                for(int i = 0; i < table.Rows.Count; i++)
                {
                    if(table.Rows[i] == null)
                        continue;
                    var spawnResult = table.Rows[i].Spawn(menu, ContentRect, cachedTotalContentHeight, 0f, width);
                    // Mathf.Max keeps the running total from shrinking if a row reports a negative
                    // height.
                    cachedTotalContentHeight = Mathf.Max(cachedTotalContentHeight + spawnResult.Height + table.MarginBetweenRows, cachedTotalContentHeight);
                }
                // this is a bit silly but necessary since the loop adds an extra MarginBetweenRows
                cachedTotalContentHeight -= table.MarginBetweenRows;
            }

            // set the total height - the height we calculated up top
            ContentRect.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 0, cachedTotalContentHeight);

            // if the viewport was not tall enough, we need to increase its height (and the height de main rect!)
            if(table.AutoExpandHeight && cachedTotalContentHeight > viewportHeight)
            {
                // Only the viewport's sizeDelta grows, so this assumes its anchors make
                // sizeDelta.y its height.
                ViewportRect.sizeDelta = new Vector2(ViewportRect.sizeDelta.x, cachedTotalContentHeight);
                viewportHeight = cachedTotalContentHeight;
                height = cachedTotalContentHeight + headerHeight + table.InternalMarginVertical;
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, height);
            }
            
            // Content that fits needs no scrolling, so the scrollbar's width is given back.
            if(cachedTotalContentHeight <= viewportHeight)
            {
                // turn off the scrollbar and put the area it occupied back
                rt.sizeDelta = new Vector2(rt.sizeDelta.x - Table.SCROLL_BAR_WIDTH, rt.sizeDelta.y);
                StartCoroutine(DelayedDisableScrollRect());
            }
            
            return new SpawnResult(rt.sizeDelta.y);
        }

        // important to do this frames afterwards, because the content size fitter hasn't propagated and will set it back later.
        private IEnumerator DelayedDisableScrollRect()
        {
            // Two frames are waited so the layout settles before the ScrollRect is turned off.
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            // Disable the scroll-rect as we're not using it anyway. Should give some performance gains.
            this.GetComponent<ScrollRect>().enabled = false;
        }
    }
}
