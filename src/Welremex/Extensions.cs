using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Welremex
{
    /// <summary>
    /// Extension methods the game uses on JSON objects and lists.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// The colour converted from gamma to linear space.
        /// </summary>
        public static UnityEngine.Color32 Linear(this UnityEngine.Color32 color) => ((UnityEngine.Color)color).linear;

        /// <summary>
        /// The property converted to T; defaultValue when it is missing, null or not convertible.
        /// </summary>
        public static T GetAsOrDefault<T>(this JObject obj, string key, T defaultValue)
        {
            return obj.TryGetAs(key, out T value) ? value : defaultValue;
        }

        /// <summary>
        /// False when the property is missing, null or not convertible to T.
        /// </summary>
        public static bool TryGetAs<T>(this JObject obj, string key, out T value)
        {
            value = default;
            if (obj == null || !obj.TryGetValue(key, out JToken token) || token.Type == JTokenType.Null)
            {
                return false;
            }
            try
            {
                value = token.ToObject<T>();
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// False when the property is missing or is not a T (e.g. a JArray asked for as JObject).
        /// </summary>
        public static bool TryGetValue<T>(this JObject obj, string key, out T value) where T : JToken
        {
            value = obj.TryGetValue(key, out JToken token) ? token as T : null;
            return value != null;
        }

        public static void SetAs<T>(this JObject obj, string key, T value)
        {
            obj[key] = value as JToken ?? (value == null ? JValue.CreateNull() : JToken.FromObject(value));
        }

        /// <summary>
        /// Empties the list, then adds count default values.
        /// </summary>
        public static void FillWithDefault<T>(this List<T> list, int count)
        {
            list.Clear();
            for (int i = 0; i < count; i++)
            {
                list.Add(default);
            }
        }
    }
}
