using System;
using System.Collections.Generic;
using System.Linq;

namespace Vice.Core
{
	public static class StringExtensions
	{
		/// <summary>
		/// Segments a given string into the parts enclosed by the two characters passed in.
		/// A line grouped by quotes can be parsed by Segment( '"', '"' ). When trim is set,
		/// the enclosing characters are removed from the returned strings.
		/// </summary>
		public static string[] Segment( this string s, char left, char right, bool trim = false )
		{
			List<string> segments = new List<string>();
			int scan = 0, last = 0, max = s.Length;
			int trim_size = trim ? 1 : 0;

			while ( last < max )
			{
				// Find our left marker...
				scan = last;
				while ( ( scan < max ) && ( s[ scan ] != left ) ) { ++scan; }
				if ( scan >= max )
				{
					// No segments left.
					break;
				}
				last = scan + 1;

				// Find matching right marker...
				while ( ( last < max ) && ( s[ last ] != right ) ) { ++last; }
				if ( last >= max )
				{
					// No segments left.
					break;
				}

				// We have a starting segment!
				segments.Add( s.Substring( scan + trim_size, ( last - scan + 1 ) - 2 * trim_size ) );

				// Now begin processing the next group...
				if ( s[ last ] == right )
				{
					// Now move past the current group boundary so we can find another one possibly.
					++last;
				}
			}

			return segments.ToArray();
		}

		/// <summary>
		/// This will find the next instance of a character starting at the given start index.
		/// If the character in question is an escaped character, this function will continue
		/// to search forward until it finds a non-escaped character of the specified type.
		/// </summary>
		public static int IndexOfNonEscaped( this string s, char find, int start = 0 )
		{
			char last_char = '\0';
			// A negative start searches from 0; on an empty string or a start past the end
			// the loop never runs and -1 is returned.
			start = Math.Max( 0, start );

			for ( int i = start; i < s.Length; ++i )
			{
				char next_char = s[ i ];

				// Only the single preceding character is checked, so a find char after "\\\\"
				// still counts as escaped.
				if ( ( next_char == find ) && ( last_char != '\\' ) )
				{
					return i;
				}

				last_char = next_char;
			}

			return -1;
		}
	}
}
