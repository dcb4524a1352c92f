/*
 * Evaluates one condition string against the world around a placement position, parsing and
 * evaluating the string together in one recursive pass each time it is checked. EvaluateCondition
 * reads one expression starting at a character index and reports both its truth value and the
 * index just past it. ReadInteger, ReadString and MatchesToken are the scanners it uses, and
 * FormatError turns any parse failure into a FormatException carrying the code and index. Block
 * queries look up the type at MainPosition offset by the given x, y and z.
 */
using System;

namespace Assets.colonyshared.SmartPlacement
{
	public class SmartPlacementCondition
	{
		public string Code;

		public bool TryPassCondition(ref SmartPlacementContext data)
		{
			// The index after the expression is discarded, so characters following a complete
			// top-level expression are never read.
			EvaluateCondition(tokenStart: 0, out var result, out var nextTokenStart, ref data);
			
			return result;
		}

		/// <summary>
		/// The first character chooses the case: '(' wraps an expression, an uppercase letter
		/// starts a query call, '|', '&amp;' and '^' are prefix binary operators, and '!' negates
		/// what follows. No whitespace is skipped between tokens, so spacing must match the fixed
		/// offsets used below.
		/// </summary>
		private void EvaluateCondition(int tokenStart, out bool result, out int nextTokenStart, ref SmartPlacementContext data)
		{
			var c = Code[tokenStart];
			if (c == '(')
			{
				EvaluateCondition(tokenStart + 1, out result, out nextTokenStart, ref data);
				if (Code[nextTokenStart] != ')')
				{
					throw FormatError(nextTokenStart, $"Expected closing ')'");
				}
				// Steps past the ')' so the caller resumes after the parenthesised expression.
				nextTokenStart += 1;
				return;
			}
			if (c >= 'A' && c <= 'Z')
			{
				int tokenEnd;
				if (MatchesToken(tokenStart, "HasBehaviour(", out tokenEnd))
				{
					int i, j, k;
					System.ReadOnlySpan<char> behaviour;
					
					// Arguments are separated by exactly two characters, which are skipped without
					// being checked, so "HasBehaviour(0, -1, 0, 'name')" parses as x 0, y -1, z 0
					// and the quoted name.
					ReadInteger(tokenEnd, out i, out tokenEnd);
					tokenEnd += 2;
					ReadInteger(tokenEnd, out j, out tokenEnd);
					tokenEnd += 2;
					ReadInteger(tokenEnd, out k, out tokenEnd);
					tokenEnd += 2;
					ReadString(tokenEnd, out behaviour, out tokenEnd);
					
					if (Code[tokenEnd] != ')')
					{
						throw FormatError(tokenEnd, $"Expected closing ')'");
					}
					nextTokenStart = tokenEnd + 1;
					
					ushort type;
					// A position whose type can't be read evaluates to false instead of throwing.
					if (GameManager.WorldContext.World.TryGetTypeAt(data.MainPosition.Add(i, j, k), out type))
					{
						result = ItemTypes.GetType(type).HasBehaviour(behaviour);
						return;
					}
					result = false;
					return;
				}
				if (MatchesToken(tokenStart, "IsSolid(", out tokenEnd))
				{
					int i, j, k;
					
					// Same layout as HasBehaviour without the string: "IsSolid(0, -1, 0)" reads 0,
					// skips ", " to read -1, skips again to read 0, and then requires ')' right
					// after.
					ReadInteger(tokenEnd, out i, out tokenEnd);
					tokenEnd += 2;
					ReadInteger(tokenEnd, out j, out tokenEnd);
					tokenEnd += 2;
					ReadInteger(tokenEnd, out k, out tokenEnd);
					
					if (Code[tokenEnd] != ')')
					{
						throw FormatError(tokenEnd, $"Expected closing ')'");
					}
					nextTokenStart = tokenEnd + 1;
					
					ushort type;
					if (GameManager.WorldContext.World.TryGetTypeAt(data.MainPosition.Add(i, j, k), out type))
					{
						result = ItemTypes.GetType(type).IsSolid;
						return;
					}
					result = false;
					return;
				}
				if (MatchesToken(tokenStart, "IsType(", out tokenEnd))
				{
					int i, j, k;
					System.ReadOnlySpan<char> name;

					ReadInteger(tokenEnd, out i, out tokenEnd);
					tokenEnd += 2;
					ReadInteger(tokenEnd, out j, out tokenEnd);
					tokenEnd += 2;
					ReadInteger(tokenEnd, out k, out tokenEnd);
					tokenEnd += 2;
					ReadString(tokenEnd, out name, out tokenEnd);

					if (Code[tokenEnd] != ')')
					{
						throw FormatError(tokenEnd, $"Expected closing ')'");
					}
					nextTokenStart = tokenEnd + 1;

					ushort type;
					if (GameManager.WorldContext.World.TryGetTypeAt(data.MainPosition.Add(i, j, k), out type))
					{
						// Compares the type's Name with the quoted text by exact, case-sensitive
						// character matching.
						result = EqualsString(ItemTypes.GetType(type).Name, name);
						return;
					}
					result = false;
					return;
				}
				// Reached when an uppercase letter starts a name that none of the three queries
				// match.
				throw FormatError(tokenEnd, $"Expected a method name; didn't recognise one.");
			}
			switch (c)
			{
				case '|':
				{
					// Skips the operator and the character after it, evaluates the left operand,
					// skips one separator character, then evaluates the right operand. For
					// "&(IsSolid(0, -1, 0),IsSolid(0, 1, 0))" the left operand starts at index 2
					// and the right one just after the comma. Both sides are always evaluated, and
					// the reported end is where the right operand ended.
					EvaluateCondition(tokenStart + 2, out var leftConditionResult, out var rightConditionStart, ref data);
					EvaluateCondition(rightConditionStart + 1, out var rightConditionResult, out nextTokenStart, ref data);
					result = leftConditionResult || rightConditionResult;
					return;
				}
				case '&':
				{
					EvaluateCondition(tokenStart + 2, out var leftConditionResult, out var rightConditionStart, ref data);
					EvaluateCondition(rightConditionStart + 1, out var rightConditionResult, out nextTokenStart, ref data);
					result = leftConditionResult && rightConditionResult;
					return;
				}
				case '^':
				{
					EvaluateCondition(tokenStart + 2, out var leftConditionResult, out var rightConditionStart, ref data);
					EvaluateCondition(rightConditionStart + 1, out var rightConditionResult, out nextTokenStart, ref data);
					result = leftConditionResult ^ rightConditionResult;
					return;
				}
				case '!':
				{
					// Negation takes the expression immediately after '!', with no separator.
					EvaluateCondition(tokenStart + 1, out var subResult, out nextTokenStart, ref data);
					result = !subResult;
					return;
				}
			}

			throw FormatError(tokenStart, $"Unexpected char {c}");
		}

