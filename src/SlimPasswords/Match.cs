/*
 * Finds every way the characters of a command occur in order, case-insensitively, within a name,
 * and scores the best one. FindMatches makes a root Match for each occurrence of the first
 * character. FindSubMatches then recursively builds a tree of later positions, keeping only
 * branches that use up the whole command. CalculateStrength walks that tree and takes the
 * strongest child at each level.
 */
using System;
using System.Collections.Generic;

namespace AlneNex.SlimPasswords
{
	internal class Match
	{


		public Match(int index)
		{
			if (index < 0)
				throw new ArgumentOutOfRangeException("index", "The index cannot be less than zero.");

			m_index = index;
		}

		public int Index
		{
			get
			{
				return m_index;
			}
		}

		public IList<Match> NextMatches
		{
			get
			{
				return m_nextMatches;
			}
		}

		public static IList<Match> FindMatches(string name, string command)
		{
			List<Match> matches = new List<Match>();

			int nameIndex = -1;
			// The command must be non-empty, because its first character is read directly.
			string remainingCommand = command.Substring(1);

			while ((nameIndex = name.IndexOf(command[0].ToString(), nameIndex + 1, StringComparison.InvariantCultureIgnoreCase)) != -1)
			{
				Match match = new Match(nameIndex);

				if (FindSubMatches(match, name, remainingCommand))
				{
					matches.Add(match);
				}
			}

			return matches;
		}

		/// <summary>
		/// Searches only after previousMatch.Index, so characters stay in order. Returns false, and
		/// attaches nothing, when the rest of the command cannot be placed; every child that is
		/// attached can itself finish the command.
		/// </summary>
		private static bool FindSubMatches(Match previousMatch, string name, string command)
		{
			if (command.Length == 0)
			{
				return true;
			}

			bool goodMatches = false;
			int nameIndex = previousMatch.Index;
			string remainingCommand = command.Substring(1);

			while ((nameIndex = name.IndexOf(command[0].ToString(), nameIndex + 1, StringComparison.InvariantCultureIgnoreCase)) != -1)
			{
				Match match = new Match(nameIndex);

				if (FindSubMatches(match, name, remainingCommand))
				{
					previousMatch.NextMatches.Add(match);
					goodMatches = true;
				}
			}

			return goodMatches;
		}

		public int CalculateStrength(string name)
		{
			// The index must lie inside the name, because the scoring reads name[m_index].
			if (name.Length <= m_index)
			{
				throw new ArgumentException("The name is smaller than the matching index.", "name");
			}

			return CalculateStrength(name, -1);
		}

		private int CalculateStrength(string name, int previousIndex)
		{
			// Example: name "My Bank", command "mb". The root is at 0: it counts as adjacent to
			// -1, so 1+4, plus 1 for uppercase 'M', gives 6. The child is at 3: name[2] is a
			// space, so 1+3, plus 1 for 'B', gives 5. Total 11.
			int ownStrength = 1;

			/// Give a bonus if the character 
			/// is contingent to the 
			/// previous matched character.
			if (m_index == previousIndex + 1)
			{
				ownStrength += 4;
			}
			else if(m_index > 0)
			{
				char previousChar = name[m_index - 1];
				
				if(!Char.IsLetterOrDigit(previousChar))
				{
					ownStrength += 3;
				}
			}

			/// Uppercase letters match better.
			if(Char.IsUpper(name[m_index]))
			{
				ownStrength += 1;
			}

			int mostChildStrength = 0;
			foreach (Match nextMatch in m_nextMatches)
			{
				int nextStrength = nextMatch.CalculateStrength(name, m_index);
				if (nextStrength > mostChildStrength)
				{
					mostChildStrength = nextStrength;
				}
			}

			return ownStrength + mostChildStrength;
		}

		private int m_index;
		private List<Match> m_nextMatches = new List<Match>();
	}
}
