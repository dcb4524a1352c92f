using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ModLoader;
using Newtonsoft.Json.Linq;
using Welremex.UI.SettingsMenu;
using Shared.Networking;
using UnityEngine;

namespace Welremex.UI.Localization
{
    /// <summary>
    /// Contains all localized values for the current locale.
    /// </summary>
    [ModManager]
    public class Locale : MonoBehaviour
    {
        /// <summary>
        /// Contains the current locale as a language-country string code.
        /// </summary>
        private string locale;

        /// <summary>
        /// A percentage denoting how "complete" the current locale is. This percentage applies to the first loaded locale
        /// that specifies it, and will not be changed by additional locales loaded later.
        /// </summary>
        public static double Coverage;

        /// <summary>
        /// Internal deserialized JObject for the current locale.
        /// </summary>
        private static JObject CurrentData = new JObject();

        /// <summary>
        /// Quick access to the Locale scripts singleton instance.
        /// </summary>
        private static Locale Instance;

        /// <summary>
        /// Gets the current locale as a language-country string code.
        /// </summary>
        public static string UsedLocale
        {
            get
            {
                if (Instance != null)
                {
                    return Instance.locale;
                }

                return null;
            }
        }

        /// <summary>
        /// Gets whether the english kerning should be used for this locale.
        /// </summary>
        public static bool UseKerning => UsedLocale != "ru-RU";

        /// <summary>
        /// Gets all localized hints as a list.
        /// </summary>
        /// <returns>A list of all localized hints.</returns>
        public static List<string> GetListCopy()
        {
            return (from prop in (CurrentData["hints"] as JObject).Properties() select prop.Value.Value<string>()).ToList();
        }

        /// <summary>
        /// Reloads locale from disk, using locale value from saved settings.
        /// </summary>
        public static void RefreshLocaleFromDisk()
        {
            if (Instance == null)
            {
                Instance = FindObjectOfType<Locale>();
            }

            Instance.locale = SavedVariables.Get.Localization;

            // English needs no fallback pass, so only the en-US file is merged after clearing.
            if (Instance.locale == "en-US")
            {
                ClearLocale();
                LoadAdditionalLocale(JSONHelper.DeserializeToToken(GetLocaleFile("en-US")) as JObject);
                return;
            }

            try
            {
                // Both files are parsed on worker threads in parallel; the selected locale is
                // merged first so its entries win over the English ones merged after it.
                var localizationSelected = Task.Run(() => JSONHelper.DeserializeToToken(GetLocaleFile(Instance.locale)) as JObject);
                var localizationEnglish  = Task.Run(() => JSONHelper.DeserializeToToken(GetLocaleFile("en-US")) as JObject);

                // Clearing happens only after both parse tasks have started, so Coverage is taken
                // from the selected locale when it defines one.
                ClearLocale();
                LoadAdditionalLocale(localizationSelected.Result);
                LoadAdditionalLocale(localizationEnglish.Result);

                localizationSelected.Dispose();
                localizationEnglish.Dispose();
            }
            catch (Exception e)
            {
                Log.WriteException("Exception trying to load locale " + Instance.locale, e);
            }

            // An exception or two unparseable files leave CurrentData empty, which triggers the
            // English-only retry below.
            if (CurrentData == null || CurrentData.Count == 0)
            {
                Log.WriteError("Failed to set locale to {0}, trying en-US only", Instance.locale);
                ClearLocale();
                LoadAdditionalLocale(JSONHelper.DeserializeToToken(GetLocaleFile("en-US")) as JObject);
                if (CurrentData == null)
                {
                    Log.WriteError("Failed locale en-US as well :(");
                }
            }
        }

