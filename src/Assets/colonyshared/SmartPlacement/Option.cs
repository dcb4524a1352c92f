/*
 * Builds a placement option from JSON, pairing a result item type with condition code strings, and
 * checks a placement context against every condition in list order.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace Assets.colonyshared.SmartPlacement
{
    public struct Option
    {
        public SmartPlacementCondition[] Conditions;
        public ItemTypes.ItemType ResultType;

        public static Option New(JObject option)
        {
            var ret = new Option();

            ret.ResultType = ItemTypes.GetType(option.Value<string>("resultType"));
            // A missing or non-array "conditions" entry gives an empty list, and TryPassConditions
            // then returns true for any context.
            if (!(option["conditions"] is JArray jarray))
            {
                ret.Conditions = Array.Empty<SmartPlacementCondition>();
                return ret;
            }

            // Only plain value children are counted and kept, so object or array entries in the
            // list are skipped rather than becoming conditions.
            ret.Conditions = new SmartPlacementCondition[jarray.Children<JValue>().Count()];
            var count = 0;
            foreach (var item in jarray.Children<JValue>())
            {
                ret.Conditions[count++] = new SmartPlacementCondition
                {
                    Code = item.Value<string>()
                };
            }

            return ret;
        }

        /// <summary>
        /// Conditions are joined by AND: the first failure returns false, so later conditions are
        /// not evaluated.
        /// </summary>
        public bool TryPassConditions(ref SmartPlacementContext data)
        {
            var left = Conditions.Length;
            for (var i = 0; i < left; i++)
            {
                if (!Conditions[i].TryPassCondition(ref data))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
