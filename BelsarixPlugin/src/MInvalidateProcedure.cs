/*
 * Message carrying one flag, IsResource, which is written as a single byte after the base
 * message's data when base streaming succeeds.
 */
using System.IO;

namespace Belsarix.Plugin
{
	public class MInvalidateProcedure : Vice.Core.StreamedMessage
	{
		#region Fields
        public bool IsResource;
		#endregion

		#region Construction
		public MInvalidateProcedure() { }
        public MInvalidateProcedure(bool is_resource) { this.IsResource = is_resource; }
		#endregion

		#region StreamedMessage Members
		protected override bool Stream(System.IO.BinaryWriter writer)
		{
			bool success = base.Stream(writer);
			if (success)
			{
                // Field order here sets the stream layout, and the base result is returned
                // unchanged.
                writer.Write(this.IsResource);
			}

			return success;
		}
		#endregion
	}
}