        /// <summary>
        /// Refreshes the locale from server using locale value from saved settings.
        /// </summary>
        public static void RefreshLocaleFromServer()
        {
            Instance = FindObjectOfType<Locale>();
            Instance.locale = SavedVariables.Get.Localization;

            using (var bb = ByteBuilder.Get())
            {
                bb.Write(ServerMessageType.ReceiveLocaleFromClient);
                bb.Write(UsedLocale);
                ClientWrapper.Send(bb);
            }
        }

        /// <summary>
        /// Receives locale data from the server and inserts it.
        /// </summary>
        /// <param name="comp">The readerstream to read from.</param>
        public static void ReceiveLocaleFromServer(ByteReader comp)
        {
            // English is always parsed because it is the last fallback in both branches below.
            var locDefault = Task.Run(() => JSONHelper.DeserializeToToken(GetLocaleFile("en-US")) as JObject);
            Task<JObject> locSelected = null;
            // locSelected stays null for en-US; the en-US branch below never reads it.
            if (Instance.locale != "en-US")
            {
                locSelected = Task.Run(() => JSONHelper.DeserializeToToken(GetLocaleFile(Instance.locale)) as JObject);
            }

            using (var reader = comp.ReadCompressed())
            {
                string recLocale = reader.ReadString();
                // A mismatch is only logged; the received data is still applied under the
                // requested locale.
                if (recLocale != Instance.locale)
                {
                    Log.WriteWarning("Received unexpected locale of type {0} (expected {1})", recLocale, Instance.locale);
                }

                var langServer = JSONHelper.DeserializeToToken(reader) as JObject;
                JObject langMod = null;
                // Exactly one byte marks whether a mod locale follows; only the value 1 reads the
                // mod id and its JSON, so the stream stays aligned only if the sender writes the
                // same layout.
                var modLocales = reader.ReadU8();
                if (modLocales == 1)
                {
                    var modId = reader.ReadString();
                    langMod = JSONHelper.DeserializeToToken(reader) as JObject;
                }

                ClearLocale();
                // Merge order sets priority, since the first non-missing value for a key wins:
                // server, then local selected file, then mod, then English.
                if (Instance.locale == "en-US")
                {
                    LoadAdditionalLocale(langServer);
                    LoadAdditionalLocale(langMod);
                    LoadAdditionalLocale(locDefault.Result);
                }
                else
                {
                    LoadAdditionalLocale(langServer);
                    LoadAdditionalLocale(locSelected.Result);
                    LoadAdditionalLocale(langMod);
                    LoadAdditionalLocale(locDefault.Result);
                }
            }

            // Bumping LocaleVersion makes every localized component re-apply its text on its next
            // Update.
            SettingsLanguage.Reload();
            locDefault.Dispose();
            locSelected?.Dispose();
            SavedVariables.Get.LocaleVersion++;
        }

        /// <summary>
        /// Formats a given locale lookup path to a localization file path.
        /// </summary>
        /// <param name="locale">The locale to look for, or null to use the current locale.</param>
        /// <returns>The file to look for the given locale in.</returns>
        public static string GetLocaleFile(string locale)
        {
            // A null locale falls back to the current one, then to en-US; this dereferences
            // Instance, so it needs Instance assigned when locale is null.
            return "gamedata/localization/" + (locale ?? Instance.locale ?? "en-US") + ".json";
        }

        /// <summary>
        /// Clears the current locale's values.
        /// </summary>
        public static void ClearLocale()
        {
            // Coverage is reset to 0 so the next loaded locale can set it again.
            CurrentData = new JObject();
            Coverage = 0;
        }

        /// <summary>
        /// Loads additional locale, merging in the given object.
        /// </summary>
        public static void LoadAdditionalLocale(JObject additional)
        {
            if (additional == null)
            {
                return;
            }

            // Coverage 0 means unset; a file declaring 0 or no coverage lets a later file set it.
            if (Coverage == 0)
            {
                Coverage = additional.GetAsOrDefault("coverage", 0.0);
            }

            MergeLocales(CurrentData, additional);
        }

