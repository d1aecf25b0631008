/*
 * Streamed messages about a synthesis job. MSynthesisStart reads a job id, a start time and a
 * counted list of procedure closures from a stream. Its Setup then finds the procedure's category
 * and name when there is exactly one closure, and links every closure to the library and job.
 * MSynthesisReport carries the job id with a counted list of log lines.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Belsarix.Plugin
{
    /// <summary>
    /// Start processing a synthesis
    /// </summary>
    public class MSynthesisStart : Vice.Core.StreamedMessage
    {
        public int JobID
        {
            get;
            private set;
        }

        /// <summary>
        /// value from server time when synthesis process begins
        /// </summary>
        public int StartTime
        {
            get;
            private set;
        }

        /// <summary>
        /// Processes that will be used to create shapes.
        /// </summary>
        public ObservableCollection<ProcedureClosure> Closures
        {
            get;
            private set;
        }

        public bool IsSingleProcedure
        {
            get
            {
                // True only for exactly one closure.
                return Closures.Count == 1;
            }
        }

        public bool IsMultiProcedure
        {
            get
            {
                // Zero closures also counts as multi-procedure, since that is not exactly one.
                return !IsSingleProcedure;
            }
        }

        public string ProcedureCategory
        {
            get;
            private set;
        }

        public string ProcedureName
        {
            get;
            private set;
        }

        /// <summary>
        /// Read start message from a stream
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        protected override bool Stream(BinaryReader reader)
        {
            // The base message data comes first, and this message's fields are read only when that
            // read succeeds.
            bool result = base.Stream(reader);
            if (result)
            {
                JobID = reader.ReadInt32();
                StartTime = reader.ReadInt32();

                // A count prefix; a zero or negative count leaves the collection empty.
                int length = reader.ReadInt32();
                Closures = new ObservableCollection<ProcedureClosure>();
                // The loop stops at the first closure whose read fails. That closure is still
                // added, and false is returned.
                for (int count = 0; result && count < length; ++count)
                {
                    ProcedureClosure closure = new ProcedureClosure();
                    result = closure.Stream(reader);
                    Closures.Add(closure);
                }
            }
            return result;
        }

        public void Setup(Library library, SynthesisJob job)
        {
            // Both names are reset to empty, so they stay empty for several closures or when the
            // lookup returns null.
            ProcedureCategory = "";
            ProcedureName = "";
            if(IsSingleProcedure)
            {
                // The lookup uses the TypeID of the only closure.
                int procedure_id = Closures[0].TypeID;
                ProcedureProbe procedure = library.Directory.FindProcedure(procedure_id);
                if (procedure != null)
                {
                    ProcedureCategory = procedure.Category;
                    ProcedureName = procedure.Name;
                }
            }

            //setup references
            int count = 0;
            foreach (ProcedureClosure closure in Closures)
            {
                // Each closure gets its zero-based position, so three closures get 0, 1 and 2,
                // along with the library and job.
                closure.Setup(count++, library, job);
            }
        }
    }

    /// <summary>
    /// Additional log messages from the synthesis may be reported.
    /// </summary>
    public class MSynthesisReport : Vice.Core.StreamedMessage
    {
        public int JobID;
        public List<string> Messages = new List<string>();

        protected override bool Stream(BinaryReader reader)
        {
            if (!base.Stream(reader))
            {
                // Returns before the job id when the base read fails.
                return false;
            }

            JobID = reader.ReadInt32();
            // A count prefix followed by that many strings, each appended to Messages.
            for (int length = reader.ReadInt32(), count = 0; count < length; ++count)
            {
                string message = reader.ReadString();
                Messages.Add(message);
            } 
            return true;
        }
    }
}
