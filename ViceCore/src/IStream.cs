/*
 * One interface for loading and saving: Attribute and Data take their values by ref, so one
 * streaming routine can serve both directions. Blocks open with StartBlock or StartBlockNoWrap and
 * close with EndBlock.
 */
using System;
using System.IO.Compression;


namespace Vice.Core
{
	/// <summary>
	/// Summary description for IStream.
	/// </summary>
	public interface IStream : IDisposable
	{
		bool StartBlock(string name);
		bool StartBlockNoWrap(string name);
		bool EndBlock();
		bool Attribute(string name, ref string data);
		bool Attribute(string name, ref int data);
		bool Attribute(string name, ref bool data);
		bool Attribute(string name, ref float data);
		bool Data(string name, ref string data);
		bool Data(string name, ref int data);
		bool Data(string name, ref bool data);
		bool Data(string name, ref float data);

		bool IsLoading { get; }
		bool IsSaving { get; }
	}
}
