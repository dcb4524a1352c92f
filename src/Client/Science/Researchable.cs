/*
 * Client-side model of the research tree. ScienceManager decodes a compressed stream of
 * researchables, each with a key, name, sort weight, dependency keys, icon, unlock conditions and
 * unlocks. It stores them in one map by name and one by key, links each dependency back to its
 * dependents as followups, and then registers the set with the research UI. Researchable works out
 * its visible state from the active colony group's science data and its own conditions, and orders
 * itself by state, sort weight and name. ScienceKey wraps the numeric index and resolves to a
 * Researchable through the world context's science manager.
 */
using System;
using System.Collections.Generic;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using Welremex;
using Welremex.UI.Localization;
using Shared;
using UnityEngine;
using UnityEngine.Events;

namespace Client.Science
{
    public class Researchable : System.IComparable<Researchable>
    {
        public ScienceKey Key { get; set; }
        public System.Single SortWeight { get; }
        public string Name { get; set; }
        public FileTable.FileID Icon { get; set; }
        public EResearchableState State { get; set; }
        public ScienceKey[] DependsOn { get; set; }
        /// <summary>
        /// Reverse of DependsOn: the keys of researchables that list this one as a dependency,
        /// filled in by ResolveFollowupResearches run on those others. It starts empty rather than
        /// null.
        /// </summary>
        public ScienceKey[] Followups = System.Array.Empty<ScienceKey>();
        public ScienceUnlockClient[] RecipeUnlocks { get; set; }

        private System.String cached_translationkey = null;
        /// <summary>
        /// Built once from Name on first read, so "mining" gives "mining.name"; a later change to
        /// Name does not update the cached value.
        /// </summary>
        public string           TranslationKey       => cached_translationkey ?? ( cached_translationkey = Name + ".name" );

        private System.String cached_translationdescription = null;
        public string         TranslationDescription         => cached_translationdescription ?? ( cached_translationdescription = Name + ".description" );

        public string LocalizedName => Locale.GetTranslation(this.TranslationKey);

        /// <summary>
        /// False when there is no active group, when the group's mask or completed set is missing,
        /// or when the mask hides this key. A key in the completed set is complete. Otherwise a
        /// visible researchable with no conditions at all also counts as complete.
        /// </summary>
        public System.Boolean IsComplete
        {
            get
            {
                ColonyGroup group = GameManager.WorldContext.GetActiveGroup();
				if (group == null)
					return false;

				ref var science = ref group.ScienceData;

				if (science.ScienceMask == null || science.Completed == null)
                    return false;
                // The mask is indexed directly by the key's index, so it must be longer than
                // Index.
                if (science.ScienceMask[(int)Key.Index] == false)
                    return false;

                if (science.Completed.Contains(Key))
                    return true;

                return Conditions.Count == 0;
            }
        }

        public bool HasItemCondition
        {
            get
            {
                for (var index = 0; index < Conditions.Count; index++)
                    if (Conditions[index] is Researchable.ItemsCondition)
                        return true;

                return false;
            }
        }

        public System.Collections.Generic.List<BaseScienceCondition> Conditions { get; } = new System.Collections.Generic.List<BaseScienceCondition>();

        /// <summary>
        /// True when every condition is met for this key, and therefore also true when there are no
        /// conditions.
        /// </summary>
        public Boolean ConditionsAreMet
        {
            get
            {
                for (var index = 0; index < Conditions.Count; index++)
                    if (Conditions[index].IsMet(Key) == false)
                        return false;

                return true;
            }
        }

