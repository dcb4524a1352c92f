/*
 * Shows server-side statistics for one board location as line graphs: the component asks the
 * server for a data type and a time period, receives each reply into ModDataPacket, and redraws a
 * texture and two legends from it. SetData stores the location, OnEnable sends the first request,
 * ReceiveStats routes replies to the active Instance, and Update polls again on the interval the
 * packet supplies once data has arrived. UI handlers edit the per-type VisualizationSettings or
 * the highlight and disabled sets, then call QueueUpdate, which only marks the image dirty.
 * LateUpdate then filters and sorts the entries, computes bounds and calls FillStatsStockpile,
 * which rasterizes every graph and the guide lines into a float buffer before copying it to the
 * texture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BlockTypes;
using ModLoaderInterfaces;
using Welremex;
using Welremex.Collections;
using Welremex.Helpers;
using Welremex.UI;
using Welremex.UI.Localization;
using Shared;
using Shared.Networking;
using Shared.Stats;
using static SteamManager;
using TMPro;
using Unity.Collections;
using UnityEngine;
using UnityEngine.UI;
using Math = Welremex.Math;
using Time = Welremex.Time;
using Vector3Int = Welremex.Vector3Int;

public class InventoryStatistics : MonoBehaviour {
    /// <summary>
    /// Only one panel receives data at a time: OnEnable makes this instance the static Instance and
    /// OnDisable clears it.
    /// </summary>
    private static InventoryStatistics Instance;

    /// <summary>
    /// Parsed once from colorStrings on the first enable and kept in the static. Graph i takes
    /// entry i modulo its length, so with six entries the seventh graph reuses the first color.
    /// </summary>
    private static Color[] colorPalette;

    /// <summary>
    /// Maps an item type index to the StatsManager stat that receives that item's consumption sum.
    /// LateUpdate looks up each graph's UniqueHighlightData here when the first period is shown.
    /// </summary>
    private static Dictionary<ushort, StatsManager.EStatType> StatsConsumption;

    /// <summary>
    /// The same lookup for production keys; it holds a single entry.
    /// </summary>
    private static Dictionary<ushort, StatsManager.EStatType> StatsProduction;

    [SuppressMessage("ReSharper", "UnusedType.Local")]
    private class Callbacks : IAfterItemTypesDefined, IModCallbackConsumer, IOnMainMenuLoaded {
        /// <summary>
        /// The keys come from BuiltinBlocks.Indices, which are read at the point where item types
        /// have been defined.
        /// </summary>
        public void AfterItemTypesDefined() {
            StatsConsumption = new Dictionary<ushort, StatsManager.EStatType> {
                {BuiltinBlocks.Indices.candle, StatsManager.EStatType.ConsumptionCandles},
                {BuiltinBlocks.Indices.copperingot, StatsManager.EStatType.ConsumptionCopperIngot},
                {BuiltinBlocks.Indices.firewood, StatsManager.EStatType.ConsumptionFirewood},
                {BuiltinBlocks.Indices.leadingot, StatsManager.EStatType.ConsumptionLeadIngots},
            };
            StatsProduction = new Dictionary<ushort, StatsManager.EStatType> {
                {BuiltinBlocks.Indices.crossbowbolt, StatsManager.EStatType.ProductionCrossbowBolts},
            };
        }

        /// <summary>
        /// Sets both maps to null, so they stay empty until the next AfterItemTypesDefined call
        /// rebuilds them.
        /// </summary>
        public void OnMainMenuLoaded() {
            StatsConsumption = null;
            StatsProduction = null;
        }
    }

    /// <summary>
    /// Identifiers under the mouse in the legend. While this set is non-empty, FillStatsStockpile
    /// dims every graph not in it. A highlighted graph is drawn and counted in the bounds even if
    /// it is disabled.
    /// </summary>
    private HashSet<HighlightIdentifier> highlightedItem = new HashSet<HighlightIdentifier>();

    /// <summary>
    /// Identifiers hidden by the user. Each identifier carries its data type index, so entries for
    /// several data types can sit here at once and survive a switch of type.
    /// </summary>
    private HashSet<HighlightIdentifier> disabledItems = new HashSet<HighlightIdentifier>();

    /// <summary>
    /// Value key for one graph: the data type index plus the entry's UniqueHighlightData. Equality
    /// compares both fields, so it works as a HashSet element.
    /// </summary>
    public struct HighlightIdentifier : IEquatable<HighlightIdentifier> {
        public ushort DataIndex;
        public ushort DataValue;

        public HighlightIdentifier(ushort dataIndex, ushort dataValue) {
            DataValue = dataValue;
            DataIndex = dataIndex;
        }

        public override bool Equals(object obj) {
            return obj is HighlightIdentifier identifier && Equals(identifier);
        }

        public bool Equals(HighlightIdentifier other) {
            return DataValue == other.DataValue && DataIndex == other.DataIndex;
        }

        /// <summary>
        /// Combines both fields' hashes with a seed and a multiplier. It must keep using exactly
        /// the fields that Equals compares, or equal keys could land in different buckets.
        /// </summary>
        public override int GetHashCode() {
            var hashCode = -1569316897;
            hashCode = hashCode * -1521134295 + DataValue.GetHashCode();
            return hashCode * -1521134295 + DataIndex.GetHashCode();
        }

        public static bool operator ==(HighlightIdentifier identifier1, HighlightIdentifier identifier2) {
            return identifier1.Equals(identifier2);
        }

        public static bool operator !=(HighlightIdentifier identifier1, HighlightIdentifier identifier2) {
            return !(identifier1 == identifier2);
        }
    }

    /// <summary>
    /// Scene references assigned on the component. The methods below dereference them directly, so
    /// each one must be set.
    /// </summary>
    public UnityEngine.UI.RawImage UIImage;
    public TMP_InputField Scale;
    public TMP_InputField SearchFilterField;
    public Toggle AutoScale;
    public Toggle OnlyChanged;
    public Button LinearScaleToggle;
    public TMP_Dropdown DataSelectionDropdown;
    public InventoryStatisticsScrollview LegendScrollview;
    public InventoryStatisticsLegendSide LegendSide;
    public InventoryStatisticsAxisLeft AxisLeft;

    /// <summary>
    /// Button i corresponds to periodIndex i, which is sent to the server as requestedDataPeriod.
    /// Awake reads element 0, so the array must not be empty.
    /// </summary>
    public Button[] PeriodButtons;

    /// <summary>
    /// Board position sent with every request. SetData sets it and OnDisable clears it, so
    /// SendRequest stays silent until SetData is called again for the next opening.
    /// </summary>
    private static Vector3Int? StatisticsBoardLocation;

    /// <summary>
    /// Created in OnEnable at the size of the image rect and destroyed in OnDisable, so every
    /// opening gets a fresh texture.
    /// </summary>
    private Texture2D texture;
    /// <summary>
    /// False until a reply arrives after enabling, or after a change of type or period. It gates
    /// polling in Update, QueueUpdate, ShowAll and HideAll.
    /// </summary>
    private bool hasData;
    /// <summary>
    /// Timestamp in milliseconds since start after which Update may send the next request.
    /// </summary>
    private long timeSendNextRequest;
    private int periodIndex;
    /// <summary>
    /// Position in ModDataPacket.StatisticTypes and key into SettingsPerDataType. Before the first
    /// packet the list is empty, so the checks that return when this is not below the count turn
    /// most handlers into no-ops.
    /// </summary>
    private int dataTypePacketIndex;
    /// <summary>
    /// Dirty flag consumed in LateUpdate, so several changes in one frame cause a single redraw.
    /// </summary>
    private bool shouldUpdateImage;
    private bool shouldScrollToTop;
    /// <summary>
    /// Reused between searches; SetFilter clears it and parses into it instead of allocating a new
    /// one.
    /// </summary>
    private ItemFilter itemFilter;
    /// <summary>
    /// Last raw filter text; SetFilter uses it to skip identical input.
    /// </summary>
    private string itemFilterRaw;

    /// <summary>
    /// Static copies of the first period button's colors. The selected period is marked by swapping
    /// normalColor between these two.
    /// </summary>
    private static Color ButtonNormalColor;
    private static Color ButtonHighlightColor;

    private void Awake() {

        ColorBlock colors = PeriodButtons[0].colors;
        ButtonNormalColor = colors.normalColor;
        ButtonHighlightColor = colors.highlightedColor;
    }

    /// <summary>
    /// Order matters here. Highlights are cleared and the stored settings are pushed to the
    /// controls (a no-op while no types are known), then the request goes out. hasData is reset
    /// afterwards, so Update does not poll until InstanceReceiveData sets it again.
    /// </summary>
    private void OnEnable() {
        shouldUpdateImage = false;
        highlightedItem.Clear();
        ApplyDataTypeVisualSettings();
        UpdateDataSelectionDropdown();
        
        Instance = this;

        // Recreates the reused graph buffer if it is not allocated.
        if (!Graphs.IsAllocated) {
            Graphs = new StructList<GraphDataTemp>(10);
        }
        
        SendRequest();
        
        // The texture size comes from the image's rect at enable time, truncated to whole pixels.
        // It is created without mipmaps and as linear data, with bilinear filtering and clamped
        // edges.
        var imageRect = UIImage.GetComponent<RectTransform>().rect;
        texture = new Texture2D((int) imageRect.width, (int) imageRect.height, TextureFormat.RGBA32, false, true) {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        
        UIImage.texture = texture;
        // Stays black until InstanceReceiveData switches the tint to white, so the texture is not
        // visible before data arrives.
        UIImage.color = Color.black;

        if (colorPalette == null) {
            colorPalette = colorStrings.Select(str => {
                ColorUtility.TryParseHtmlString(str, out Color col);
                return col;
            }).ToArray();
        }
        
        hasData = false;
        UpdatePeriodButtonHighlight();
    }

    /// <summary>
    /// Six entries, so graph colors repeat every six graphs.
    /// </summary>
    private static readonly string[] colorStrings = {
        "#e41a1c",
        "#377eb8",
        "#4daf4a",
        "#984ea3",
        "#ff7f00",
        "#ffff33"
    };

    /// <summary>
    /// Resets the search so the next opening starts unfiltered; the field is cleared without firing
    /// its change event. The board location is forgotten, so SetData must be called before the next
    /// enable for any requests to be sent.
    /// </summary>
    private void OnDisable() {
        highlightedItem.Clear();
        itemFilter?.Filters.Clear();
        itemFilterRaw = null;
        SearchFilterField.SetTextWithoutNotify("");
        
        StatisticsBoardLocation = null;

        Instance = null;
        
        // Frees the texture made in OnEnable; a new one is created on each enable.
        Destroy(texture);
    }

    /// <summary>
    /// Polls only after data has arrived. The interval comes from the last packet's
    /// RequestUpdateIntervalMS.
    /// </summary>
    private void Update() {
        if (hasData && Time.MillisecondsSinceStartThisFrame > timeSendNextRequest) {
            SendRequest();
            timeSendNextRequest = Time.MillisecondsSinceStartThisFrame + ModDataPacket.RequestUpdateIntervalMS;
        }
    }

    /// <summary>
    /// Rebuilds and redraws only when something was queued. Entries pass through the OnlyChanged
    /// and search filters, are sorted, bounded and drawn, and for the first period their sums feed
    /// StatsManager.
    /// </summary>
    private void LateUpdate(){
        if (shouldUpdateImage) {
            shouldUpdateImage = false;

            if (hasData) {
                // Guards the SettingsPerDataType lookup, which only has entries for indices the
                // packet has defined.
                if (dataTypePacketIndex >= ModDataPacket.StatisticTypes.Count) {
                    return;
                }
                var visualSettings = SettingsPerDataType[dataTypePacketIndex];
                Graphs.Clear();

                // A null scale lets GetGraphsBounds take the range from the data; otherwise the
                // stored manual scale fixes the top.
                int? scale = visualSettings.AutoScale ? new int?() : visualSettings.Scale;
                SharedStatisticsData.DataDefinition dataDefinition = ModDataPacket.StatisticTypes[dataTypePacketIndex];
                for (int i = 0; i < ModDataPacket.Entries.Count; i++) {
                    SharedStatisticsData.DataEntry entry = ModDataPacket.Entries[i];

                    if (visualSettings.OnlyChanged && !entry.GraphItem.HasChanged) {
                        continue;
                    }

                    var graphDataTemp = new GraphDataTemp(entry.GraphItem, dataDefinition, entry.IconType, entry.LocalizationKey, entry.UniqueHighlightData, (ushort) dataTypePacketIndex);
                    // Entries with an item type are tested against that item and the number the
                    // legend would show. Entries without one are tested by their translated name.
                    // Entries with neither always pass.
                    if (itemFilter != null) {
                        if (entry.FilterItemType != 0) {
                            int visualAmount = graphDataTemp.GetVisualAmount();
                            if (!itemFilter.PassesFilter(ItemTypes.GetType(entry.FilterItemType), visualAmount)) {
                                continue;
                            }
                        }
                        else if (entry.LocalizationKey != null && !itemFilter.PassesFilter(Locale.GetTranslation(entry.LocalizationKey))) {
                            continue;
                        }
                    }
                    Graphs.Add(graphDataTemp);
                }

                // Compares b to a, so the largest sort amount comes first and gets the first
                // palette color and the first legend row.
                Graphs.Sort((a, b) => b.GetSortAmount().CompareTo(a.GetSortAmount()));

                GetGraphsBounds(scale, ref Graphs, disabledItems, highlightedItem, out var minValue, out var maxValue);
                // Auto-scale writes the computed top back into the settings and the scale field.
                // The settings are stored before the text, so if the field's change handler calls
                // SetScale, it finds the same value and does nothing.
                if (visualSettings.AutoScale) {
                    visualSettings.Scale = maxValue;
                    SettingsPerDataType[dataTypePacketIndex] = visualSettings;

                    Scale.text = maxValue.ToString();
                }

                FillStatsStockpile(ModDataPacket, minValue, maxValue, texture, Graphs, LegendScrollview.Implementation, LegendSide, disabledItems, highlightedItem, visualSettings.ScaleType, AxisLeft, (ushort) dataTypePacketIndex);

                // Only the first period pushes values to StatsManager. UniqueHighlightData serves
                // as the item key into the consumption or production map.
                if (periodIndex == 0) {
                    switch (ModDataPacket.StatisticTypes[dataTypePacketIndex].UniqueKey.Key) {
                        case "welremex.consumption":
                        case "welremex.consumption.out":
                            for (int i = 0; i < Graphs.Count; i++) {
                                GraphDataTemp graph = Graphs[i];
                                ushort index = graph.UniqueHighlightData;
                                if (StatsConsumption.TryGetValue(index, out StatsManager.EStatType statisticsIndex)) {
                                    StatsManager.SetStat(statisticsIndex, graph.Sum);
                                }
                            }

                            break;
                        case "welremex.production":
                        case "welremex.production.out":
                            for (int i = 0; i < Graphs.Count; i++) {
                                GraphDataTemp graph = Graphs[i];
                                ushort index = graph.UniqueHighlightData;
                                if (StatsProduction.TryGetValue(index, out StatsManager.EStatType statisticsIndex)) {
                                    StatsManager.SetStat(statisticsIndex, graph.Sum);
                                }
                            }

                            break;
                    }
                }
                // Set by InstanceReceiveData for the first packet after hasData was false, so a
                // new type or period starts at the top of the legend.
                if (shouldScrollToTop) {
                    LegendScrollview.Implementation.ScrollToTop();
                    shouldScrollToTop = false;
                }
            }

            shouldUpdateImage = false;
        }
    }

    /// <summary>
    /// SendRequest, including the one in OnEnable, only sends once this has stored a position, and
    /// OnDisable clears it again.
    /// </summary>
    public static void SetData(Vector3Int data) {
        StatisticsBoardLocation = data;
    }

    /// <summary>
    /// Per-entry snapshot built on each redraw. The minimum, maximum, last sample and sum are
    /// copied out of the GraphItem when it is constructed.
    /// </summary>
    public struct GraphDataTemp {
        public ushort IconType;

        public GraphItem GraphItem;
        public int Minimum;
        public int Maximum;
        public int LastSample;
        public int Sum;

        public SharedStatisticsData.DataDefinition DataDefinition;

        public string LocalizationKey;

        public ushort UniqueHighlightData;
        
        public ushort DataIndex;

        public HighlightIdentifier Identifier { get {
                return new HighlightIdentifier(DataIndex, UniqueHighlightData);
            }
        }

        public GraphDataTemp(GraphItem graphItem, SharedStatisticsData.DataDefinition dataDefinition, ushort iconType = 0, string localizationKey = null, ushort uniqueHighlightData = 0, ushort dataIndex = 0) {
            UniqueHighlightData = uniqueHighlightData;
            GraphItem = graphItem;
            graphItem.GetData(out Minimum, out Maximum, out LastSample, out Sum);
            DataDefinition = dataDefinition;
            IconType = iconType;
            LocalizationKey = localizationKey;
            DataIndex = dataIndex;
        }

        /// <summary>
        /// Number shown in the legend and tested by the search filter. It is the last sample or the
        /// sum of deltas, depending on the definition, and 0 for any other shown type.
        /// </summary>
        public int GetVisualAmount() {
            switch (DataDefinition.ShownIntegerType) {
                case SharedStatisticsData.DataDefinition.EShownIntegerType.NormalLastSample:
                    return LastSample;
                case SharedStatisticsData.DataDefinition.EShownIntegerType.DeltasSum:
                    return Sum;
            }

            return 0;
        }

        /// <summary>
        /// Key for the descending sort in LateUpdate: the maximum or the sum, and 0 for any other
        /// sort type.
        /// </summary>
        public int GetSortAmount() {
            switch (DataDefinition.SortType) {
                case SharedStatisticsData.DataDefinition.EGraphSortType.NormalMaximum:
                    return Maximum;
                
                case SharedStatisticsData.DataDefinition.EGraphSortType.DeltasSum:
                    return Sum;
            }

            return 0;
        }
    }

    /// <summary>
    /// Reused between redraws; LateUpdate clears and refills it.
    /// </summary>
    private StructList<GraphDataTemp> Graphs = new StructList<GraphDataTemp>(10);
    
    /// <summary>
    /// Identical text returns at once. itemFilterRaw is updated before the field is touched, so a
    /// re-entrant call with the same text returns at the first check. The filter object is reused:
    /// its old clauses are cleared and TryParse refills it.
    /// </summary>
    public void SetFilter(string newFilter) {
        if (newFilter == itemFilterRaw) { return; }
        itemFilterRaw = newFilter;
        if (string.IsNullOrEmpty(newFilter)) {
            SearchFilterField.text = "";
        }
        if (itemFilter == null) {
            itemFilter = new ItemFilter();
        }
        else {
            itemFilter.Filters.Clear();
        }
        ItemFilter.TryParse(newFilter, itemFilter);
        QueueUpdate(false);
    }

    /// <summary>
    /// Flips the current type between linear and log scale; any other scale type is left unchanged.
    /// The copy is written back because VisualizationSettings is a struct.
    /// </summary>
    public void ToggleLinearScale() {
        if (dataTypePacketIndex >= ModDataPacket.StatisticTypes.Count) {
            return;
        }

        VisualizationSettings settings = SettingsPerDataType[dataTypePacketIndex];
        switch (settings.ScaleType) {
            case SharedStatisticsData.DataDefinition.EScaleType.Linear:
                settings.ScaleType = SharedStatisticsData.DataDefinition.EScaleType.Log;
                break;
            case SharedStatisticsData.DataDefinition.EScaleType.Log:
                settings.ScaleType = SharedStatisticsData.DataDefinition.EScaleType.Linear;
                break;
        }

        SettingsPerDataType[dataTypePacketIndex] = settings;

        SetScaleText(settings.ScaleType);

        QueueUpdate(false);
    }

    public bool IsHighlighted(HighlightIdentifier id) {
        return highlightedItem.Contains(id);
    }

    /// <summary>
    /// HashSet.Add and Remove report whether the set changed, so a redraw is only queued for a real
    /// change.
    /// </summary>
    public void SetBeginHover(HighlightIdentifier id) {
        if (highlightedItem.Add(id)) {
            QueueUpdate(false);
        }
    }
    
    public void SetEndHover(HighlightIdentifier id) {
        if (highlightedItem.Remove(id)) {
            QueueUpdate(false);
        }
    }
    
    /// <summary>
    /// Stored per data type, so each type keeps its own auto-scale choice.
    /// </summary>
    public void SetAutoScale(bool enabled) {
        if (dataTypePacketIndex >= ModDataPacket.StatisticTypes.Count) {
            return;
        }

        VisualizationSettings settings = SettingsPerDataType[dataTypePacketIndex];
        if (settings.AutoScale != enabled) {
            settings.AutoScale = enabled;
            SettingsPerDataType[dataTypePacketIndex] = settings;

            QueueUpdate(false);
        }
    }

    public void SetOnlyChanged(bool enabled) {
        if (dataTypePacketIndex >= ModDataPacket.StatisticTypes.Count) {
            return;
        }

        VisualizationSettings settings = SettingsPerDataType[dataTypePacketIndex];
        if (settings.OnlyChanged != enabled) {
            settings.OnlyChanged = enabled;
            SettingsPerDataType[dataTypePacketIndex] = settings;

            QueueUpdate(false);
        }
    }

    /// <summary>
    /// Switching type drops the highlights and clears hasData, so the old type's graphs are not
    /// redrawn with the new settings. Because hasData is now false, the QueueUpdate call here sets
    /// nothing; the redraw and the scroll to top come from InstanceReceiveData when the new type's
    /// data arrives.
    /// </summary>
    public void SetDataType(int index) {
        if (index >= ModDataPacket.StatisticTypes.Count) {
            return;
        }

        int correctedIndex = index;
        if (dataTypePacketIndex != correctedIndex) {
            highlightedItem.Clear();
            hasData = false;
            dataTypePacketIndex = correctedIndex;

            ApplyDataTypeVisualSettings();
            SendRequest();
            QueueUpdate(true);
        }
    }

    /// <summary>
    /// The label shows the opposite mode, that is, what a click will do: linear shows the log label
    /// and log shows the linear label.
    /// </summary>
    private void SetScaleText(SharedStatisticsData.DataDefinition.EScaleType type) {
        var text = LinearScaleToggle.GetComponentInChildren<TextMeshProUGUI>();
        text.enableKerning = Locale.UseKerning;
        switch (type) {
            case SharedStatisticsData.DataDefinition.EScaleType.Linear:
                text.text = Locale.GetTranslation("popup.inventory.stats.scale-log");
                break;
            case SharedStatisticsData.DataDefinition.EScaleType.Log:
                text.text = Locale.GetTranslation("popup.inventory.stats.scale-linear");
                break;
        }
    }

    /// <summary>
    /// Pushes the current type's stored settings into the scale field and the toggles. If those
    /// controls' change events call SetAutoScale or SetOnlyChanged, those methods see the same
    /// value and return without queuing.
    /// </summary>
    private void ApplyDataTypeVisualSettings() {
        if (dataTypePacketIndex >= ModDataPacket.StatisticTypes.Count) {
            return;
        }

        VisualizationSettings settings = SettingsPerDataType[dataTypePacketIndex];

        SetScaleText(settings.ScaleType);
        Scale.text = settings.Scale.ToString();
        AutoScale.isOn = settings.AutoScale;
        OnlyChanged.isOn = settings.OnlyChanged;
    }

    /// <summary>
    /// Stored by value in SettingsPerDataType, so every change must read a copy, modify it and
    /// write it back to the dictionary.
    /// </summary>
    public struct VisualizationSettings {
        public int Scale;
        public bool AutoScale;
        public bool OnlyChanged;
        public SharedStatisticsData.DataDefinition.EScaleType ScaleType;
    }

    /// <summary>
    /// Keyed by position in StatisticTypes. InstanceReceiveData adds defaults for new positions and
    /// never overwrites existing ones, so choices survive each refresh and each reopening of this
    /// component.
    /// </summary>
    private readonly Dictionary<int, VisualizationSettings> SettingsPerDataType = new Dictionary<int, VisualizationSettings>();

    /// <summary>
    /// Unparsable text and values up to 9 are ignored. For example, "5" changes nothing, while
    /// "250" sets a manual top of 250 and switches auto-scale off, both in the settings and on the
    /// toggle.
    /// </summary>
    public void SetScale(string numberStr) {
        if (dataTypePacketIndex >= ModDataPacket.StatisticTypes.Count) {
            return;
        }

        if (int.TryParse(numberStr, out int number)) {
            VisualizationSettings settings = SettingsPerDataType[dataTypePacketIndex];
            if (number > 9 && settings.Scale != number) {
                settings.AutoScale = false;
                AutoScale.isOn = false;

                settings.Scale = number;
                SettingsPerDataType[dataTypePacketIndex] = settings;
                QueueUpdate(false);
            }
        }
    }

    /// <summary>
    /// As in SetDataType, clearing hasData makes the QueueUpdate call a no-op; the new period's
    /// reply triggers the redraw.
    /// </summary>
    public void SetPeriod(int periodIdx) {
        if (periodIndex != periodIdx) {
            periodIndex = periodIdx;
            UpdatePeriodButtonHighlight();
            hasData = false;
            SendRequest();
            QueueUpdate(false);
        }
    }

    /// <summary>
    /// Only normalColor is swapped; the selected button takes the captured highlight color.
    /// </summary>
    private void UpdatePeriodButtonHighlight() {
        for (int i = 0; i < PeriodButtons.Length; i++) {
            var selectable = PeriodButtons[i];
            var colors = selectable.colors;
            colors.normalColor = i == periodIndex ? ButtonHighlightColor : ButtonNormalColor;
            selectable.colors = colors;
        }
    }
    
    /// <summary>
    /// Re-enables every legend row, calling EntryFinishEdit only for rows that changed. It then
    /// removes just the current type's identifiers from disabledItems, leaving other types' hidden
    /// entries as they were.
    /// </summary>
    public void ShowAll() {
        if (!hasData) {
            return;
        }

        PooledScrollRectGeneric<InventoryStatisticsScrollview.GraphLegendItem, InventoryStatisticsScrollview.Sizer> instance = LegendScrollview.Implementation;
        int entryCount = instance.GetEntryCount();
        for (int i = 0; i < entryCount; i++) {
            ref InventoryStatisticsScrollview.GraphLegendItem graphLegendItem = ref instance.EntryStartEdit(i);
            if (!graphLegendItem.IsEnabled) {
                graphLegendItem.IsEnabled = true;
                instance.EntryFinishEdit(i);
            }
        }

        disabledItems.RemoveWhere(item => item.DataIndex == dataTypePacketIndex);
        highlightedItem.Clear();
        QueueUpdate(false);
    }
    
    /// <summary>
    /// Empties the whole disabled set, including other types' entries. It then adds one identifier
    /// per packet entry, built from its FilterItemType, and one per legend row, taken from the
    /// row's own Identifier.
    /// </summary>
    public void HideAll() {
        if (!hasData) {
            return;
        }
        disabledItems.Clear();
        disabledItems.UnionWith(ModDataPacket.Entries.Select(enty => new HighlightIdentifier((ushort)dataTypePacketIndex, enty.FilterItemType)));

        
        PooledScrollRectGeneric<InventoryStatisticsScrollview.GraphLegendItem, InventoryStatisticsScrollview.Sizer> instance = LegendScrollview.Implementation;
        int entryCount = instance.GetEntryCount();
        for (int i = 0; i < entryCount; i++) {
            ref InventoryStatisticsScrollview.GraphLegendItem graphLegendItem = ref instance.EntryStartEdit(i);
            disabledItems.Add(graphLegendItem.Identifier);
            
            if (graphLegendItem.IsEnabled) {
                graphLegendItem.IsEnabled = false;

                instance.EntryFinishEdit(i);
            }
        }
        highlightedItem.Clear();
        QueueUpdate(false);
    }

    /// <summary>
    /// Writes the row's flag directly and queues a redraw only when the disabled set actually
    /// changed.
    /// </summary>
    public void SetEnabled(int legendIndex, HighlightIdentifier id, bool enabled) {
        LegendScrollview.Implementation.EntryStartEdit(legendIndex).IsEnabled = enabled;
        if (enabled){
            if (disabledItems.Remove(id)) {
                QueueUpdate(false);
            }
        }else if (disabledItems.Add(id)){
            QueueUpdate(false);
        }
    }

    /// <summary>
    /// A single packet object is reused for every reply; Deserialize overwrites it in place.
    /// </summary>
    private SharedStatisticsData ModDataPacket = new SharedStatisticsData();

    /// <summary>
    /// Reads past a leading variable-length integer, then deserializes the rest into ModDataPacket.
    /// </summary>
    private void InstanceReceiveData(ByteReader r) {
        var initialHasData = hasData;
        hasData = true;
        r.ReadVariableInt();

        var prevTypesCount = ModDataPacket.StatisticTypes.Count;
        ModDataPacket.Deserialize(r);

        for (int i = 0; i < ModDataPacket.StatisticTypes.Count; i++) {
            // Defaults for newly seen types: auto-scale on and a manual scale of 100, with
            // OnlyChanged and the scale type taken from the definition.
            if (!SettingsPerDataType.ContainsKey(i)) {
                SharedStatisticsData.DataDefinition statisticType = ModDataPacket.StatisticTypes[i];
                SettingsPerDataType[i] = new VisualizationSettings {
                    AutoScale = true,
                    OnlyChanged = statisticType.OnlyShowChanged,
                    Scale = 100,
                    ScaleType = statisticType.ScaleType
                };
            }
        }
        
        UpdateDataSelectionDropdown();
        // Prevent updating it twice - redraws itself on table change
        if (prevTypesCount == 0) {
            // this updates the ui as the page is loaded on startup
            ApplyDataTypeVisualSettings();
        }

        QueueUpdate(false);

        UIImage.color = Color.white;

        // Only the first reply after hasData was false scrolls the legend to the top; later
        // polling replies keep the scroll position.
        if (!initialHasData) {
            shouldScrollToTop = true;
        }

        // Restarts the polling interval from this reply.
        timeSendNextRequest = Time.MillisecondsSinceStartThisFrame + ModDataPacket.RequestUpdateIntervalMS;
    }

    /// <summary>
    /// Rebuilds the dropdown from the type list on every reply. The local function captures the
    /// variable options, so it appends to whatever list options refers to when it runs.
    /// RefreshShownValue runs only when the list was empty beforehand, that is, on the first fill.
    /// </summary>
    private void UpdateDataSelectionDropdown() {
        List<TMP_Dropdown.OptionData> options = DataSelectionDropdown.options;

        void AddLocalizedOption(string key) {
            options.Add(new TMP_Dropdown.OptionData(Locale.GetTranslation(key)));
        }

        if (options == null) {
            options = new List<TMP_Dropdown.OptionData>();
        }

        bool shouldInit = options.Count == 0;

        options.Clear();

        if (ModDataPacket.StatisticTypes.Count > 0) {
            IReadOnlyList<SharedStatisticsData.DataDefinition> list = ModDataPacket.StatisticTypes;
            for (int i = 0; i < list.Count; i++) {
                AddLocalizedOption(list[i].LocalizationKey);
            }
        }

        if (shouldInit) {
            DataSelectionDropdown.RefreshShownValue();
        }
    }

    /// <summary>
    /// Does nothing before data exists, so handlers cannot schedule a redraw of an empty packet.
    /// </summary>
    private void QueueUpdate(bool shouldScrollToTop) {
        if (hasData) {
            shouldUpdateImage = true;
            this.shouldScrollToTop = shouldScrollToTop;
        }
    }

    /// <summary>
    /// Static entry point for incoming stats. Replies are dropped when no instance is active in the
    /// hierarchy.
    /// </summary>
    public static void ReceiveStats(ByteReader r) {
        if (Instance == null || !Instance.gameObject.activeInHierarchy) {
            return;
        }

        Instance.InstanceReceiveData(r);
    }
    
    /// <summary>
    /// Message layout: message type, zero flags, board position, optional data type key, then
    /// period. Nothing is sent without a board location.
    /// </summary>
    public void SendRequest() {
        if (!StatisticsBoardLocation.HasValue) {
            return;
        }

        using (ByteBuilder b = ByteBuilder.Get()) {
            b.Write(ServerMessageType.RequestStats);
            b.WriteVariable(0); // flags
            b.Write(StatisticsBoardLocation.Value);
            // Sends the selected type's key. With no types known yet it asks for the stockpile
            // type; with types known but the index out of range it sends no key.
            if (dataTypePacketIndex < ModDataPacket.StatisticTypes.Count) {
                SharedStatisticsData.DataDefinition dataDefinition = ModDataPacket.StatisticTypes[dataTypePacketIndex];
                b.WriteOptionalString(dataDefinition.UniqueKey.Key);
            } else if (ModDataPacket.StatisticTypes.Count == 0) {
                b.WriteOptionalString("welremex.stockpile");
            } else {
                b.WriteOptionalString(null);
            }

            b.WriteVariable(periodIndex); // requestedDataPeriod
            ClientWrapper.Send(b);
        }

        // Before data exists, the next request is scheduled 10000 ms later; after that, the
        // packet's interval is used.
        int timeoutTime = hasData ? ModDataPacket.RequestUpdateIntervalMS : 10000;
        timeSendNextRequest = Welremex.Time.MillisecondsSinceStartThisFrame + timeoutTime;
    }

    /// <summary>
    /// Draws everything into a float buffer whose alpha counts coverage. Graphs go in first, then
    /// guide lines that only fill the remaining coverage and so sit behind the graphs, and finally
    /// TransformColors copies the buffer into the texture. The legend list is first resized to
    /// match graphsBuffer one-to-one.
    /// </summary>
    public static void FillStatsStockpile(
        SharedStatisticsData dataPacket, 
        int minValue, 
        int maxValue, 
        Texture2D image,
        StructList<GraphDataTemp> graphsBuffer,
        IScrollRectNoSizer<InventoryStatisticsScrollview.GraphLegendItem> legend,
        InventoryStatisticsLegendSide legendSide,
        HashSet<HighlightIdentifier> disabledItems,
        HashSet<HighlightIdentifier> highlightedItems,
        SharedStatisticsData.DataDefinition.EScaleType scaleType,
        InventoryStatisticsAxisLeft axisLeft,
        ushort dataTypeIndex) {
        
        // Forces at least the range 0 to 10 so that zero is always inside; for example, data
        // bounds of 5 and 40 become 0 and 40.
        maxValue = Math.Max(10, maxValue);
        minValue = Math.Min(0, minValue);

        while (legend.GetEntryCount() > graphsBuffer.Count) {
            int index = legend.GetEntryCount() - 1;
            legend.EntryStartEdit(index);
            legend.RemoveAt(legend.GetEntryCount() - 1);
        }

        while (legend.GetEntryCount() < graphsBuffer.Count) {
            legend.AppendEntry(default);
        }

        // Temporary buffer, starting all zero, with one Color per pixel indexed as x + width * y.
        var tempCols = new NativeArray<Color>(image.width * image.height, Allocator.Temp);

        // Picks a step from the larger magnitude: it divides by 10 while the value is above 40,
        // then widens the step by the leading value. For example, a top of 1000 becomes 10 after
        // two divisions with step 100, which the 8 to 15 case doubles to 200, giving lines at 200,
        // 400, 600, 800 and 1000. A top of 25 needs no division and gets a step of 4.
        void DrawHorizontalGuideLines() {
            axisLeft.Clear();
            int maxOfMinMax = Math.Max(maxValue, -minValue);
            int valueSkipCount = 1;

            while (maxOfMinMax > 40) {
                maxOfMinMax /= 10;
                valueSkipCount *= 10;
            }

            switch (maxOfMinMax) {
                case 1:
                    valueSkipCount /= 5;
                    break;
                case 2:
                    valueSkipCount /= 3;
                    break;
                case 3:
                    valueSkipCount /= 2;
                    break;
                default: {
                    switch (maxOfMinMax) {
                        case var _ when maxOfMinMax >= 4 && maxOfMinMax <= 7:
                            break;
                        case var _ when maxOfMinMax >= 8 && maxOfMinMax <= 15:
                            valueSkipCount *= 2;
                            break;
                        case var _ when maxOfMinMax >= 16 && maxOfMinMax <= 30:
                            valueSkipCount *= 4;
                            break;
                        case var _ when maxOfMinMax >= 31:
                            valueSkipCount *= 6;
                            break;
                    }

                    break;
                }
            }

            Color lineColor = new Color(0.1f, 0.1f, 0.1f, 0.3f);

            // Uses the non-short-circuit | so that both the positive and the negative line are
            // tried; it reports whether either one fitted inside the graph.
            bool TryAddLinePosNeg(int sample) {
                return TryAddLine(sample) | TryAddLine(-sample);
            }

            // A line is drawn only when the value maps into 0..1 of the current range and scale.
            bool TryAddLine(int sample) {
                float scaleCalculation = GetGraphYCoordinate(minValue, maxValue, scaleType, sample);
                if (scaleCalculation >= 0 && scaleCalculation <= 1) {
                    AddLine(scaleCalculation, sample);
                    return true;
                }

                return false;
            }

            void AddLine(float percentage, int value) {
                axisLeft.Add(percentage, value);
                DrawHorizontalBackgroundLine(tempCols, image.width, image.height, Mathf.FloorToInt(percentage * image.height), lineColor);
            }

            // The log curve stretches low values, so extra lines at half, a quarter and an eighth
            // of the step are added, each only if the previous one fitted. For a step of 200 that
            // gives 100, 50 and 25.
            if (scaleType == SharedStatisticsData.DataDefinition.EScaleType.Log) {
                if (valueSkipCount >= 10 && TryAddLinePosNeg(valueSkipCount / 2)) {
                    if (valueSkipCount >= 20 && TryAddLinePosNeg(valueSkipCount / 4)) {
                        if (valueSkipCount >= 40) {
                            TryAddLinePosNeg(valueSkipCount / 8);
                        }
                    }
                }
            }

            // Adds multiples of the step outwards until neither sign fits, for at most twenty
            // rounds.
            int rateCounter = valueSkipCount;
            int globalCounter = 0;
            while (globalCounter++ < 20) {
                if (!TryAddLinePosNeg(rateCounter)) {
                    break;
                }

                rateCounter += valueSkipCount;
            }

            if (globalCounter >= 20) {
                Log.WriteWarning($"Cancelled drawing guidelines - drawn 20 for min-max {minValue} {maxValue}");
            }
            
            // With negative values the zero line is drawn too, since the step lines start one step
            // away from zero.
            if (minValue < 0) {
                AddLine(GetGraphYCoordinate(minValue, maxValue, scaleType, 0), 0);
            }
        }

        // The time samples are deltas from StartSituation. A vertical line is drawn wherever the
        // running value moves into a new multiple of 1440.
        void DrawVerticalGuideLines() {
            if (dataPacket.ActiveTimePeriod.Times.Samples == null) {
                return;
            }

            long lastSample = dataPacket.ActiveTimePeriod.Times.StartSituation;
            long lastDay = lastSample / 1440L;

            int renderingPixelWidth = image.width / GraphItem.GraphItemCapacity;
            Color lineColor = new Color(0.1f, 0.1f, 0.1f, 0.3f);
            for (int i = dataPacket.ActiveTimePeriod.Times.Samples.Count, j = 0; j < i; j++) {
                long day = lastSample + dataPacket.ActiveTimePeriod.Times.Samples[j];
                long currentDay = day / 1440L;
                if (lastDay != currentDay) {
                    // Samples are right-aligned: sample j sits count minus j sample widths from
                    // the right edge. For example, with 4-pixel samples and 10 samples, sample 7
                    // is drawn at width minus 12.
                    int graphIndexX = image.width - renderingPixelWidth * (i - j);
                    DrawVerticalBackgroundLine(tempCols, image.width, image.height, graphIndexX, lineColor);
                }

                lastDay = currentDay;
                lastSample = day;
            }
        }


        int legendIndex = 0;
        for (int i = 0; i < graphsBuffer.Count; i++) {
            GraphDataTemp data = graphsBuffer[i];
            // The color depends on position, so the sort order in LateUpdate decides which item
            // gets which color.
            Color color = colorPalette[i % colorPalette.Length];
            bool enabled = true;
            bool shouldHighlight = false;
            if (disabledItems.Contains(data.Identifier)) {
                enabled = false;
            }

            if (highlightedItems.Count > 0) { // dim the other graphs when something's highlighted
                if (!highlightedItems.Contains(data.Identifier)) {
                    // Multiplying the Color scales alpha too, so a dimmed graph adds only 15
                    // percent coverage and the guide lines and highlighted graphs show through.
                    color *= 0.15f;
                }
                else {
                    shouldHighlight = true;
                }
            }

            ref InventoryStatisticsScrollview.GraphLegendItem uiData = ref legend.EntryStartEdit(i);

            uiData.GraphColor = color;
            uiData.IsEnabled = enabled;
            uiData.HasHighlight = shouldHighlight;
            uiData.IconType = data.IconType;
            uiData.VisualAmount = data.GetVisualAmount();
            uiData.UniqueHighlightData = data.UniqueHighlightData;
            uiData.DataDefinition = data.DataDefinition;
            uiData.LocalizationKey = data.LocalizationKey;
            uiData.DataIndex = dataTypeIndex;

            // Disabled graphs are still drawn when highlighted. Highlighted ones use Clamped,
            // which pins off-range parts to the top or bottom row; the others use OnlyVisible,
            // which drops those parts.
            if (uiData.IsEnabled || uiData.HasHighlight) {
                EGraphDrawType drawType = uiData.HasHighlight ? EGraphDrawType.Clamped : EGraphDrawType.OnlyVisible;
                DrawGraph(scaleType, tempCols, image.width, image.height, minValue, maxValue, data.GraphItem, color, drawType);

                // The side legend label sits at the height of the last sample. A clamped graph
                // always gets one; an OnlyVisible graph gets one only while that sample is inside
                // the range. legendIndex counts the labels placed.
                if (data.GraphItem.SampleCount > 0) {
                    int lastSample = data.GraphItem.GetLastDataEntry();
                    float graphYCoordinate = GetGraphYCoordinate(minValue, maxValue, scaleType, lastSample);
                    switch (drawType) {
                        case EGraphDrawType.Clamped:
                            graphYCoordinate = Mathf.Clamp01(graphYCoordinate);
                            legendSide.SetEntry(legendIndex++, i, ref uiData, graphYCoordinate);
                            break;
                        case EGraphDrawType.OnlyVisible: {
                            if (graphYCoordinate >= 0 && graphYCoordinate <= 1) {
                                legendSide.SetEntry(legendIndex++, i, ref uiData, graphYCoordinate);
                            }
                            
                            break;
                        }
                    }
                }
            }

            legend.EntryFinishEdit(i);
        }

        // Removes side labels beyond the last one placed in this pass.
        legendSide.Clear(legendIndex);

        DrawHorizontalGuideLines();

        DrawVerticalGuideLines();

        TransformColors(image, tempCols);
        image.Apply(false, false);
    }

    /// <summary>
    /// Exponent for the log curve; values are raised to this power rather than passed through a
    /// logarithm.
    /// </summary>
    const float LOG_SCALE_POWER = 0.33f;

    /// <summary>
    /// Returns the vertical position as a fraction of the range, 0 at minValue and 1 at maxValue.
    /// For the log type, in-range values are curved: with min 0, max 1000 and sample 125, the
    /// linear 0.125 becomes about 0.50. With a negative minimum, each side of zero is curved
    /// separately, so over -100..100 a sample of 50 moves from 0.75 to about 0.90 and -50 from 0.25
    /// to about 0.10, while zero keeps its place. Values outside 0..1 skip the curve.
    /// </summary>
    public static float GetGraphYCoordinate(int minValue, int maxValue, SharedStatisticsData.DataDefinition.EScaleType scaleType, int sample) {
        float scaleCalculation = Math.InverseLerp(minValue, maxValue, sample);
        if (scaleType == SharedStatisticsData.DataDefinition.EScaleType.Log && scaleCalculation >= 0 && scaleCalculation <= 1) {
            if (minValue < 0) {
                float zeroPosition = Math.InverseLerp(minValue, maxValue, 0);
                if (sample < 0) {
                    float localValue = 1 - Math.InverseLerp(0, zeroPosition, scaleCalculation);
                    localValue = 1 - Mathf.Pow(localValue, LOG_SCALE_POWER);
                    scaleCalculation = Math.Lerp(0, zeroPosition, localValue);
                } else if (sample > 0) {
                    float localValue = Math.InverseLerp(zeroPosition, 1, scaleCalculation);
                    localValue = Mathf.Pow(localValue, LOG_SCALE_POWER);
                    scaleCalculation = Math.Lerp(zeroPosition, 1, localValue);
                }
            } else {
                scaleCalculation = Mathf.Pow(scaleCalculation, LOG_SCALE_POWER);
            }
        }

        return scaleCalculation;
    }

    /// <summary>
    /// Ignores graphs that are disabled but not highlighted. An empty list gives 0..100. Otherwise
    /// the extremes get 5 percent headroom, an empty selection falls back to plus and minus the
    /// scale (or 100), a negative top becomes 100 and a positive bottom becomes 0. An explicit
    /// scale then fixes the top and limits the bottom to its negative; for example, a maximum of
    /// 200 with scale 150 gives 0..150.
    /// </summary>
    public static void GetGraphsBounds(int? scale, ref StructList<GraphDataTemp> graphs, HashSet<HighlightIdentifier> disabledItems, HashSet<HighlightIdentifier> highlightedItems, out int min, out int max) {
        max = int.MinValue;
        min = int.MaxValue;
        if (graphs.Count == 0) {
          min = 0;
          max = 100;
        }
        else {
            for (int k = 0; k < graphs.Count; k++) {
                GraphDataTemp graphDataTemp = graphs.GetAt(k);
                HighlightIdentifier identifier = graphDataTemp.Identifier;
                if (disabledItems.Contains(identifier) && !highlightedItems.Contains(identifier)) {
                    continue;
                }

                max = Mathf.Max(graphDataTemp.Maximum, max);
                min = Mathf.Min(graphDataTemp.Minimum, min);

            }

            if (min == int.MaxValue) {
                min = -(scale ?? 100);
            }
            else {
                min = Mathf.RoundToInt(min * 1.05f);
            }

            // there is no max
            if (max == int.MinValue) {
                max = scale ?? 100;
            }
            else {
                max = Mathf.RoundToInt(max * 1.05f);
            }

            if (max < 0) {
                max = 100;
            }

            if (min > 0) {
                min = 0;
            }
        }

        if (scale.HasValue) {
            min = Mathf.Max(min, -scale.Value);
            max = scale.Value;
        }
    }

    /// <summary>
    /// Blends the line in under existing content. Pixels already at full coverage are left alone,
    /// and the others gain the line color weighted by the coverage still missing, so an empty pixel
    /// simply receives the line color with its 0.3 alpha. Rows outside the image are ignored.
    /// </summary>
    public static void DrawHorizontalBackgroundLine(
        NativeArray<Color> colors, 
        int width, 
        int height, 
        int lineY, 
        Color lineColor) {
        if (lineY >= height || lineY < 0) {
            return;
        }

        for (int x = 0; x < width; x++) {
            int i = x + width * lineY;
            var guideLineBrightness = colors[i];
            if (guideLineBrightness.a < 1) {
                colors[i] = guideLineBrightness + (1 - guideLineBrightness.a) * lineColor;
            }
        }
    }

    /// <summary>
    /// The same blending down a single column; columns outside the image are ignored.
    /// </summary>
    public static void DrawVerticalBackgroundLine(NativeArray<Color> colors, int width, int height, int lineX,
        Color lineColor) {
        if (lineX >= width || lineX < 0) {
            return;
        }

        for (int y = 0; y < height; y++) {
            int i = lineX + width * y;
            var guideLineBrightness = colors[i];
            if (guideLineBrightness.a < 1) {
                colors[i] = guideLineBrightness + (1 - guideLineBrightness.a) * lineColor;
            }
        }
    }

    /// <summary>
    /// Turns accumulated colors into opaque pixels. No coverage becomes black; coverage up to 1
    /// keeps the summed color with alpha set to 1. Coverage above 1 is divided by alpha so overlaps
    /// average: red (1,0,0,1) plus blue (0,0,1,1) sums to (1,0,1,2) and becomes (0.5,0,0.5,1). The
    /// raw data is read as one Color32 per pixel, which matches the RGBA32 texture without mipmaps.
    /// </summary>
    public static void TransformColors(Texture2D image, NativeArray<Color> tempCols) {
        var buffer = image.GetRawTextureData<Color32>();
        for (int i = 0; i < buffer.Length; i++) {
            var tempCol = tempCols[i];
            Color32 col = default;
            if (tempCol.a == 0) {
                col = new Color32(0, 0, 0, 255);
            } else if (tempCol.a <= 1) {
                tempCol.a = 1;
                col = tempCol;
            } else {
                //normalize over to 1
                float inv = 1f / tempCol.a;
                tempCol.r = tempCol.r * inv;
                tempCol.g = tempCol.g * inv;
                tempCol.b = tempCol.b * inv;
                tempCol.a = 1f;
                col = tempCol;
            }

            buffer[i] = col;
        }
    }

    /// <summary>
    /// Clamped pins off-image rows to the edge and is used for highlighted graphs; OnlyVisible
    /// discards them.
    /// </summary>
    enum EGraphDrawType {
        Clamped,
        OnlyVisible
    }

    /// <summary>
    /// Samples are deltas added to StartSituation, and each one becomes a line segment one sample
    /// width long, ending at the right edge of the image. The width per sample is width divided by
    /// GraphItemCapacity, truncated.
    /// </summary>
    private static void DrawGraph(SharedStatisticsData.DataDefinition.EScaleType scaleType, NativeArray<Color> data,
        int width, int height, int minValue, int maxValue, GraphItem graphItem, Color color, EGraphDrawType drawType) {
        int sampleCount = graphItem.SampleCount;
        if (sampleCount <= 0) {
            return;
        }

        // An OnlyVisible graph whose whole range lies outside the bounds is skipped entirely.
        if (drawType == EGraphDrawType.OnlyVisible) {
            graphItem.GetData(out int min, out int max, out int _, out int _);
            if (min > maxValue || max < minValue) {
                return;
            }
        }

        int renderingPixelWidth = width / GraphItem.GraphItemCapacity;
        int maxY = height - 1;

        int lastSample = graphItem.StartSituation;
        float startY = GetGraphYCoordinate(minValue, maxValue, scaleType, lastSample) * maxY;
        float startX = width - renderingPixelWidth * sampleCount;



        // this is from wikipedia, i suck at vector math 
        void DrawLine(float endX, float endY) {
            // Anti-aliased line from the current start point to the given end. Steep lines are
            // drawn with the axes swapped, and the points are ordered left to right. A vertical
            // segment gets a gradient of 1.
            float y1 = startY;
            float y2 = endY;
            float x1 = startX;
            float x2 = endX;
            bool steep = Mathf.Abs(y2 - y1) > Mathf.Abs(x2 - x1);
            if (steep) {
                Helper.Swap(ref x1, ref y1);
                Helper.Swap(ref x2, ref y2);
            }

            if (x1 > x2) {
                Helper.Swap(ref x1, ref x2);
                Helper.Swap(ref y1, ref y2);
            }

            float dx = x2 - x1;
            float dy = y2 - y1;
            float gradient;
            if (dx == 0.0) {
                gradient = 1f;
            }
            else {
                gradient = dy / dx;
            }

            // handle first endpoint
            int xend1 = Mathf.RoundToInt(x1);
            // The endpoint pixel pair is weighted by how far the end lies from the pixel center,
            // and the main loop starts one gradient step further along.
            float yend1 = y1 + gradient * (xend1 - x1);
            float xgap = rfpart(x1 + 0.5f);
            int xpixel1 = xend1;
            int ypixel = Mathf.FloorToInt(yend1);
            if (steep) {
                AddPixel(ypixel, xpixel1, rfpart(yend1) * xgap);
                AddPixel(ypixel + 1, xpixel1, fpart(yend1) * xgap);
            }
            else {
                AddPixel(xpixel1, ypixel, rfpart(yend1) * xgap);
                AddPixel(xpixel1, ypixel + 1, fpart(yend1) * xgap);
            }

            float intery = yend1 +
                           gradient; // first y-intersection for the main loop

            // handle second endpoint
            int xend2 = Mathf.RoundToInt(x2);
            float yend2 = y2 + gradient * (xend2 - x2);
            xgap = fpart(x2 + 0.5f);
            int xpixel2 = xend2;
            int ypixel2 = Mathf.FloorToInt(yend2);
            if (steep) {
                AddPixel(ypixel2, xpixel2, rfpart(yend2) * xgap);
                AddPixel(ypixel2 + 1, xpixel2, fpart(yend2) * xgap);
            }
            else {
                AddPixel(xpixel2, ypixel2, rfpart(yend2) * xgap);
                AddPixel(xpixel2, ypixel2 + 1, fpart(yend2) * xgap);
            }

            // main loop
            if (steep) {
                // Each column writes two vertically adjacent pixels whose weights sum to one,
                // split by the fractional part of the running y.
                for (int x = xpixel1 + 1; x < xpixel2; x++) {
                    AddPixel(Mathf.FloorToInt(intery), x, rfpart(intery));
                    AddPixel(Mathf.FloorToInt(intery) + 1, x, fpart(intery));
                    intery += gradient;
                }
            }
            else {
                for (int x = xpixel1 + 1; x < xpixel2; x++) {
                    AddPixel(x, Mathf.FloorToInt(intery), rfpart(intery));
                    AddPixel(x, Mathf.FloorToInt(intery) + 1, fpart(intery));
                    intery += gradient;
                }
            }
        }

        // Adds the color scaled by strength, so overlapping segments and graphs accumulate
        // coverage in alpha. Columns outside the image are dropped in both modes.
        void AddPixel(int x, int y, float strength) {
            switch (drawType) {
                case EGraphDrawType.Clamped:
                    if (x >= width || x < 0) {
                        return;
                    }
                    
                    if (y < 0) {
                        y = 0;
                    }else if (y >= height) {
                        y = height - 1;
                    }

                    break;
                case EGraphDrawType.OnlyVisible:
                    if (x >= width || y >= height || x < 0 || y < 0) {
                        return;
                    }

                    break;
            }

            int index = x + y * width;
            Color existingColor = data[index];
            data[index] = existingColor + strength * color;
        }

        // fpart is the fractional part and rfpart its complement; for example, 2.25 gives 0.25 and
        // 0.75.
        static float fpart(float a) {
            return a - Mathf.Floor(a);
        }

        static float rfpart(float a) {
            return 1 - fpart(a);
        }

        // The running total starts at StartSituation. y is scaled by height minus one, so a value
        // at maxValue lands on the top row.
        for (int i = 0; i < sampleCount; i++) {
            lastSample += graphItem.Samples[i];

            float endPosition = GetGraphYCoordinate(minValue, maxValue, scaleType, lastSample) * maxY;

            float x = startX + renderingPixelWidth;
            DrawLine(x, endPosition);

            startY = endPosition;
            startX = x;
        }
    }
}