        /// <summary>
        /// Merges additional locales into the combined locale list.
        /// </summary>
        private static void MergeLocales(JObject goal, JObject toMerge)
        {
            if (toMerge.TryGetValue("hints", out JObject hintsProvided))
            {
                if (goal.TryGetValue("hints", out JObject hintsExist))
                {
                    foreach (var hint in hintsProvided.Properties())
                    {
                        var val = hint.Value.Value<string>();
                        // Values starting with _MISSING_ mark untranslated entries and never
                        // overwrite anything.
                        if (val.StartsWith("_MISSING_"))
                        {
                            continue;
                        }

                        // An existing value is kept unless it is itself a _MISSING_ marker, so
                        // earlier merges take priority.
                        if (!hintsExist.TryGetValue(hint.Name, out var valExist) || valExist.Value<string>().StartsWith("_MISSING_"))
                        {
                            hintsExist[hint.Name] = val;
                        }
                    }
                }
                else
                {
                    // The first hints object is stored by reference, so later merges write into
                    // the source object.
                    goal["hints"] = hintsProvided;
                }
            }

            if (toMerge.TryGetValue("sentences", out JObject sentencesProvided))
            {
                if (goal.TryGetValue("sentences", out JObject sentencesExist))
                {
                    MergeSentences(sentencesExist, sentencesProvided);
                }
                else
                {
                    goal["sentences"] = toMerge["sentences"];
                }
            }

            if (toMerge.TryGetValue("types", out JObject typesProvided))
            {
                if (goal.TryGetValue("types", out JObject typesExist))
                {
                    MergeTypes(typesExist, typesProvided);
                }
                else
                {
                    goal["types"] = toMerge["types"];
                }
            }

            if (toMerge.TryGetValue("typeuses", out JObject typeusesProvided))
            {
                if (goal.TryGetValue("typeuses", out JObject typeusesExist))
                {
                    MergeTypes(typeusesExist, typeusesProvided);
                }
                else
                {
                    goal["typeuses"] = toMerge["typeuses"];
                }
            }
        }

        /// <summary>
        /// Merges translations from one translation object into another.
        /// </summary>
        private static void MergeSentences(JObject goal, JObject toMerge)
        {
            if (toMerge == null || goal == null)
            {
                return;
            }

            foreach (var prop in toMerge.Properties())
            {
                // A string leaf is copied only if it is not a _MISSING_ marker; a nested object or
                // a _MISSING_ leaf goes to the branches below.
                if (prop.Value is JValue && !prop.Value.Value<string>().StartsWith("_MISSING_"))
                {
                    if (!goal.TryGetAs(prop.Name, out string val) || val.StartsWith("_MISSING_"))
                    {
                        goal[prop.Name] = prop.Value;
                    }
                }
                else if (goal.ContainsKey(prop.Name))
                {
                    MergeSentences(goal[prop.Name] as JObject, prop.Value as JObject);
                }
                else
                {
                    goal[prop.Name] = prop.Value;
                }
            }
        }

        /// <summary>
        /// Merges translated types from one translation object into another.
        /// </summary>
        private static void MergeTypes(JObject goal, JObject toMerge)
        {
            foreach (var prop in toMerge.Properties())
            {
                // Type names are flat; an existing translation is replaced only when it is a
                // _MISSING_ marker.
                if (!goal.TryGetAs(prop.Name, out string val) || val.StartsWith("_MISSING_"))
                {
                    goal[prop.Name] = prop.Value;
                }
            }
        }

        /// <summary>
        /// Translates the given input, by attempting to treat the input as a locale search key.
        /// If the translated key is missing from the dictionary, returns the input.
        /// </summary>
        /// <param name="input">The base input string to attempt to localize.</param>
        /// <returns>The localized version of the input string, or the original input string.</returns>
        public static string GetTranslation(string input)
        {
            if (!CurrentData.TryGetValue("sentences", out JObject localization))
            {
                return input;
            }

            if (TryGetSentence(localization, input, 0, out var result))
            {
                return result;
            }

            return input;
        }