        /// <summary>
        /// Recomputes State from the active group and returns true only when it changed, so callers
        /// can refresh just the changed entries. The checks run in this order: hidden by the mask,
        /// then complete, then Available if every dependency is complete, else Unavailable. With no
        /// active group it returns false and leaves State as it was.
        /// </summary>
        public System.Boolean CheckState()
        {
            ColonyGroup group = GameManager.WorldContext.GetActiveGroup();
            if (group == null)
                return false;

            EResearchableState state;
            if (group.ScienceData.ScienceMask[(int)Key.Index] == false)
                state = EResearchableState.Hidden;
            else if (this.IsComplete)
                state = EResearchableState.Complete;
            else
            {
                var hasDependencies = true;
                // An empty DependsOn leaves hasDependencies true, so a visible research with no
                // dependencies is Available. Each dependency is looked up through
                // ScienceKey.Researchable, that is, through the world context's manager.
                for (int dep = 0; dep < this.DependsOn.Length; dep++)
                {
                    if (this.DependsOn[dep].Researchable.IsComplete == false)
                    {
                        hasDependencies = false;
                        break;
                    }
                }
                state = hasDependencies ? EResearchableState.Available : EResearchableState.Unavailable;
            }

            if (State != state)
            {
                State = state;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Conditions start empty and RecipeUnlocks starts null; the loader fills both after
        /// construction.
        /// </summary>
        public Researchable(ScienceKey key, string name, System.Single sortWeight, FileTable.FileID icon, ScienceKey[] dependson)
        {
            this.Key       = key;
            this.Name      = name;
            this.Icon      = icon;
            this.DependsOn = dependson;
            this.Followups = System.Array.Empty<ScienceKey>();

            this.SortWeight = sortWeight;
        }


        /// <summary>
        /// Adds this researchable's key to the Followups of each of its dependencies that the
        /// manager knows; unknown dependencies are skipped. If C depends on A and B, then A and B
        /// each gain C. This must run after all researchables are loaded so every reverse link can
        /// be made.
        /// </summary>
        public void ResolveFollowupResearches(ScienceManager manager)
        {
            for (var index = 0; index < this.DependsOn.Length; index++)
            {
                if (manager.ResearchableIndexToResearchMapping.TryGetValue(this.DependsOn[index], out var tech))
                    tech.AddFollowup(this);
            }
        }

        /// <summary>
        /// Grows the array by one on each call, copying it every time, and does not check whether
        /// the key is already there.
        /// </summary>
        public void AddFollowup(Researchable researchable)
        {
            System.Array.Resize(ref this.Followups, this.Followups.Length + 1);
            this.Followups[this.Followups.Length - 1] = researchable.Key;
        }

        /// <summary>
        /// Orders by the numeric value of State first, then by ascending SortWeight, then by Name.
        /// </summary>
        public int CompareTo(Researchable other)
        {
            int val = ((int)this.State).CompareTo((int)other.State);
            if (val != 0)
                return val;

            float f0 = this.SortWeight, f1 = other.SortWeight;
            val = f0.CompareTo(f1);
            if (val != 0)
                return val;

            return this.Name.CompareTo(other.Name);
        }

        public class ItemsCondition : BaseScienceCondition
        {
            /// <summary>
            /// Met only when an active group exists and its stockpile contains the required items;
            /// with no group it is false.
            /// </summary>
            public override bool IsMet(ScienceKey key) => GameManager.WorldContext.GetActiveGroup()?.Stockpile.Contains(this.Requirements) ?? false;
            public List<InventoryItem> Requirements { get; } = new List<InventoryItem>();
        }

        public class ColonistCountCondition : BaseScienceCondition
        {
            public int Threshold { get; set; }
            /// <summary>
            /// Uses the active colony's NPC count, or 0 with no colony, so a threshold of 0 is
            /// always met.
            /// </summary>
            public override bool IsMet(ScienceKey key) => Current >= Threshold;

            public int Current => GameManager.WorldContext.ActiveColony?.NPCCount ?? 0;
        }

        public class ColonyPointRequirement : BaseScienceCondition
        {
            public long Points { get; set; }

            /// <summary>
            /// Points of the active group, or 0 when there is none.
            /// </summary>
            public long Current => GameManager.WorldContext.GetActiveGroup()?.ColonyPoints ?? 0;

            public override bool IsMet(ScienceKey key) => Current >= Points;
        }

        public abstract class BaseScienceCondition
        {
            public abstract bool IsMet(ScienceKey key);
        }
    }
    public class ScienceManager
    {
        /// <summary>
        /// Both maps are filled together by the constructor and point to the same Researchable
        /// objects.
        /// </summary>
        public Welremex.Collections.SortedList<System.String, Researchable> ResearchableKeyToResearchMapping { get; private set; }
        public Welremex.Collections.SortedList<ScienceKey, Researchable>    ResearchableIndexToResearchMapping { get; private set; }


        /// <summary>
        /// Reads the whole tree from one compressed block. For each researchable the order is: key
        /// index, name, sort weight, dependency count and dependency indices, icon, condition
        /// records ended by a Done tag, then the unlock count and the unlocks. The total count
        /// comes first and sets the initial capacity of both maps.
        /// </summary>
        public ScienceManager (ByteReader compressed)
        {
            using (var savedData = compressed.ReadCompressed())
            {
                System.UInt32 researchableCount = savedData.ReadVariableUInt();
                this.ResearchableKeyToResearchMapping = new Welremex.Collections.SortedList<System.String, Researchable>((Int32)researchableCount, null);
                this.ResearchableIndexToResearchMapping = new Welremex.Collections.SortedList<ScienceKey, Researchable>((Int32)researchableCount, null);
                Log.Write($"Receiving {researchableCount} researches");

                for (UInt32 i = 0; i < researchableCount ; i++)
                {
                    ScienceKey key = new ScienceKey(savedData.ReadVariableUInt());
                    String name = savedData.ReadString();
                    Single sortWeight = savedData.ReadF32();
                    // This count sizes the dependency array; followups are not read from the
                    // stream and are derived after loading.
                    UInt32 followups = savedData.ReadVariableUInt();
                    ScienceKey[] dependson = new ScienceKey[followups];
                    for (UInt32 j = 0; j < followups; j++)
                        dependson[j] = new ScienceKey(savedData.ReadVariableUInt());

                    var icon = FileTable.FileID.ReadFrom(savedData);
                    Researchable researchable = new Researchable(key, name, sortWeight, icon, dependson);

                    // Each condition record starts with a one-byte tag, and tags are read until
                    // Done.
                    for (EConditionMessageType conditionType = (EConditionMessageType)savedData.ReadU8(); conditionType != EConditionMessageType.Done; conditionType = (EConditionMessageType)savedData.ReadU8())
                    {
                        switch (conditionType)
                        {
                            case EConditionMessageType.Skip:
                                // This continue jumps to the for loop's next tag read, so a Skip
                                // tag has no payload.
                                continue;
                            case EConditionMessageType.ItemRequirement:
                                var itemsCondition = new Researchable.ItemsCondition();
                                // An item count is followed by that many items, each a ushort type
                                // and an int value; itemCount-- > 0 runs the body exactly
                                // itemCount times.
                                for (var itemCount = savedData.ReadVariableUInt();
                                     itemCount-- > 0;)
                                {
                                    itemsCondition.Requirements.Add(new InventoryItem(savedData.ReadVariableUShort(), savedData.ReadVariableInt()));
                                }

                                researchable.Conditions.Add(itemsCondition);
                                break;
                            case EConditionMessageType.ColonistThreshold:
                                researchable.Conditions.Add(new Researchable.ColonistCountCondition
                                    { Threshold = (Int32)savedData.ReadVariableUInt() });
                                break;
                            case EConditionMessageType.ColonyPointRequirement:
                                researchable.Conditions.Add(new Researchable.ColonyPointRequirement { Points = savedData.ReadVariableLong() });
                                break;
                            default:
                                // An unknown tag is only logged. No payload is consumed, so the
                                // next byte is read as the next tag.
                                Log.WriteWarning($"Unexpected {nameof(EConditionMessageType)}: {conditionType}");
                                break;
                        }
                    }

                    var unlockCount = savedData.ReadVariableUInt();
                    // With zero unlocks, RecipeUnlocks stays null, which the UI checks for.
                    if (unlockCount > 0)
                    {
                        var unlocks = new ScienceUnlockClient[unlockCount];
                        for (UInt32 j = 0; j < unlockCount; j++)
                        {
                            unlocks[j] = new ScienceUnlockClient()
                            {
                                UnlockType = (ScienceUnlockClient.EType)savedData.ReadU8(),
                                Payload = savedData.ReadVariableUInt()
                            };
                        }
                        researchable.RecipeUnlocks = unlocks;
                    }
                    this.ResearchableKeyToResearchMapping[name] = researchable;
					this.ResearchableIndexToResearchMapping[key] = researchable;
                }
            }

            // Runs only after every entry is in the key map, so each dependency can be found when
            // followups are linked.
            for (int i = 0; i < ResearchableIndexToResearchMapping.Count; i++)
            {
                ResearchableIndexToResearchMapping.GetValueAtIndex(i).ResolveFollowupResearches(this);
            }
            // Hands the finished set to the UI, which builds one entry for each value in the key
            // map.
            Client.UI.Science.ScienceManager.RegisterResearchables(this);
        }

        /// <summary>
        /// Returns null for a key that is not loaded.
        /// </summary>
        public Researchable GetResearchable(ScienceKey key)
            => this.ResearchableIndexToResearchMapping.GetValueOrDefault(key, null);
    }

    public struct ScienceKey : System.IComparable<ScienceKey>, System.IEquatable<ScienceKey>
    {
        public System.UInt32 Index  { get; private set; }
        /// <summary>
        /// Index 0 is treated as no key.
        /// </summary>
        public bool          IsValid => this.Index != 0;

        /// <summary>
        /// Resolves through the world context's current science manager rather than a particular
        /// instance, and gives null when the key is not found.
        /// </summary>
        public Researchable Researchable => GameManager.WorldContext.Science.ResearchableIndexToResearchMapping.GetValueOrDefault(this, null);

        public ScienceKey(System.UInt32 index)
        {
            this.Index = index;
        }

        /// <summary>
        /// Ordering, equality and hashing all use Index alone, so keys act as map keys by value.
        /// </summary>
        public int CompareTo(ScienceKey other)
            => this.Index.CompareTo(other.Index);

        public bool Equals(ScienceKey other)
            => this.Index.Equals(other.Index);

        public override bool Equals(object obj)
            => obj is ScienceKey other && this.Equals(other);

        public override int GetHashCode()
            => this.Index.GetHashCode();
    }
}
