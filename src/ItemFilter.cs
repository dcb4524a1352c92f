/*
 * Parses a search string into a list of filters and tests item types, or plain text, against all
 * of them. TryParse clears the given ItemFilter and walks the string left to right, skipping
 * whitespace. A quoted run becomes one name or category term, a leading digit starts an item-index
 * match, and '>' or '<' followed by digits sets an amount bound. Any other whitespace-separated
 * run becomes a name or category term. PassesFilter requires every filter to pass, so terms
 * combine with AND. Text matching ignores case and strips accent marks from non-ASCII strings,
 * caching normalised test strings in a static dictionary under a lock.
 */
using static ItemTypes;
using Welremex;
using Welremex.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public class ItemFilter
{
    /// <summary>
    /// Outcome of TryParse; any value other than Okay is returned together with the position of the
    /// token that failed.
    /// </summary>
    public enum EParseResult
    {
        Okay,
        EscapedWordNotClosed,
        IntegerHasNonDigits,
        ExpectedInteger,
        UnexpectedColumnItem,
        ExpectedWord,
        UnexpectedIsClause
    }

    /// <summary>
    /// The kind of test a Filter applies; DataInt holds the index or amount bound, and DataString
    /// holds the search term.
    /// </summary>
    public enum EFilterType
    {
        None,
        TypeNameOrCategory,
        Index,
        BelowAmount,
        AboveAmount,
    }

    public struct Filter
    {
        /// <summary>
        /// Shared by every Filter and locked on itself; it maps a raw non-ASCII test string to its
        /// accent-stripped form, and nothing here ever removes entries.
        /// </summary>
        static Dictionary<string, string> NormalisationCache = new Dictionary<string, string>();

        public EFilterType Type;
        public int DataInt;
        public string? DataString;
        public Filter(EFilterType type, int dataInt, string? dataString)
        {
            Type = type;
            DataInt = dataInt;
            DataString = dataString;
        }

        /// <summary>
        /// Amount checks are strict, so "&gt;5" rejects exactly 5; name terms check translated
        /// categories, the raw name and the localised name.
        /// </summary>
        public bool Passes(ItemTypes.ItemType type, int amount)
        {
            switch (Type)
            {
                case EFilterType.None:
                    return true;
                case EFilterType.AboveAmount:
                    return amount > DataInt;
                case EFilterType.BelowAmount:
                    return amount < DataInt;
                case EFilterType.Index:
                    return type.ItemIndex == DataInt;
                case EFilterType.TypeNameOrCategory:
                    // The type's translation is looked up on every call, before any matching.
                    return MatchesNameOrCategory(type.Categories, DataString, type.Name, Welremex.UI.Localization.Locale.GetTypeTranslation(type));
                default:
                    return false;
            }
        }

        /// <summary>
        /// Free text has no index or amount, so numeric filters pass here, and only name terms
        /// decide.
        /// </summary>
        public bool Passes(string text)
        {
            switch (Type)
            {
                case EFilterType.None:
                case EFilterType.Index:
                case EFilterType.BelowAmount:
                case EFilterType.AboveAmount:
                    return true;
                case EFilterType.TypeNameOrCategory:
                    return MatchesText(text, DataString);
                default:
                    return false;
            }
        }

        private static bool IsAscii(string str)
        {
            // ucs-2 asci is just the first 128 shorts from ascii
            for (int i = 0; i < str.Length; i++)
            {
                if (str[i] > 127)
                {
                    return false;
                }
            }
            return true;
        }

        public static bool MatchesText(string test, string filter)
        {
            // Blank test text matches any filter.
            if (string.IsNullOrWhiteSpace(test))
            {
                return true;
            }

            // Only non-ASCII test strings are normalised; ASCII text is compared as it is.
            if (!IsAscii(test))
            {
                lock (NormalisationCache)
                {
                    if (NormalisationCache.TryGetValue(test, out var normal))
                    {
                        test = normal;
                    }
                    else
                    {
                        // normalise that string - transform all complex diacrytics into one character and match that way
                        // ie ä normalises to a + following marker of doom (same for é)
                        // "Zodav\u00ed, Namibi\u00e1 an Cabo dV."
                        // http://www.unicode.org/reports/tr15/#Description_Norm
                        StringBuilder builder = new StringBuilder();
                        // Decomposing first splits each accented letter into a base letter plus
                        // combining marks, so dropping NonSpacingMark characters leaves the bare
                        // letter.
                        var nomResult = test.Normalize(NormalizationForm.FormD);
                        foreach (char charater in nomResult)
                        {
                            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(charater) != System.Globalization.UnicodeCategory.NonSpacingMark)
                            {
                                builder.Append(charater);
                            }
                        }
                        // .. however, non latin characters still need to be able to display
                        // fullwidth Katakana and Han get mangled, Hangul is ok
                        // (mangled meaning they werent filtered out, just normalised, which isn't bad in itself, but they cant then be normalised back to display)
                        var digestedResult = builder.ToString().Normalize(NormalizationForm.FormC);

                        // The cache is keyed by the original text, so a repeated name is
                        // normalised only once.
                        NormalisationCache[test] = digestedResult;
                        test = digestedResult;
                    }
                }
            }

            // The filter is stripped the same way but not cached, so "e" and "é" on either side
            // match each other.
            if (!IsAscii(filter))
            {
                filter = StripMarks(filter);
            }

            // Containment ignores case; for example, test "Iron Ore" matches the filter "ore".
            if (test.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        private static string StripMarks(string str)
        {
            StringBuilder builder = new StringBuilder();
            foreach (char charater in str.Normalize(NormalizationForm.FormD))
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(charater) != System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    builder.Append(charater);
                }
            }
            return builder.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Tries translated categories first, then the raw type name, then the localised name
        /// through MatchesText, and returns true on the first hit. Only the last check strips
        /// accents. A blank filter matches everything.
        /// </summary>
        public static bool MatchesNameOrCategory(List<string>? categories, string? filter, string typeNameRaw, string? typeNameLocalized)
        {
            if (string.IsNullOrWhiteSpace(filter))
            {
                return true;
            }

            // A null category list counts as empty.
            for (int i = 0; i < (categories?.Count ?? 0); i++)
            {
                if (Welremex.UI.Localization.Locale.GetTranslation("category", categories[i])
                           .Contains(
                                filter,
                                StringComparison.OrdinalIgnoreCase)
                    )
                {
                    return true;
                }
            }

            if (typeNameRaw is not null && typeNameRaw.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return MatchesText(typeNameLocalized, filter);
        }
    }

    /// <summary>
    /// Checked in order by PassesFilter; with no entries, every item and every text passes.
    /// </summary>
    public StructList<Filter> Filters;

    public ItemFilter()
    {
        Filters = new StructList<Filter>(2);
    }

    /// <summary>
    /// Stops at the first filter that rejects.
    /// </summary>
    public bool PassesFilter(ItemTypes.ItemType type, int amount)
    {
        for (int i = 0; i < Filters.Count; i++)
        {
            if (!Filters[i].Passes(type, amount))
            {
                return false;
            }
        }
        return true;
    }

    public bool PassesFilter(string text)
    {
        for (int i = 0; i < Filters.Count; i++)
        {
            if (!Filters[i].Passes(text))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Fills the provide item filter list with the provided text
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="existingFilter"></param>
    /// <returns></returns>
    public static (EParseResult result, int atCharacter) TryParse(string filter, ItemFilter existingFilter)
    {
        // Clearing comes first, so after a parse error the list keeps only the filters parsed
        // before the failing token.
        existingFilter.Filters.Clear();

        int index = 0;
        while (index < filter.Length)
        {
            var character = filter[index];
            if (char.IsWhiteSpace(character))
            {
                index++;
                continue;
            }
            switch (character)
            {
                // These punctuation characters start an ordinary word, handled exactly like the
                // default case, and the word runs to the next whitespace.
                case '(':
                case ')':
                case '*':
                case '+':
                case ',':
                case '-':
                case '.':
                case '/':
                case ':':
                case ';':
                case '=':
                    {
                        var result = TryParseWord(filter, index, out var usedChars);
                        if (result != EParseResult.Okay)
                        {
                            return (result, index);
                        }

                        var word = filter.Substring(index, usedChars);
                        index += usedChars;

                        existingFilter.Filters.Add(new Filter(EFilterType.TypeNameOrCategory, 0, word));
                    }
                    break;
                // The opening quote is skipped and the text runs to the next quote of the same
                // kind, so 'iron ore' keeps its space; then the closing quote is skipped. An
                // unclosed quote reports the position just after it. An empty pair "" adds an
                // empty term, which matches everything.
                case '\"':
                case '\'':
                    {
                        index++;
                        var result = TryParseEscapedWord(filter, index, character, out var usedChars);
                        if (result != EParseResult.Okay)
                        {
                            return (result, index);
                        }

                        var word = filter.Substring(index, usedChars);
                        index += usedChars;
                        index++;

                        existingFilter.Filters.Add(new Filter(EFilterType.TypeNameOrCategory, 0, word));
                    }
                    break;
                // A leading digit makes an index filter: "12" matches only item index 12, while
                // "12a" fails with IntegerHasNonDigits.
                case '0':
                case '1':
                case '2':
                case '3':
                case '4':
                case '5':
                case '6':
                case '7':
                case '8':
                case '9':
                    {
                        var result = TryParseInteger(filter, index, out var usedChars, out var myResult);
                        if (result != EParseResult.Okay)
                        {
                            return (result, index);
                        }
                        index += usedChars;
                        existingFilter.Filters.Add(new Filter(EFilterType.Index, myResult, null));
                    }
                    break;
                // Digits must follow '>' directly: ">5" keeps amounts above 5, but "> 5" fails
                // with ExpectedInteger because the space ends the number before any digit.
                case '>':
                    index++;
                    {
                        var result = TryParseInteger(filter, index, out var usedChars, out var myResult);
                        if (result != EParseResult.Okay)
                        {
                            return (result, index);
                        }
                        index += usedChars;
                        existingFilter.Filters.Add(new Filter(EFilterType.AboveAmount, myResult, null));
                    }
                    break;
                // Works like '>' but builds a BelowAmount filter, so "<10" keeps amounts below 10.
                case '<':
                    index++;
                    {
                        var result = TryParseInteger(filter, index, out var usedChars, out var myResult);
                        if (result != EParseResult.Okay)
                        {
                            return (result, index);
                        }
                        index += usedChars;
                        existingFilter.Filters.Add(new Filter(EFilterType.BelowAmount, myResult, null));
                    }                    
                    break;
                // Any other character starts a word that runs to the next whitespace, so "iron
                // ore" gives two terms that must both match.
                default:
                    {
                        var result = TryParseWord(filter, index, out var usedChars);
                        if (result != EParseResult.Okay)
                        {
                            return (result, index);
                        }

                        var word = filter.Substring(index, usedChars);
                        index += usedChars;

                        existingFilter.Filters.Add(new Filter(EFilterType.TypeNameOrCategory, 0, word));
                    }
                    break;
            }
        }

        // On success the reported position is 0.
        return (EParseResult.Okay, 0);
    }

    /// <summary>
    /// The length runs up to, but not including, the first escapeChar at or after start.
    /// </summary>
    static EParseResult TryParseEscapedWord(string filter, int start, char escapeChar, out int wordLength)
    {
        for (int i = start; i < filter.Length; i++)
        {
            if (filter[i] == escapeChar)
            {
                wordLength = i - start;
                return EParseResult.Okay;
            }
        }

        // An unclosed quote is reported; the length covers the remaining text.
        wordLength = filter.Length - start;
        return EParseResult.EscapedWordNotClosed;
    }

    /// <summary>
    /// Measures a run of non-whitespace from start up to the next whitespace or the end of the
    /// string.
    /// </summary>
    static EParseResult TryParseWord(string filter, int start, out int wordLength)
    {
        for (int i = start; i < filter.Length; i++)
        {
            var character = filter[i];
            if (char.IsWhiteSpace(character))
            {
                wordLength = i - start;
                if (wordLength == 0)
                {
                    return EParseResult.ExpectedWord;
                }
                return EParseResult.Okay;
            }
        }

        wordLength = filter.Length - start;
        if (wordLength == 0)
        {
            return EParseResult.ExpectedWord;
        }
        return EParseResult.Okay;
    }

    /// <summary>
    /// Accumulates decimal digits until whitespace or the end of the string. Any other character
    /// fails: ExpectedInteger if no digit came first, IntegerHasNonDigits otherwise. For example,
    /// "250 x" gives 250 with 3 characters used.
    /// </summary>
    static EParseResult TryParseInteger(string filter, int start, out int charactersUsed, out int result)
    {
        charactersUsed = 0;
        result = 0;
        for (int i = start; i < filter.Length; i++)
        {
            var character = filter[i];
            if (character >= '0' && character <= '9')
            {
                result = result * 10 + (character - '0');
                charactersUsed++;
            }
            else
            {
                if (char.IsWhiteSpace(character))
                {
                    break;
                }
                if(charactersUsed == 0)
                {
                    return EParseResult.ExpectedInteger;
                }
                return EParseResult.IntegerHasNonDigits;
            }
        }

        if (charactersUsed == 0)
        {
            return EParseResult.ExpectedInteger;
        }

        return EParseResult.Okay;
    }
}
