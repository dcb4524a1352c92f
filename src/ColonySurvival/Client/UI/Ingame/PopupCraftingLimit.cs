/*
 * Lets the player view and edit a job's per-recipe crafting limits and priorities, plus its tool
 * status, from settings the server sends back. A static SetDesiredData overload clears the cached
 * reply and sends a request. ReceiveGroupID parses a reply into the static RequestResults and
 * raises ShouldUpdateUI, and Update then fills the menus, the config buttons, the tools sub-menu
 * and the recipe rows once per reply. Edits from rows or buttons go straight to the server through
 * the Send methods, which also patch the cached groups so a later redraw shows them. Row objects
 * move between ActiveItems and InactiveItems instead of being destroyed.
 */
namespace ColonySurvival.Client.UI.Ingame
{
    using System;
    using System.Collections.Generic;
    using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
    using Shared.Networking;
    using static Crafting;
    using global::Client.NPCs;
    using Welremex;
    using Welremex.Collections;
    using Welremex.UI;
    using Welremex.UI.Localization;
    using UnityEngine;
    using UnityEngine.UI;
    using Vector3Int = Welremex.Vector3Int;

    public class PopupCraftingLimit : Popup
    {
        /// <summary>
        /// Static so the reply handler can raise it without an instance. Update clears it after
        /// drawing, so edits made in the open popup are not overwritten until a new reply,
        /// SetDirty, a config switch or reopening sets it again.
        /// </summary>
        private static bool ShouldUpdateUI = true;
        /// <summary>
        /// Last parsed reply, null while a request is pending. SetCraftingConfigIndex, both Send
        /// methods, UpdateHeader and SetItemsFromCrafting read .Value unchecked and so need a reply
        /// present; ResetShownGroup and GetHoverToolData check first.
        /// </summary>
        private static ResultExistingSettingRequest? RequestResults;

        public PopupCraftingLimitToolsUI ToolsUISubMenu;
        public GameObject MenuAwaitingData;
        public GameObject MenuMain;
        public GameObject MenuWrongColony;

        public LocalizedText HeaderText;

        public GameObject ItemPrototype;
        public Transform ViewContentParent;
        public Scrollbar VerticalScrollBar;
        /// <summary>
        /// Enabled only while a reply is cached; Update sets this every frame.
        /// </summary>
        public Selectable[] SelectablesRequireChoice;

        /// <summary>
        /// One button per config group; only the one at CraftingConfigIndex gets the highlighted
        /// color.
        /// </summary>
        public Button[] CraftingConfigButtons;
        public Color CraftingButtonColorNormal;
        public Color CraftingButtonColorHighlighted;
        /// <summary>
        /// Sent after the job reference in every settings request.
        /// </summary>
        private const int GROUP_BUTTON_SIZE = 5;

        /// <summary>
        /// Rows currently shown, kept in display order once sorted.
        /// </summary>
        private readonly List<PopupCraftingLimitItem> ActiveItems = new List<PopupCraftingLimitItem>();
        /// <summary>
        /// Hidden rows waiting for reuse by GetItem.
        /// </summary>
        private readonly Stack<PopupCraftingLimitItem> InactiveItems = new Stack<PopupCraftingLimitItem>();

        /// <summary>
        /// Written as one byte ahead of the job reference, and read back from the reply, to say
        /// whether a block position or an area job index follows.
        /// </summary>
        private enum EClientGroupType : byte
        {
            Position,
            AreaJobIndex
        }

        /// <summary>
        /// Client copy of one job's settings reply. At most one of JobPosition and AreaJobIndex is
        /// set; both stay null when the reply has no config block, which also leaves
        /// CraftingConfigs null.
        /// </summary>
        public struct ResultExistingSettingRequest
        {
            public int OwnerColonyGroupID;
            public ushort NPCTypeID;
            public Vector3Int? JobPosition;
            public int? AreaJobIndex;

            /// <summary>
            /// Index into CraftingConfigs of the group being shown and edited.
            /// </summary>
            public ushort CraftingConfigIndex;
            public RecipeSettingsGroup[] CraftingConfigs;

            public bool HasToolUse;
            public float ToolUseMultiplier;
            public StructList<ushort> ToolTypesShown;
            public StructList<ushort> ToolTypesAllowed;
            public ushort ToolCurrentTypeIndex;
            public int ToolMillisecondsLeft;
        }

