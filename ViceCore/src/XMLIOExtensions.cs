/*
 * Saves a StreamableObjectCollection to an XML file or loads it back, disposing the stream object
 * on every path.
 */
using System.Linq;
using System.IO;

namespace Vice.Core
{
	public static class XMLIOExtensions
	{
		public static bool Save( this StreamableObjectCollection collection, string filepath )
		{
			XMLWriteStream xmlstream = new XMLWriteStream();

			bool success = collection.Stream( xmlstream );
			// The file is written only if streaming the collection succeeded.
			if ( success )
			{
				success = xmlstream.Write( filepath );
			}

			xmlstream.Dispose();

			return success;
		}

		public static bool Load( this StreamableObjectCollection collection, string filepath )
		{
			bool loaded = false;
			XMLReadStream xmlstream = new XMLReadStream();

			// A missing or zero-length file returns false and leaves the collection untouched,
			// since Stream, which clears it, is never called.
			if ( File.Exists( filepath ) && ( new FileInfo( filepath ).Length > 0 ) )
			{
				xmlstream.Read( filepath );
				loaded = true;
			}

			// Load the settings from the file if we were able to read it...
			if ( loaded == true )
			{
				loaded = collection.Stream( xmlstream );
			}

			xmlstream.Dispose();

			return loaded;
		}
	}
}
