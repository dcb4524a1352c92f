/*
 * Shows the active colony's heads-up stats on a canvas: name, beds, colonists against cap, idle
 * workers, food, colony points, day and hour, ammo and threat. The live component stores itself in
 * the static Instance on Awake and clears it on OnDestroy, and every static entry point returns
 * early while Instance is null, so other code can push updates at any time. UpdateMainData does
 * the full refresh and also pushes group-wide totals to StatsManager. SetFoodCount,
 * RefreshAmmoCount and SetThreatLevel each refresh a single field. The day text is rewritten
 * whenever UpdateTime runs, and Update forces a rewrite at least every four seconds.
 */
using Welremex;
using Welremex.Helpers;
using Welremex.UI.Localization;
using Shared;
using Shared.Networking;
using static SteamManager;
using System;
using TMPro;
using UnityEngine;
using static ColonySurvival.Client.UI.Ingame.FirstPersonData;

namespace ColonySurvival.Client.UI.Ingame
{
    public class FirstPersonData : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake and cleared by OnDestroy; each static method checks it for null before
        /// touching any text.
        /// </summary>
        public static FirstPersonData Instance;
        /// <summary>
        /// Upper bound on how long the day/hour label can go without a rewrite; UpdateTime
        /// schedules the next forced refresh this many seconds ahead.
        /// </summary>
        private const double MAX_SECONDS_BETWEEN_TIME_UPDATES = 4d;
        public Canvas canvas;
        public TMP_Text colonyName, bedCountDynamic, colonistCountDynamic, laborerCountDynamic, foodCountDynamic, colonyPointsDynamic, ammoSling, ammoCross, dayText, threatText;
        /// <summary>
        /// Stacked top-left rows: element 0 is sized to the colony name, and each later element
        /// gets a 20-unit row below the previous one.
        /// </summary>
        public RectTransform[] TopLeftTransforms;
        private bool wasSiegeMode;
        private float lastFoodStored;
        private bool isInSiegeMode;
        /// <summary>
        /// Static so the static UpdateTime can set it; holds the Welremex.Time value after which
        /// Update rewrites the day text.
        /// </summary>
        private static double nextTimeUpdate;

        private void Awake()
        {
            FirstPersonData.Instance = this;
            // Fills the fields at once so the HUD is not blank until the first outside update;
            // Instance must already be set, because UpdateMainData returns while it is null.
            UpdateMainData(GameManager.WorldContext.ActiveColony);
        }

        private void OnDestroy()
        {
            FirstPersonData.Instance = null;
        }

        private void Update()
        {
            Colony colony = GameManager.WorldContext.ActiveColony;
            if (colony == null)
            {
                return;
            }

            double secondsSinceStartDoubleThisFrame = Welremex.Time.SecondsSinceStartDoubleThisFrame;

            // Apart from this check, time is refreshed only when UpdateMainData runs. For example,
            // a rewrite at 10.0 s sets the next one to 14.0 s, so the first frame after 14.0
            // rewrites it.
            if (secondsSinceStartDoubleThisFrame > nextTimeUpdate)
            {
                UpdateTime(colony);
            }
        }

        /// <summary>
        /// Number of NPCs in the active colony, or 0 when no colony is active.
        /// </summary>
        public static int ColonistCount
        {
            get
            {
                Colony colony = GameManager.WorldContext.ActiveColony;
                if (colony == null)
                    return 0;
                return colony.NPCCount;
            }
        }

        /// <summary>
        /// This gameplay info is active 
        /// </summary>
        public static bool IsActive => Instance != null;

