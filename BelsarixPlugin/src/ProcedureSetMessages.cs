/*
 * Two streamed messages. MProcedureSet only writes, putting the new procedure ID after the base
 * fields, and MRestoreStatus only reads, taking a success flag after them.
 */
using System.IO;
using Vice.Core;

namespace Belsarix.Plugin
{
	/// <summary>
	/// Session has switched to a new procedure
	/// </summary>
	class MProcedureSet : StreamedMessage
    {
		public int ProcedureID;
		public MProcedureSet() { }
		public MProcedureSet(int proc_id) { ProcedureID = proc_id; }
        protected override bool Stream(BinaryWriter writer)
        {
            if (!base.Stream(writer))
                return false;
            // Written as a 32-bit integer after the base header and skipped if the base write
            // failed.
            writer.Write(ProcedureID);
            return true;
        }
    }

	/// <summary>
	/// Result of procedure review
	/// </summary>
	public class MRestoreStatus : StreamedMessage
	{
		public bool RestoreSuccess;
		public MRestoreStatus() { }
		public MRestoreStatus(bool ok) { RestoreSuccess = ok; }
		protected override bool Stream(BinaryReader reader)
		{
			if (!base.Stream(reader))
				return false;
			// Only read after the base fields parse; returns false and leaves RestoreSuccess
			// unchanged otherwise.
			RestoreSuccess = reader.ReadBoolean();
			return true;
		}
	}
}
