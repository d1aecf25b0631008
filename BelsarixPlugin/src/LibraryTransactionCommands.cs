/*
 * Pairs opening and closing an edit transaction on a library as undoable commands, each Begin
 * creating an EndLibraryTransaction as its opposite.
 */
using System.Linq;

using Belsarix.Net;

using Vice.Core;

namespace Belsarix.Plugin
{
	/// <summary>
	/// Used as opposites in a pairing of transaction begin and end
	/// </summary>
	public abstract class LibraryTransactionCommands : Commands2.TargettedCommand
	{
		
		protected internal enum Transaction
		{
			Begin,
			End
		}


		internal LibraryTransactionCommands(IInterfaceMarshal library_marshal, Transaction transaction_endpoint)
			: base(library_marshal)
		{
		}
	}



	/// <summary>
	/// Command for opening a library transaction
	/// </summary>
	public class BeginLibraryTransaction : LibraryTransactionCommands
	{
		public BeginLibraryTransaction(IInterfaceMarshal library)
			:base(library, Transaction.Begin)
		{
		}
		/// <summary>
		/// Accepts the library itself or any bond under it, resolved through
		/// FindAncestor&lt;Library&gt;.
		/// </summary>
		public BeginLibraryTransaction(Bond any_library_ward)
			:this(ObjectMarshal.MarshalObject(any_library_ward is Library ? any_library_ward : any_library_ward.FindAncestor<Library>()))
		{
		}
		
		protected override bool Execute()
		{
			GetTargets<Library>().First().BeginEditTransaction();
			return base.Execute();
		}

		protected override bool Open()
		{
			// The opposite is created before base.Open runs, and only the first marshalled target
			// is passed to it.
			if(Opposite == null)
			{
				Opposite = new EndLibraryTransaction(GetMarshalledTargets().First());
			}
			return base.Open();
		}

	}
}