        /// <summary>
        /// Full refresh of every label for the given colony. It hides the whole canvas when the
        /// colony, or its group looked up by group ID, is missing, and re-enables the canvas
        /// otherwise.
        /// </summary>
        public static void UpdateMainData(Colony colony)
        {
            if (Instance == null)
            {
                return;
            }
            if (colony == null)
            {
                Instance.canvas.enabled = false;
                return;
            }
            ColonyGroup colonyGroup = GameManager.WorldContext.GetColony(colony.ColonyGroupID);
            if (colonyGroup == null)
            {
                Instance.canvas.enabled = false;
                return;
            }
            if (!Instance.canvas.enabled)
            {
                Instance.canvas.enabled = true;
            }
            Instance.colonyPointsDynamic.SetText($"{colonyGroup.ColonyPoints} / {colonyGroup.ColonyPointsCap}");
            // An outpost shows its own name followed by its group's main colony, as "North /
            // Home". A main colony, or a colony whose group has no main colony, shows only its own
            // name.
            if (colony.IsMainColony)
                Instance.colonyName.text = colony.Name;
            else
            {
                var mainColony = colony.ColonyGroup.MainColony;
                if (mainColony == null)
                    Instance.colonyName.text = colony.Name;
                else
                    Instance.colonyName.text = colony.Name + " / " + mainColony.Name;
            }
            Instance.colonyName.enableKerning = Locale.UseKerning;
            Instance.bedCountDynamic.text = colony.BedCount.ToString();
            Instance.colonistCountDynamic.SetText(string.Format("{0} / {1}", colony.NPCCount, colonyGroup.ColonistCap));
            // A negative idle count means there are more jobs than workers, so it is shown in red.
            Instance.laborerCountDynamic.text = colony.UnemployedNPCCount >= 0 ? colony.UnemployedNPCCount.ToString() : $"<color=#ff2323>{colony.UnemployedNPCCount}</color>";
            UpdateTime(colony);
            // Must be stored before UpdateFoodTexts runs, because that method reads it to pick the
            // food colour.
            Instance.isInSiegeMode = colony.InSiegeMode;
            Instance.UpdateFoodTexts(colony);

            // The name row is its preferred text height plus 4, and each later row sits 20 below
            // the one before. For example, a height of 26 gives row 0 at 0 (30 tall), then rows at
            // 30, 50 and 70.
            float widthOfTextInLeft = Instance.colonyName.preferredHeight + 4f;
            Instance.TopLeftTransforms[0].SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 0f, widthOfTextInLeft);