        /// <summary>
        /// Per-recipe overrides for one config group. A recipe missing from a dictionary, or a
        /// default struct whose dictionaries are null, falls back to the recipe's own defaults.
        /// </summary>
        public struct RecipeSettingsGroup
        {
            public Dictionary<RecipeKey, int> OverridePriorities;
            public Dictionary<RecipeKey, int> OverrideLimits;
            
            /// <summary>
            /// Reads two count-prefixed lists of recipe key and value, limits first and then
            /// priorities, so the order must match the sender. A repeated key keeps the last value
            /// read.
            /// </summary>
            public RecipeSettingsGroup(ByteReader reader)
            {
                int dictionaryCount = reader.ReadVariableInt();
                this.OverrideLimits = new Dictionary<RecipeKey, int>(dictionaryCount);
                for (int i = 0; i < dictionaryCount; i++)
                {
                    RecipeKey recipeKey = new RecipeKey(reader.ReadVariableUInt());
                    int limit = reader.ReadVariableInt();

                    this.OverrideLimits[recipeKey] = limit;
                }

                dictionaryCount = reader.ReadVariableInt();
                this.OverridePriorities = new Dictionary<RecipeKey, int>(dictionaryCount);
                for (int i = 0; i < dictionaryCount; i++)
                {
                    RecipeKey recipeKey = new RecipeKey(reader.ReadVariableUInt());
                    int priority = reader.ReadVariableInt();

                    this.OverridePriorities[recipeKey] = priority;
                }
            }

            /// <summary>
            /// Returns the override if present, otherwise recipe.DefaultPriority; an empty or null
            /// dictionary always yields the default.
            /// </summary>
            public int GetPriority(Recipe recipe)
            {
                if (this.OverridePriorities != null && this.OverridePriorities.TryGetValue(recipe.Key, out int priority))
                {
                    return priority;
                }

                return recipe.DefaultPriority;
            }

            public int GetLimit(Recipe recipe)
            {
                if (this.OverrideLimits != null && this.OverrideLimits.TryGetValue(recipe.Key, out int limit))
                {
                    return limit;
                }

                return recipe.DefaultResultLimit;
            }

            /// <summary>
            /// Creates the dictionary lazily so a default group can take edits. Because this
            /// mutates the struct, it only sticks when called on the array element itself, not on a
            /// copy.
            /// </summary>
            public void SetLimit(Recipe recipe, int limit)
            {
                if (this.OverrideLimits is null)
                {
                    this.OverrideLimits = new();
                }
                this.OverrideLimits[recipe.Key] = limit;
            }

            public void SetPriority(Recipe recipe, int priority)
            {
                if (this.OverridePriorities is null)
                {
                    this.OverridePriorities = new();
                }
                this.OverridePriorities[recipe.Key] = priority;
            }
        }

        /// <summary>
        /// Each opening starts in the waiting state with a blank header until Update sees a reply.
        /// </summary>
        private void OnEnable()
        {
            this.MenuAwaitingData.SetActive(true);
            this.MenuMain.SetActive(false);
            this.MenuWrongColony.SetActive(false);
            this.HeaderText.SetPhrase(null);
        }

        private void Update()
        {
            bool hasRequestData = RequestResults.HasValue;

            // update the ui if it requestd in the first place and has new data
            if (ShouldUpdateUI && hasRequestData)
            {
                if (this.MenuAwaitingData.activeSelf)
                {
                    this.MenuAwaitingData.SetActive(false);
                }

                ResultExistingSettingRequest requestResult = RequestResults.Value;
                // With no active colony the fallback int.MinValue makes the owner check fail, so
                // the wrong-colony menu shows. The recipe rows are filled in either case.
                int clientColonyGroupID = GameManager.WorldContext.ActiveColony?.ColonyGroupID.Value ?? int.MinValue;
                if (requestResult.OwnerColonyGroupID != clientColonyGroupID)
                {
                    this.MenuWrongColony.SetActive(true);
                }
                else
                {
                    this.MenuMain.SetActive(true);
                }

                // ColorBlock is a struct, so it is copied, changed and assigned back to take
                // effect on each button.
                int buttonIdx = requestResult.CraftingConfigIndex;
                for (int i = 0; i < this.CraftingConfigButtons.Length; i++)
                {
                    Color buttonColor = i == buttonIdx ? this.CraftingButtonColorHighlighted : this.CraftingButtonColorNormal;

                    ColorBlock colors = this.CraftingConfigButtons[i].colors;
                    colors.normalColor = buttonColor;
                    this.CraftingConfigButtons[i].colors = colors;
                }

                // Passed by ref only to avoid copying the struct; the sub-menu rebuilds its icons
                // from the tool fields.
                this.ToolsUISubMenu.SetTool(ref requestResult);

                UpdateHeader();
                SetItemsFromCrafting();

                // so we dont override changes made in the popup, as the response to apply changes is a new request
                ShouldUpdateUI = false;
            }

            // Runs every frame, not just on redraw, so the controls lock as soon as a new request
            // clears RequestResults.
            for (int i = 0; i < this.SelectablesRequireChoice.Length; i++)
            {
                this.SelectablesRequireChoice[i].interactable = hasRequestData;
            }
        }

