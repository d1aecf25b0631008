using System.Linq;

using Vice.Core;

namespace Belsarix.Plugin
{
    /// <summary>
    /// Command to cleanly end a library transaction (i.e. at the end of a procedure edit).
    /// 
    /// Complements BeginLibraryTransaction command. It performs all duties of that command
    /// and yet terminates the overall transaction.
    /// 
    /// For more see: BeginLibraryTransaction
    /// 
    /// </summary>     
    public class EndLibraryTransaction : LibraryTransactionCommands
    {
        /// <summary>
        /// EndLibraryTransaction constructor.
        /// </summary>
        public EndLibraryTransaction(IInterfaceMarshal library)
            : base(library, LibraryTransactionCommands.Transaction.End)
        {
        }

        /// <summary>
        /// Ward > Bond based constructor.
        /// 
        /// If the ward is of type Library, then the transaction is applied to the library itself
        /// via a Library > Bond. If the ward is any other object the transaction is applied to
        /// the enclosing library via a non-virtual Ward > Bond.
        /// </summary>
        public EndLibraryTransaction(Bond any_library_ward)
            : this(ObjectMarshal.MarshalObject(any_library_ward is Library?(Library)any_library_ward:any_library_ward.FindAncestor<Library>()))
        {
        }


        // Command

        protected override bool Execute()
        {
            // The library is reached through the first marshalled target, so the edit transaction
            // is closed before the base command runs its own execution.
            GetTargets<Library>().First().EndEditTransaction();
            return base.Execute();
        }

        // Command

        protected override bool Open()
        {
            // Undo is a BeginLibraryTransaction on the same library, built once on the first open
            // so redo reuses it.
            if (Opposite == null)
                Opposite = new BeginLibraryTransaction(GetMarshalledTargets().First());
            return base.Open();
        }

    }
}
