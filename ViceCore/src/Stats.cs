/*
 * Holds performance statistics read from a binary message and keeps a long-lived, bindable copy up
 * to date. MStatSnapshot.Stream reads a timestamp, a count and that many Stat records into a fresh
 * StatCollection, which groups them into StatCategory lists by category string.
 * StatCollection.Update merges such a snapshot into an existing collection. It adds unseen
 * categories and stats and updates matching ones in place, so bound views get property-change
 * events instead of rebuilt lists.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace Vice.Core
{
	public delegate void StatsEventHandler( StatsChangedEvent e );

	/// <summary>
	/// Raised through StatsEventHandler when statistics change.
	/// </summary>
	public class StatsChangedEvent : EventArgs
	{
	}

	/// <summary>
	/// One named counter with its running values. Each Desc property gives the display text for the
	/// matching number, and Update raises change events for both the number and its Desc.
	/// </summary>
	public class Stat : INotifyPropertyChanged
	{
		// Public properties...

		public string Category { get; private set; }
		public string Name { get; private set; }
		public string Units { get; private set; }
		public int Total { get; private set; }
		public int Minest { get; private set; }
		public int Maxest { get; private set; }
		public int Value { get; private set; }
		public int Min { get; private set; }
		public int Max { get; private set; }
		public int Delta { get; private set; }
		public int Average { get; private set; }

		public string TotalDesc { get { return FormatNZ( Total ); } }
		public string MinestDesc { get { return Format( Minest ); } }
		public string MaxestDesc { get { return Format( Maxest ); } }
		public string ValueDesc { get { return Format( Value ); } }
		public string MinDesc { get { return Format( Min ); } }
		public string MaxDesc { get { return Format( Max ); } }
		public string DeltaDesc { get { return FormatNZ( Delta ); } }
		public string AverageDesc { get { return Format( Average ); } }

		// Public methods...

		private Stat() { }

		/// <summary>
		/// Fields are read in a fixed order: two strings, then Total, Minest, Maxest, Value, Min,
		/// Max, Average and Delta as 32-bit integers, so Average comes before Delta in the data.
		/// </summary>
		private bool Stream( BinaryReader reader )
		{
			Category = reader.ReadString();
			Name = reader.ReadString();
			Total = reader.ReadInt32();
			Minest = reader.ReadInt32();
			Maxest = reader.ReadInt32();
			Value = reader.ReadInt32();
			Min = reader.ReadInt32();
			Max = reader.ReadInt32();
			Average = reader.ReadInt32();
			Delta = reader.ReadInt32();

			// Grab units from the name when present.
			int open_bracket = Name.IndexOf( '(' );
			int close_bracket = Name.IndexOf( ')' );
			// Units come from the first parenthesised part of the name: "Frame time (ms)" gives
			// Units "ms" and Name "Frame time". Without a '(' found before the first ')', Units
			// stays null and Name is kept whole.
			if ( open_bracket != -1 && close_bracket != -1 && open_bracket < close_bracket )
			{
				Units = Name.Substring( open_bracket + 1, close_bracket - open_bracket - 1 );
				Name = Name.Substring( 0, open_bracket ).Trim();
			}

			return true;
		}

		public static Stat Create( BinaryReader reader )
		{
			Stat stat = new Stat();
			if ( stat.Stream( reader ) )
			{
				return stat;
			}
			return null;
		}

		/// <summary>
		/// Copies Name and the eight numbers from other, raising a change only for values that
		/// differ, so an unchanged stat fires no events.
		/// </summary>
		internal void Update( Stat other )
		{
			if ( other.Name != Name )
			{
				Name = other.Name;
				NPCBoth( "Name" );
			}
			if ( other.Total != Total )
			{
				Total = other.Total;
				NPCBoth( "Total" );
			}
			if ( other.Minest != Minest )
			{
				Minest = other.Minest;
				NPCBoth( "Minest" );
			}
			if ( other.Maxest != Maxest )
			{
				Maxest = other.Maxest;
				NPCBoth( "Maxest" );
			}
			if ( other.Value != Value )
			{
				Value = other.Value;
				NPCBoth( "Value" );
			}
			if ( other.Min != Min )
			{
				Min = other.Min;
				NPCBoth( "Min" );
			}
			if ( other.Max != Max )
			{
				Max = other.Max;
				NPCBoth( "Max" );
			}
			if ( other.Delta != Delta )
			{
				Delta = other.Delta;
				NPCBoth( "Delta" );
			}
			if ( other.Average != Average )
			{
				Average = other.Average;
				NPCBoth( "Average" );
			}
		}

		#region INotifyPropertyChanged implementation

		public event PropertyChangedEventHandler PropertyChanged;
		protected void NPC( string name )
		{
			if ( PropertyChanged != null )
			{
				PropertyChanged( this, new PropertyChangedEventArgs( name ) );
			}
		}
		private void NPCBoth( string name )
		{
			NPC( name );
			NPC( name + "Desc" );
		}
		private string Format( int number )
		{
			// The two int extremes render as an empty string. Any other value uses N0; for
			// example, 12345 becomes "12,345" where the culture groups digits with commas.
			if ( ( number == int.MaxValue ) || ( number == int.MinValue ) )
			{
				return "";
			}
			return number.ToString( "N0" );
		}
		private string FormatNZ( int number )
		{
			// Same as Format, but zero is blanked as well; Total and Delta use this form.
			if ( ( number == int.MaxValue ) || ( number == int.MinValue ) || ( number == 0 ) )
			{
				return "";
			}
			return number.ToString( "N0" );
		}

		#endregion
	}

	public class StatCategory : ObservableCollection<Stat>
	{
		public string Category { get; private set; }

		public StatCategory( string category )
		{
			Category = category;
		}
	}

	public class StatCollection : ObservableCollection<StatCategory>, INotifyPropertyChanged
	{
		// Public interface...

		public int Timestamp { get; private set; }

		/// <summary>
		/// Timestamp is set first. Categories match on their string, and stats match on Name after
		/// units were stripped. A new stat object is added as is, so it is shared with new_stats.
		/// Stats and categories absent from new_stats are kept.
		/// </summary>
		public void Update( StatCollection new_stats )
		{
			SetTimestamp( new_stats.Timestamp );
			foreach ( StatCategory new_cat in new_stats )
			{
				// It's possible we haven't sent this category before.
				// Search lazily for some existing data for the category in our stats.
				StatCategory cat = this.Where( c => c.Category == new_cat.Category ).FirstOrDefault();
				if ( cat == null )
				{
					// No category was found, create a new one and add that into our collection.
					cat = new StatCategory( new_cat.Category );
					Add( cat );
				}

				foreach ( Stat new_stat in new_cat )
				{
					// Again search lazily for our stat by name and make it if we can't find one.
					Stat stat = cat.Where( s => s.Name == new_stat.Name ).FirstOrDefault();
					if ( stat == null )
					{
						// No existing stat object was found, so track this new one instead.
						cat.Add( new_stat );
					}
					else
					{
						// We have an existing stat object, so update it with the new data.
						stat.Update( new_stat );
					}
				}
			}
		}

		public void AddStat( Stat new_stat )
		{
			StatCategory cat = this.Where( c => c.Category == new_stat.Category ).FirstOrDefault();
			if ( cat == null )
			{
				cat = new StatCategory( new_stat.Category );
				Add( cat );
			}

			cat.Add( new_stat );
		}

		// Private methods...

		internal void SetTimestamp( int timestamp )
		{
			// Raises the change through ObservableCollection's OnPropertyChanged on every call,
			// even when the value is the same.
			Timestamp = timestamp;
			OnPropertyChanged( new PropertyChangedEventArgs( "Timestamp" ) );
		}
	}

	public class MStatSnapshot : StreamedMessage
	{
		// Public interface..

		public StatCollection Stats { get; private set; }

		// Private methods...

		protected override bool Stream( BinaryReader reader )
		{
			// Stream in the base class...
			base.Stream( reader );

			// Then stream in our stat data...
			Stats = new StatCollection();
			// Layout after the base message: an Int32 timestamp, an Int32 count, then count Stat
			// records. A null from Stat.Create stops the read with false.
			Stats.SetTimestamp( reader.ReadInt32() );
			int num = reader.ReadInt32();
			for ( int i = 0; i < num; i++ )
			{
				Stat new_stat = Stat.Create( reader );
				if ( new_stat == null )
				{
					return false;
				}
				else
				{
					Stats.AddStat( new_stat );
				}
			}

			return true;
		}
	}
}
