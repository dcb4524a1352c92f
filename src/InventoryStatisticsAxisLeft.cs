using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Places number labels along the left graph axis, reusing hidden labels from a pool instead of
/// destroying them.
/// </summary>
public class InventoryStatisticsAxisLeft : MonoBehaviour
{
    public RectTransform ContentParent;
    public GameObject Prototype;

    private List<GameObject> Actives;
    private Stack<GameObject> UnusedPool;

    private void OnEnable()
    {
        // Lists are created once on first enable and kept across disable/enable so pooled objects
        // survive.
        if (Actives is null)
        {
            Actives = new List<GameObject>(10);
            UnusedPool = new Stack<GameObject>(10);
        }
    }
    private void OnDisable()
    {
        Clear();
    }
    /// <summary>
    /// Clears all the scrollview items
    /// </summary>
    public void Clear()
    {
        for (int i = 0; i < Actives.Count; i++)
        {
            var item = Actives[i];
            if (item != null)
            {
                item.SetActive(false);
                UnusedPool.Push(item);
            }
        }
        Actives.Clear();
    }

    /// <summary>
    /// Adds (or gets from the pool) a scrollview item, attaches it to the content container, sets all the necessary properties to display a line and text for the given percentage.
    /// </summary>
    /// <param name="percentage"></param>
    /// <param name="number"></param>
    public void Add(float percentage, int number)
    {
        // Values outside 0..1 would put the label outside the axis, so they add nothing.
        if (percentage >= 0 && percentage <= 1)
        {
            GameObject x;
            if (UnusedPool.Count > 0)
            {
                x = UnusedPool.Pop();
            }
            else
            {
                x = Instantiate(Prototype, ContentParent);
            }
            Actives.Add(x);
            x.SetActive(true);

            // Top inset grows as percentage falls; the 5 offsets half of the 23-high label so its
            // middle sits on the value. Example: 0.25 on a 200-high parent gives 0.75*200-5 = 145.
            var betweenWidth = (1 - percentage) * ContentParent.rect.height - 5;

            var rectTransform = x.GetComponent<RectTransform>();
            rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, betweenWidth, 23);

            var tmp = x.GetComponent<TMPro.TextMeshProUGUI>();
            tmp.text = GetTextFromNumber(number);
            tmp.horizontalAlignment = TMPro.HorizontalAlignmentOptions.Right;
        }
    }
    /// <summary>
    /// Converts given number to a string and applies scientific notation if it's large
    /// </summary>
    /// <param name="number"></param>
    /// <returns></returns>
    private static string GetTextFromNumber(int number)
    {
        // Numbers from this threshold up show in millions by integer division, e.g. 1010001000
        // shows as "1010M"; below it, numbers from 10000 show in thousands, e.g. 25500 shows as
        // "25K".
        if (number >= 1010001000)
        {
            return string.Format("{0}M", number / (1000 * 1000));
        }
        if (number >= 1000 * 10)
        {
            return string.Format("{0}K", number / 1000);
        }
        return number.ToString();
    }

}
