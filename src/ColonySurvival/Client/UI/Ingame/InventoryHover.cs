/*
 * Builds and positions the in-game hover tooltip from static entry points that other UI code calls
 * for items, recipes, science conditions, researchables and plain text. Each entry point bumps a
 * shared version counter, assembles a NetworkMenu of labels, rows and spacers, and hands it to
 * ApplyMenu, which spawns it under the single registered instance and sizes it. When a server
 * round-trip is wanted, Update calls SendHover, which waits out a short delay and then sends the
 * menu with the active hover type, string and item index. The server's augmented menu returns
 * through SetServerAugmented and replaces the local one only if its version still matches.
 * RegisterInstance must run before any entry point, because they all go through the static
 * instance.
 */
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
    /// <summary>
    /// Singleton set by RegisterInstance; the static setters reach the live tooltip through it.
    /// </summary>
    private static InventoryHover Instance;
    /// <summary>
    /// Monotonic tooltip counter, bumped by OnNewTooltip and stamped into each menu by GetMenu.
    /// Callers keep the returned value so that ResetHover and SetServerAugmented can ignore
    /// requests that belong to an older tooltip.
    /// </summary>
    private static int Version;
    /// <summary>
    /// Recomputed by ApplyMenu from the spawned menu height and used by Update to keep the
    /// tooltip's bottom edge on screen.
    /// </summary>
    private float tooltipHeight = 270f;
    /// <summary>
    /// Used by Update to keep the tooltip inside the right screen edge. Nothing in this class
    /// changes it after initialisation.
    /// </summary>
    private float tooltipWidth = 270f;
    private const double DELAY_TILL_SEND_DEFAULT = 0.4;
    /// <summary>
    /// Seconds to wait after ApplyMenu before SendHover sends the request. ApplyMenu overwrites it
    /// each time it sends, so one caller's zero delay does not carry over to the next tooltip.
    /// </summary>
    private double delayTillSend = DELAY_TILL_SEND_DEFAULT;
    private const float MOUSE_OFFSET_X = 10f;
    private const float MOUSE_OFFSET_Y = 10f;
    private const float MARGIN_X = 20f;
    private const float MARGIN_Y = 20f;
    /// <summary>
    /// Frame time recorded by ApplyMenu, counted from when the menu was applied. SendHover compares
    /// the current time against it plus delayTillSend.
    /// </summary>
    private double timeActivated;
    /// <summary>
    /// True once the current tooltip has been sent, or when it must not be sent at all.
    /// OnNewTooltip sets it so that no request goes out before ApplyMenu decides whether this
    /// tooltip talks to the server.
    /// </summary>
    private bool didSendtoServer;
    /// <summary>
    /// Menu most recently spawned by ApplyMenu. SendHover serialises it into the server request.
    /// </summary>
    private NetworkUI.NetworkMenu activeMenu;
    /// <summary>
    /// Cached on first use by ApplyMenu. Its enabled flag hides the tooltip while it waits for a
    /// server reply.
    /// </summary>
    private Canvas ParentCanvas;
    /// <summary>
    /// These three statics tell the server what is hovered. Each setter overwrites only the ones it
    /// cares about, so a field it skips keeps whatever an earlier tooltip left in it.
    /// </summary>
    private static ETooltipHoverType activeHoverType;
    private static string activeHoverString;
    private static ushort activeHoverItem;

    /// <summary>
    /// Starts a new tooltip generation. Marking it as already sent stops Update from sending the
    /// previous menu under the new version before ApplyMenu resets the flag. It does nothing more
    /// when no instance is registered.
    /// </summary>
    private static void OnNewTooltip()
    {
      ++Version;
      if (!(bool) InventoryHover.Instance)
        return;
      InventoryHover.Instance.didSendtoServer = true;
    }

    /// <summary>
    /// Shows a tooltip for a non-item science condition and returns the new version. Item
    /// conditions are rejected because they need the overload that also takes a requirement type. A
    /// colonist-count condition gets one fixed label. A colony point requirement gets three lines:
    /// a description, then the required Points and the Current value substituted into the second
    /// and third translations. Any other condition type adds only the trailing spacer.
    /// </summary>
    public static int SetCondition(
      global::Client.Science.Researchable researchable,
      global::Client.Science.Researchable.BaseScienceCondition condition)
    {
      InventoryHover.OnNewTooltip();
      InventoryHover.Instance.gameObject.SetActive(true);
      NetworkUI.NetworkMenu menu = InventoryHover.GetMenu();
      if (condition is global::Client.Science.Researchable.ItemsCondition)
        throw new NotSupportedException("Cyces condition expected the dedicated method");
      if (condition is global::Client.Science.Researchable.ColonistCountCondition)
      {
        menu.Items.Add(new NetworkUI.Items.Label("popup.inventory.science.conditioncolonistcountdescription"));
      }
      else
      {
        global::Client.Science.Researchable.ColonyPointRequirement colonyPointRequirement = condition as global::Client.Science.Researchable.ColonyPointRequirement;
        if (colonyPointRequirement != null)
        {
          string translation1 = Locale.GetTranslation("popup.inventory.science.conditionpointreqdescription1");
          string translation2 = Locale.GetTranslation("popup.inventory.science.conditionpointreqdescription2");
          string translation3 = Locale.GetTranslation("popup.inventory.science.conditionpointreqdescription3");
          menu.Items.Add(new NetworkUI.Items.Label(translation1));
          menu.Items.Add(new NetworkUI.Items.Label(string.Format(translation2, colonyPointRequirement.Points)));
          menu.Items.Add(new NetworkUI.Items.Label(string.Format(translation3, colonyPointRequirement.Current)));
        }
      }
      menu.Items.Add(new EmptySpace(5));
      InventoryHover.activeHoverType = ETooltipHoverType.ScienceCondition;
      InventoryHover.activeHoverString = researchable.Name;
      // The condition's position in the researchable's list tells the server which condition is
      // hovered. IndexOf returns -1 when the condition is not in the list, and the ushort cast
      // turns that into 65535.
      InventoryHover.activeHoverItem = (ushort) researchable.Conditions.IndexOf(condition);
      InventoryHover.ApplyMenu(menu, true);
      // Running Update right away positions the tooltip in this frame instead of leaving it where
      // the last tooltip was drawn.
      InventoryHover.Instance.Update();
      return InventoryHover.Version;
    }

    /// <summary>
    /// Shows one item requirement of an items condition: the name with its required amount, an
    /// optional usage text, and a row with the item icon and the active group's stockpile count.
    /// Only the first requirement whose type matches is shown. If none match, the menu holds only
    /// the spacer and index stays 0.
    /// </summary>
    public static int SetCondition(
      global::Client.Science.Researchable researchable,
      global::Client.Science.Researchable.ItemsCondition cycles,
      ushort requirementType)
    {
      InventoryHover.OnNewTooltip();
      var group = GameManager.WorldContext.GetActiveGroup();
      // With no active group, pile is null and the available amount shows as 0.
      Stockpile stockpile = group?.Stockpile;
      InventoryHover.Instance.gameObject.SetActive(true);
      NetworkUI.NetworkMenu menu = InventoryHover.GetMenu();
      int index = 0;
      for (int i = 0; i < cycles.Requirements.Count; ++i)
      {
        if (cycles.Requirements[i].Type == requirementType)
        {
          index = i;
          InventoryItem requirement = cycles.Requirements[i];
          ItemTypes.ItemType type = ItemTypes.GetType(requirement.Type);
          menu.Items.Add(InventoryHover.GetLabelItem($"{Locale.GetTypeTranslation(type)} ({requirement.Amount})", 18, LabelData.ELocalizationType.None));
          string text;
          if (Locale.TryGetTypeUse(type, out text))
            menu.Items.Add(InventoryHover.GetLabelItem(text, 15));
          // The row widths 48, 142 and 46 set the icon, caption and value columns side by side.
          menu.Items.Add(new HorizontalRow(new List<(IItem, int)>()
          {
            (new ItemIcon(requirement.Type, 40), 48),
            (new NetworkUI.Items.Label(new LabelData("popup.inventory.availableamount2", ELabelAlignment.Default, 15, LabelData.ELocalizationType.Sentence), 44), 142),
            (new NetworkUI.Items.Label(new LabelData((stockpile?.GetAmount(requirement.Type) ?? 0).ToString(), ELabelAlignment.Default, 15, LabelData.ELocalizationType.None), 44), 46)
          }, -1, 0f, 0f, 4f));
          break;
        }
      }
      InventoryHover.activeHoverType = ETooltipHoverType.ScienceConditionItem;
      InventoryHover.activeHoverString = researchable.Name;
      InventoryHover.activeHoverItem = (ushort) index;
      menu.Items.Add(new EmptySpace(5));
      InventoryHover.ApplyMenu(menu, true);
      InventoryHover.Instance.Update();
      return InventoryHover.Version;
    }

    /// <summary>
    /// Local-only text tooltip that names the NPC group unlocking a recipe. The NPC name fills the
    /// translation's placeholder. It returns null when WillShow refuses.
    /// </summary>
    public static int? SetRecipeGroupNPCName(string npcName)
    {
      return InventoryHover.WillShow() ? new int?(InventoryHover.Set_Internal(string.Format(Locale.GetTranslation("popup.inventory.science.recipeunlocknpcgroup"), npcName), sendToServer: false)) : new int?();
    }

    /// <summary>
    /// Shows a researchable's translated title and description. The default sendToServer means the
    /// server is asked to augment it, keyed by the researchable's name.
    /// </summary>
    public static int? SetResearchable(global::Client.Science.Researchable researchable)
    {
      if (!InventoryHover.WillShow())
        return new int?();
      InventoryHover.activeHoverType = ETooltipHoverType.Science;
      InventoryHover.activeHoverString = researchable.Name;
      return new int?(InventoryHover.Set_Internal(Locale.GetTranslation(researchable.TranslationKey), Locale.GetTranslation(researchable.TranslationDescription)));
    }

    /// <summary>
    /// Shows nothing locally and relies on the server to fill the tooltip. The zero delay makes the
    /// request go out on the next Update, and showBeforeServerResponse false keeps the canvas
    /// disabled until SetServerAugmented applies the reply.
    /// </summary>
    public static int? SimpleIdHover(string id, ETooltipHoverType hoverType)
    {
      if (!InventoryHover.WillShow())
        return new int?();
      InventoryHover.activeHoverType = hoverType;
      InventoryHover.activeHoverString = id;
      return new int?(InventoryHover.Set_Internal(null, delayTillSend: 0.0, showBeforeServerResponse: false));
    }

    /// <summary>
    /// Builds the common recipe tooltip and returns null when WillShow refuses. It adds a results
    /// header, an optional crafting time, a requirements line coloured by hasItem, and for each
    /// result its item type details plus the colony's stock. The caller applies the menu and sets
    /// the hover fields.
    /// </summary>
    private static NetworkUI.NetworkMenu SetRecipeShared(
      Crafting.Recipe recipe,
      Func<InventoryItem, bool> hasItem,
      bool showCraftingTime,
      InventoryHover.ToolData? tool)
    {
      if (!InventoryHover.WillShow())
        return null;
      Colony activeColony = GameManager.WorldContext.ActiveColony;
      InventoryHover.Instance.gameObject.SetActive(true);
      NetworkUI.NetworkMenu menu = InventoryHover.GetMenu();
      string resultsText;
      // A header for one result is that result's text. Two results are joined with a comma. For
      // any other count, only the first three results are joined.
      if (recipe.Results.Count == 1)
      {
        resultsText = InventoryHover.GetResultsText(recipe.Results[0]);
      }
      else
      {
        string joinedResults;
        if (recipe.Results.Count != 2)
          joinedResults = InventoryHover.GetResultsText(recipe.Results[0]) + ", " + InventoryHover.GetResultsText(recipe.Results[1]) + ", " + InventoryHover.GetResultsText(recipe.Results[2]);
        else
          joinedResults = InventoryHover.GetResultsText(recipe.Results[0]) + ", " + InventoryHover.GetResultsText(recipe.Results[1]);
        resultsText = joinedResults;
      }
      menu.Items.Add(InventoryHover.GetLabelItem(resultsText, 18));
      if (showCraftingTime && recipe.Cooldown > 0.0)
      {
        // With a tool, the time is cooldown divided by the tool's speed, shown with at most one
        // decimal. For example, a cooldown of 10 with speed 3 gives 3.333…, shown as "3.3". A tool
        // with no item uses the plain crafting-time key.
        if (tool.HasValue)
        {
          InventoryHover.ToolData toolData = tool.Value;
          float craftingTime = recipe.Cooldown / toolData.CraftingSpeed;
          string craftingTimeText = craftingTime.ToString("0.#");
          if (toolData.Item != null)
          {
            string typeTranslation = Locale.GetTypeTranslation(toolData.Item);
            menu.Items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("popup.inventory.tooltip.craftingtimetooled", typeTranslation, craftingTimeText)));
          }
          else
            menu.Items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("popup.inventory.tooltip.craftingtime", craftingTimeText)));
        }
        else
          menu.Items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("popup.inventory.tooltip.craftingtime", recipe.Cooldown)));
      }
      // hasItem decides, per requirement, whether the player counts as having enough. The caller
      // chooses whether only the stockpile counts or the inventory counts too.
      string requirementsText = Crafting.GetRequirementsString(recipe.Requirements, hasItem);
      menu.Items.Add(InventoryHover.GetLabelItem(requirementsText));
      for (int index = 0; index < recipe.Results.Count; ++index)
      {
        menu.Items.Add(new EmptySpace(5));
        // A white line separates the details of consecutive results. The first result has only the
        // spacer above it.
        if (index > 0)
          menu.Items.Add(new Line(Color.white, 2, -1, 0f, 4f, 4f));
        InventoryHover.AddItemTypeMenu(ItemTypes.GetType(recipe.Results[index].item.Type), menu.Items);
        if (activeColony != null)
          InventoryHover.AddAmountText(recipe.Results[index].item.Type, menu.Items, activeColony, false);
      }
      menu.Items.Add(new EmptySpace(5));
      return menu;
    }

    /// <summary>
    /// Lists where an item type can be crafted by scanning recipe lists for any recipe that
    /// produces it. A player recipe adds the crafted-by-player line, and a point recipe adds a
    /// merchant hub row; both can appear. For NPC-limited recipes, the NPC id is mapped back to the
    /// block that hosts it. The first such block with a real icon gets a made-by row, and then the
    /// method returns.
    /// </summary>
    private static void AddCraftingLocation(NetworkUI.NetworkMenu menu, ItemTypes.ItemType type)
    {
      menu.Items.Add(new Line(Color.white, 2, -1, 0f, 4f, 4f));
      for (int index = 0; index < Crafting.PlayerRecipes.Count; ++index)
      {
        int resultAmount;
        if (Crafting.All[Crafting.PlayerRecipes[index]].HasResult(type.ItemIndex, out resultAmount))
        {
          menu.Items.Add(InventoryHover.GetLabelItem("popup.inventory.science.recipeunlockoriginplayer"));
          menu.Items.Add(new EmptySpace(5));
          break;
        }
      }
      for (int index = 0; index < Crafting.PointRecipes.Count; ++index)
      {
        int resultAmount;
        if (Crafting.All[Crafting.PointRecipes[index]].HasResult(type.ItemIndex, out resultAmount))
        {
          InventoryHover.AddMadeBy(menu, BlockTypes.BuiltinBlocks.Types.merchanthub);
          break;
        }
      }
      foreach (KeyValuePair<ushort, Welremex.Collections.SortedSet<RecipeKey>> npcLimitRecipe in Crafting.NPCLimitRecipes)
      {
        Welremex.Collections.SortedSet<RecipeKey> npcRecipeKeys = npcLimitRecipe.Value;
        for (int index = 0; index < npcRecipeKeys.Count; ++index)
        {
          int resultAmount;
          if (Crafting.All[npcRecipeKeys[index]].HasResult(type.ItemIndex, out resultAmount))
          {
            ushort npcid = npcLimitRecipe.Key;
            foreach (KeyValuePair<ushort, ushort> keyValuePair in ToolActionManager.BlockIDToNPCIDLimitsMapping)
            {
              if (keyValuePair.Value == npcid)
              {
                ItemTypes.ItemType npcBlockType = ItemTypes.GetType(keyValuePair.Key);
                // A block without an icon is not shown. The breaks here and below leave this NPC
                // group, and the scan moves on to the next one.
                if (npcBlockType.Icon.value == 0)
                {
                  break;
                }
                InventoryHover.AddMadeBy(menu, npcBlockType);
                return;
              }
            }
            break;
          }
        }
      }
    }

    /// <summary>
    /// Shows the single origin of one recipe, checked in this order: player recipe, point recipe at
    /// the merchant hub, then the NPC group whose recipe set contains the key. An NPC group adds a
    /// made-by row only when the block mapped to it has a non-zero icon.
    /// </summary>
    private static void AddCraftingLocation(NetworkUI.NetworkMenu menu, Crafting.Recipe recipe)
    {
      menu.Items.Add(new Line(Color.white, 2, -1, 0f, 4f, 4f));
      if (Crafting.PlayerRecipes.Contains(recipe.Key))
      {
        menu.Items.Add(InventoryHover.GetLabelItem("popup.inventory.science.recipeunlockoriginplayer"));
        menu.Items.Add(new EmptySpace(5));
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
              if (keyValuePair.Value == npcid)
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

    /// <summary>
    /// Adds a row with the producing block's icon and a sentence naming that block through the
    /// job-origin translation's placeholder.
    /// </summary>
    private static void AddMadeBy(NetworkUI.NetworkMenu menu, ItemTypes.ItemType type)
    {
      string key = "popup.inventory.science.recipeunlockoriginjob";
      string translation = Locale.GetTranslation(key);
      string translationFormat = string.Format(translation, Locale.GetTypeTranslation(type));
      menu.Items.Add(new HorizontalRow(new List<(IItem, int)>()
      {
        (new ItemIcon(type.ItemIndex, 40), 48),
        (new NetworkUI.Items.Label(new LabelData(translationFormat, ELabelAlignment.Default, 15, LabelData.ELocalizationType.Sentence), 44), 188)
      }, -1, 0f, 0f, 4f));
      menu.Items.Add(new EmptySpace(5));
    }

    /// <summary>
    /// Tooltip for a recipe unlocked by science, followed by where it is crafted. A player recipe
    /// counts inventory plus stockpile and hides the crafting time. Any other recipe counts only
    /// the stockpile and shows the untooled time. OnNewTooltip runs before SetRecipeShared checks
    /// WillShow, so the version advances even when null is returned.
    /// </summary>
    public static int? SetScienceUnlockRecipe(Crafting.Recipe recipe)
    {
      InventoryHover.OnNewTooltip();
      var group = GameManager.WorldContext.GetActiveGroup();
      Stockpile pile = group?.Stockpile;
      NetworkUI.NetworkMenu menu = !Crafting.PlayerRecipes.Contains(recipe.Key) ? InventoryHover.SetRecipeShared(recipe, item => (pile?.GetAmount(item.Type) ?? 0) >= item.Amount, true, new InventoryHover.ToolData?()) : InventoryHover.SetRecipeShared(recipe, item => Inventory.Contains(item.Type) + (pile?.GetAmount(item.Type) ?? 0) >= item.Amount, false, new InventoryHover.ToolData?());
      if (menu == null)
        return new int?();
      InventoryHover.AddCraftingLocation(menu, recipe);
      InventoryHover.activeHoverType = ETooltipHoverType.ScienceUnlock;
      InventoryHover.activeHoverString = recipe.Name;
      InventoryHover.ApplyMenu(menu, true);
      InventoryHover.Instance.Update();
      return new int?(InventoryHover.Version);
    }

    /// <summary>
    /// Tooltip for a recipe the player crafts. Availability counts the player's inventory plus the
    /// active group's stockpile, and no crafting time is shown.
    /// </summary>
    public static int? SetPlayerRecipe(Crafting.Recipe recipe)
    {
      InventoryHover.OnNewTooltip();
      var group = GameManager.WorldContext.GetActiveGroup();
      Stockpile pile = group?.Stockpile;
      NetworkUI.NetworkMenu menu = InventoryHover.SetRecipeShared(recipe, item => Inventory.Contains(item.Type) + (pile?.GetAmount(item.Type) ?? 0) >= item.Amount, false, new InventoryHover.ToolData?());
      if (menu == null)
        return new int?();
      InventoryHover.activeHoverType = ETooltipHoverType.PlayerRecipe;
      InventoryHover.activeHoverString = recipe.Name;
      InventoryHover.ApplyMenu(menu, true);
      InventoryHover.Instance.Update();
      return new int?(InventoryHover.Version);
    }

    /// <summary>
    /// Tooltip for an NPC recipe. Availability counts only the stockpile, and when a tool is given
    /// the crafting time is scaled by that tool's speed.
    /// </summary>
    public static int? SetRecipeWithLimit(Crafting.Recipe recipe, InventoryHover.ToolData? tool)
    {
      InventoryHover.OnNewTooltip();
      var group = GameManager.WorldContext.GetActiveGroup();
      Stockpile pile = group?.Stockpile;
      NetworkUI.NetworkMenu menu = InventoryHover.SetRecipeShared(recipe, item => (pile?.GetAmount(item.Type) ?? 0) >= item.Amount, true, tool);
      if (menu == null)
        return new int?();
      InventoryHover.activeHoverType = ETooltipHoverType.NPCRecipe;
      InventoryHover.activeHoverString = recipe.Name;
      InventoryHover.ApplyMenu(menu, true);
      InventoryHover.Instance.Update();
      return new int?(InventoryHover.Version);
    }

    /// <summary>
    /// Formats a drop as its translated name, then the amount if above 1, then the chance as a
    /// rounded percentage if not exactly 1. For example, amount 3 with chance 0.25 gives "Name (3)
    /// (25%)", while amount 1 with chance 1 gives just "Name".
    /// </summary>
    private static string GetResultsText(ItemTypes.ItemTypeDrops item)
    {
      string typeTranslation = Locale.GetTypeTranslation(item.Type);
      if (item.Amount <= 1)
        return item.chance != 1.0 ? $"{typeTranslation} ({Mathf.RoundToInt(100f * item.chance)}%)" : typeTranslation;
      return item.chance != 1.0 ? $"{typeTranslation} ({item.Amount}) ({Mathf.RoundToInt(100f * item.chance)}%)" : $"{typeTranslation} ({item.Amount})";
    }

    /// <summary>
    /// Adds the full description of an item type: name, usage, food and fertility traits, then one
    /// block per behaviour it declares, reading numbers from that behaviour's JSON with defaults.
    /// Threat statue and trap data are also looked up on the type's X+ rotated variant when the
    /// type itself lacks them, so rotatable blocks still show those details.
    /// </summary>
    private static void AddItemTypeMenu(ItemTypes.ItemType itemType, List<IItem> items)
    {
      bool TryAddThreatStatue(ItemTypes.ItemType type)
      {
        JObject json;
        if (type.HasBehaviour("threatstatue", out json))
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
        // Only the trap part marked "empty" carries the trapConfig used here.
        if (type.HasBehaviour("trap", out json) && json.GetAsOrDefault("trapPart", "") == "empty")
        {
          InventoryHover.TrapToolTipFormat trapConfig = JSONHelper.ToObject<InventoryHover.TrapToolTipFormat>(json["trapConfig"]);
          items.Add(InventoryHover.GetLabelItem("tooltip.trap-general"));
          if (trapConfig.damage > 0.0)
            items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.trap-damage", trapConfig.damage), localizationType: LabelData.ELocalizationType.None));
          if (trapConfig.hitSpeedMultiplier.HasValue)
            items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.trap-slows", trapConfig.hitSpeedMultiplier), localizationType: LabelData.ELocalizationType.None));
          if (trapConfig.freezeTime.HasValue)
            items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.trap-freezes", trapConfig.freezeTime), localizationType: LabelData.ELocalizationType.None));
          if (trapConfig.rangeExplosive > 0.0)
            items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.trap-explosive-range", trapConfig.rangeExplosive), localizationType: LabelData.ELocalizationType.None));
          if (trapConfig.explosiveFriendlyFire)
            items.Add(InventoryHover.GetLabelItem("tooltip.trap-friendly-fire"));
          // A reload time only matters when the trap holds more than one shot, so the cooldown
          // line appears only when ammoMax exceeds 1.
          if (trapConfig.ammoMax > 1)
            items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.trap-cooldown", trapConfig.reload), localizationType: LabelData.ELocalizationType.None));
          if (trapConfig.range > 0.0)
            items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.trap-range", trapConfig.range), localizationType: LabelData.ELocalizationType.None));
          items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.trap-ammo", trapConfig.ammoMax, Locale.GetTypeTranslation(ItemTypes.GetType(trapConfig.ammoType))), localizationType: LabelData.ELocalizationType.None));
          if (trapConfig.filter != InventoryHover.ETrapFilter.Any)
            items.Add(InventoryHover.GetLabelItem(trapConfig.filter == InventoryHover.ETrapFilter.Unslowed ? "tooltip.trap-filter-unslowed" : (trapConfig.filter == InventoryHover.ETrapFilter.Atleast1000hp ? "tooltip.trap-filter-1000hp" : "")));
          // Picks the style text from the enum. Every value from SidewaysXP through SidewaysZN
          // shares the "front" key, so the declaration order of ETrapStyle matters here.
          items.Add(InventoryHover.GetLabelItem(trapConfig.style == InventoryHover.ETrapStyle.Up ? "tooltip.trap-style-up" : (trapConfig.style == InventoryHover.ETrapStyle.Down ? "tooltip.trap-style-down" : (trapConfig.style >= InventoryHover.ETrapStyle.SidewaysXP && trapConfig.style <= InventoryHover.ETrapStyle.SidewaysZN ? "tooltip.trap-style-front" : ""))));
          return true;
        }
        return false;
      }

      items.Add(InventoryHover.GetLabelItem(Locale.GetTypeTranslation(itemType), 18, LabelData.ELocalizationType.None));
      string text;
      if (Locale.TryGetTypeUse(itemType, out text))
        items.Add(InventoryHover.GetLabelItem(text, localizationType: LabelData.ELocalizationType.None));
      if (itemType.ColonyPointsMeal > 0)
        items.Add(InventoryHover.GetLabelItem("tooltip.is-edible"));
      if (itemType.SanctifiedPointsMeal > 0)
        items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.is-sanctified", itemType.SanctifiedPointsMeal), localizationType: LabelData.ELocalizationType.None));
      // The requirement and the provided fertility below each show only the first matching flag.
      // The checks run in different orders: Normal, Fen, Heath for requirements, and Fen, Heath,
      // Normal for what the block provides.
      if (itemType.RequiredFertilityBelow != ItemTypes.EFertileState.None)
      {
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
      JObject pointStorageJson;
      if (itemType.HasBehaviour("pointstorage", out pointStorageJson))
      {
        items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.lockbox-points", pointStorageJson.GetAsOrDefault("points", 0)), localizationType: LabelData.ELocalizationType.None));
        items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.lockbox-threat", pointStorageJson.GetAsOrDefault("threat", 0)), localizationType: LabelData.ELocalizationType.None));
      }
      JObject sanctifiedStorageJson;
      if (itemType.HasBehaviour("sanctifiedpointstorage", out sanctifiedStorageJson))
      {
        items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.sanctifiedlockbox-points", sanctifiedStorageJson.GetAsOrDefault("points", 0)), localizationType: LabelData.ELocalizationType.None));
        // Sanctified and failsafe storage always show points, but show threat only when it is
        // non-zero. Plain point storage shows threat even when it is 0.
        int threat = sanctifiedStorageJson.GetAsOrDefault("threat", 0);
        if (threat != 0)
          items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.sanctifiedlockbox-threat", threat), localizationType: LabelData.ELocalizationType.None));
      }
      JObject failsafeJson;
      if (itemType.HasBehaviour("failsafe", out failsafeJson))
      {
        items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.failsafe-points", failsafeJson.GetAsOrDefault("points", 0)), localizationType: LabelData.ELocalizationType.None));
        int threat = failsafeJson.GetAsOrDefault("threat", 0);
        if (threat != 0)
          items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.failsafe-threat", threat), localizationType: LabelData.ELocalizationType.None));
      }
      if (!TryAddThreatStatue(itemType) && itemType.RotatedXPlus != null)
        TryAddThreatStatue(ItemTypes.GetType(itemType.RotatedXPlus));
      JObject toolJson;
      if (itemType.HasBehaviour("tool", out toolJson))
      {
        items.Add(InventoryHover.GetLabelItem("tooltip.tool-general"));
        // The multiplier defaults to 1 and durability to 0 when the tool JSON omits them. The
        // always-usable line appears only when requiresItem is explicitly false.
        items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.tool-multiplier", toolJson.GetAsOrDefault("craftingspeed", 1f)), localizationType: LabelData.ELocalizationType.None));
        items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.tool-durability", toolJson.GetAsOrDefault("durability", 0.0f)), localizationType: LabelData.ELocalizationType.None));
        if (!toolJson.GetAsOrDefault("requiresItem", true))
          items.Add(InventoryHover.GetLabelItem("tooltip.tool-always-usable"));
      }
      if (itemType.HasBehaviour("crate"))
        items.Add(InventoryHover.GetLabelItem("tooltip.crate"));
      JObject craftingBlockJson;
      if (itemType.HasBehaviour("craftingblock", out craftingBlockJson))
        items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.craftingblock", Locale.GetTranslation("npcs." + craftingBlockJson.Value<string>("npcType"))), localizationType: LabelData.ELocalizationType.None));
      if (itemType.HasBehaviour("pointtrader"))
        items.Add(InventoryHover.GetLabelItem("tooltip.pointtrader"));
      if (itemType.HasBehaviour("npcshop"))
        items.Add(InventoryHover.GetLabelItem("tooltip.npcshop"));
      JObject paintableJson;
      if (itemType.HasBehaviour("hint_paintable", out paintableJson))
        InventoryHover.GetPaintableData(items, paintableJson);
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
      JObject guardJson;
      if (itemType.HasBehaviour("guard", out guardJson))
      {
        items.Add(InventoryHover.GetLabelItem("tooltip.guard-general"));
        InventoryHover.GuardToolTipFormat guardConfig = JSONHelper.ToObject<InventoryHover.GuardToolTipFormat>(guardJson);
        // Only the first shoot requirement is named as ammo. An absent or empty array skips the
        // line.
        if ((guardConfig.shootRequirements?.Length ?? 0) > 0)
          items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.guard-ammo", Locale.GetTypeTranslation(guardConfig.shootRequirements[0].Resolve().Type)), localizationType: LabelData.ELocalizationType.None));
        if (guardConfig.damage > 0.0)
          items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.guard-damage", guardConfig.damage), localizationType: LabelData.ELocalizationType.None));
        InventoryHover.GuardToolTipFormat.DamageTick? damageTicks = guardConfig.damageTicks;
        if (damageTicks.HasValue)
        {
          InventoryHover.GuardToolTipFormat.DamageTick damageTick = damageTicks.Value;
          // A damage-over-time effect is shown as total damage and total duration. For example,
          // damage 2 over 5 ticks with a 0.5 delay shows 10 damage over 2.5.
          items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.guard-damage-ticks", damageTick.damage * damageTick.ticks, damageTick.tickDelay * damageTick.ticks), localizationType: LabelData.ELocalizationType.None));
        }
        if (guardConfig.damageRadius.HasValue)
          items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.guard-aoe", guardConfig.damageRadius), localizationType: LabelData.ELocalizationType.None));
        items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.guard-cooldown", guardConfig.cooldownShot), localizationType: LabelData.ELocalizationType.None));
        items.Add(InventoryHover.GetLabelItem(Locale.GetTranslationFormat("tooltip.guard-range", guardConfig.range), localizationType: LabelData.ELocalizationType.None));
        items.Add(InventoryHover.GetLabelItem(guardConfig.sleepType == InventoryHover.GuardToolTipFormat.ESleepType.Day ? "tooltip.guard-sleeptype-day" : "tooltip.guard-sleeptype-night"));
      }
      // The trap section is added last, and the rotated variant is tried only if the type itself
      // has no trap data.
      if (TryAddTrapTooltip(itemType) || itemType.RotatedXPlus == null)
        return;
      TryAddTrapTooltip(ItemTypes.GetType(itemType.RotatedXPlus));
    }

    /// <summary>
    /// Joins the translated names of the paint target types listed under "types" into one line,
    /// prefixed once by the paintable caption. Ids that do not resolve are skipped. If none
    /// resolve, no line is added.
    /// </summary>
    private static void GetPaintableData(List<IItem> items, JObject paintableData)
    {
      string[] typeIds = paintableData["types"].ToObject<string[]>();
      StringBuilder stringBuilder = new StringBuilder();
      foreach (string id in typeIds)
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

    /// <summary>
    /// Adds an available-amount row from the colony group's stockpile. It adds nothing when the
    /// colony has no group or stockpile. With redIfMissing, a count of 0 is wrapped in a red
    /// rich-text color tag.
    /// </summary>
    private static void AddAmountText(
      ushort index,
      List<IItem> items,
      Colony colony,
      bool redIfMissing)
    {
      Stockpile stockpile = colony.ColonyGroup?.Stockpile;
      if (stockpile == null)
        return;
      int amount = stockpile.GetAmount(index);
      string text;
      if (amount == 0 & redIfMissing)
        text = $"<color=#ff2323>{amount}</color>";
      else
        text = amount.ToString();
      InventoryHover.AddTableEntry(items, "popup.inventory.availableamount2", text);
    }

    /// <summary>
    /// Label whose text is shown as given, with no localisation pass.
    /// </summary>
    private static NetworkUI.Items.Label MakeLabelAlreadyLocalized(string text)
    {
      return new NetworkUI.Items.Label(new LabelData(text, ELabelAlignment.Default, 15, LabelData.ELocalizationType.None), -1, 0f, 0f);
    }

    /// <summary>
    /// Two-column row: the translated key in a 180-wide column and the value in bold in a 46-wide
    /// column.
    /// </summary>
    private static void AddTableEntry(List<IItem> items, string textLocaleKey, string val)
    {
      items.Add(new HorizontalRow(new List<(IItem, int)>()
      {
        (new NetworkUI.Items.Label(new LabelData(Locale.GetTranslation(textLocaleKey), ELabelAlignment.Default, 15, LabelData.ELocalizationType.None), -1, 0f, 0f), 180),
        (new NetworkUI.Items.Label(new LabelData("<b>" + val + "</b>", ELabelAlignment.Default, 15, LabelData.ELocalizationType.None), -1, 0f, 0f), 46)
      }, -1, 0f, 0f, 4f));
    }

    /// <summary>
    /// Item tooltip for a crafting tool that also shows its remaining life. It returns null without
    /// an active colony. Stock is shown only when the tool requires an item. Durability from JSON
    /// is in seconds, default 100, and is converted to milliseconds. For example, 30000 ms left of
    /// a 60-second tool gives 0.5, which P0 renders as 50 %, with 30 seconds left.
    /// </summary>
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
        if (json.GetAsOrDefault("requiresItem", true))
          InventoryHover.AddAmountText(itemType.ItemIndex, menu.Items, activeColony, true);
        if (durabilityMS.HasValue)
        {
          float durabilityTotalMS = json.GetAsOrDefault("durability", 100f) * 1000f;
          float fractionLeft = durabilityMS.Value / durabilityTotalMS;
          InventoryHover.AddTableEntry(menu.Items, Locale.GetTranslation("tooltip.tool-percentage-left"), string.Format("{0:P0}", fractionLeft));
          InventoryHover.AddTableEntry(menu.Items, Locale.GetTranslation("tooltip.tool-seconds-left"), string.Format("{0}", Mathf.RoundToInt(durabilityMS.Value / 1000f)));
        }
      }
      menu.Items.Add(new EmptySpace(5));
      InventoryHover.activeHoverType = ETooltipHoverType.Item;
      InventoryHover.activeHoverItem = itemType.ItemIndex;
      InventoryHover.activeHoverString = null;
      InventoryHover.ApplyMenu(menu, true);
      InventoryHover.Instance.Update();
      return new int?(InventoryHover.Version);
    }

    /// <summary>
    /// Item tooltip; the stockpile amount is added, in red at zero, only for origins in the enum
    /// range from ResearchRequirement to MerchantUI. That range covers every value except
    /// InventoryStockpile, which already shows the count itself.
    /// </summary>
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
      if (activeColony != null && origin >= InventoryHover.EItemHoverOriginType.ResearchRequirement && origin <= InventoryHover.EItemHoverOriginType.MerchantUI)
        InventoryHover.AddAmountText(itemType.ItemIndex, menu.Items, activeColony, true);
      menu.Items.Add(new EmptySpace(5));
      InventoryHover.activeHoverType = ETooltipHoverType.Item;
      InventoryHover.activeHoverItem = itemType.ItemIndex;
      InventoryHover.activeHoverString = null;
      InventoryHover.ApplyMenu(menu, true);
      InventoryHover.Instance.Update();
      return new int?(InventoryHover.Version);
    }

    /// <summary>
    /// Takes the server's reply. Replies whose version no longer matches the current tooltip are
    /// dropped. A match replaces the menu without sending again, and the default
    /// showBeforeServerResponse re-enables the canvas that SimpleIdHover hid.
    /// </summary>
    public static void SetServerAugmented(string identifier, ByteReader packet)
    {
      NetworkUI.NetworkMenu menu = NetworkUI.NetworkMenu.Deserialize(identifier, packet);
      if (menu.Version != InventoryHover.Version)
        return;
      InventoryHover.ApplyMenu(menu, false);
    }

    /// <summary>
    /// Spawns a menu into the tooltip and records its height for positioning. Only when
    /// sendToServer is set does it arm SendHover: it clears the sent flag, stores the delay, and
    /// stamps the activation time. Without it, the flag left by OnNewTooltip keeps the menu local.
    /// </summary>
    public static void ApplyMenu(
      NetworkUI.NetworkMenu menu,
      bool sendToServer,
      double delayTillSend = DELAY_TILL_SEND_DEFAULT,
      bool showBeforeServerResponse = true)
    {
      RectTransform rectTransform = InventoryHover.Instance.GetComponent<RectTransform>();
      if (InventoryHover.Instance.ParentCanvas == null)
        InventoryHover.Instance.ParentCanvas = InventoryHover.Instance.GetComponentInParent<Canvas>();
      // Hides or shows the whole canvas; it stays hidden until a later ApplyMenu enables it.
      InventoryHover.Instance.ParentCanvas.enabled = showBeforeServerResponse;
      // Old item objects must go before Spawn adds new children under the same transform.
      InventoryHover.Instance.ClearChildren();
      InventoryHover.Instance.activeMenu = menu;
      float height;
      menu.Spawn(rectTransform, out height);
      // Adds 6 and then 20 to the spawned content height. For example, content 200 high gives 226.
      InventoryHover.Instance.tooltipHeight = height + 6f + 20f;
      if (!sendToServer)
        return;
      InventoryHover.Instance.delayTillSend = delayTillSend;
      InventoryHover.Instance.didSendtoServer = false;
      InventoryHover.Instance.timeActivated = Welremex.Time.SecondsSinceStartDoubleThisFrame;
    }

    /// <summary>
    /// Shows caller-built items without contacting the server.
    /// </summary>
    public static int? SetLocalOnly(List<IItem> items)
    {
      if (!InventoryHover.WillShow())
        return new int?();
      InventoryHover.OnNewTooltip();
      InventoryHover.Instance.gameObject.SetActive(true);
      NetworkUI.NetworkMenu menu = InventoryHover.GetMenu();
      menu.Items.AddRange(items);
      InventoryHover.ApplyMenu(menu, false);
      InventoryHover.Instance.Update();
      return new int?(InventoryHover.Version);
    }

    /// <summary>
    /// Shows up to three local text lines. Empty arguments are skipped.
    /// </summary>
    public static int? SetLocalOnly(string a, string b = null, string c = null)
    {
      return InventoryHover.WillShow() ? new int?(InventoryHover.Set_Internal(a, b, c, false)) : new int?();
    }

    /// <summary>
    /// Shared text tooltip builder. a becomes an 18-point title, and b and c become body lines. A
    /// trailing spacer is added only when at least one line exists, so an all-empty call spawns an
    /// empty menu.
    /// </summary>
    private static int Set_Internal(
      string a,
      string b = null,
      string c = null,
      bool sendToServer = true,
      double delayTillSend = DELAY_TILL_SEND_DEFAULT,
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
      if (menu.Items.Count > 0)
        menu.Items.Add(new EmptySpace(5));
      InventoryHover.ApplyMenu(menu, sendToServer, delayTillSend, showBeforeServerResponse);
      InventoryHover.Instance.Update();
      return InventoryHover.Version;
    }

    /// <summary>
    /// Larger fonts get 3 units of vertical padding. Sentence localisation is the default, so text
    /// passed here is treated as a key unless the caller says otherwise.
    /// </summary>
    public static IItem GetLabelItem(
      string text,
      int fontSize = 15,
      LabelData.ELocalizationType localizationType = LabelData.ELocalizationType.Sentence)
    {
      float padY = fontSize > 15 ? 3f : 0.0f;
      return new NetworkUI.Items.Label(new LabelData(text, ELabelAlignment.Default, fontSize, localizationType), -1, padY, 0f);
    }

    /// <summary>
    /// Fresh, empty menu stamped with the current version, so a server reply built from it can be
    /// matched in SetServerAugmented.
    /// </summary>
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

    /// <summary>
    /// A tooltip is refused when no instance is registered, or while an item is being dragged with
    /// the inventory popup open on its first tab.
    /// </summary>
    public static bool WillShow()
    {
      if (InventoryHover.Instance == null)
        return false;
      if (GameManager.WorldContext.InventoryDraggedItem.Amount > 0)
      {
        InventoryMenu popup = InGameMenu.Instance.GetPopup<InventoryMenu>();
        if (popup != null && popup.ActiveTabIndex == 0)
          return false;
      }
      return true;
    }

    /// <summary>
    /// Hides the tooltip. Given a version, it hides only if that version is still current, so a
    /// caller cannot hide a newer tooltip someone else opened.
    /// </summary>
    public static void ResetHover(int? versionHovered = null)
    {
      if (versionHovered.HasValue && versionHovered.Value != InventoryHover.Version)
        return;
      if (InventoryHover.Instance == null)
      {
        Log.WriteWarning("InventoryHover.Instance not set.");
      }
      else
      {
        InventoryHover.Instance.gameObject.SetActive(false);
      }
    }

    /// <summary>
    /// Must run before any static setter is used. It also starts the tooltip hidden.
    /// </summary>
    public void RegisterInstance()
    {
      InventoryHover.Instance = this;
      this.gameObject.SetActive(false);
    }

    /// <summary>
    /// Removes every spawned child except the one named "Background". It walks from the last index
    /// down, because DestroyImmediate removes a child at once and shifts the later indices.
    /// </summary>
    private void ClearChildren()
    {
      RectTransform rectTransform = InventoryHover.Instance.GetComponent<RectTransform>();
      for (int childCount = rectTransform.transform.childCount; childCount > 0; --childCount)
      {
        GameObject child = rectTransform.GetChild(childCount - 1).gameObject;
        if (child.name != "Background")
          UnityEngine.Object.DestroyImmediate(child);
      }
    }

    /// <summary>
    /// Unity runs this each frame while the object is active, and the setters also call it
    /// directly. It hides the tooltip when the window loses focus or WillShow refuses. Otherwise it
    /// lets SendHover fire when due and places the tooltip below-right of the mouse, or beside the
    /// selected UI element for other controls, clamped to the screen.
    /// </summary>
    private void Update()
    {
      if (!Application.isFocused)
      {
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
        float targetX;
        float targetY;
        if (InputBehaviour.Control == InputBehaviour.EActiveControl.KeyboardMouse)
        {
          Vector2 mousePosition = InputBehaviour.GetMousePosition();
          targetX = mousePosition.x + MOUSE_OFFSET_X;
          targetY = mousePosition.y - MOUSE_OFFSET_Y;
        }
        else
        {
          // For non-mouse control, the anchor is the selected element's right edge and bottom
          // edge, inset by 5. Nothing moves when nothing is selected or the selection has no
          // RectTransform.
          GameObject currentSelectedGameObject = EventSystem.current.currentSelectedGameObject;
          if (currentSelectedGameObject == null)
            return;
          RectTransform selectedRect = currentSelectedGameObject.GetComponent<RectTransform>();
          if (selectedRect == null)
            return;
          Rect rect = selectedRect.rect;
          Vector2 worldMin = selectedRect.TransformPoint((Vector3) rect.min);
          Vector2 worldMax = selectedRect.TransformPoint((Vector3) rect.max);
          targetX = worldMax.x - 5f;
          targetY = worldMin.y + 5f;
        }
        float screenWidth = Screen.width;
        float screenHeight = Screen.height;
        // Height is scaled by the UI scaling percent, so it is treated as a fraction. For example,
        // a height of 226 at 100 percent gives a minimum Y of 246, and Y is clamped between that
        // and 20 below the screen top.
        float minY = this.tooltipHeight * (SavedVariables.Get.UIScalingResolved * 0.01f) + MARGIN_Y;
        float maxY = screenHeight - MARGIN_Y;
        float y = Mathf.Clamp(targetY, minY, maxY);
        // X is only capped on the right. For example, on a 1920-wide screen it cannot exceed 1920
        // - 270 - 20 = 1630.
        float x = Mathf.Min(screenWidth - this.tooltipWidth - MARGIN_X, targetX);
        this.transform.position = new Vector3(x, y);
      }
    }

    /// <summary>
    /// Sends the current menu and hover identifiers once per tooltip, after delayTillSend seconds.
    /// For example, a tooltip applied at 10.0 with the 0.4 default goes out on the first frame at
    /// or after 10.4. The flag is set before sending, so a repeated Update in the same frame cannot
    /// send twice.
    /// </summary>
    public void SendHover()
    {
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

    /// <summary>
    /// Declaration order matters: SetItemType tests a numeric range from ResearchRequirement to
    /// MerchantUI.
    /// </summary>
    public enum EItemHoverOriginType : byte
    {
      InventoryStockpile,
      ResearchRequirement,
      CraftingLimits,
      HappinessMenu,
      NetworkUI,
      MerchantUI,
    }

    /// <summary>
    /// Tool identity plus the crafting speed read from its "tool" behaviour JSON. SetRecipeShared
    /// divides recipe cooldowns by that speed.
    /// </summary>
    public struct ToolData
    {
      public ItemTypes.ItemType Item;
      public float CraftingSpeed;

      public ToolData(ItemTypes.ItemType tool)
      {
        tool.HasBehaviour("tool", out JObject json);
        this.CraftingSpeed = json.Value<float>("craftingspeed");
        this.Item = tool;
      }
    }

    /// <summary>
    /// Trap target filter. Any adds no line to the tooltip.
    /// </summary>
    public enum ETrapFilter : ushort
    {
      Any,
      Unslowed,
      Atleast1000hp,
    }

    /// <summary>
    /// Trap facing. The four sideways values must stay together between SidewaysXP and SidewaysZN
    /// for the style range check in AddItemTypeMenu.
    /// </summary>
    public enum ETrapStyle : ushort
    {
      Up,
      Down,
      SidewaysXP,
      SidewaysXN,
      SidewaysZP,
      SidewaysZN,
    }

    /// <summary>
    /// Shape the guard behaviour JSON is converted into. Nullable members let AddItemTypeMenu skip
    /// lines for settings the JSON omits.
    /// </summary>
    private struct GuardToolTipFormat
    {
      public InventoryHover.GuardToolTipFormat.DamageTick? damageTicks;
      public float? damageRadius;
      public float cooldownShot;
      public float damage;
      public float range;
      public InventoryItemUnresolved[] shootRequirements;
      public InventoryHover.GuardToolTipFormat.ESleepType sleepType;

      /// <summary>
      /// One damage-over-time effect. The tooltip multiplies damage and tickDelay by ticks to show
      /// totals.
      /// </summary>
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

    /// <summary>
    /// Shape of the trapConfig JSON object. A zero damage, range or explosive range, or a null
    /// freeze or slow, means the matching line is not shown.
    /// </summary>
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
