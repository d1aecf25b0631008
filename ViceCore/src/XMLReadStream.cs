/*
 * Reads an XML document as a nested sequence of named blocks for IStream consumers. A stack of
 * ElementEnumerator cursors tracks position. StartBlock or StartBlockNoWrap moves the top cursor
 * to the next element and, if its name matches, pushes a new cursor over that element's children;
 * EndBlock pops it. Data reads consume the next child element's text, while Attribute reads look
 * at the element the top cursor was opened on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Globalization;

namespace Vice.Core
{
	public class XMLReadStream : IStream, IDisposable
	{
		private XmlDocument m_Doc = null;

		public XMLReadStream()
		{
			m_Doc = new XmlDocument();
			// With no resolver, external resources such as DTDs are not fetched while loading.
			m_Doc.XmlResolver = null;

			// The bottom cursor iterates the document node, so the first StartBlock call sees the
			// root element.
			m_Stack.Add( new ElementEnumerator( m_Doc ) );
		}

		public bool Read( string file_path )
		{
			bool success = true;

			// A missing or empty file still returns true, leaving the document empty so later
			// block calls find nothing. Only a load exception gives false.
			if ( File.Exists( file_path ) && ( new FileInfo( file_path ).Length > 0 ) )
			{
				try
				{
					m_Doc.Load( file_path );
				}
				catch ( Exception )
				{
					success = false;
				}
			}

			return success;
		}

		public bool StartBlock( string name )
		{
			XmlElement xml = CurrentBlock.PeekNext();

			// The peek does not move the cursor, so on a name mismatch the element stays available
			// for the next request.
			if ( ( xml != null ) && ( xml.Name == name ) )
			{
				xml = CurrentBlock.GetNext();
				m_Stack.Add( new ElementEnumerator( xml ) );
				return true;
			}

			return false;
		}
		public bool StartBlockNoWrap( string name )
		{
			XmlElement xml = CurrentBlock.PeekNextNoWrap();

			if ( ( xml != null ) && ( xml.Name == name ) )
			{
				xml = CurrentBlock.GetNextNoWrap();
				m_Stack.Add( new ElementEnumerator( xml ) );
				return true;
			}

			return false;
		}

		public bool EndBlock()
		{
			if ( m_Stack.Count > 0 )
			{
				m_Stack.RemoveAt( m_Stack.Count - 1 );
				return true;
			}

			return false;
		}

		private string GetBlockData( string name )
		{
			// The element is consumed even when its name does not match. In that case null comes
			// back and the caller's value is left unchanged.
			XmlElement xml = CurrentBlock.GetNextNoWrap();

			if ( ( xml != null ) && ( xml.Name == name ) )
			{
				return xml.InnerText;
			}

			return null;
		}

		public bool Data( string name, ref string data )
		{
			string s = GetBlockData( name );
			if ( s != null )
			{
				data = s;
				return true;
			}

			return false;
		}
		public bool Data( string name, ref int data )
		{
			string s = GetBlockData( name );
			if ( s != null )
			{
				int i = 0;
				if ( int.TryParse( s, out i ) )
				{
					data = i;
					return true;
				}
			}

			return false;
		}
		public bool Data( string name, ref bool data )
		{
			string s = GetBlockData( name );
			if ( s != null )
			{
				// Comparison ignores case, so "TRUE" or "false" are accepted; any other text
				// returns false.
				if ( String.Compare( s, "True", true ) == 0 )
				{
					data = true;
					return true;
				}
				else if ( String.Compare( s, "False", true ) == 0 )
				{
					data = false;
					return true;
				}
			}

			return false;
		}
		public bool Data( string name, ref float data )
		{
			string s = GetBlockData( name );
			if ( s != null )
			{
				// Handle the case where we've got exact binary data...
				int first_space = s.IndexOf( ' ' );
				// Text with a space is taken as exact bits. The hex after the first space becomes
				// a UInt32, laid out low byte first and reinterpreted on a little-endian machine.
				// So "1.5 3FC00000" gives 1.5 whatever the decimal text says.
				if ( first_space != -1 )
				{
					UInt32 value = Convert.ToUInt32( s.Substring( first_space + 1 ), 16 );
					byte[] bytes = new byte[ 4 ];
					bytes[ 3 ] = (byte)( ( value >> 24 ) & 0xff );
					bytes[ 2 ] = (byte)( ( value >> 16 ) & 0xff );
					bytes[ 1 ] = (byte)( ( value >> 8 ) & 0xff );
					bytes[ 0 ] = (byte)( ( value >> 0 ) & 0xff );
					data = BitConverter.ToSingle( bytes, 0 );
					return true;
				}

				// Otherwise, try to treat it as a real number...
				float f = 0;
				// Otherwise the text is parsed with the invariant culture, so a dot is always the
				// decimal separator.
				if ( float.TryParse( s, NumberStyles.Float, CultureInfo.InvariantCulture, out f ) )
				{
					data = f;
					return true;
				}
			}

			return false;
		}

		private string GetBlockAttribute( string name )
		{
			// CurrentBlock.Parent is the element the top block was opened on, so attributes come
			// from it and not from its children. A missing attribute yields null.
			return CurrentBlock.Parent.Attributes.OfType<XmlAttribute>().Where( a => a.Name == name ).Select( a => a.InnerText ).FirstOrDefault();
		}
		public bool Attribute( string name, ref string data )
		{
			string s = GetBlockAttribute( name );
			if ( s != null )
			{
				data = s;
				return true;
			}

			return false;
		}
		public bool Attribute( string name, ref int data )
		{
			string s = GetBlockAttribute( name );
			if ( s != null )
			{
				int i = 0;
				if ( int.TryParse( s, out i ) )
				{
					data = i;
					return true;
				}
			}

			return false;
		}
		public bool Attribute( string name, ref bool data )
		{
			string s = GetBlockAttribute( name );
			if ( s != null )
			{
				if ( String.Compare( s, "True", true ) == 0 )
				{
					data = true;
					return true;
				}
				else if ( String.Compare( s, "False", true ) == 0 )
				{
					data = false;
					return true;
				}
			}

			return false;
		}
		public bool Attribute( string name, ref float data )
		{
			string s = GetBlockAttribute( name );
			if ( s != null )
			{
				float f = 0;
				if ( float.TryParse( s, NumberStyles.Float, CultureInfo.InvariantCulture, out f ) )
				{
					data = f;
					return true;
				}
			}

			return false;
		}

		public bool IsLoading
		{
			get { return true; }
		}
		public bool IsSaving
		{
			get { return false; }
		}

		public void Dispose()
		{
			m_Doc = null;
		}

		#region Stack Objects

		private class ElementEnumerator
		{
			public XmlNode Parent { get; private set; }
			public XmlElement Current { get; private set; }

			public ElementEnumerator( XmlNode parent )
			{
				Parent = parent;
			}

			/// <summary>
			/// Advances from Current to the next sibling element, skipping non-element nodes such
			/// as text. When there is none, it restarts at the first child element if nothing has
			/// been read yet or wrapping is allowed. With no_wrap, after the last element it
			/// returns null. speculative leaves Current unchanged, which is how the Peek methods
			/// look ahead.
			/// </summary>
			public XmlElement GetNext( bool no_wrap = false, bool speculative = false )
			{
				// Get the next item...
				XmlElement found = null;
				bool not_at_start = ( Current != null );
				if ( not_at_start )
				{
					XmlNode scanner = Current.NextSibling;
					while ( ( scanner != null ) && !( scanner is XmlElement ) )
					{
						scanner = scanner.NextSibling;
					}
					found = (XmlElement)scanner;
				}

				// If we didn't find one, and we're either specifically not in no-wrap mode
				// or we're at the start of the child enumeration, grab the first element.
				if ( found == null )
				{
					if ( !not_at_start || !no_wrap )
					{
						XmlNode scanner = Parent.FirstChild;
						while ( ( scanner != null ) && !( scanner is XmlElement ) )
						{
							scanner = scanner.NextSibling;
						}
						found = (XmlElement)scanner;
					}
				}

				// We want to save off the result if we're not just peeking.
				if ( !speculative )
				{
					Current = found;
				}

				// Return the element...
				return found;
			}

			public XmlElement PeekNext()
			{
				return GetNext( false, true );
			}
			public XmlElement GetNextNoWrap()
			{
				return GetNext( true, false );
			}
			public XmlElement PeekNextNoWrap()
			{
				return GetNext( true, true );
			}
		}

		#endregion

		private List<ElementEnumerator> m_Stack = new List<ElementEnumerator>();
		/// <summary>
		/// Null when the stack is empty, which EndBlock can reach by popping the bottom cursor too.
		/// </summary>
		private ElementEnumerator CurrentBlock { get { return m_Stack.LastOrDefault(); } }
	}
}
