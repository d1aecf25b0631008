using System;
using System.Xml;
using System.Collections.Generic;
using System.Linq;

namespace Vice.Core
{
	/// <summary>
	/// A stream that Writes out bond data
	/// </summary>
	public class XMLWriteStream : IStream, IDisposable
	{
		private XmlDocument m_Doc;
		/// <summary>
		/// Innermost open element, or the document itself when no block is open; the first
		/// StartBlock therefore creates the document root.
		/// </summary>
		private XmlNode CurrentBlock
		{
			get
			{
				// Return the first if available
				if (m_Stack.Count > 0)
				{
					// The list is used as a stack whose last entry is the innermost open block.
					return m_Stack.Last();
				}
				// Otherwise the document node
				return m_Doc;
			}
		}
		private List<XmlElement> m_Stack = new List<XmlElement>();

		public XMLWriteStream()
		{
			// Create the document
			m_Doc = new XmlDocument();
		}
		public bool Write(string file_path)
		{
			bool bRtn = true;
			try
			{
				m_Doc.Save(file_path);
			}
			catch (Exception)
			{
				bRtn = false;
			}
			return bRtn;
		}
		public bool StartBlock(string name)
		{
			// Create the new xml node
			XmlElement newBlock = m_Doc.CreateElement(name);
			// Connect it up. All leaf nodes are connected to the root.
			CurrentBlock.AppendChild(newBlock);
			// Add it to the stack for reference.
			m_Stack.Add(newBlock);
			return true;
		}
		/// <summary>
		/// XML nesting has no separate wrapped form, so this behaves exactly like StartBlock.
		/// </summary>
		public bool StartBlockNoWrap(string name)
		{
			return StartBlock(name);
		}
		public bool EndBlock()
		{
			// Can we pop the last node array off the stack?
			if (m_Stack.Count > 0)
			{
				m_Stack.RemoveAt(m_Stack.Count - 1);
				return true;
			}
			// False means EndBlock was called more often than StartBlock.
			return false;
		}
		private bool AddDataBlock(string name, string data)
		{
			// Start the new data block.
			if (!StartBlock(name))
			{
				return false;
			}
			// Insert the name and value
			CurrentBlock.InnerText = data;
			// Close the block
			return EndBlock();
		}
		public bool Data(string name, ref string data)
		{
			return AddDataBlock(name, data);
		}
		public bool Data(string name, ref int data)
		{
			// Convert to string format and store
			return AddDataBlock(name, data.ToString());
		}
		public bool Data(string name, ref bool data)
		{
			return AddDataBlock(name, data ? "True" : "False");
		}
		/// <summary>
		/// "R" round-trip format so the float reads back to the identical value.
		/// </summary>
		public bool Data(string name, ref float data)
		{
			// Convert to string format and store
			return AddDataBlock(name, data.ToString("R"));
		}
		private bool AddBlockAttribute(string name, string data)
		{
			var attr = m_Doc.CreateAttribute(name);
			if (attr == null) return false;
			attr.InnerText = data;
			// Attaches to the innermost open block; with no block open CurrentBlock is the
			// document, which has no attribute collection.
			CurrentBlock.Attributes.Append(attr);
			return true;
		}
		public bool Attribute(string name, ref string data)
		{
			return AddBlockAttribute(name, data);
		}
		public bool Attribute(string name, ref int data)
		{
			// Convert to string format and store
			return AddBlockAttribute(name, data.ToString());
		}
		public bool Attribute(string name, ref bool data)
		{
			return AddBlockAttribute(name, data ? "True" : "False");
		}
		public bool Attribute(string name, ref float data)
		{
			// Convert to string format and store
			return AddBlockAttribute(name, data.ToString("R"));
		}
		public bool IsLoading
		{
			get
			{
				return false;
			}
		}
		public bool IsSaving
		{
			get
			{
				return true;
			}
		}
		public void Dispose()
		{
			m_Doc = null;
		}
	}
}