            for (int i = 1; i < Instance.TopLeftTransforms.Length; i++)
            {
                Instance.TopLeftTransforms[i].SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, widthOfTextInLeft, 20f);
                widthOfTextInLeft += 20f;
            }
            // Colonists and threat are summed over every colony ID in the group that resolves in
            // the world context; IDs that do not resolve are skipped.
            float localThreatLevel = 0f;
            int colonistsInWorld = 0;
            for (int i = 0; i < colonyGroup.Colonies.Count; i++)
            {
                ColonyID colonyId = colonyGroup.Colonies.GetAt(i);
                if (GameManager.WorldContext.TryFindColony(colonyId, out Colony colonyToCount))
                {
                    colonistsInWorld += colonyToCount.NPCCount;
                    localThreatLevel += colonyToCount.ThreatLevel;
                }
            }

            StatsManager.SetStat(StatsManager.EStatType.GeneralColonistCount, colonistsInWorld);
            StatsManager.SetStat(StatsManager.EStatType.GeneralColonyPoints, (int)colonyGroup.ColonyPoints);
            StatsManager.SetStat(StatsManager.EStatType.GeneralBannerSafeRadius, colonyGroup.BannerSafeRadius);
            StatsManager.SetStat(StatsManager.EStatType.GeneralSanctityPoints, colonyGroup.SanctityPoints);
            StatsManager.SetStat(StatsManager.EStatType.GeneralColonyCount, GameManager.WorldContext.ColonyGroups.Count);
            // The outpost count leaves out the main colony, so a group of three colonies reports
            // 2.
            StatsManager.SetStat(StatsManager.EStatType.GeneralOutpostCount, colonyGroup.Colonies.Count - 1);
            // The signed idle count is split into two non-negative stats: -3 gives excess 0 and
            // deficit 3, while 5 gives excess 5 and deficit 0.
            StatsManager.SetStat(StatsManager.EStatType.GeneralUnEmployedExcess, Mathf.Max(colony.UnemployedNPCCount, 0));
            StatsManager.SetStat(StatsManager.EStatType.GeneralUnEmployedDeficit, -Mathf.Min(colony.UnemployedNPCCount, 0));
            StatsManager.SetStat(StatsManager.EStatType.GeneralMeals, (int)colonyGroup.Stockpile.TotalMeals);
            StatsManager.SetStat(StatsManager.EStatType.GeneralThreat, Mathf.RoundToInt(localThreatLevel));
            StatsManager.SetStat(StatsManager.EStatType.GeneralTimeDays, colonyGroup.CreationDaysSince);

        }
        /// <summary>
        /// Writes the translated day word, the colony's days since creation and the floored hour
        /// padded to two digits, so day 12 at hour 7 ends in "12 07:00". It then pushes the next
        /// forced refresh four seconds ahead. Requires Instance to be set.
        /// </summary>
        private static void UpdateTime(Colony colony)
        {
            int creationDaysSince = colony.CreationDaysSince;
            int hourFloored = GameManager.WorldContext.Time.HourFloored;
            Instance.dayText.SetText($"{Locale.GetTranslation("firstpersonstats.time_day")} {creationDaysSince} {hourFloored:00}:00");
            nextTimeUpdate = Welremex.Time.SecondsSinceStartDoubleThisFrame + MAX_SECONDS_BETWEEN_TIME_UPDATES;
        }

        /// <summary>
        /// Stores the pushed value, then redraws the food label from the active colony's stockpile.
        /// </summary>
        public static void SetFoodCount(float data)
        {
            if (Instance == null)
                return;
            Instance.lastFoodStored = data;
            Instance.UpdateFoodTexts(GameManager.WorldContext.ActiveColony);
        }

        /// <summary>
        /// Shows the group's stockpile meals in shortened form. The label is red in siege mode or
        /// when meals are zero or less. It is orange when the meals cover half or fewer of the
        /// colony's NPCs: 10 meals with 20 NPCs gives 10*2 &lt;= 20, so orange, while 11 meals
        /// stays uncoloured.
        /// </summary>
        private void UpdateFoodTexts(Colony colony)
        {
            if (colony == null)
                return;
            ColonyGroup colonyGroup = colony.ColonyGroup;
            if (colonyGroup == null)
                return;
            var totalMeals = colonyGroup.Stockpile.TotalMeals;
            string countShortened = AmmoShortener(totalMeals);
            if (isInSiegeMode || totalMeals <= 0)
            {
                countShortened = $"<color=#ff2323>{countShortened}</color>";
            }
            else if (totalMeals * 2 <= colony.NPCCount)
            {
                countShortened = $"<color=orange>{countShortened}</color>";
            }
            foodCountDynamic.text = countShortened;

            wasSiegeMode = isInSiegeMode;
        }

        /// <summary>
        /// The sling label shows sling bullets and copper arrows from the active group's stockpile,
        /// joined by " - "; the crossbow label shows bolts. Nothing changes when there is no
        /// instance or no stockpile.
        /// </summary>
        public static void RefreshAmmoCount()
        {
            if (Instance == null)
            {
                return;
            }
            Stockpile stockpile = GameManager.WorldContext.GetActiveGroup()?.Stockpile;
            if (stockpile == null)
                return;
            Instance.ammoSling.text = string.Format("{0} - {1}", AmmoShortener(stockpile.GetAmount(BlockTypes.BuiltinBlocks.Indices.slingbullet)), AmmoShortener(stockpile.GetAmount(BlockTypes.BuiltinBlocks.Indices.copperarrow)));
            Instance.ammoCross.text = AmmoShortener(stockpile.GetAmount(BlockTypes.BuiltinBlocks.Indices.crossbowbolt));
        }

        /// <summary>
        /// Shows the local threat with at most one decimal, plus the group value in parentheses
        /// when one is given. For example, 2.5 and 7 give "2.5 (7)".
        /// </summary>
        public static void SetThreatLevel(float localThreatLevel, float? groupThreatLevel)
        {
            if (Instance == null)
            {
                return;
            }
            if (groupThreatLevel != null)
                Instance.threatText.text = $"{localThreatLevel:0.#} ({groupThreatLevel.Value:0.#})";
            else
                Instance.threatText.text = $"{localThreatLevel:0.#}";
        }

        /// <summary>
        /// Counts below 100,000 are shown in full with culture group separators. Counts from
        /// 100,000 up are shown as whole thousands with K, so 123,456 gives "123K". From 100
        /// million up they are whole millions with M, so 250,000,000 gives "250M". Integer division
        /// truncates the value.
        /// </summary>
        private static string AmmoShortener(long count)
        {
            if (count >= 100_000_000)
            {
                return string.Format("{0:N0}M", count / 1000 / 1000);
            }
            if (count >= 100_000)
            {
                return string.Format("{0:N0}K", count / 1000);
            }
            return string.Format("{0:N0}", count);
        }
    }
}