        /// <summary>
        /// Translates the given input by combining input 1 and 2, by first getting the locale at input 1 from the locale, then the value of the resulting locale at input 2,
        /// and returning the final value.
        /// If any of the input keys are invalid, return the value of input 2.
        /// </summary>
        /// <param name="separateInput1">The first input to look up in the locale.</param>
        /// <param name="separateInput2">The second input to look up in the result of the first input.</param>
        /// <returns>The localized version of the input key 2 combination.</returns>
        public static string GetTranslation(string separateInput1, string separateInput2)
        {
            if (CurrentData.TryGetValue("sentences", out JObject localization)
                && TryGetEntry(localization, separateInput1, out JObject combination)
                && TryGetEntry(combination, separateInput2, out string result))
            {
                return result;
            }

            return separateInput2;
        }

        /// <summary>
        /// Gets a child object at the given key, replacing the original result object with the object, and return true if it exists.
        /// </summary>
        private static bool TryGetEntry(JObject obj, string key, out JObject result)
        {
            if (obj == null)
            {
                result = null;
                return false;
            }

            if (obj.TryGetValue(key, out var val) && val is JObject valobj)
            {
                result = valobj;
                return true;
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Gets a string entry at the given key, and true if it exists.
        /// Replaces the original result object with the string.
        /// </summary>
        private static bool TryGetEntry(JObject obj, string key, out string result)
        {
            if (obj == null)
            {
                result = null;
                return false;
            }

            if (obj.TryGetValue(key, out var val))
            {
                if (val is JValue valVal)
                {
                    result = valVal.Value<string>();
                    return true;
                }
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Attempts to translate the given input from the current dictionary, and outputting whether the key was valid.
        /// </summary>
        /// <param name="input">The input to look for.</param>
        /// <param name="output">The translated string, if the translation key is valid.</param>
        /// <returns>Whether the input key is valid.</returns>
        public static bool TryGetTranslation(string input, out string output)
        {
            if (!CurrentData.TryGetValue("sentences", out JObject localization))
            {
                output = null;
                return false;
            }

            return TryGetSentence(localization, input, 0, out output);
        }

        /// <summary>
        /// Attempts to translate the given input from the current dictionary, and format it with the given value. Otherwise, returns the original input value.
        /// </summary>
        /// <param name="input">The input to look up.</param>
        /// <param name="arg0">The first format parameter.</param>
        /// <returns>The formatted localized string, or the input.</returns>
        public static string GetTranslationFormat(string input, object arg0)
        {
            input = GetTranslation(input);
            // The translated text is the format string, so a translation with braces that are not
            // placeholders makes string.Format throw.
            return string.Format(input, arg0);
        }

        /// <summary>
        /// Attempts to translate the given input from the current dictionary, and format it with the given values. Otherwise, returns the original input value.
        /// </summary>
        /// <param name="input">The input to look up.</param>
        /// <param name="arg0">The first format parameter.</param>
        /// <param name="arg1">The second format parameter.</param>
        /// <returns>The formatted localized string, or the input.</returns>
        public static string GetTranslationFormat(string input, object arg0, object arg1)
        {
            input = GetTranslation(input);
            return string.Format(input, arg0, arg1);
        }

        /// <summary>
        /// Attempts to translate the given input from the current dictionary, and format it with the given values. Otherwise, returns the original input value.
        /// </summary>
        /// <param name="input">The input to look up.</param>
        /// <param name="arg0">The first format parameter.</param>
        /// <param name="arg1">The second format parameter.</param>
        /// <param name="arg2">The third format parameter.</param>
        /// <returns>The formatted localized string, or the input.</returns>
        public static string GetTranslationFormat(string input, object arg0, object arg1, object arg2)
        {
            input = GetTranslation(input);
            return string.Format(input, arg0, arg1, arg2);
        }

        /// <summary>
        /// Attempts to translate the given input from the current dictionary, and format it with the given values. Otherwise, returns the original input value.
        /// </summary>
        /// <param name="input">The input to look up.</param>
        /// <param name="arg0">The first format parameter.</param>
        /// <param name="arg1">The second format parameter.</param>
        /// <param name="arg2">The third format parameter.</param>
        /// <param name="arg3">The fourth format parameter.</param>
        /// <returns>The formatted localized string, or the input.</returns>
        public static string GetTranslationFormat(string input, object arg0, object arg1, object arg2, object arg3)
        {
            input = GetTranslation(input);
            return string.Format(input, arg0, arg1, arg2, arg3);
        }

        /// <summary>
        /// Gets the item type translation by its type id.
        /// </summary>
        public static string GetTypeTranslation(ushort type)
        {
            return GetTypeTranslation(ItemTypes.GetType(type));
        }

        /// <summary>
        /// Gets the itemtype translation by the itemtype name.
        /// </summary>
        public static string GetTypeTranslation(ItemTypes.ItemType itemType)
        {
            if (!CurrentData.TryGetValue("types", out JObject types))
            {
                return itemType.Name;
            }

            // Walks up the parent chain so a subtype without its own entry uses its parent's
            // translation, but falls back to the original name, not a parent name.
            var root = itemType;
            do
            {
                if (types.TryGetAs(itemType.Name, out string val))
                {
                    return val;
                }

                itemType = itemType.ParentItemType;
            }
            while (itemType != null);

            return root.Name;
        }

        /// <summary>
        /// Gets the type use for an item.
        /// </summary>
        public static string GetTypeUse(ushort type)
        {
            if (TryGetTypeUse(ItemTypes.GetType(type), out var use))
            {
                return use;
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the use of a given item, or returns false if unavailable.
        /// </summary>
        public static bool TryGetTypeUse(ItemTypes.ItemType type, out string use)
        {
            if (CurrentData.TryGetValue("typeuses", out JObject typeUses) && typeUses.TryGetAs(type.Name, out use))
            {
                // The use text is wrapped in italic rich-text tags and quotes for display.
                use = $"<i>\"{use}\"</i>";
                return true;
            }

            use = null;
            return false;
        }

        /// <summary>
        /// Tries to get the sentence from the given key, descending into nested objects per key separator.
        /// </summary>
        private static bool TryGetSentence(JObject locale, string key, int keyIndex, out string result)
        {
            if (locale == null)
            {
                result = null;
                return false;
            }

            // Searching starts one past keyIndex so a segment is at least one character long, e.g.
            // "menu.play": first segment "menu" (0..4), then "play" from index 5.
            var nextKeyIndex = ScanSubKeySeparatorIndex(key, keyIndex + 1);
            var subLength = nextKeyIndex - keyIndex;
            // Only reached when keyIndex is past the end of the key, as after a trailing dot; the
            // lookup fails.
            if (subLength <= 0)
            {
                result = null;
                return false;
            }

            var subKey = key.Substring(keyIndex, subLength);
            if (locale.TryGetValue(subKey, out var val))
            {
                if (val is JValue valueVal)
                {
                    result = valueVal.Value<string>();
                    return true;
                }

                // A leaf found before the key is used up still counts as a match, so "a.b.c"
                // returns the string at "a.b" if that is a value.
                return TryGetSentence(val as JObject, key, nextKeyIndex + 1, out result);
            }
            
            result = null;
            return false;
        }

        /// <summary>
        /// Scans for the index of the next key separator from the given starting point.
        /// </summary>
        private static int ScanSubKeySeparatorIndex(string key, int subStart)
        {
            for (int i = subStart; i < key.Length; i++)
            {
                if (key[i] == '.')
                {
                    return i;
                }
            }

            // No further dot means the segment runs to the end of the key.
            return key.Length;
        }
    }
}
