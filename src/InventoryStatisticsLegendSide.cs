/*
 * Places side-legend entries at heights along the graph and reuses their GameObjects. Entries
 * holds the instances in use in index order, and UnusedPool holds deactivated ones. A caller sets
 * entries by index, then calls Clear with the count it used, which deactivates and pools the
 * surplus.
 */
using Welremex.Collections;
using System.Collections.Generic;
using UnityEngine;

public class InventoryStatisticsLegendSide : MonoBehaviour
{
    public RectTransform ContentParent;
    public GameObject ProtoType;

    private StructList<GameObject> Entries;
    private Stack<GameObject> UnusedPool;

    private void OnEnable()
    {
        if (UnusedPool is null)
        {
            Entries = new StructList<GameObject>(10);
            UnusedPool = new Stack<GameObject>();
        }
    }
    private void OnDisable()
    {
        Clear(0);
    }

    public void Clear(int usedCount)
    {
        // When every entry is still in use, there is nothing to clear.
        if(usedCount >= Entries.Count)
        {
            return;
        }
        for (int i = usedCount; i < Entries.Count; i++)
        {
            var item = Entries[i];
            if (item != null)
            {
                item.SetActive(false);
                UnusedPool.Push(item);
            }
        }
        Entries.RemoveAt(usedCount, Entries.Count - usedCount);
    }

    public void SetEntry(int legendSideIndex, int legendScrollIndex, ref InventoryStatisticsScrollview.GraphLegendItem data, float heightPercentage)
    {
        GameObject x;
        // The entry already at this index is reused; otherwise one is taken from the pool or
        // instantiated. New entries are appended, so indices are expected to be filled in order
        // from 0.
        if (legendSideIndex < Entries.Count)
        {
            x = Entries[legendSideIndex];
        }
        else if (UnusedPool.Count > 0)
        {
            x = UnusedPool.Pop();
            Entries.Add(x);
        }
        else
        {
            x = Instantiate(ProtoType, ContentParent);
            Entries.Add(x);
        }

        x.GetComponent<InventoryStatisticsLegendItem>().SetData(legendScrollIndex, true, data);

        // The top inset centres the 34-high entry on the given height; for example, 0.75 on a
        // 200-high parent gives 0.25*200-17 = 33 from the top.
        var betweenHeight = (1 - heightPercentage) * ContentParent.rect.height - 17;

        var rectTransform = x.GetComponent<RectTransform>();
        rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, betweenHeight, 34);
        
        x.SetActive(true);
    }
}
