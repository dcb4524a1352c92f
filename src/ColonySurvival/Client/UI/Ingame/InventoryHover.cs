using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;
using NetworkUI;
using NetworkUI.Items;
using Welremex;
using Welremex.UI.Localization;
using Shared;
using Shared.Networking;
using UnityEngine;
using UnityEngine.EventSystems;
using Application = UnityEngine.Application;
namespace ColonySurvival.Client.UI.Ingame
{
  public class InventoryHover : MonoBehaviour
  {
    private static InventoryHover Instance;
    private static int Version;
    private float tooltipHeight = 270f;
    private float tooltipWidth = 270f;
    private const double DELAY_TILL_SEND_DEFAULT = 0.4;
    private double delayTillSend = 0.4;
    private const float MOUSE_OFFSET_X = 10f;
    private const float MOUSE_OFFSET_Y = 10f;
    private const float MARGIN_X = 20f;
    private const float MARGIN_Y = 20f;
    private double timeActivated;
    private bool didSendtoServer;
    private NetworkUI.NetworkMenu activeMenu;
    private Canvas ParentCanvas;
    private static ETooltipHoverType activeHoverType;
    private static string activeHoverString;
    private static ushort activeHoverItem;

    private static void OnNewTooltip()
    {
      // Version goes up on every new tooltip, so replies and hover handles that belong to an older
      // tooltip no longer match and are ignored.
      ++Version;
      if (!(bool) (UnityEngine.Object) InventoryHover.Instance)
        return;
      // This marks the tooltip as already sent, so SendHover cannot send the menu left over from
      // the previous tooltip. ApplyMenu clears the flag again only when the new tooltip asks to be
      // sent.
      InventoryHover.Instance.didSendtoServer = true;
    }

    public static int SetCondition(
      global::Client.Science.Researchable researchable,
      global::Client.Science.Researchable.BaseScienceCondition condition)
    {
      InventoryHover.OnNewTooltip();
      InventoryHover.Instance.gameObject.SetActive(true);
      NetworkUI.NetworkMenu menu = InventoryHover.GetMenu();
      // ItemsCondition has to go through the overload that takes a requirement type, because that
      // one shows per-item stock.
      if (condition is global::Client.Science.Researchable.ItemsCondition)
        throw new NotSupportedException("Cyces condition expected the dedicated method");
      if (condition is global::Client.Science.Researchable.ColonistCountCondition)
      {
        menu.Items.Add((IItem) new NetworkUI.Items.Label("popup.inventory.science.conditioncolonistcountdescription"));
      }
      else
      {
        global::Client.Science.Researchable.ColonyPointRequirement colonyPointRequirement = condition as global::Client.Science.Researchable.ColonyPointRequirement;
        if (colonyPointRequirement != null)
        {
          string translation1 = Locale.GetTranslation("popup.inventory.science.conditionpointreqdescription1");
          string translation2 = Locale.GetTranslation("popup.inventory.science.conditionpointreqdescription2");
          string translation3 = Locale.GetTranslation("popup.inventory.science.conditionpointreqdescription3");
          menu.Items.Add((IItem) new NetworkUI.Items.Label(translation1));
          menu.Items.Add((IItem) new NetworkUI.Items.Label(string.Format(translation2, (object) colonyPointRequirement.Points)));
          menu.Items.Add((IItem) new NetworkUI.Items.Label(string.Format(translation3, (object) colonyPointRequirement.Current)));
        }
      }
      menu.Items.Add((IItem) new EmptySpace(5));
      InventoryHover.activeHoverType = ETooltipHoverType.ScienceCondition;
      InventoryHover.activeHoverString = researchable.Name;
      // activeHoverItem carries the index of the condition in the list. IndexOf gives -1 when the
      // condition is not in the list, and that becomes 65535 after the ushort cast.
      InventoryHover.activeHoverItem = (ushort) researchable.Conditions.IndexOf(condition);
      InventoryHover.ApplyMenu(menu, true);
      InventoryHover.Instance.Update();
      return InventoryHover.Version;
    }

    public static int SetCondition(
      global::Client.Science.Researchable researchable,
      global::Client.Science.Researchable.ItemsCondition cycles,
      ushort requirementType)
    {
      InventoryHover.OnNewTooltip();
      var group = GameManager.WorldContext.GetActiveGroup();
      Stockpile stockpile = group?.Stockpile;
      InventoryHover.Instance.gameObject.SetActive(true);
      NetworkUI.NetworkMenu menu = InventoryHover.GetMenu();
      // If no requirement matches requirementType, index stays 0 and the menu shows no item row.
      int index = 0;
      for (int index1 = 0; index1 < cycles.Requirements.Count; ++index1)
      {
        if ((int) cycles.Requirements[index1].Type == (int) requirementType)
        {
          index = index1;
          InventoryItem requirement = cycles.Requirements[index1];
          ItemTypes.ItemType type = ItemTypes.GetType(requirement.Type);
          menu.Items.Add(InventoryHover.GetLabelItem($"{Locale.GetTypeTranslation(type)} ({requirement.Amount})", 18, LabelData.ELocalizationType.None));
          string text;
          if (Locale.TryGetTypeUse(type, out text))
            menu.Items.Add(InventoryHover.GetLabelItem(text, 15));
          menu.Items.Add((IItem) new HorizontalRow(new List<(IItem, int)>()
          {
            ((IItem) new ItemIcon(requirement.Type, 40), 48),
            ((IItem) new NetworkUI.Items.Label(new LabelData("popup.inventory.availableamount2", ELabelAlignment.Default, 15, LabelData.ELocalizationType.Sentence), 44), 142),
            ((IItem) new NetworkUI.Items.Label(new LabelData((stockpile?.GetAmount(requirement.Type) ?? 0).ToString(), ELabelAlignment.Default, 15, LabelData.ELocalizationType.None), 44), 46)
          }, -1, 0f, 0f, 4f));
          break;
        }
      }
      InventoryHover.activeHoverType = ETooltipHoverType.ScienceConditionItem;
      InventoryHover.activeHoverString = researchable.Name;
      InventoryHover.activeHoverItem = (ushort) index;
      menu.Items.Add((IItem) new EmptySpace(5));
      InventoryHover.ApplyMenu(menu, true);
      InventoryHover.Instance.Update();
      return InventoryHover.Version;
    }

