/*
 * Lets item types swap the block a player builds for another type based on placement conditions.
 * After item types are defined, AfterItemTypesDefined collects each type's smart_placement
 * behaviour that has apply_client set into a table keyed by item index. TrySmartPlacementBuild
 * then uses that table to rewrite the type to build on block hits. ToolAction pairs a trigger kind
 * with a click callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.colonyshared.SmartPlacement;
using Newtonsoft.Json.Linq;

public struct ToolAction
{
    public enum TriggerType
    {
        Anything,
        HitType,
        SelectedType
    }

    public TriggerType triggerType;
    public Action<Shared.PlayerClickedData> onTrigger;

    public void Process (Shared.PlayerClickedData data)
    {
        // Does nothing when no callback is set.
        onTrigger?.Invoke(data);
    }
}

public class SmartPlacement : ModLoaderInterfaces.IAfterItemTypesDefined, ModLoaderInterfaces.IModCallbackConsumer
{
    public static SmartPlacement Instance;
    public Dictionary<ushort, Placement> PlacementSettings;

    public SmartPlacement()
    {
        Instance = this;
    }

    public void TrySmartPlacementBuild(ref Shared.PlayerClickedData data)
    {
        if (data.HitType != Shared.PlayerClickedData.EHitType.Block) return;

        if (PlacementSettings.TryGetValue(data.TypeToBuild, out var placement))
        {
            var ctx = new SmartPlacementContext
            {
                MainPosition = data.GetVoxelHit().PositionBuild,
            };
            // Options are tried in order and the first whose conditions pass wins. If none pass,
            // the type to build is left unchanged.
            for (int i = 0; i < placement.Options.Length; i++)
            {
                ref var option = ref placement.Options[i];
                if (option.TryPassConditions(ref ctx))
                {
                    data.TypeToBuild = option.ResultType.ItemIndex;
                    break;
                }
            }
        }
    }

    [ModLoader.ModCallback("register_smart_placement")]
    public void AfterItemTypesDefined()
    {
        PlacementSettings = new Dictionary<ushort, Placement>();

        foreach (var type in ItemTypes._TypeByUShort.Values)
        {
            try
            {
                // Types without the behaviour, or not flagged for the client, are skipped. A parse
                // error on one type is logged and the remaining types still load.
                if (!type.HasBehaviour("smart_placement", out JObject behaviour)) continue;
                if (!behaviour.Value<bool>("apply_client")) continue;
                PlacementSettings[type.ItemIndex] = Placement.New(behaviour);
            }
            catch (Exception ex)
            {
                Welremex.Log.WriteException($"Exception parsing smart_placement on type {type.Name}", ex);
            }
        }
    }

    public struct Placement
    {
        public Option[] Options;

        public static Placement New(JObject rootNode)
        {
            Placement placement;
            var options = rootNode["options"] as JArray;
            // The array is sized by first counting the object children, so entries that are not
            // JSON objects are left out.
            placement.Options = new Option[options.Children<JObject>().Count()];
            int index = 0;
            foreach (var option in options.Children<JObject>())
                placement.Options[index++] = Option.New(option);
            return placement;
        }
    }
}
