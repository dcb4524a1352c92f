/*
 * Hosts a pooled legend list on the ScrollRect. The generic pooled scroll rect is built in Awake,
 * and this component forwards its enable, disable, late-update and resize callbacks to it.
 * GraphLegendItem carries everything one legend row needs. Sizer binds pooled rows to those items
 * through InventoryStatisticsLegendItem.SetData and releases them through ClearData.
 */
using Welremex.UI;
using Shared.Stats;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(ScrollRect))]
public class InventoryStatisticsScrollview : MonoBehaviour
{
    public GameObject Prototype;
    public int Capacity;

    private PooledScrollRectGeneric<GraphLegendItem, Sizer> implementation;
    public PooledScrollRectGeneric<GraphLegendItem, Sizer> Implementation { get { return implementation; } } 

    private void Awake()
    {
        // Prototype and Capacity are read only here, so changing them after Awake does not affect
        // the pool.
        implementation = new PooledScrollRectGeneric<GraphLegendItem, Sizer>(GetComponent<ScrollRect>(), Prototype, new Sizer(), Capacity, 2);
    }

    private void OnEnable()
    {
        implementation.OnEnable();
    }
    private void OnDisable()
    {
        implementation.OnDisable();
    }
    private void LateUpdate()
    {
        implementation.LateUpdate();
    }

    private void OnRectTransformDimensionsChange()
    {
        // The null-conditional guard skips resize notifications that arrive before Awake has built
        // the implementation.
        implementation?.OnResize();
    }

    /// <summary>
    /// All information needed to display and unique identify a graph legend item
    /// </summary>
    public struct GraphLegendItem
    {
        public ushort IconType;
        public ushort UniqueHighlightData;
        public Color32 GraphColor;
        public int VisualAmount;
        public bool IsEnabled;
        public bool HasHighlight;
        public ushort DataIndex;
        public string LocalizationKey;
        public SharedStatisticsData.DataDefinition DataDefinition;

        /// <summary>
        /// Pairs DataIndex with UniqueHighlightData and is built fresh on each access.
        /// </summary>
        public InventoryStatistics.HighlightIdentifier Identifier => new InventoryStatistics.HighlightIdentifier(DataIndex, UniqueHighlightData);

        public string GetText()
        {
            // A localisation key takes priority over the item type's translated name; both forms
            // append the amount, so a name "Iron" with VisualAmount 12 gives "Iron (12)".
            if (!string.IsNullOrEmpty(LocalizationKey))
            {
                var tran = Welremex.UI.Localization.Locale.GetTranslation(LocalizationKey);
                return string.Format("{0} ({1})", tran, VisualAmount);
            }

            return string.Format("{0} ({1})", Welremex.UI.Localization.Locale.GetTypeTranslation(IconType), VisualAmount);
        }
    }
    /// <summary>
    /// Item sizer for the legend scrollrect
    /// </summary>
    public class Sizer : IScrollRectDataSizer<GraphLegendItem>
    {
        public void ApplyData(GameObject instance, int dataIndex, GraphLegendItem data)
        {
            // The scroll data index becomes the legend index that the item later reports through
            // SetEnabled, and isSide is false for scrollview rows.
            instance.GetComponent<InventoryStatisticsLegendItem>().SetData(dataIndex, false, data);
        }

        public float GetHeight(GraphLegendItem data, float width)
        {
            // Every row has the fixed height 34, the same as a side-legend entry.
            return 34;
        }

        public void Reset(GameObject instance, int dataIndex, GraphLegendItem data)
        {
            instance.GetComponent<InventoryStatisticsLegendItem>().ClearData();
        }
    }
}
