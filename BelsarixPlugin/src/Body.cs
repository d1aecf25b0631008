using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Belsarix.Plugin
{
    //BODY
    /// <summary>
    /// Body gives properties of a procedurally generated shape instance.
    /// </summary>
    public class Body : Vice.Core.Bond
    {
        private bool m_RestoreFailure;
        private Vice.Core.Frame m_Bounds;
        private bool m_IsFrozen;
        private int m_PassCount;
        private int m_TriangleCount;

        /// <summary>
        /// Resolves through the root's library each time it is read, so it is null until the body
        /// has a root; ProcedureChanged falls back to a null definition in that case.
        /// </summary>
        private OperatorInspection Directory
        {
            get
            {
                if (Root != null)
                {
                    return (Root as BelsarixRoot).GetLibrary().Directory;
                }
                else
                {
                    return null;
                }
            }
        }

        private int m_ProcedureID;
        /// <summary>
        /// When closures exist, the first closure's procedure takes precedence over the stored id;
        /// the stored id is only returned when there are no closures or the first has no procedure
        /// yet.
        /// </summary>
        public int ProcedureID
        {
            get
            {
                if (Closures.Count > 0)
                {
                    ProcedureProbe procedure = Closures[0].Procedure;
                    if (procedure != null)
                    {
                        return procedure.OperatorTypeID;
                    }
                }
                return m_ProcedureID;
            }
            // Only a real change raises notifications and re-resolves the definition, so setting
            // the same id twice does no lookup.
            private set
            {
                if (value != m_ProcedureID)
                {
                    m_ProcedureID = value;
                    NPC("ProcedureID");
                    ProcedureChanged();
                }
            }
        }

        /// <summary>
        /// Re-resolves the definition from the directory and raises every property derived from it,
        /// since none of them notify on their own.
        /// </summary>
        void ProcedureChanged()
        {
            if (Directory != null)
            {
                ProcedureDefinition = Directory.FindProcedure(ProcedureID);
            }
            else
            {
                ProcedureDefinition = null;
            }
            NPC("ProcedureDefinition");
            NPC("ProcedureCategory");
            NPC("ProcedureName");
            NPC("IsSingleProcedure");
            NPC("IsMultiProcedure");
            NPC("IsMultiClosure");
        }

        public ProcedureProbe ProcedureDefinition
        {
            get;
            private set;
        }

        public string ProcedureCategory
        {
            get
            {
                if (ProcedureDefinition != null)
                {
                    return ProcedureDefinition.Category;
                }
                return "";
            }
        }

        public string ProcedureName
        {
            get
            {
                if (ProcedureDefinition != null)
                {
                    return ProcedureDefinition.Name;
                }
                return "";
            }
        }

        /// <summary>
        /// A body with no closures counts as single procedure; IsSingleProcedure and
        /// IsMultiProcedure are always opposites.
        /// </summary>
        public bool IsSingleProcedure
        {
            get
            {
                return Closures.Count == 0;
            }
        }

        public bool IsMultiProcedure
        {
            get
            {
                return Closures.Count > 0;
            }
        }

        public bool IsMultiClosure
        {
            get
            {
                return Closures.Count > 1;
            }
        }

        public ObservableCollection<ProcedureClosure> Closures
        {
            get;
            private set;
        }


        /// <summary>
        /// Whether process to restore body was successful or has failed.
        /// </summary>
        public bool RestoreFailure
        {
            get
            {
                return m_RestoreFailure;
            }
            private set
            {
                if (value != m_RestoreFailure)
                {
                    m_RestoreFailure = value;
                    NPC("RestoreFailure");
                }
            }
        }

        /// <summary>
        /// Minimum and maximum coordinates of the body geometry.
        /// </summary>
        public Vice.Core.Frame Bounds
        {
            get
            {
                return m_Bounds;
            }
            // Unlike the other setters this always notifies, even if the same frame is assigned
            // again, and also refreshes BoundsDescription.
            private set
            {
                m_Bounds = value;
                NPC("Bounds");
                NPC("BoundsDescription");
            }
        }

        public string BoundsDescription
        {
            get
            {
                if (m_Bounds != null)
                {
                    return m_Bounds.GetDescription();
                }
                // Bounds stays null until the server reports them, so the description shows an
                // empty pair of brackets.
                return "[]";
            }
        }

        /// <summary>
        /// Whether this body has been frozen.
        /// </summary>
        public bool IsFrozen
        {
            get
            {
                return m_IsFrozen;
            }
            set
            {
                if (value != m_IsFrozen)
                {
                    m_IsFrozen = value;
                    NPC("IsFrozen");
                }
            }
        }

        /// <summary>
        /// How many passes.
        /// </summary>
        public int PassCount
        {
            get
            {
                return m_PassCount;
            }
            set
            {
                if (value != m_PassCount)
                {
                    m_PassCount = value;
                    NPC("PassCount");
                }
            }
        }

        /// <summary>
        /// How many triangles does this body contain.
        /// </summary>
        public int TriangleCount
        {
            get
            {
                return m_TriangleCount;
            }
            set
            {
                if (value != m_TriangleCount)
                {
                    m_TriangleCount = value;
                    NPC("TriangleCount");
                }
            }
        }

        /// <summary>
        /// Body constructor.
        /// </summary>
        /// <param name="procedure_id">Procedure this body uses (operator id).</param>
        public Body(int procedure_id)
            : this()
        {
            // Assigns the field directly so no notification or directory lookup runs before the
            // body is attached to a root.
            m_ProcedureID = procedure_id;
        }

        public Body()
        {
            Closures = new ObservableCollection<ProcedureClosure>();
        }

        public override bool Stream(System.IO.BinaryWriter writer)
        {
            base.Stream(writer);
            return true;
        }

        public override bool Stream(System.IO.BinaryReader reader)
        {
            return base.Stream(reader);
        }

        /// <summary>
        /// The definition is resolved again once the body is added, because Directory is null until
        /// Root is available.
        /// </summary>
        protected override void OnAddedFirst()
        {
            base.OnAddedFirst();
            ProcedureChanged();
        }

        /// <summary>
        /// Closures are indexed in collection order, from 0 upwards, and set up without a job; the
        /// definition is then refreshed now that they hold procedures.
        /// </summary>
        protected override void OnAddedSecond()
        {
            base.OnAddedSecond();
            // Assumes Root is an BelsarixRoot here; a different root type would throw a null
            // reference.
            Library library = (Root as BelsarixRoot).GetLibrary();
            int index = 0;
            foreach (ProcedureClosure closure in Closures)
            {
                closure.Setup(index++, library, null);
            }
            ProcedureChanged();
        }

        /// <summary>
        /// Set which procedure to use, after creation.
        /// </summary>
        /// <param name="procedure_id"></param>
        public void SetProcedure(int procedure_id)
        {
            // The request is sent before the local id changes, so the server sees the new
            // procedure before local listeners react to it.
            Send(new MProcedureSet(procedure_id));
            ProcedureID = procedure_id;
        }

        /// <summary>
        /// A restore request has been returned, was it succesful?
        /// This matters because repeated restore failures for a given body means we could be in a permanent wait loop
        /// for something that may never return. We can also use this indicator to inform the user of unusual results.
        /// </summary>
        /// <param name="restore_state"></param>
        /// <returns></returns>
        public bool HandleRestoreStatus(MRestoreStatus restore_state)
        {
            // Records the latest result only; a success after a failure clears the flag.
            bool had_failure = RestoreFailure;
            RestoreFailure = !restore_state.RestoreSuccess;
            // Uses the stored id rather than ProcedureID, so the procedure of the first closure is
            // not notified; an id of 0 notifies nobody. The procedure is told only when the flag
            // changes, so it counts bodies rather than results.
            if(m_ProcedureID != 0 && had_failure != RestoreFailure)
            {
				Library library = FindAncestor<Library>();
				if(library != null)
				{
	                ProcedureProbe procedure = library.Directory.FindProcedure(m_ProcedureID);
	                if(procedure != null)
	                {
	                    procedure.NotifyBodyRestoreState(restore_state.RestoreSuccess);
	                }
				}
            }
            // Always returns false, as the other handlers in these files do.
            return false;
        }

        public bool HandlePropertyChanged(MPropertyChanged change)
        {
            // Server property names differ from the local ones ("Frozen", "Passes", "Triangles");
            // an unknown name is ignored. Each cast throws if the value has a different type.
            switch (change.Name)
            {
                case "Bounds":
                    Bounds = (Vice.Core.Frame)change.Property.Value;
                    break;
                case "Frozen":
                    IsFrozen = (bool)change.Property.Value;
                    break;
                case "Passes":
                    PassCount = (int)change.Property.Value;
                    break;
                case "Triangles":
                    TriangleCount = (int)change.Property.Value;
                    break;

            }
            return false;
        }

    }
}
