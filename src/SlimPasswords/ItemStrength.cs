/*
 * Scores one launchable item against a typed command so a list of items can be ranked.
 * UpdateStrength resets the score, keeps the strongest fuzzy match of the command within the
 * item's Name, then adds a bonus when the item's last launch command begins with the typed text.
 * CompareTo puts higher scores first, so sorting a list of these puts the best candidates at the
 * front.
 */
using System;
using System.Collections.Generic;

namespace AlneNex.SlimPasswords
{
	internal class ItemStrength : IComparable<ItemStrength>
	{
		public ItemStrength(LaunchableItem item)
		{
			m_item = item;
		}

		public LaunchableItem Item
		{
			get
			{
				return m_item;
			}
		}

		public Match BestMatch
		{
			get
			{
				return m_bestMatch;
			}
		}

		public int Strength
		{
			get
			{
				return m_strength;
			}
		}

		public int UpdateStrength(string command)
		{
			m_strength = 0;
			m_bestMatch = null;

			// Inactive items stay at zero with no best match, so they sink to the end of a sorted
			// list.
			if (!m_item.Active)
			{
				return 0;
			}

			IList<Match> matches = Match.FindMatches(m_item.Name, command);
			if(matches != null)
			{
				foreach(Match match in matches)
				{
					int matchStrength = match.CalculateStrength(m_item.Name);
					if(matchStrength > m_strength)
					{
						m_strength = matchStrength;
						m_bestMatch = match;
					}
				}
			}

			// Example: typing "ab" against LastCommand "ABC" adds 2*2 = 4. If LastCommand were
			// "Ab", the lengths match too and another 4 is added, 8 in all.
			if(m_item.LastCommand.StartsWith(command, StringComparison.InvariantCultureIgnoreCase))
			{
				m_strength += command.Length * command.Length;
				if(command.Length == m_item.LastCommand.Length)
				{
					m_strength += command.Length * command.Length;
				}
			}

			return m_strength;
		}

		#region IComparable<ItemStrength> Members

		public int CompareTo(ItemStrength other)
		{
			if(m_strength < other.m_strength)
				return 1;
			else if(m_strength > other.m_strength)
				return -1;
			else
				return 0;
		}

		#endregion

		private LaunchableItem m_item;
		private Match m_bestMatch;
		private int m_strength;
	}
}
