/*
 * Keeps a plugin-side model of the operators and procedures that arrive as streamed children of an
 * OperatorInspection bond. As each child is added or removed, OperatorInspection files
 * ProcedureProbe children into Procedures, and OperatorProbe children into a flat Operators list
 * and into OperatorSets grouped by DisplayName, with both levels kept in string.Compare order.
 * Procedure queries follow OperatorIDs to find direct or transitive containers and contents. A
 * content change is passed up through every containing procedure, and each one is notified once
 * when the bulk scope ends. OperatorProbe reads its input and output definitions, each with
 * optional metadata, after the base state, and gives fixed read-only answers to the
 * property-editor interface.
 */
using Belsarix.Net;
using Commands2;
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace Belsarix.Plugin
{
	using Vice.Core.Common;
    using DrWPF.Windows.Data;
	using Vice.Core;

	/// <summary>
	/// Message that carries one name string after the base payload; Name is read or written only
	/// when the base Stream call succeeds, so a failed base call leaves Name untouched.
	/// </summary>
	public class MNameChanged : StreamedMessage
	{
		public MNameChanged() { }

		public MNameChanged(string name) { Name = name; }

		protected override bool Stream(BinaryReader reader)
		{
			if (base.Stream(reader))
			{
				// Reading order must mirror the writer below: base payload first, then exactly one
				// length-prefixed string.
				Name = reader.ReadString();
				return true;
			}
			else
				return false;
		}

		protected override bool Stream(BinaryWriter writer)
		{
			if (base.Stream(writer))
			{
				writer.Write(Name);
				return true;
			}
			else
				return false;
		}

		/// <summary>
		/// Set only by the constructor or by reading a message; stays null after the parameterless
		/// constructor until Stream(reader) succeeds.
		/// </summary>
		public string Name { get; private set; }
	}

    /// <summary>
    /// Same wire layout as MNameChanged: the base payload followed by one string, read or written
    /// only when the base call succeeds.
    /// </summary>
    public class MCategoryChanged : StreamedMessage
    {
		public MCategoryChanged() { }

		public MCategoryChanged(string name) { Name = name; }

		protected override bool Stream(BinaryReader reader)
		{
			if (base.Stream(reader))
			{
				Name = reader.ReadString();
				return true;
			}
			else
				return false;
		}

		protected override bool Stream(BinaryWriter writer)
		{
			if (base.Stream(writer))
			{
				writer.Write(Name);
				return true;
			}
			else
				return false;
		}

		public string Name { get; private set; }

	}

	/// <summary>
	/// Eight Int32 counters, operator totals first and then procedure totals; OperatorInspection
	/// keeps one instance as received totals and a fresh one for counting.
	/// </summary>
	public class MLibraryStatistics : StreamedMessage
	{
		public int OperatorCount { get; set; }
		public int OperatorInputCount { get; set; }
		public int OperatorOutputCount { get; set; }

		public int ProcedureCount { get; set; }
		public int ProcedureOperatorCount { get; set; }
		public int ProcedureInputCount { get; set; }
		public int ProcedureOutputCount { get; set; }
		public int ProcedureConstantCount { get; set; }

		protected override bool Stream(BinaryReader reader)
		{
			if (base.Stream(reader))
			{
				// Fields are read in a fixed order that must match the sender exactly; moving any
				// line shifts every following counter.
				OperatorCount = reader.ReadInt32();
				OperatorInputCount = reader.ReadInt32();
				OperatorOutputCount = reader.ReadInt32();

				ProcedureCount = reader.ReadInt32();
				ProcedureOperatorCount = reader.ReadInt32();
				ProcedureInputCount = reader.ReadInt32();
				ProcedureOutputCount = reader.ReadInt32();
				ProcedureConstantCount = reader.ReadInt32();

				return true;
			}
			else
				return false;
		}
	}

    /// <summary>
    /// Named group of probes that share one display name, kept in string.Compare order by FullName
    /// and able to raise PropertyChanged when its highlight state changes.
    /// </summary>
    public class OperatorSet : IHighlightable, INotifyPropertyChanged
    {
        public string Name { get; private set; }
        public ObservableCollection<OperatorProbeBase> Operators { get; private set; }

        public OperatorSet(string name)
        {
            Name = name;
            Operators = new ObservableCollection<OperatorProbeBase>();
        }

        public void Add(OperatorProbeBase op)
        {
            // The insertion index is the number of items whose FullName sorts strictly before the
            // new one, which keeps the list sorted only if it was already sorted. Example: with
            // "A","C" present, adding "B" counts 1 and inserts at 1. A duplicate name goes in
            // before its equals.
            int index = Operators.Count(s => (string.Compare(s.FullName, op.FullName) < 0));
            Operators.Insert(index, op);
        }

        public void Remove(OperatorProbeBase op)
        {
            // Removing a probe that is not present does nothing.
            Operators.Remove(op);
        }

        protected void NPC(string name)
        {
            // With no subscribers the event is null and nothing is raised.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        bool m_IsHighlighted = false;
        public bool IsHighlighted
        {
            get { return m_IsHighlighted; }
            set
            {
                // Raises PropertyChanged only on a real change, so setting the same value again
                // causes no UI update.
                if (value != m_IsHighlighted)
                {
                    m_IsHighlighted = value;
                    NPC("IsHighlighted");
                }
            }
        }

        /// <summary>
        /// Sync this list to be the same as the source - make this a copy and reuse
        /// the existing object instances.
        /// </summary>
        /// <param name="source"></param>
        public void Sync(OperatorSet source)
        {
            // On a per item basis, make the operator collections match.
            for (int n = 0; n < source.Operators.Count; n++)
            {
                // Positions below n already match the source, so each step only has to put
                // source_item at position n.
                OperatorProbeBase source_item = source.Operators[n];
                // Past the end of the local list, null forces the source item to be inserted.
                OperatorProbeBase local_item = (n < Operators.Count) ? Operators[n] : null;
                if (local_item != source_item)
                {
                    // If we can find the source item and it is not here, remove it and re add it.
                    // the local copy of the collection an will be in the right order.
                    int index = Operators.IndexOf(source_item);
                    // Moves an existing instance rather than duplicating it. Example: local
                    // [A,B,C], source [B,C]: n=0 moves B to give [B,A,C], n=1 moves C to give
                    // [B,C,A], and the trim then removes A.
                    if (index != -1) Operators.RemoveAt(index);
                    Operators.Insert(n, source_item);
                }
            }
            // Remove extra items from the local collection.
            while (Operators.Count > source.Operators.Count)
                Operators.RemoveAt(source.Operators.Count);
        }
    }

	/// <summary>
	/// Bond whose child probes are mirrored into observable collections for binding, and which
	/// answers procedure containment queries and groups change notifications.
	/// </summary>
	public class OperatorInspection : Bond, IRemoteCommandTarget
	{
		const string PROCEDURE_DEFINITION_FILE_EXTENSION = ".proc";

		/// <summary>
		/// Non-null only while a bulk modification is open; it collects the procedures that will be
		/// notified once when the scope ends.
		/// </summary>
		HashSet<ProcedureProbe> m_ProcedureDependentsAccumulator;

		public OperatorInspection()
		{
			Operators = new ObservableCollection<OperatorProbe>();
			Procedures = new ObservableCollection<ProcedureProbe>();
			OperatorSets = new ObservableCollection<OperatorSet>();
		}

		public OperatorInspection(string project_directory)
			: this()
		{
			ProjectDirectory = project_directory;
		}

		/// <summary>
		/// Writes only the base bond state; none of the collections here is serialised.
		/// </summary>
		public override bool Stream(BinaryWriter writer)
		{
			if (!base.Stream(writer))
				return false;

			return true;
		}

		/// <summary>
		/// Stores the incoming totals as LibraryStats and replaces LoadedStats with a new instance
		/// whose counters all start at zero. Always returns true.
		/// </summary>
		public bool HandleLoadingStats(MLibraryStatistics message)
		{
			LibraryStats = message;
			LoadedStats = new MLibraryStatistics();
			return true;
		}


		protected override void OnAdded()
		{
			base.OnAdded();
		}

		/// <summary>
		/// The base handler runs first, then the child is filed. ProcedureProbe is tested before
		/// OperatorProbe, so a child of both types would go only to Procedures.
		/// </summary>
		protected override void OnAddedChild(Bond child, int index)
		{
            base.OnAddedChild(child, index);

            if (child is ProcedureProbe)
                Procedures.Add(child as ProcedureProbe);
            else if (child is OperatorProbe)
            {
                var op = (OperatorProbe)child;
                Operators.Add(op);

                string name = op.DisplayName;
                // Finds the group by exact DisplayName; a missing group is created and inserted
                // with the same count-before rule as OperatorSet.Add. Example: sets "Add","Mul"
                // plus a new "Div" gives index 1.
                OperatorSet set = OperatorSets.Where(s => s.Name == name).FirstOrDefault();
                if (set == null)
                {
                    set = new OperatorSet(name);
                    int set_index = OperatorSets.Count(s => (string.Compare(s.Name, name) < 0));
                    OperatorSets.Insert(set_index, set);
                }

                set.Add(op);
            }
		}

		/// <summary>
		/// Reverses OnAddedChild after the base handler runs. An OperatorSet stays in OperatorSets
		/// even after its last probe is removed.
		/// </summary>
		protected override void OnRemovingChild(Bond child, int index)
		{
            base.OnRemovingChild(child, index);

            if (child is ProcedureProbe)
                Procedures.Remove(child as ProcedureProbe);
            else if (child is OperatorProbe)
            {
                var op = (OperatorProbe)child;
                Operators.Remove(op);

                string name = op.DisplayName;
                // The group is found by the probe's current DisplayName, so the name must match
                // the one used when the probe was added for the probe to leave its group.
                OperatorSet set = OperatorSets.Where(s => s.Name == name).FirstOrDefault();
                if (set != null)
                    set.Remove(op);
            }
		}

		/// <summary>
		/// The live set of operators this inspection has consumed from the running process.
		/// </summary>
		public ObservableCollection<OperatorProbe> Operators { get; private set; }

		/// <summary>
		/// The (parsed) set of procedures that are in use in the current runtime configuration.
		/// </summary>
		public ObservableCollection<ProcedureProbe> Procedures { get; private set; }

		/// <summary>
		/// The set of operator sets.
		/// </summary>
		public ObservableCollection<OperatorSet> OperatorSets { get; private set; }

		/// <summary>
		/// Set only by the constructor that takes a directory; it is null after the parameterless
		/// constructor.
		/// </summary>
		public string ProjectDirectory { get; private set; }

		/// <summary>
		/// Track the statistics of library stuff that's being loaded.
		/// </summary>
		public MLibraryStatistics LibraryStats { get; private set; }
		/// <summary>
		/// Replaced by a zeroed instance each time HandleLoadingStats runs; null before the first
		/// call.
		/// </summary>
		public MLibraryStatistics LoadedStats { get; private set; }

		#region Procedure database queries

		public ProcedureProbe FindProcedure(string category, string name)
		{
			// Both category and name are compared case-insensitively; returns the first match in
			// collection order, or null.
			return Procedures.Where(p => (string.Compare(p.Category, category, true) == 0) && (string.Compare(p.FunctionalName, name, true) == 0)).FirstOrDefault();
		}

		public ProcedureProbe FindProcedure(int type_id)
		{
			// Linear scan by type ID; returns the first match or null, so plain operator IDs give
			// null here.
			return Procedures.Where(p => p.OperatorTypeID == type_id).FirstOrDefault();
		}

		public OperatorProbe FindOperator(int type_id)
		{
			// Same linear lookup over the operator list; null when no operator has the ID.
			return Operators.Where(p => p.OperatorTypeID == type_id).FirstOrDefault();
		}

		#endregion

		#region Calling Procedures

        /// <summary>
        /// Enumerate the set of procedures that contain the given procedure.
        /// </summary>
        public IEnumerable<ProcedureProbe> EnumerateProceduresContaining(ProcedureProbe procedure)
        {
            // Finds direct containers only: procedures whose OperatorIDs include this procedure's
            // type ID. The query is lazy, so it reads Procedures at the time it is enumerated.
            return Procedures.Where(p => p.OperatorIDs.Contains(procedure.OperatorTypeID));
        }

        /// <summary>
        /// Enumerate the set of procedures that contain any procedure in the given set. Note that this
        /// may include procedures that are already in the input set.
        /// </summary>
        public IEnumerable<ProcedureProbe> EnumerateProceduresContaining(IEnumerable<ProcedureProbe> procedures)
        {
            // Results are concatenated without removing duplicates, so a procedure that contains
            // two of the inputs is yielded twice.
            foreach (ProcedureProbe proc in procedures)
            {
                foreach (ProcedureProbe inner in EnumerateProceduresContaining(proc))
                    yield return inner;
            }
        }

        /// <summary>
        /// Enumerate the set of procedures that are contained by the given procedure.
        /// </summary>
        public IEnumerable<ProcedureProbe> EnumerateProceduresContained(ProcedureProbe procedure)
        {
            // The set of seen IDs removes repeats within one procedure. Because this is an
            // iterator, nothing runs until the caller enumerates.
            HashSet<int> ids = new HashSet<int>();
            foreach (int id in procedure.OperatorIDs)
            {
                if (!ids.Contains(id))
                {
                    // Only return UNIQUE procedures exactly once. WHY?
                    // Because It's conceivable the procedure contains the same
                    // procedure multiple times, but we don't want to duplicate
                    // multiple times because the inputs are copied in for EVERY
                    // procedure valid. In fact we very much only want to return
                    // it once.
                    ids.Add(id);
                    // IDs that match no procedure, such as plain operators, are skipped silently.
                    ProcedureProbe contained = FindProcedure(id);
                    if (contained != null)
                        yield return contained;
                }
            }
        }

        /// <summary>
        /// Enumerate the set of procedures that are contained by all the given procedures.
        /// </summary>
        public IEnumerable<ProcedureProbe> EnumerateProceduresContained(IEnumerable<ProcedureProbe> procedures)
        {
            // A single seen-ID set covers all the given procedures, so a child shared by several
            // parents is yielded once.
            HashSet<int> ids = new HashSet<int>();
            foreach (ProcedureProbe outer in procedures)
            {
                foreach (int id in outer.OperatorIDs)
                {
                    if (!ids.Contains(id))
                    {
                        // Only return UNIQUE procedures exactly once. WHY?
                        // Because It's conceivable the procedure contains the same
                        // procedure multiple times, but we don't want to duplicate
                        // multiple times because the inputs are copied in for EVERY
                        // procedure valid. In fact we very much only want to return
                        // it once.
                        ids.Add(id);
                        ProcedureProbe contained = FindProcedure(id);
                        if (contained != null)
                            yield return contained;
                    }

                }
            }
        }

        /// <summary>
        /// Enumerate all those procedures that contain (recursively) the given procedure.
        /// </summary>
        public IEnumerable<ProcedureProbe> EnumerateOuterProcedures(ProcedureProbe procedure)
        {
            // Breadth-first walk up the containment graph. The first pass only seeds the walk, so
            // the start procedure is not added. Example: P inside Q, Q inside R returns {Q,R}. The
            // found filter stops repeat visits.
            HashSet<ProcedureProbe> found = new HashSet<ProcedureProbe>();
            HashSet<ProcedureProbe> next = new HashSet<ProcedureProbe> { procedure };
            for (bool init = true; next.Count > 0; init = false)
            {
                if (!init)
                    found.UnionWith(next);

                next = new HashSet<ProcedureProbe>(EnumerateProceduresContaining(next).Where(p => !found.Contains(p)));
            }
            // The result is an eager HashSet, not a lazy query, so later changes to Procedures do
            // not affect it.
            return found;
        }

        /// <summary>
        /// Enumerate all those procedures that contain (recursively) the given procedures.
        /// </summary>
        public IEnumerable<ProcedureProbe> EnumerateOuterProcedures(IEnumerable<ProcedureProbe> procedures)
        {
            // Unlike the single-procedure version, every input is also excluded at each step, so
            // an input never appears in the result even when another input contains it.
            HashSet<ProcedureProbe> initial_set = new HashSet<ProcedureProbe>(procedures);
            HashSet<ProcedureProbe> found = new HashSet<ProcedureProbe>();
            HashSet<ProcedureProbe> next = initial_set;
            for (bool init = true; next.Count > 0; init = false)
            {
                if (!init)
                    found.UnionWith(next);

                next = new HashSet<ProcedureProbe>(EnumerateProceduresContaining(next).Where(p => !found.Contains(p) && !initial_set.Contains(p)));
            }
            return found;
        }

        /// <summary>
        /// Enumerate all sub procedures (recursively) within the given procedure.
        /// </summary>
        public IEnumerable<ProcedureProbe> EnumerateInnerProcedures(ProcedureProbe procedure)
        {
            // Breadth-first walk down through OperatorIDs. The first pass only seeds the walk, so
            // the result holds every nested procedure except the start one, unless a cycle leads
            // back to it.
            HashSet<ProcedureProbe> found = new HashSet<ProcedureProbe>();
            HashSet<ProcedureProbe> next = new HashSet<ProcedureProbe> { procedure };
            for (bool init = true; next.Count > 0; init = false)
            {
                if (!init)
                    found.UnionWith(next);

                HashSet<ProcedureProbe> contained = new HashSet<ProcedureProbe>();
                foreach (ProcedureProbe outer in next)
                {
                    foreach (int id in outer.OperatorIDs)
                    {
                        // Each ID is resolved with a linear FindProcedure, so the cost grows with
                        // both the nesting depth and the size of Procedures.
                        ProcedureProbe inner = FindProcedure(id);
                        if (inner != null && !found.Contains(inner))
                            contained.Add(inner);
                    }
                }
                next = contained;
            }
            return found;
        }

        /// <summary>
        /// Enumerate all sub procedures (recursively) within the given procedures.
        /// </summary>
        public IEnumerable<ProcedureProbe> EnumerateInnerProcedures(IEnumerable<ProcedureProbe> procedures)
        {
            // Inputs are not excluded later: if A contains B and both are given, B is still
            // returned, because it is found inside A on the first pass.
            HashSet<ProcedureProbe> found = new HashSet<ProcedureProbe>();
            HashSet<ProcedureProbe> next = new HashSet<ProcedureProbe>(procedures);
            for (bool init = true; next.Count > 0; init = false)
            {
                if (!init)
                    found.UnionWith(next);

                HashSet<ProcedureProbe> contained = new HashSet<ProcedureProbe>();
                foreach (ProcedureProbe outer in next)
                {
                    foreach (int id in outer.OperatorIDs)
                    {
                        ProcedureProbe inner = FindProcedure(id);
                        if (inner != null && !found.Contains(inner))
                            contained.Add(inner);
                    }
                }
                next = contained;
            }
            return found;
        }

        #endregion

        #region Synching Procedure Modifications

        /// <summary>
        /// When we're modifying procedures, we need to notify other procedures that refer to the modified
        /// one. But we delay notifying the procedures that they've changed until the bulk modification ends.
        /// </summary>
        public void BeginBulkProcedureContentModification()
        {
            // Calling this again while a scope is open keeps the existing accumulator; there is no
            // nesting count, so the first End call closes the scope.
            if (m_ProcedureDependentsAccumulator == null)
                m_ProcedureDependentsAccumulator = new HashSet<ProcedureProbe>();
        }

        /// <summary>
        /// Notifies each accumulated procedure once, in HashSet order, then clears the scope so the
        /// next Propagate call runs on its own.
        /// </summary>
        public void EndBulkProcedureContentModification()
        {
            if (m_ProcedureDependentsAccumulator != null)
            {
                foreach (ProcedureProbe proc in m_ProcedureDependentsAccumulator)
                    proc.NotifyDependantModified();

                m_ProcedureDependentsAccumulator = null;
            }
        }
        
        /// <summary>
        /// Outside a bulk scope this opens and closes its own scope, so notifications go out before
        /// it returns. Inside a scope they wait for the caller's End call.
        /// </summary>
        internal void PropagateProcedureContentModification(ProcedureProbe modified_procedure)
        {
            bool in_bulk = (m_ProcedureDependentsAccumulator != null);
            if (!in_bulk)
                BeginBulkProcedureContentModification();

            // Get all procedures that are wrapping the procedure.
            HashSet<ProcedureProbe> outer = new HashSet<ProcedureProbe> { modified_procedure };
            while (outer.Count > 0)
            {
                // The modified procedure itself is added too, so it also receives
                // NotifyDependantModified.
                m_ProcedureDependentsAccumulator.UnionWith(outer);
                // Only procedures not already collected go into the next round, which ends the
                // loop on cycles and avoids repeat work when two propagations reach the same
                // containers.
                outer = new HashSet<ProcedureProbe>(EnumerateProceduresContaining(outer).Where(p => !m_ProcedureDependentsAccumulator.Contains(p)));
            }

            if (!in_bulk)
                EndBulkProcedureContentModification();
        }

        #endregion

        #region Commands

        /// <summary>
        /// Sets this bond's ID as the recipient before forwarding.
        /// </summary>
        public bool SendCommand(MRemoteCommand command_message)
        {
            command_message.SetRecipient(this.ID);
            return ForwardCommand(command_message);
        }

        public bool ForwardCommand(MRemoteCommand command_message)
        {
            // Assumes the parent is a Library: another parent type throws InvalidCastException,
            // and a null parent throws NullReferenceException.
            return ((Library)Parent).ForwardCommand(command_message);
        }

        #endregion

        #region Procedures

        public delegate void ProcedureChangeHandler(ProcedureProbe proc);

        public event ProcedureChangeHandler ProcedureRenamed;

        /// <summary>
        /// Removing and re-adding moves the procedure to the end of Procedures, so bound views see
        /// a removal and an addition, and only then does ProcedureRenamed fire.
        /// </summary>
        internal void NotifyProcedureCatalogueChange(ProcedureProbe proc)
        {
            Procedures.Remove(proc);
            Procedures.Add(proc);

            if (ProcedureRenamed != null)
                ProcedureRenamed(proc);
        }

        internal IEnumerable<ProcedureProbe> GetProceduresToSave()
        {
            // ToArray takes a snapshot, so saving can clear dirty flags without changing the
            // sequence being iterated.
            return Procedures.Where(proc => proc.DirtyFlag.IsDirty).ToArray();
        }

        #endregion
	}

	/// <summary>
	/// Dictionary from name to DataValue that can be read or written either as a binary
	/// count-prefixed list or as named "Input" blocks through IStream.
	/// </summary>
	public class OperatorMetadata : ObservableDictionary<string, DataValue>
	{
        /// <summary>
        /// Streams the contents of metadata blocks.
        /// </summary>
		public bool Stream(BinaryReader reader)
		{
			// Format is an Int32 count followed by name and value pairs. A key that is already
			// present keeps its old value, but its value is still read so the reader stays aligned
			// with the stream.
			int count = reader.ReadInt32();
			for (int n = 0; n < count; n++)
			{
				string name = reader.ReadString();
				DataValue value = new DataValue(reader);
				if (!ContainsKey(name))
					this[name] = value;
			}
			return true;
		}

		public bool Stream(BinaryWriter writer)
		{
			// Writes the count and then the pairs in Keys order, which is the layout the reader
			// above expects.
			writer.Write(Count);
			foreach (string name in Keys)
			{
				writer.Write(name);
				this[name].Serialise(writer);
			}
			return true;
		}

		public bool Stream(string block_name, IStream stream)
		{
			stream.StartBlock(block_name);
			// Loading first clears existing entries, then reads each "Input" child block; an entry
			// whose Name attribute or Value data fails is skipped, but its block is still ended.
			if (stream.IsLoading)
			{
				Clear();
				while (stream.StartBlockNoWrap("Input"))
				{
					string name = "";
					DataValue value = null;
					if (stream.Attribute("Name", ref name) && stream.Data("Value", ref value))
						Add(name, value);

					stream.EndBlock();
				}
			}
			else
			{
				foreach (string name in Keys)
				{
					stream.StartBlock("Input");
					// Local copies are needed because ref arguments cannot take the foreach
					// variable or an indexer result.
					string n = name;
					DataValue v = this[n];
					stream.Attribute("Name", ref n);
					stream.Data("Value", ref v);
					stream.EndBlock();
				}
			}
			stream.EndBlock();
			return true;
		}

		public bool HasProperty(string name)
		{
			return ContainsKey(name);
		}

		public DataValue GetProperty(string name)
		{
			// Returns null for a missing name instead of throwing.
			DataValue value = null;
			TryGetValue(name, out value);
			return value;
		}

		public void SetProperty(string name, object value_obj)
		{
			// An existing DataValue is changed in place with SetValue, so code holding that
			// instance sees the new value; otherwise a new entry is added.
			DataValue prop = GetProperty(name);
			if (prop != null)
				prop.SetValue(value_obj);
			else
			{
				prop = new DataValue(value_obj);
				Add(name, prop);
			}
		}

		public void ClearProperty(string name)
		{
			Remove(name);
		}

		public bool GetBool(string name, bool fallback = false)
		{
			// Returns the fallback when the name is missing, the value is null, or the stored type
			// is not exactly bool.
			if (HasProperty(name))
			{
				DataValue value = GetProperty(name);
				if (value != null && value.Type == typeof(bool))
					return (bool)value.Value;
			}

			return fallback;
		}
	}

    /// <summary>
	/// This is a simple wrapper class around the IO definitions for 
	/// an operator.
	/// </summary>
	public class IODefinition : IIODescriptor
	{
        /// <summary>
        /// Metadata is created here and has a private setter, so it is never null.
        /// </summary>
        public IODefinition()
        {
            Metadata = new OperatorMetadata();
        }

		public DataType DataType { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// An operator IO definition has no element instance, so both the getter and the setter
        /// throw NotSupportedException.
        /// </summary>
        public int ElementID
        {
            get { throw new NotSupportedException("IODefinition of an operator isn't associated with an element instance."); }
            set { throw new NotSupportedException("IODefinition of an operator isn't associated with an element instance."); }
        }

        public int ConnectionID { get; set; }

		public DataValue CreateDefaultValue()
		{
			// Returns a Clone of the "Default" entry rather than the stored instance; without a
			// default, it returns a new value built from DataType.
			if (Metadata.ContainsKey("Default"))
				return (DataValue)Metadata["Default"].Clone();
			return new DataValue(DataType);
		}

		public OperatorMetadata Metadata { get; private set; }
		
	}

    /// <summary>
    /// Operator probe with input and output lists read from the stream, plus fixed placeholder
    /// answers for IPropertyViewModel.
    /// </summary>
    [PropertyDataTemplate("OperatorDataTemplate")]
    public class OperatorProbe : OperatorProbeBase, IPropertyViewModel, INotifyPropertyChanged, IDisposable
    {
        public ObservableCollection<IODefinition> Inputs { get; private set; }
        public ObservableCollection<IODefinition> Outputs { get; private set; }

		public OperatorProbe()
        {
            Inputs = new ObservableCollection<IODefinition>();
            Outputs = new ObservableCollection<IODefinition>();
        }

		/// <summary>
		/// Layout: base state, then the inputs as an Int32 count followed by, for each one, an
		/// Int32 ConnectionID, an Int32 DataType, name, description and a bool that says whether
		/// metadata follows, then the outputs in the same form. The result of base.Stream is
		/// ignored, and the method always returns true.
		/// </summary>
		public override bool Stream(BinaryReader reader)
		{
			// Base operator state first.
			base.Stream(reader);

			// Stream INPUT list
			int count = reader.ReadInt32();
			for (int n = 0; n < count; n++)
			{
				IODefinition input = new IODefinition();
				input.ConnectionID = reader.ReadInt32();
				input.DataType = (DataType)reader.ReadInt32();
				input.Name = reader.ReadString();
				input.Description = reader.ReadString();

				// Metadata is read only when this flag is true; reading it when the flag is false
				// would misalign every later field.
				if (reader.ReadBoolean())
					input.Metadata.Stream(reader);

				Inputs.Add(input);
			}

			// Stream OUTPUT list
            count = reader.ReadInt32();
            for (int n = 0; n < count; n++)
            {
                IODefinition output = new IODefinition();
                output.ConnectionID = reader.ReadInt32();
                output.DataType = (DataType)reader.ReadInt32();
				output.Name = reader.ReadString();
				output.Description = reader.ReadString();

				if (reader.ReadBoolean())
					output.Metadata.Stream(reader);

				Outputs.Add(output);
            }

			return true;
		}

		protected override void OnAdded()
		{
			// When loading statistics exist, counts this operator and whatever Inputs and Outputs
			// hold at this point, before the base handler runs.
			MLibraryStatistics stats = LoadingStats;
			if (stats != null)
			{
				stats.OperatorCount++;
				stats.OperatorInputCount += Inputs.Count;
				stats.OperatorOutputCount += Outputs.Count;
			}

			base.OnAdded();
		}


		/// <summary>
		/// Writes only the base state, so the input and output lists are not sent back.
		/// </summary>
		public override bool Stream(BinaryWriter writer)
		{
			// Base operator state first.
			base.Stream(writer);
			return true;
		}

        public override int InputCount { get { return Inputs.Count; } }
        public override int OutputCount { get { return Outputs.Count; } }
		/// <summary>
		/// These take a position in the list, while the descriptor lookups below match on
		/// ConnectionID.
		/// </summary>
		public override int GetInputID(int index) { return Inputs[index].ConnectionID; }
		public override int GetOutputID(int index) { return Outputs[index].ConnectionID; }

		public override IIODescriptor GetInputDescriptor(int id)
		{
			return Inputs.Where(ip => ip.ConnectionID == id).FirstOrDefault();
		}

		public override IIODescriptor GetOutputDescriptor(int id)
		{
			return Outputs.Where(op => op.ConnectionID == id).FirstOrDefault();
		}

		public override DataValue GetDefaultInputValue(int input_id)
		{
			// An unknown input ID gives a null descriptor, so this call throws
			// NullReferenceException.
			return GetInputDescriptor(input_id).CreateDefaultValue();
		}

        Commands2.DirtyFlag m_Dummyflag = new Commands2.DirtyFlag();     // Operators don't have a dirty state. Always clean.
        public Commands2.IDirtyFlag DirtyFlag { get { return m_Dummyflag; } }

        /// <summary>
        /// The IPropertyViewModel members from here on return fixed values and ignore assignments,
        /// so the probe appears in the editor as a non-editable entry.
        /// </summary>
        public string Name
        {
            get
            {
                //Dummy - Needed to support standard data editor
                return "";
            }
            set
            {
                //Dummy - Needed to support standard data editor
            }
        }

        string IPropertyViewModel.Description
        {
            get
            {
                //Dummy - Needed to support standard data editor
                return "";
            }
            set
            {
                //Dummy - Needed to support standard data editor
            }
        }

        public System.Type DataType
        {
            get
            {
                //Dummy - Needed to support standard data editor
                return null;
            }
        }

        public object Value
        {
            get
            {
                //Dummy - Needed to support standard data editor
                return null;
            }
            set
            {
                //Dummy - Needed to support standard data editor
            }
        }

        public bool IsInherited
        {
            get
            {
                //Dummy - Needed to support standard data editor
                return false;
            }
        }

        public bool IsOverridden
        {
            get
            {
                //Dummy - Needed to support standard data editor
                return false;
            }
            set
            {
                //Dummy - Needed to support standard data editor
            }
        }

        public bool IsDirty
        {
            get
            {
                //Dummy - Needed to support standard data editor
                return false;
            }
        }

        public bool IsAvailable
        {
            get
            {
                //Dummy - Needed to support standard data editor
                return false;
            }
        }

        public bool IsEditable
        {
            get
            {
                //Dummy - Needed to support standard data editor
                return false;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                // Always read-only, to match the fixed non-editable state reported by the members
                // around it.
                return true;
            }
        }

        public bool IsNameEditable
        {
            get
            {
                return false;
            }
        }

        public bool IsDescriptionEditable
        {
            get
            {
                return false;
            }
        }

        public bool IsContainer
        {
            get
            {
                return false;
            }
        }

        public bool IsEnumeration
        {
            get
            {
                return false;
            }
        }

        public bool IsRanged
        {
            get
            {
                return false;
            }
        }

        public bool IsOpen
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        public string[] EnumNames
        {
            get
            {
                // Returns an empty array rather than null.
                return new string[]{};
            }
        }

        public int EnumIndex
        {
            get
            {
                // -1 means no enumeration entry is selected.
                return -1;
            }
            set
            {
            }
        }

        public bool EnumAsRadioButtons
        {
            get
            {
                return false;
            }
        }

        public bool EnumAsFlags
        {
            get
            {
                return false;
            }
        }

        public List<Vice.Core.EnumerationViewModel> Enumerations
        {
            get
            {
                // Returns null here rather than an empty list.
                return null;
            }
        }

        public object MinimumValue
        {
            get
            {
                return null;
            }
            set
            {
            }
        }

        public object MaximumValue
        {
            get
            {
                return null;
            }
            set
            {
            }
        }

        public object MinimumLimit
        {
            get
            {
                return null;
            }
        }

        public object MaximumLimit
        {
            get
            {
                return null;
            }
        }

        public object LargeStep
        {
            get
            {
                return null;
            }
        }

        public object SmallStep
        {
            get
            {
                return null;
            }
        }

        public object Model
        {
            get
            {
                return null;
            }
        }

        public bool IsWorldSpace
        {
            get
            {
                return false;
            }
        }

        public bool IsFrame
        {
            get
            {
                return false;
            }
        }

        public FrameOrigin FrameOrigin
        {
            get
            {
                // Always reports FrameOrigin.Local.
                return FrameOrigin.Local;
            }
        }
    }
}