		private FormatException FormatError(int index, string extraMessage)
		{
			return new FormatException($"Error in condition code format. Code: [{this.Code}], index: {index}. Details: {extraMessage}");
		}

		/// <summary>
		/// Takes the characters between single quotes with no escape handling, so the text can't
		/// contain a quote. The span points into Code, and nextIndex lands just past the closing
		/// quote.
		/// </summary>
		private void ReadString(int index, out System.ReadOnlySpan<char> str, out int nextIndex)
		{
			if (Code[index] != '\'')
			{
				throw FormatError(index, $"Expected string, but didn't start with '");
			}
			for (int i = index + 1; i < Code.Length; i++)
			{
				if (Code[i] == '\'')
				{
					str = this.Code.AsSpan(index + 1, i - index - 1);
					nextIndex = i + 1;
					return;
				}
			}

			throw FormatError(index, $"Expected string, but didn't find closing '");
		}

		/// <summary>
		/// Takes the longest run of digits and sign characters and lets int.TryParse judge it, so
		/// "-1" works while an empty run, "1-2" or a value beyond int range throws.
		/// </summary>
		private void ReadInteger(int index, out int number, out int nextIndex)
		{
			int i = index;
			for (; i < Code.Length; i++)
			{
				var c = Code[i];
				if (c != '-' && c != '+' && (c < '0' || c > '9'))
				{
					break;
				}
			}

			var str = this.Code.AsSpan(index, i - index);
			if (int.TryParse(str, out number))
			{
				nextIndex = i;
				return;
			}

			throw FormatError(index, $"Not an integer? [{str.ToString()}]");
		}

		private bool MatchesToken(int index, string test, out int endOfToken)
		{
			// Set before comparing, so it holds index plus the token length even when the match
			// fails; running off the end of Code counts as no match.
			endOfToken = index + test.Length;
			for (int i = 0; i < test.Length; i++)
			{
				var idx = index + i;
				if (idx >= Code.Length)
				{
					return false;
				}
				if (Code[idx] != test[i])
				{
					return false;
				}
			}

			return true;
		}

		public static bool EqualsString(string A, System.ReadOnlySpan<char> B)
		{
			// Strings of different length fail here without comparing any characters.
			if (A.Length != B.Length)
			{
				return false;
			}
			for (int i = 0; i < A.Length; i++)
			{
				if (A[i] != B[i])
				{
					return false;
				}
			}

			return true;
		}
    }
}