        /// <summary>
        /// Clears any hover text set by a row or tool icon, then hides all rows into the pool.
        /// </summary>
        private void OnDisable()
        {
            InventoryHover.ResetHover();
            this.DisableAll();
        }

        private void UpdateHeader()
        {
            // The header comes from the NPC type's locale key, so a cached reply must exist.
            NPCType npcType = new NPCType(RequestResults.Value.NPCTypeID);
            NPCTypeNormalSettings setting = npcType.GetSettings<NPCTypeNormalSettings>();

            this.HeaderText.SetPhrase(setting.LocaleKey);
        }

        /// <summary>
        /// Asks the server to reset the current group for this owner and NPC type. No job position
        /// or area index is sent, and nothing changes locally here.
        /// </summary>
        public void ResetShownGroup()
        {
            if (!RequestResults.HasValue)
            {
                return;
            }

            using ByteBuilder builder = ByteBuilder.Get();

            builder.Write(ServerMessageType.ColonyBlockEntitySettingRequest);
            builder.Write((byte)ClientBlockEntitySetting.ResetTypes);

            ResultExistingSettingRequest responseData = RequestResults.Value;
            builder.WriteVariable(responseData.OwnerColonyGroupID);
            builder.WriteVariable(responseData.NPCTypeID);
            builder.WriteVariable(responseData.CraftingConfigIndex);

            ClientWrapper.Send(builder);
        }

        /// <summary>
        /// Each row sends its own limit message, and only when its value actually changes.
        /// </summary>
        public void SetAllZeroLimit()
        {
            for (int i = 0; i < this.ActiveItems.Count; i++)
            {
                this.ActiveItems[i].SetLimitCrafts(0);
            }
        }

        /// <summary>
        /// Restores each row's recipe defaults. The limit goes through SetLimitCrafts, which sends
        /// on change; the row's SetPriority only recolors, so the priority message is sent here
        /// when it reports a change.
        /// </summary>
        public void ResetAllLimits()
        {
            for (int i = 0; i < this.ActiveItems.Count; i++)
            {
                Recipe recipe = this.ActiveItems[i].Recipe;
                this.ActiveItems[i].SetLimitCrafts(recipe.DefaultResultLimit);

                if (this.ActiveItems[i].SetPriority(recipe.DefaultPriority))
                {
                    SendNewPriority(recipe, recipe.DefaultPriority);
                }
            }
        }

        /// <summary>
        /// Stores the new index back into RequestResults, since the local is a copy, then tells the
        /// server along with the job reference. Raising ShouldUpdateUI makes the next Update redraw
        /// the rows from the cached group at that index. Needs a cached reply.
        /// </summary>
        public void SetCraftingConfigIndex(int idx)
        {
            ResultExistingSettingRequest responseData = RequestResults.Value;
            responseData.CraftingConfigIndex = (ushort)idx;
            RequestResults = responseData;

            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(ServerMessageType.ColonyBlockEntitySettingRequest);
                builder.Write((byte)ClientBlockEntitySetting.ChangeType);

                builder.WriteVariable(responseData.OwnerColonyGroupID);
                builder.WriteVariable(responseData.NPCTypeID);
                builder.WriteVariable((ushort)idx);

                if (responseData.JobPosition.HasValue)
                {
                    builder.Write((byte)EClientGroupType.Position);
                    builder.Write(responseData.JobPosition.Value);
                }
                else if (responseData.AreaJobIndex.HasValue)
                {
                    builder.Write((byte)EClientGroupType.AreaJobIndex);
                    builder.WriteVariable(responseData.AreaJobIndex.Value);
                }

                ClientWrapper.Send(builder);
            }