    public static int? SetRecipeGroupNPCName(string npcName)
    {
      // NPC group names are shown locally and never requested from the server.
      return InventoryHover.WillShow() ? new int?(InventoryHover.Set_Internal(string.Format(Locale.GetTranslation("popup.inventory.science.recipeunlocknpcgroup"), (object) npcName), sendToServer: false)) : new int?();
    }

    public static int? SetResearchable(global::Client.Science.Researchable researchable)
    {
      if (!InventoryHover.WillShow())
        return new int?();
      InventoryHover.activeHoverType = ETooltipHoverType.Science;
      InventoryHover.activeHoverString = researchable.Name;
      return new int?(InventoryHover.Set_Internal(Locale.GetTranslation(researchable.TranslationKey), Locale.GetTranslation(researchable.TranslationDescription)));
    }

    public static int? SimpleIdHover(string id, ETooltipHoverType hoverType)
    {
      if (!InventoryHover.WillShow())
        return new int?();
      InventoryHover.activeHoverType = hoverType;
      InventoryHover.activeHoverString = id;
      // This tooltip is sent at once and stays hidden until the server supplies its content.
      return new int?(InventoryHover.Set_Internal((string) null, delayTillSend: 0.0, showBeforeServerResponse: false));
    }

    private static NetworkUI.NetworkMenu SetRecipeShared(
      Crafting.Recipe recipe,
      Func<InventoryItem, bool> hasItem,
      bool showCraftingTime,
      InventoryHover.ToolData? tool)
    {
      if (!InventoryHover.WillShow())
        return (NetworkUI.NetworkMenu) null;
      Colony activeColony = GameManager.WorldContext.ActiveColony;
      InventoryHover.Instance.gameObject.SetActive(true);
      NetworkUI.NetworkMenu menu = InventoryHover.GetMenu();
      string str1;
      if (recipe.Results.Count == 1)
      {
        str1 = InventoryHover.GetResultsText(recipe.Results[0]);
      }
      else
      {
        string str2;
        // Any count other than 1 or 2 lists exactly the first three results. A count of 0 or 2
        // would index out of range here, and a count above 3 drops the extra results.
        if (recipe.Results.Count != 2)
          str2 = InventoryHover.GetResultsText(recipe.Results[0]) + ", " + InventoryHover.GetResultsText(recipe.Results[1]) + ", " + InventoryHover.GetResultsText(recipe.Results[2]);
        else
          str2 = InventoryHover.GetResultsText(recipe.Results[0]) + ", " + InventoryHover.GetResultsText(recipe.Results[1]);
        str1 = str2;
      }
      menu.Items.Add(InventoryHover.GetLabelItem(str1, 18));
      if (showCraftingTime && (double) recipe.Cooldown > 0.0)
      {
        if (tool.HasValue)
        {
          InventoryHover.ToolData toolData = tool.Value;
          // Crafting time is divided by the tool speed. For example, a cooldown of 10 with speed 2
          // shows "5". A speed of 0 gives Infinity.
          float num = recipe.Cooldown / toolData.CraftingSpeed;
          string str2 = num.ToString("0.#");
          if (toolData.Item != null)
          {
            string typeTranslation = Locale.GetTypeTranslation(toolData.Item);
            menu.Items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("popup.inventory.tooltip.craftingtimetooled", typeTranslation, str2)));
          }
          else
            menu.Items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("popup.inventory.tooltip.craftingtime", str2)));
        }
        else
          menu.Items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("popup.inventory.tooltip.craftingtime", recipe.Cooldown)));
      }
      string str3 = Crafting.GetRequirementsString(recipe.Requirements, hasItem);
      menu.Items.Add(InventoryHover.GetLabelItem(str3));
      for (int index = 0; index < recipe.Results.Count; ++index)
      {
        menu.Items.Add((IItem) new EmptySpace(5));
        if (index > 0)
          menu.Items.Add((IItem) new Line(Color.white, 2, -1, 0f, 4f, 4f));
        InventoryHover.AddItemTypeMenu(ItemTypes.GetType(recipe.Results[index].item.Type), menu.Items);
        if (activeColony != null)
          InventoryHover.AddAmountText(recipe.Results[index].item.Type, menu.Items, activeColony, false);
      }
      menu.Items.Add((IItem) new EmptySpace(5));
      return menu;
    }

    private static void AddCraftingLocation(NetworkUI.NetworkMenu menu, ItemTypes.ItemType type)
    {
      menu.Items.Add((IItem) new Line(Color.white, 2, -1, 0f, 4f, 4f));
      for (int index = 0; index < Crafting.PlayerRecipes.Count; ++index)
      {
        int num;
        if (Crafting.All[Crafting.PlayerRecipes[index]].HasResult(type.ItemIndex, out num))
        {
          menu.Items.Add(InventoryHover.GetLabelItem("popup.inventory.science.recipeunlockoriginplayer"));
          menu.Items.Add((IItem) new EmptySpace(5));
          break;
        }
      }
      for (int index = 0; index < Crafting.PointRecipes.Count; ++index)
      {
        int num;
        if (Crafting.All[Crafting.PointRecipes[index]].HasResult(type.ItemIndex, out num))
        {
          InventoryHover.AddMadeBy(menu, BlockTypes.BuiltinBlocks.Types.merchanthub);
          break;
        }
      }
      foreach (KeyValuePair<ushort, Welremex.Collections.SortedSet<RecipeKey>> npcLimitRecipe in Crafting.NPCLimitRecipes)
      {
        Welremex.Collections.SortedSet<RecipeKey> sortedSet = npcLimitRecipe.Value;
        for (int index = 0; index < sortedSet.Count; ++index)
        {
          int num;
          if (Crafting.All[sortedSet[index]].HasResult(type.ItemIndex, out num))
          {
            ushort npcid = npcLimitRecipe.Key;
            foreach (KeyValuePair<ushort, ushort> keyValuePair in ToolActionManager.BlockIDToNPCIDLimitsMapping)
            {
              if ((int) keyValuePair.Value == (int) npcid)
              {
                ItemTypes.ItemType type1 = ItemTypes.GetType(keyValuePair.Key);
                if (type1.Icon.value == 0)
                {
                  // When the block has no icon, the search stops for this NPC and moves on to the
                  // next NPC entry. Compare the other overload, which stops entirely.
                  break;
                }
                InventoryHover.AddMadeBy(menu, type1);
                // The first NPC block that has an icon ends the search, so at most one "made by"
                // row is added from NPC recipes.
                return;
              }
            }
            // One matching recipe per NPC is enough, so the rest of that NPC's set is skipped.
            break;
          }
        }
      }
    }

    private static void AddCraftingLocation(NetworkUI.NetworkMenu menu, Crafting.Recipe recipe)
    {
      menu.Items.Add((IItem) new Line(Color.white, 2, -1, 0f, 4f, 4f));
      // Player, point and NPC origins are exclusive here, checked in that order. The overload that
      // takes an item type can add several origins.
      if (Crafting.PlayerRecipes.Contains(recipe.Key))
      {
        menu.Items.Add(InventoryHover.GetLabelItem("popup.inventory.science.recipeunlockoriginplayer"));
        menu.Items.Add((IItem) new EmptySpace(5));
      }
      else if (Crafting.PointRecipes.Contains(recipe.Key))
      {
        InventoryHover.AddMadeBy(menu, BlockTypes.BuiltinBlocks.Types.merchanthub);
      }
      else
      {
        foreach (KeyValuePair<ushort, Welremex.Collections.SortedSet<RecipeKey>> npcLimitRecipe in Crafting.NPCLimitRecipes)
        {
          if (npcLimitRecipe.Value.Contains(recipe.Key))
          {
            ushort npcid = npcLimitRecipe.Key;
            foreach (KeyValuePair<ushort, ushort> keyValuePair in ToolActionManager.BlockIDToNPCIDLimitsMapping)
            {
              if ((int) keyValuePair.Value == (int) npcid)
              {
                ItemTypes.ItemType type = ItemTypes.GetType(keyValuePair.Key);
                if (type.Icon.value == 0)
                {
                  break;
                }
                InventoryHover.AddMadeBy(menu, type);
                break;
              }
            }
            break;
          }
        }
      }
    }

    private static void AddMadeBy(NetworkUI.NetworkMenu menu, ItemTypes.ItemType type)
    {
      string key = "popup.inventory.science.recipeunlockoriginjob";
      string str = Locale.GetTranslation(key);
      string translationFormat = string.Format(str, (object) Locale.GetTypeTranslation(type));
      menu.Items.Add((IItem) new HorizontalRow(new List<(IItem, int)>()
      {
        ((IItem) new ItemIcon(type.ItemIndex, 40), 48),
        ((IItem) new NetworkUI.Items.Label(new LabelData(translationFormat, ELabelAlignment.Default, 15, LabelData.ELocalizationType.Sentence), 44), 188)
      }, -1, 0f, 0f, 4f));
      menu.Items.Add((IItem) new EmptySpace(5));
    }

    public static int? SetScienceUnlockRecipe(Crafting.Recipe recipe)
    {
      InventoryHover.OnNewTooltip();
      var group = GameManager.WorldContext.GetActiveGroup();
      Stockpile pile = group?.Stockpile;
      // Recipes that are not player recipes check the stockpile only and show crafting time.
      // Player recipes also count the personal inventory and hide crafting time.
      NetworkUI.NetworkMenu menu = !Crafting.PlayerRecipes.Contains(recipe.Key) ? InventoryHover.SetRecipeShared(recipe, (Func<InventoryItem, bool>) (item => (pile?.GetAmount(item.Type) ?? 0) >= item.Amount), true, new InventoryHover.ToolData?()) : InventoryHover.SetRecipeShared(recipe, (Func<InventoryItem, bool>) (item => Inventory.Contains(item.Type) + (pile?.GetAmount(item.Type) ?? 0) >= item.Amount), false, new InventoryHover.ToolData?());
      if (menu == null)
        return new int?();
      InventoryHover.AddCraftingLocation(menu, recipe);
      InventoryHover.activeHoverType = ETooltipHoverType.ScienceUnlock;
      InventoryHover.activeHoverString = recipe.Name;
      InventoryHover.ApplyMenu(menu, true);
      InventoryHover.Instance.Update();
      return new int?(InventoryHover.Version);
    }

    public static int? SetPlayerRecipe(Crafting.Recipe recipe)
    {
      InventoryHover.OnNewTooltip();
      var group = GameManager.WorldContext.GetActiveGroup();
      Stockpile pile = group?.Stockpile;
      NetworkUI.NetworkMenu menu = InventoryHover.SetRecipeShared(recipe, (Func<InventoryItem, bool>) (item => Inventory.Contains(item.Type) + (pile?.GetAmount(item.Type) ?? 0) >= item.Amount), false, new InventoryHover.ToolData?());
      if (menu == null)
        return new int?();
      InventoryHover.activeHoverType = ETooltipHoverType.PlayerRecipe;
      InventoryHover.activeHoverString = recipe.Name;
      InventoryHover.ApplyMenu(menu, true);
      InventoryHover.Instance.Update();
      return new int?(InventoryHover.Version);
    }

    public static int? SetRecipeWithLimit(Crafting.Recipe recipe, InventoryHover.ToolData? tool)
    {
      InventoryHover.OnNewTooltip();
      var group = GameManager.WorldContext.GetActiveGroup();
      Stockpile pile = group?.Stockpile;
      NetworkUI.NetworkMenu menu = InventoryHover.SetRecipeShared(recipe, (Func<InventoryItem, bool>) (item => (pile?.GetAmount(item.Type) ?? 0) >= item.Amount), true, tool);
      if (menu == null)
        return new int?();
      InventoryHover.activeHoverType = ETooltipHoverType.NPCRecipe;
      InventoryHover.activeHoverString = recipe.Name;
      InventoryHover.ApplyMenu(menu, true);
      InventoryHover.Instance.Update();
      return new int?(InventoryHover.Version);
    }

    private static string GetResultsText(ItemTypes.ItemTypeDrops item)
    {
      string typeTranslation = Locale.GetTypeTranslation(item.Type);
      // A chance of exactly 1 shows no percentage. For example, an amount of 3 at chance 0.25
      // gives "Name (3) (25%)".
      if (item.Amount <= 1)
        return (double) item.chance != 1.0 ? $"{typeTranslation} ({Mathf.RoundToInt(100f * item.chance)}%)" : typeTranslation;
      return (double) item.chance != 1.0 ? $"{typeTranslation} ({item.Amount}) ({Mathf.RoundToInt(100f * item.chance)}%)" : $"{typeTranslation} ({item.Amount})";
    }

    private static void AddItemTypeMenu(ItemTypes.ItemType itemType, List<IItem> items)
    {
      bool TryAddThreatStatue(ItemTypes.ItemType p)
      {
        JObject json;
        if (p.HasBehaviour("threatstatue", out json))
        {
          items.Add(InventoryHover.GetLabelItem("tooltip.threatstatue-general"));
          items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.threatstatue-threatweight", json.GetAsOrDefault("threatweight", 0)), localizationType: LabelData.ELocalizationType.None));
          items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.threatstatue-threatcaused", json.GetAsOrDefault("threatcaused", 0)), localizationType: LabelData.ELocalizationType.None));
          return true;
        }
        return false;
      }

      bool TryAddTrapTooltip(ItemTypes.ItemType type)
      {
        JObject json;
        // Only the trap variant whose trapPart is "empty" describes the trap. Other parts fall
        // back to the RotatedXPlus type below.
        if (type.HasBehaviour("trap", out json) && json.GetAsOrDefault("trapPart", "") == "empty")
        {
          InventoryHover.TrapToolTipFormat objectInfo = JSONHelper.ToObject<InventoryHover.TrapToolTipFormat>(json["trapConfig"]);
          items.Add(InventoryHover.GetLabelItem("tooltip.trap-general"));
          if ((double) objectInfo.damage > 0.0)
            items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.trap-damage", (object) objectInfo.damage), localizationType: LabelData.ELocalizationType.None));
          if (objectInfo.hitSpeedMultiplier.HasValue)
            items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.trap-slows", (object) objectInfo.hitSpeedMultiplier), localizationType: LabelData.ELocalizationType.None));
          if (objectInfo.freezeTime.HasValue)
            items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.trap-freezes", (object) objectInfo.freezeTime), localizationType: LabelData.ELocalizationType.None));
          if ((double) objectInfo.rangeExplosive > 0.0)
            items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.trap-explosive-range", (object) objectInfo.rangeExplosive), localizationType: LabelData.ELocalizationType.None));
          if (objectInfo.explosiveFriendlyFire)
            items.Add(InventoryHover.GetLabelItem("tooltip.trap-friendly-fire"));
          // A reload time is only shown for traps that hold more than one shot.
          if (objectInfo.ammoMax > 1)
            items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.trap-cooldown", (object) objectInfo.reload), localizationType: LabelData.ELocalizationType.None));
          if ((double) objectInfo.range > 0.0)
            items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.trap-range", (object) objectInfo.range), localizationType: LabelData.ELocalizationType.None));
          items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.trap-ammo", (object) objectInfo.ammoMax, (object) Locale.GetTypeTranslation(ItemTypes.GetType(objectInfo.ammoType))), localizationType: LabelData.ELocalizationType.None));
          if (objectInfo.filter != InventoryHover.ETrapFilter.Any)
            items.Add(InventoryHover.GetLabelItem(objectInfo.filter == InventoryHover.ETrapFilter.Unslowed ? "tooltip.trap-filter-unslowed" : (objectInfo.filter == InventoryHover.ETrapFilter.Atleast1000hp ? "tooltip.trap-filter-1000hp" : "")));
          // Styles from SidewaysXP through SidewaysZN all share the "front" text, which depends on
          // the declared order of ETrapStyle.
          items.Add(InventoryHover.GetLabelItem(objectInfo.style == InventoryHover.ETrapStyle.Up ? "tooltip.trap-style-up" : (objectInfo.style == InventoryHover.ETrapStyle.Down ? "tooltip.trap-style-down" : (objectInfo.style >= InventoryHover.ETrapStyle.SidewaysXP && objectInfo.style <= InventoryHover.ETrapStyle.SidewaysZN ? "tooltip.trap-style-front" : ""))));
          return true;
        }
        return false;
      }

      items.Add(InventoryHover.GetLabelItem(Locale.GetTypeTranslation(itemType), 18, LabelData.ELocalizationType.None));
      string text;
      if (Locale.TryGetTypeUse(itemType, out text))
        items.Add(InventoryHover.GetLabelItem(text, localizationType: LabelData.ELocalizationType.None));
      if ((int) itemType.ColonyPointsMeal > 0)
        items.Add(InventoryHover.GetLabelItem("tooltip.is-edible"));
      if ((int) itemType.SanctifiedPointsMeal > 0)
        items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.is-sanctified", (object) itemType.SanctifiedPointsMeal), localizationType: LabelData.ELocalizationType.None));
      if (itemType.RequiredFertilityBelow != ItemTypes.EFertileState.None)
      {
        // Only the first matching fertility flag is shown, in the order Normal, Fen, Heath. The
        // provides check below uses a different order: Fen, Heath, Normal.
        if ((itemType.RequiredFertilityBelow & ItemTypes.EFertileState.Normal) != ItemTypes.EFertileState.None)
          items.Add(InventoryHover.GetLabelItem("tooltip.requires-fertile"));
        else if ((itemType.RequiredFertilityBelow & ItemTypes.EFertileState.Fen) != ItemTypes.EFertileState.None)
          items.Add(InventoryHover.GetLabelItem("tooltip.requires-fen"));
        else if ((itemType.RequiredFertilityBelow & ItemTypes.EFertileState.Heath) != ItemTypes.EFertileState.None)
          items.Add(InventoryHover.GetLabelItem("tooltip.requires-heath"));
      }
      if (itemType.BlockFertility != ItemTypes.EFertileState.None)
      {
        if ((itemType.BlockFertility & ItemTypes.EFertileState.Fen) != ItemTypes.EFertileState.None)
          items.Add(InventoryHover.GetLabelItem("tooltip.provides-fertile-fen"));
        else if ((itemType.BlockFertility & ItemTypes.EFertileState.Heath) != ItemTypes.EFertileState.None)
          items.Add(InventoryHover.GetLabelItem("tooltip.provides-fertile-heath"));
        else if ((itemType.BlockFertility & ItemTypes.EFertileState.Normal) != ItemTypes.EFertileState.None)
          items.Add(InventoryHover.GetLabelItem("tooltip.provides-fertile"));
      }
      JObject json1;
      if (itemType.HasBehaviour("pointstorage", out json1))
      {
        items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.lockbox-points", json1.GetAsOrDefault("points", 0)), localizationType: LabelData.ELocalizationType.None));
        items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.lockbox-threat", json1.GetAsOrDefault("threat", 0)), localizationType: LabelData.ELocalizationType.None));
      }
      JObject json2;
      if (itemType.HasBehaviour("sanctifiedpointstorage", out json2))
      {
        items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.sanctifiedlockbox-points", json2.GetAsOrDefault("points", 0)), localizationType: LabelData.ELocalizationType.None));
        int asOrDefault = json2.GetAsOrDefault("threat", 0);
        if (asOrDefault != 0)
          items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.sanctifiedlockbox-threat", asOrDefault), localizationType: LabelData.ELocalizationType.None));
      }
      JObject json3;
      if (itemType.HasBehaviour("failsafe", out json3))
      {
        items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.failsafe-points", json3.GetAsOrDefault("points", 0)), localizationType: LabelData.ELocalizationType.None));
        int asOrDefault = json3.GetAsOrDefault("threat", 0);
        if (asOrDefault != 0)
          items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.failsafe-threat", asOrDefault), localizationType: LabelData.ELocalizationType.None));
      }
      // Rotated variants may not carry the behaviour themselves, so the RotatedXPlus type is tried
      // as well.
      if (!TryAddThreatStatue(itemType) && itemType.RotatedXPlus != null)
        TryAddThreatStatue(ItemTypes.GetType(itemType.RotatedXPlus));
      JObject json4;
      if (itemType.HasBehaviour("tool", out json4))
      {
        items.Add(InventoryHover.GetLabelItem("tooltip.tool-general"));
        items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.tool-multiplier", json4.GetAsOrDefault("craftingspeed", 1f)), localizationType: LabelData.ELocalizationType.None));
        items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.tool-durability", json4.GetAsOrDefault("durability", 0.0f)), localizationType: LabelData.ELocalizationType.None));
        if (!json4.GetAsOrDefault("requiresItem", true))
          items.Add(InventoryHover.GetLabelItem("tooltip.tool-always-usable"));
      }
      if (itemType.HasBehaviour("crate"))
        items.Add(InventoryHover.GetLabelItem("tooltip.crate"));
      JObject json5;
      if (itemType.HasBehaviour("craftingblock", out json5))
        items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.craftingblock", Locale.GetTranslation("npcs." + json5.Value<string>("npcType"))), localizationType: LabelData.ELocalizationType.None));
      if (itemType.HasBehaviour("pointtrader"))
        items.Add(InventoryHover.GetLabelItem("tooltip.pointtrader"));
      if (itemType.HasBehaviour("npcshop"))
        items.Add(InventoryHover.GetLabelItem("tooltip.npcshop"));
      JObject json6;
      if (itemType.HasBehaviour("hint_paintable", out json6))
        InventoryHover.GetPaintableData(items, json6);
      if (itemType.HasBehaviour("toolshop"))
        items.Add(InventoryHover.GetLabelItem("tooltip.toolshop"));
      if (itemType.HasBehaviour("minerjob"))
        items.Add(InventoryHover.GetLabelItem("tooltip.miner"));
      if (itemType.HasBehaviour("trapfixer"))
        items.Add(InventoryHover.GetLabelItem("tooltip.trapfixer"));
      if (itemType.HasBehaviour("statisticsboard"))
        items.Add(InventoryHover.GetLabelItem("tooltip.statisticsboard"));
      if (itemType.HasBehaviour("client_requirenearwater"))
        items.Add(InventoryHover.GetLabelItem("tooltip.requires-water"));
      JObject json7;
      if (itemType.HasBehaviour("guard", out json7))
      {
        items.Add(InventoryHover.GetLabelItem("tooltip.guard-general"));
        InventoryHover.GuardToolTipFormat objectInfo = JSONHelper.ToObject<InventoryHover.GuardToolTipFormat>(json7);
        // Only the first shoot requirement is named as ammo.
        if ((objectInfo.shootRequirements?.Length ?? 0) > 0)
          items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.guard-ammo", Locale.GetTypeTranslation(objectInfo.shootRequirements[0].Resolve().Type)), localizationType: LabelData.ELocalizationType.None));
        if ((double) objectInfo.damage > 0.0)
          items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.guard-damage", (object) objectInfo.damage), localizationType: LabelData.ELocalizationType.None));
        InventoryHover.GuardToolTipFormat.DamageTick? damageTicks = objectInfo.damageTicks;
        if (damageTicks.HasValue)
        {
          InventoryHover.GuardToolTipFormat.DamageTick damageTick = damageTicks.Value;
          // Totals are shown: damage times ticks, and tickDelay times ticks. For example, 2 damage
          // over 5 ticks at 0.5 shows 10 and 2.5.
          items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.guard-damage-ticks", damageTick.damage * damageTick.ticks, damageTick.tickDelay * damageTick.ticks), localizationType: LabelData.ELocalizationType.None));
        }
        if (objectInfo.damageRadius.HasValue)
          items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.guard-aoe", objectInfo.damageRadius), localizationType: LabelData.ELocalizationType.None));
        items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.guard-cooldown", (object) objectInfo.cooldownShot), localizationType: LabelData.ELocalizationType.None));
        items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.guard-range", (object) objectInfo.range), localizationType: LabelData.ELocalizationType.None));
        items.Add(InventoryHover.GetLabelItem(objectInfo.sleepType == InventoryHover.GuardToolTipFormat.ESleepType.Day ? "tooltip.guard-sleeptype-day" : "tooltip.guard-sleeptype-night"));
      }
      if (TryAddTrapTooltip(itemType) || itemType.RotatedXPlus == null)
        return;
      TryAddTrapTooltip(ItemTypes.GetType(itemType.RotatedXPlus));
    }

    private static void GetPaintableData(List<IItem> items, JObject paintableData)
    {
      // A missing "types" key throws here. Ids that do not resolve are skipped, and the list adds
      // nothing if none of them resolve.
      string[] objs = paintableData["types"].ToObject<string[]>();
      StringBuilder stringBuilder = new StringBuilder();
      foreach (string id in objs)
      {
        ItemTypes.ItemType type;
        if (ItemTypes.TryGetType(id, out type))
        {
          if (stringBuilder.Length == 0)
            stringBuilder.Append(Locale.GetTranslation("tooltip.paintable"));
          else
            stringBuilder.Append(", ");
          stringBuilder.Append(Locale.GetTypeTranslation(type));
        }
      }
      if (stringBuilder.Length == 0)
        return;
      items.Add(InventoryHover.GetLabelItem(stringBuilder.ToString()));
    }

    private static void AddAmountText(
      ushort index,
      List<IItem> items,
      Colony colony,
      bool redIfMissing)
    {
      Stockpile stockpile = colony.ColonyGroup?.Stockpile;
      if (stockpile == null)
        return;
      int num = stockpile.GetAmount(index);
      string text;
      // A zero amount is shown in red only when redIfMissing is set.
      if (num == 0 & redIfMissing)
        text = $"<color=#ff2323>{num}</color>";
      else
        text = num.ToString();
      InventoryHover.AddTableEntry(items, "popup.inventory.availableamount2", text);
    }

    private static NetworkUI.Items.Label MakeLabelAlreadyLocalized(string text)
    {
      return new NetworkUI.Items.Label(new LabelData(text, ELabelAlignment.Default, 15, LabelData.ELocalizationType.None), -1, 0f, 0f);
    }

    private static void AddTableEntry(List<IItem> items, string textLocaleKey, string val)
    {
      items.Add((IItem) new HorizontalRow(new List<(IItem, int)>()
      {
        ((IItem) new NetworkUI.Items.Label(new LabelData(Locale.GetTranslation(textLocaleKey), ELabelAlignment.Default, 15, LabelData.ELocalizationType.None), -1, 0f, 0f), 180),
        ((IItem) new NetworkUI.Items.Label(new LabelData("<b>" + val + "</b>", ELabelAlignment.Default, 15, LabelData.ELocalizationType.None), -1, 0f, 0f), 46)
      }, -1, 0f, 0f, 4f));
    }

    public static int? SetCraftingLimitTool(ItemTypes.ItemType itemType, int? durabilityMS)
    {
      if (!InventoryHover.WillShow())
        return new int?();
      Colony activeColony = GameManager.WorldContext.ActiveColony;
      if (activeColony == null)
        return new int?();
      InventoryHover.OnNewTooltip();
      InventoryHover.Instance.gameObject.SetActive(true);
      NetworkUI.NetworkMenu menu = InventoryHover.GetMenu();
      InventoryHover.AddItemTypeMenu(itemType, menu.Items);
      JObject json;
      if (itemType.HasBehaviour("tool", out json))
      {
        // Stock is shown only for tools that need an item to be present.
        if (json.GetAsOrDefault("requiresItem", true))
          InventoryHover.AddAmountText(itemType.ItemIndex, menu.Items, activeColony, true);
        if (durabilityMS.HasValue)
        {
          // Durability in the JSON is in seconds, and it defaults to 100. For example, 50000 ms
          // left of 100 s shows 50% and 50.
          float num1 = json.GetAsOrDefault("durability", 100f) * 1000f;
          float num2 = (float) durabilityMS.Value / num1;
          InventoryHover.AddTableEntry(menu.Items, Locale.GetTranslation("tooltip.tool-percentage-left"), string.Format("{0:P0}", (object) num2));
          InventoryHover.AddTableEntry(menu.Items, Locale.GetTranslation("tooltip.tool-seconds-left"), string.Format("{0}", (object) Mathf.RoundToInt((float) durabilityMS.Value / 1000f)));
        }
      }
      menu.Items.Add((IItem) new EmptySpace(5));
      InventoryHover.activeHoverType = ETooltipHoverType.Item;
      InventoryHover.activeHoverItem = itemType.ItemIndex;
      InventoryHover.activeHoverString = (string) null;
      InventoryHover.ApplyMenu(menu, true);
      InventoryHover.Instance.Update();
      return new int?(InventoryHover.Version);
    }

    public static int? SetItemType(
      ItemTypes.ItemType itemType,
      InventoryHover.EItemHoverOriginType origin)
    {
      if (!InventoryHover.WillShow())
        return new int?();
      InventoryHover.OnNewTooltip();
      InventoryHover.Instance.gameObject.SetActive(true);
      NetworkUI.NetworkMenu menu = InventoryHover.GetMenu();
      InventoryHover.AddItemTypeMenu(itemType, menu.Items);
      Colony activeColony = GameManager.WorldContext.ActiveColony;
      // Stock is added only for origins from ResearchRequirement through MerchantUI, which relies
      // on the declared order of EItemHoverOriginType.
      if (activeColony != null && origin >= InventoryHover.EItemHoverOriginType.ResearchRequirement && origin <= InventoryHover.EItemHoverOriginType.MerchantUI)
        InventoryHover.AddAmountText(itemType.ItemIndex, menu.Items, activeColony, true);
      menu.Items.Add((IItem) new EmptySpace(5));
      InventoryHover.activeHoverType = ETooltipHoverType.Item;
      InventoryHover.activeHoverItem = itemType.ItemIndex;
      InventoryHover.activeHoverString = (string) null;
      InventoryHover.ApplyMenu(menu, true);
      InventoryHover.Instance.Update();
      return new int?(InventoryHover.Version);
    }

    public static void SetServerAugmented(string identifier, ByteReader packet)
    {
      NetworkUI.NetworkMenu menu = NetworkUI.NetworkMenu.Deserialize(identifier, packet);
      // A server reply that comes after the tooltip has changed has an older Version and is
      // dropped. Otherwise it would overwrite whatever is hovered now.
      if (menu.Version != InventoryHover.Version)
        return;
      // sendToServer is false here so the augmented menu does not trigger another request.
      // showBeforeServerResponse takes its default of true, which turns the canvas back on for
      // tooltips that were hidden until this reply.
      InventoryHover.ApplyMenu(menu, false);
    }

    public static void ApplyMenu(
      NetworkUI.NetworkMenu menu,
      bool sendToServer,
      double delayTillSend = 0.4,
      bool showBeforeServerResponse = true)
    {
      RectTransform component = InventoryHover.Instance.GetComponent<RectTransform>();
      if ((UnityEngine.Object) InventoryHover.Instance.ParentCanvas == (UnityEngine.Object) null)
        InventoryHover.Instance.ParentCanvas = InventoryHover.Instance.GetComponentInParent<Canvas>();
      // When this is false, the whole parent canvas stays disabled until the server reply arrives
      // through SetServerAugmented.
      InventoryHover.Instance.ParentCanvas.enabled = showBeforeServerResponse;
      InventoryHover.Instance.ClearChildren();
      InventoryHover.Instance.activeMenu = menu;
      float height;
      menu.Spawn(component, out height);
      // 6 and 20 are added to the spawned content height to give the height that Update uses for
      // clamping. For example, content 100 high gives 126.
      InventoryHover.Instance.tooltipHeight = height + 6f + 20f;
      if (!sendToServer)
        return;
      InventoryHover.Instance.delayTillSend = delayTillSend;
      InventoryHover.Instance.didSendtoServer = false;
      InventoryHover.Instance.timeActivated = Welremex.Time.SecondsSinceStartDoubleThisFrame;
    }

    public static int? SetLocalOnly(List<IItem> items)
    {
      if (!InventoryHover.WillShow())
        return new int?();
      InventoryHover.OnNewTooltip();
      InventoryHover.Instance.gameObject.SetActive(true);
      NetworkUI.NetworkMenu menu = InventoryHover.GetMenu();
      menu.Items.AddRange((IEnumerable<IItem>) items);
      InventoryHover.ApplyMenu(menu, false);
      InventoryHover.Instance.Update();
      return new int?(InventoryHover.Version);
    }

    public static int? SetLocalOnly(string a, string b = null, string c = null)
    {
      return InventoryHover.WillShow() ? new int?(InventoryHover.Set_Internal(a, b, c, false)) : new int?();
    }

    private static int Set_Internal(
      string a,
      string b = null,
      string c = null,
      bool sendToServer = true,
      double delayTillSend = 0.4,
      bool showBeforeServerResponse = true)
    {
      InventoryHover.OnNewTooltip();
      InventoryHover.Instance.gameObject.SetActive(true);
      NetworkUI.NetworkMenu menu = InventoryHover.GetMenu();
      if (!string.IsNullOrEmpty(a))
        menu.Items.Add(InventoryHover.GetLabelItem(a, 18));
      if (!string.IsNullOrEmpty(b))
        menu.Items.Add(InventoryHover.GetLabelItem(b));
      if (!string.IsNullOrEmpty(c))
        menu.Items.Add(InventoryHover.GetLabelItem(c));
      // The trailing space is added only when at least one label was added.
      if (menu.Items.Count > 0)
        menu.Items.Add((IItem) new EmptySpace(5));
      InventoryHover.ApplyMenu(menu, sendToServer, delayTillSend, showBeforeServerResponse);
      InventoryHover.Instance.Update();
      return InventoryHover.Version;
    }

    public static IItem GetLabelItem(
      string text,
      int fontSize = 15,
      LabelData.ELocalizationType localizationType = LabelData.ELocalizationType.Sentence)
    {
      // Larger headline fonts get 3 px of vertical padding.
      float padY = fontSize > 15 ? 3f : 0.0f;
      return (IItem) new NetworkUI.Items.Label(new LabelData(text, ELabelAlignment.Default, fontSize, localizationType), -1, padY, 0f);
    }

    private static NetworkUI.NetworkMenu GetMenu()
    {
      return new NetworkUI.NetworkMenu()
      {
        Identifier = "tooltip",
        Version = InventoryHover.Version,
        TextColor = Color.white,
        MarginBottom = 2f,
        MarginTop = 2f,
        MarginLeft = 6f,
        MarginRight = 6f
      };
    }

    public static bool WillShow()
    {
      if (InventoryHover.Instance == null)
        return false;
      // While an item is being dragged over the first inventory tab, no tooltip is shown.
      if (GameManager.WorldContext.InventoryDraggedItem.Amount > 0)
      {
        InventoryMenu popup = InGameMenu.Instance.GetPopup<InventoryMenu>();
        if ((UnityEngine.Object) popup != (UnityEngine.Object) null && popup.ActiveTabIndex == 0)
          return false;
      }
      return true;
    }

    public static void ResetHover(int? versionHovered = null)
    {
      // A caller that passes the Version it got back hides the tooltip only if no newer tooltip
      // has replaced it. With null, the tooltip is always hidden.
      if (versionHovered.HasValue && versionHovered.Value != InventoryHover.Version)
        return;
      if ((UnityEngine.Object) InventoryHover.Instance == (UnityEngine.Object) null)
      {
        Log.WriteWarning("InventoryHover.Instance not set.");
      }
      else
      {
        InventoryHover.Instance.gameObject.SetActive(false);
      }
    }

    public void RegisterInstance()
    {
      InventoryHover.Instance = this;
      // The registered instance starts hidden until a Set method shows it.
      this.gameObject.SetActive(false);
    }

    private void ClearChildren()
    {
      RectTransform component = InventoryHover.Instance.GetComponent<RectTransform>();
      // This counts down from the last child so that DestroyImmediate does not shift the indices
      // still to visit. The child named "Background" is always kept.
      for (int childCount = component.transform.childCount; childCount > 0; --childCount)
      {
        GameObject gameObject = component.GetChild(childCount - 1).gameObject;
        if (gameObject.name != "Background")
          UnityEngine.Object.DestroyImmediate((UnityEngine.Object) gameObject);
      }
    }

    private void Update()
    {
      if (!Application.isFocused)
      {
        // When the window loses focus, the tooltip is hidden. SendHover is skipped in that case.
        InventoryHover.ResetHover();
      }
      else
      {
        if (!InventoryHover.WillShow())
        {
          InventoryHover.ResetHover();
          return;
        }
        this.SendHover();
        float num1;
        float num2;
        if (InputBehaviour.Control == InputBehaviour.EActiveControl.KeyboardMouse)
        {
          Vector2 mousePosition = InputBehaviour.GetMousePosition();
          // The tooltip sits 10 px to the right of the cursor and 10 px below it.
          num1 = mousePosition.x + 10f;
          num2 = mousePosition.y - 10f;
        }
        else
        {
          GameObject currentSelectedGameObject = EventSystem.current.currentSelectedGameObject;
          // If there is no selected control with a RectTransform, the tooltip keeps its last
          // position.
          if ((UnityEngine.Object) currentSelectedGameObject == (UnityEngine.Object) null)
            return;
          RectTransform component = currentSelectedGameObject.GetComponent<RectTransform>();
          if ((UnityEngine.Object) component == (UnityEngine.Object) null)
            return;
          Rect rect = component.rect;
          Vector2 vector2_1 = component.TransformPoint((Vector3) rect.min);
          Vector2 vector2_2 = component.TransformPoint((Vector3) rect.max);
          // With a gamepad, the tooltip is anchored near the bottom right corner of the selected
          // control, 5 px inside that corner.
          num1 = vector2_2.x - 5f;
          num2 = vector2_1.y + 5f;
        }
        float num3 = (float) Screen.width;
        float num4 = (float) Screen.height;
        // The lower bound on y is the scaled tooltip height plus a 20 margin. For example, height
        // 126 at UIScalingResolved 100 gives 146, so a tooltip hanging down from y never goes past
        // the bottom edge.
        float num5 = this.tooltipHeight * ((float) SavedVariables.Get.UIScalingResolved * 0.01f) + 20f;
        float num6 = num4 - 20f;
        // y is kept between that bottom bound and 20 below the top of the screen. If the screen is
        // too short for both, Mathf.Clamp returns the upper bound.
        float y = Mathf.Clamp(num2, num5, num6);
        // Only the right edge is limited here. tooltipWidth stays fixed at 270 and is not scaled,
        // so the left edge is never clamped.
        float x = Mathf.Min(num3 - this.tooltipWidth - 20f, num1);
        this.transform.position = new Vector3(x, y);
      }
    }

    public void SendHover()
    {
      // The request goes out only once per tooltip, and only after delayTillSend seconds have
      // passed since ApplyMenu with sendToServer true. A quick pass over several controls
      // therefore sends nothing for the tooltips that were left early.
      if (this.didSendtoServer || Welremex.Time.SecondsSinceStartDoubleThisFrame - this.timeActivated < this.delayTillSend)
        return;
      this.didSendtoServer = true;
      using (ByteBuilder bytes = ByteBuilder.Get())
      {
        bytes.Write(ServerMessageType.GUIConstructTooltipUI);
        new ConstructTooltipUIData(this.activeMenu, InventoryHover.activeHoverType, InventoryHover.activeHoverItem, InventoryHover.activeHoverString).Serialize(bytes);
        ClientWrapper.Send(bytes);
      }
    }

    public enum EItemHoverOriginType : byte
    {
      InventoryStockpile,
      ResearchRequirement,
      CraftingLimits,
      HappinessMenu,
      NetworkUI,
      MerchantUI,
    }

    public struct ToolData
    {
      public ItemTypes.ItemType Item;
      public float CraftingSpeed;

      public ToolData(ItemTypes.ItemType tool)
      {
        tool.HasBehaviour("tool", out JObject json);
        // This assumes the type has the "tool" behaviour. Without it, json is null and this
        // throws.
        this.CraftingSpeed = json.Value<float>("craftingspeed");
        this.Item = tool;
      }
    }

    public enum ETrapFilter : ushort
    {
      Any,
      Unslowed,
      Atleast1000hp,
    }

    public enum ETrapStyle : ushort
    {
      Up,
      Down,
      SidewaysXP,
      SidewaysXN,
      SidewaysZP,
      SidewaysZN,
    }

    private struct GuardToolTipFormat
    {
      public InventoryHover.GuardToolTipFormat.DamageTick? damageTicks;
      public float? damageRadius;
      public float cooldownShot;
      public float damage;
      public float range;
      public InventoryItemUnresolved[] shootRequirements;
      public InventoryHover.GuardToolTipFormat.ESleepType sleepType;

      public struct DamageTick
      {
        public float damage;
        public float tickDelay;
        public float ticks;
      }

      public enum ESleepType
      {
        Day,
        Night,
      }
    }

    private struct TrapToolTipFormat
    {
      public int ammoMax;
      public string ammoType;
      public float? freezeTime;
      public float damage;
      public float range;
      public float reload;
      public InventoryHover.ETrapFilter filter;
      public InventoryHover.ETrapStyle style;
      public float? hitSpeedMultiplier;
      public float rangeExplosive;
      public bool explosiveFriendlyFire;
    }
  }
}
