/*
 * Wraps a ConnectionViewModel to supply highlight state for a drawn connection, relaying the
 * connection's own property changes as notifications for the decorator's properties. The
 * Connection setter moves the change subscription from the old view model to the new one, and
 * Dispose clears it, which detaches the handler.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace Belsarix.Plugin
{
	/// <summary>
	/// Provides highlighting details for a connection
	/// </summary>
	public class ConnectionDecorator : INotifyPropertyChanged, IDisposable
	{
		#region Backing Members

		private ConnectionViewModel m_Connection;
		#endregion
		#region Public API
		public ConnectionViewModel Connection
		{
			get
			{
				return m_Connection;
			}
			private set
			{
				// Both values are captured before assignment so the subscription swap and the
				// null-to-non-null comparison see the old and new connection.
				ConnectionViewModel old = m_Connection;
				ConnectionViewModel cur = value;
				if (cur != old)
				{
					if (old != null)
					{
						m_Connection.PropertyChanged -= new PropertyChangedEventHandler(HilightedConnection_PropertyChanged);
					}
					m_Connection = value;
					if (cur != null)
					{
						m_Connection.PropertyChanged += new PropertyChangedEventHandler(HilightedConnection_PropertyChanged);
					}
					NPC("HilightedConnection");

					// IsHilighted is announced only when the decorator goes between having and not
					// having a connection, not when one connection replaces another.
					if ((cur != null) != (old != null))
						NPC("IsHilighted");

				}
			}
		}

		private void HilightedConnection_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Cursor changes map to the matching end's highlight, endpoint, position and handle
			// changes to the gradient direction, and IsHighlighted to IsConnectionAvailable; other
			// names are ignored.
			if (e.PropertyName == "IsCursorOverSource")
			{
				NPC("IsSourceHilighted");
			}
			else if (e.PropertyName == "IsCursorOverSink")
			{
				NPC("IsSinkHilighted");
			}
			else if (e.PropertyName == "Source")
			{
				OnLineChanged();
			}
			else if (e.PropertyName == "Sink")
			{
				OnLineChanged();
			}
			else if (e.PropertyName == "SourcePosition")
			{
				OnLineChanged();
			}
			else if (e.PropertyName == "SourceHandle")
			{
				OnLineChanged();
			}
			else if (e.PropertyName == "SinkPosition")
			{
				OnLineChanged();
			}
			else if (e.PropertyName == "SinkHandle")
			{
				OnLineChanged();
			}
			else if (e.PropertyName == "IsHighlighted")
			{
				NPC("IsConnectionAvailable");
			}
		}

		public bool IsConnectionAvailable
		{
			get
			{
				return m_Connection != null && m_Connection.IsHighlighted;
			}
		}

		private void OnLineChanged()
		{
			//Recompute the gradient on the line
			NPC("HilightGradientOrientation");
		}

		public bool IsSourceHilighted
		{
			get
			{
				return m_Connection.IsCursorOverSource;
			}
		}

		public bool IsSinkHilighted
		{
			get
			{
				return m_Connection.IsCursorOverSink;
			}
		}

		public Color SourceColour
		{
			get
			{
				return Colors.White;
			}
		}

		public Color SinkColour
		{
			get
			{
				return Colors.White;
			}
		}

		/// <summary>
		/// Snaps the sink-minus-source direction to its dominant axis in degrees, e.g. (10, -3)
		/// gives 0 and (-2, 5) gives 90 with WPF's downward Y, while equal magnitudes such as (4,
		/// 4) take the vertical branch.
		/// </summary>
		public float HilightGradientOrientation
		{
			get
			{
				Vector posv = Point.Subtract(Connection.SinkPosition, Connection.SourcePosition);
				if (Math.Abs(posv.X) > Math.Abs(posv.Y))
				{
					return posv.X > 0 ? 0 : 180;
				}
				else
				{
					return posv.Y > 0 ? 90 : -90;
				}
			}
		}
		#endregion

		public ConnectionDecorator(ConnectionViewModel connection)
		{
			Connection = connection;
		}

		public void Dispose()
		{
			Connection = null;
		}

		#region INotifyPropertyChanged
		/// <summary>
		/// Helps raise properties
		/// </summary>
		/// <param name="name"></param>
		protected void NPC(string name) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name)); }

		public event PropertyChangedEventHandler PropertyChanged;
		#endregion
	}
}