            ShouldUpdateUI = true;
        }

        /// <summary>
        /// Tool shown in recipe hover text. Returns null when there is no reply, no tool use, or
        /// the current tool index is 0.
        /// </summary>
        public static InventoryHover.ToolData? GetHoverToolData()
        {
            if (!RequestResults.HasValue)
            {
                return null;
            }

            ResultExistingSettingRequest resultData = RequestResults.Value;
            if (!resultData.HasToolUse || resultData.ToolCurrentTypeIndex == 0)
            {
                return null;
            }

            return new InventoryHover.ToolData(ItemTypes.GetType(resultData.ToolCurrentTypeIndex));
        }

        /// <summary>
        /// Sends one recipe's limit for the current group and patches the cache. responseData is a
        /// struct copy, but CraftingConfigs is the same array as in RequestResults and SetLimit
        /// runs on the array element, so the cache sees the change. Needs a reply whose
        /// CraftingConfigs is not null.
        /// </summary>
        public static void SendNewLimit(Recipe recipe, int limit)
        {
            using ByteBuilder builder = ByteBuilder.Get();

            builder.Write(ServerMessageType.ColonyBlockEntitySettingRequest);
            builder.Write((byte)ClientBlockEntitySetting.CraftingLimits);

            ResultExistingSettingRequest responseData = RequestResults.Value;
            builder.WriteVariable(responseData.OwnerColonyGroupID);
            builder.WriteVariable(responseData.NPCTypeID);
            builder.WriteVariable(responseData.CraftingConfigIndex);

            responseData.CraftingConfigs[responseData.CraftingConfigIndex].SetLimit(recipe, limit);

            builder.WriteVariable(recipe.Key.Index);
            builder.WriteVariable(limit);

            ClientWrapper.Send(builder);
        }

        /// <summary>
        /// Works like SendNewLimit, but for priority, and patches the cached group in place the
        /// same way.
        /// </summary>
        public static void SendNewPriority(Recipe recipe, int priority)
        {
            using ByteBuilder builder = ByteBuilder.Get();

            builder.Write(ServerMessageType.ColonyBlockEntitySettingRequest);
            builder.Write((byte)ClientBlockEntitySetting.CraftingPriority);

            ResultExistingSettingRequest responseData = RequestResults.Value;
            builder.WriteVariable(responseData.OwnerColonyGroupID);
            builder.WriteVariable(responseData.NPCTypeID);
            builder.WriteVariable(responseData.CraftingConfigIndex);

            responseData.CraftingConfigs[responseData.CraftingConfigIndex].SetPriority(recipe, priority);

            builder.WriteVariable(recipe.Key.Index);
            builder.WriteVariable(priority);

            ClientWrapper.Send(builder);
        }

        /// <summary>
        /// Rebuilds the recipe rows for the NPC type. Rows are reused in order, extra rows come
        /// from GetItem and leftovers go back to the pool. The list is then sorted and copied into
        /// sibling order.
        /// </summary>
        private void SetItemsFromCrafting()
        {
            ResultExistingSettingRequest responseData = RequestResults.Value;
            // If the reply had no config groups, a default group is used, so every row shows the
            // recipe defaults.
            RecipeSettingsGroup selectedLimitGroup = responseData.CraftingConfigs != null ? responseData.CraftingConfigs[responseData.CraftingConfigIndex] : default;

            // If no recipes are listed for this NPC type, the loop is skipped and every existing
            // row is pooled.
            Welremex.Collections.SortedSet<RecipeKey> recipes = Crafting.NPCLimitRecipes.GetValueOrDefault(RequestResults.Value.NPCTypeID);

            int reusedIdx = 0;
            if (recipes != null)
            {
                for (int i = 0; i < recipes.Count; i++)
                {
                    RecipeKey recipeKey = recipes[i];
                    Recipe recipe = Crafting.All[recipeKey];

                    // Recipes that need research appear only once they are unlocked.
                    if (recipe.RequiredResearchCount != 0 && !Crafting.Unlocked.Contains(recipeKey))
                    {
                        continue;
                    }

                    int priority = selectedLimitGroup.GetPriority(recipe);
                    int limit = selectedLimitGroup.GetLimit(recipe);

                    // Example: with 5 active rows and 7 visible recipes, rows 0 to 4 are reused.
                    // On the sixth recipe reusedIdx is 5, not below Count, so it jumps to
                    // int.MaxValue and GetItem adds the rest; this also keeps the removal loop off
                    // them. With 3 recipes reusedIdx ends at 3, and rows 4 and 3 are pooled.
                    if (reusedIdx < this.ActiveItems.Count)
                    {
                        this.ActiveItems[reusedIdx++].SetGUI(recipe, limit, priority);
                    }
                    else
                    {
                        reusedIdx = int.MaxValue;
                        this.GetItem().SetGUI(recipe, limit, priority);
                    }
                }
            }

            for (int i = this.ActiveItems.Count - 1; i >= reusedIdx; i--)
            {
                PopupCraftingLimitItem item = this.ActiveItems[i];
                this.ActiveItems.RemoveAt(i);
                // A null here is a row whose object was destroyed; it is dropped instead of
                // pooled.
                if (item != null)
                {
                    item.gameObject.SetActive(false);
                    this.InactiveItems.Push(item);
                }
            }

            // dumb ui list management
            this.ActiveItems.Sort((a, b) =>
            {
                // Sorts by SortWeight, and by name when weights are equal.
                int weightCompared = a.Recipe.SortWeight.CompareTo(b.Recipe.SortWeight);

                if (weightCompared != 0)
                {
                    return weightCompared;
                }

                return a.Recipe.Name.CompareTo(b.Recipe.Name);
            });

            for (int i = 0; i < this.ActiveItems.Count; i++)
            {
                // Sibling order sets layout order, so the sorted list becomes the on-screen order.
                this.ActiveItems[i].transform.SetSiblingIndex(i);
            }
        }

        /// <summary>
        /// Takes the first live pooled row, skipping destroyed ones, or instantiates the prototype
        /// under the content parent. Either way the row is appended to ActiveItems, so callers must
        /// not add it again.
        /// </summary>
        private PopupCraftingLimitItem GetItem()
        {
            PopupCraftingLimitItem item = null;
            // Attempt to take inactive items
            while (this.InactiveItems.Count > 0)
            {
                PopupCraftingLimitItem candidate = this.InactiveItems.Pop();
                if (candidate != null)
                {
                    candidate.gameObject.SetActive(true);
                    item = candidate;
                    break;
                }
            }

            // If no inactive items, create one
            if (item == null)
            {
                GameObject itemGameObject = Instantiate(this.ItemPrototype, this.ViewContentParent);
                itemGameObject.SetActive(true);
                item = itemGameObject.GetComponent<PopupCraftingLimitItem>();
            }

            this.ActiveItems.Add(item);
            return item;
        }

        private void DisableAll()
        {
            // When this runs while the popup is still inactive, as in TrySetPopupState before
            // opening, the list scrolls back to the top.
            if (!this.gameObject.activeSelf)
            {
                this.VerticalScrollBar.value = 1;
            }

            while (this.ActiveItems.Count > 0)
            {
                PopupCraftingLimitItem last = this.ActiveItems[this.ActiveItems.Count - 1];
                this.ActiveItems.RemoveAt(this.ActiveItems.Count - 1);

                if (last != null)
                {
                    last.gameObject.SetActive(false);
                    this.InactiveItems.Push(last);
                }
            }
        }

        public override string GetPopupIdentifier()
        {
            return "CraftingLimits";
        }

        /// <summary>
        /// Always returns true, even when the state is unchanged. Closing only deactivates the
        /// object; OnDisable then clears hover text and pools the rows.
        /// </summary>
        public override bool TrySetPopupState(bool state)
        {
            // If active and no change in active state, return true
            if (this.gameObject.activeSelf == state)
            {
                return true;
            }

            // If state == true set scroll of scrollbar to 1, then disable and put everything into the inactive stack
            if (!this.gameObject.activeSelf)
            {
                // Opening clears the old list and runs Update once right after activating, so the
                // first visible frame already reflects any reply present.
                ShouldUpdateUI = true;
                this.DisableAll();
                this.gameObject.SetActive(state);
                Update();
            }
            else
            {
                this.gameObject.SetActive(state);
            }
            return true;
        }

        public void ClosePopup()
        {
            ManagementObject.ClosePopup(true);
        }

        /// <summary>
        /// Starts a request for a block job. Clearing the cache makes the popup wait and locks its
        /// controls. It then sends the owner, the NPC type, a Position tag, the position and
        /// GROUP_BUTTON_SIZE.
        /// </summary>
        public static void SetDesiredData(ushort npcType, Vector3Int jobPosition, int colonyGroupID)
        {
            RequestResults = null;

            using ByteBuilder data = ByteBuilder.Get();
            data.Write(ServerMessageType.ColonyBlockEntitySettingRequest);
            data.Write((byte)ClientBlockEntitySetting.RequestTypes);

            data.WriteVariable(colonyGroupID);
            data.WriteVariable(npcType);
            data.Write((byte)EClientGroupType.Position);
            data.Write(jobPosition);

            data.WriteVariable(GROUP_BUTTON_SIZE);
            ClientWrapper.Send(data);
        }

        /// <summary>
        /// Sends the same request for an area job, tagged AreaJobIndex and followed by the area
        /// index.
        /// </summary>
        public static void SetDesiredData(ushort npcType, int areaIndex, int colonyGroupID)
        {
            RequestResults = null;

            using ByteBuilder data = ByteBuilder.Get();
            data.Write(ServerMessageType.ColonyBlockEntitySettingRequest);
            data.Write((byte)ClientBlockEntitySetting.RequestTypes);
            data.WriteVariable(colonyGroupID);
            data.WriteVariable(npcType);

            data.Write((byte)EClientGroupType.AreaJobIndex);
            data.WriteVariable(areaIndex);

            data.WriteVariable(GROUP_BUTTON_SIZE);
            ClientWrapper.Send(data);
        }

        /// <summary>
        /// Parses a settings reply and replaces the whole cache. A leading flag gates the config
        /// block: group count, groups, selected index, owner, NPC type, reference tag and value.
        /// The tool block follows under its own flag. Reads must stay in this order to match the
        /// sender.
        /// </summary>
        public static void ReceiveGroupID(ByteReader data)
        {
            ResultExistingSettingRequest completeReset = new ResultExistingSettingRequest();
            if (data.ReadBool())
            {
                completeReset.CraftingConfigs = new RecipeSettingsGroup[data.ReadVariableInt()];
                for (int i = 0; i < completeReset.CraftingConfigs.Length; i++)
                {
                    completeReset.CraftingConfigs[i] = new RecipeSettingsGroup(data);
                }

                // Clamps the index into the array; for example, an index of 7 with 5 groups
                // becomes 4.
                completeReset.CraftingConfigIndex = (ushort)Mathf.Clamp(data.ReadVariableUShort(), 0, completeReset.CraftingConfigs.Length - 1);
                completeReset.OwnerColonyGroupID = data.ReadVariableInt();
                completeReset.NPCTypeID = data.ReadVariableUShort();
                EClientGroupType jobPositionType = (EClientGroupType)data.ReadByte();

                switch (jobPositionType)
                {
                    case EClientGroupType.Position:
                        completeReset.JobPosition = data.ReadVector3Int();
                        break;
                    case EClientGroupType.AreaJobIndex:
                        completeReset.AreaJobIndex = data.ReadVariableInt();
                        break;
                    // An unknown tag is only logged and no value is read, so both references stay
                    // null.
                    default:
                        Log.WriteError($"Unexpected enum value {jobPositionType}");
                        break;
                }
            }

            completeReset.HasToolUse = data.ReadBool();
            if (completeReset.HasToolUse)
            {
                // Allowed tool types come first, then shown tool types, then the current tool
                // index and its remaining milliseconds.
                completeReset.ToolUseMultiplier = data.ReadF32();
                completeReset.ToolTypesAllowed = new StructList<ushort>(data.ReadVariableInt());
                for (int i = 0; i < completeReset.ToolTypesAllowed.Capacity; i++)
                {
                    completeReset.ToolTypesAllowed.Add(data.ReadVariableUShort());
                }
                completeReset.ToolTypesShown = new StructList<ushort>(data.ReadVariableInt());
                for (int i = 0; i < completeReset.ToolTypesShown.Capacity; i++)
                {
                    completeReset.ToolTypesShown.Add(data.ReadVariableUShort());
                }
                completeReset.ToolCurrentTypeIndex = data.ReadVariableUShort();
                completeReset.ToolMillisecondsLeft = data.ReadVariableInt();
            }

            // Publishing the new value and raising ShouldUpdateUI makes the next Update redraw
            // everything.
            RequestResults = completeReset;
            ShouldUpdateUI = true;
        }

        /// <summary>
        /// Forces the next Update to redraw from the cached reply.
        /// </summary>
        public static void SetDirty()
        {
            ShouldUpdateUI = true;
        }
    }
}
