/*
 * Presents one procedure to an editor and loads it in two stages. Ensure calls MakeViewable, which
 * creates the input and output collections, and then MakeEditable, which creates the operator and
 * constant collections. Each stage runs Root.Process until the live counts match the counts read
 * in Stream. The collection-changed handlers keep Connections in step as sinks, sources and
 * constants come and go. Editor-only state (view, bounds, cameras, operator state, annotations,
 * default inputs) lives in a companion file whose path is the procedure path plus "edit". Saving
 * runs through RequestSave, the engine's completion message, PreCommitSave and CommitSave in that
 * order.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Drawing;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections;
using System.ComponentModel;
using Sharp3D.Math.Core;
using Vice.Core;
using Vice.Core.Maths;
using Vice.Core.Tools;


namespace Belsarix.Plugin
{
    using Commands2;

    /// <summary>
    /// The class implements IViewTransform through Zoom and ViewToWorld, and IHasDirtyFlag through
    /// DirtyFlag and the begin/end edit pair. Most IPropertyViewModel members exist only to satisfy
    /// that interface and throw NotSupportedException.
    /// </summary>
    [PropertyDataTemplate("ProcedureDataTemplate")]
    public class ProcedureProbe : OperatorProbeBase, IViewTransform, IHasDirtyFlag, IMonitorEdits, IPropertyViewModel, INotifyPropertyChanged, IDisposable, IMarshallable
    {
        #region boiler
        /// <summary>
        /// Stream fills this from the reader with one id per original operator.
        /// OperatorsCollectionChanged later rebuilds it from the live operators' OperatorTypeID. It
        /// is null until Stream runs.
        /// </summary>
        private List<int> m_OperatorIDs;
        private ProcedureOperatorsProbe m_Operators;
        private ProcedureInputsProbe m_Inputs;
        private ProcedureConstantsProbe m_Constants;
        private ProcedureOutputsProbe m_Outputs;
        /// <summary>
        /// Counts read in Stream. MakeViewable and MakeEditable keep processing the root until the
        /// live collections hold exactly these many items.
        /// </summary>
        private int m_OriginalInputCount;
        private int m_OriginalOutputCount;
        private int m_OriginalOperatorCount;
        private int m_OriginalConstantCount;
        /// <summary>
        /// Read in Stream. A value of 0 marks the procedure dirty at once. A value below
        /// ENGINE_VERSION_IDS_INTRODUCED, together with an editor version below
        /// EDITOR_VERSION_IDS_INTRODUCED, marks it dirty after the editing data loads.
        /// </summary>
        private int m_EngineLoadedVersion;
        /// <summary>
        /// Taken from the "version" attribute of the editing file. It stays 0 when no non-empty
        /// editing file exists.
        /// </summary>
        private int m_EditorLoadedVersion;
        private bool m_IsResource;
        /// <summary>
        /// Only Ensure raises this, and it never goes back down. The comparisons in Ensure rely on
        /// the enum order, with Viewable before Editable.
        /// </summary>
        private ProcedureIs m_Usage;
        private const int ENGINE_VERSION_IDS_INTRODUCED = 2;
        private const int EDITOR_VERSION_IDS_INTRODUCED = 1;
        /// <summary>
        /// Always written as the version attribute by SaveEditingData. LoadEditingData reads
        /// Category, DisplayName and Description only from files at version 1 or above.
        /// </summary>
        private const int CURRENT_EDITOR_DATA_VERSION = 1;
        private string m_ProcedureFilePath;
        /// <summary>
        /// Holds the path the procedure had before its first rename since the last PreCommitSave.
        /// PreCommitSave moves the files at this path into the backup folder and then clears it.
        /// </summary>
        private string m_OldProcedureFilePath;
        /// <summary>
        /// The engine's temporary output path, recorded by a successful intermediate save.
        /// CommitSave moves the file at this path onto ProcedureFilePath.
        /// </summary>
        private string m_IntermediateProcedureFilePath;
        private string m_EditingFilePath;
        private string m_IntermediateEditingFilePath;
        /// <summary>
        /// Raised by NotifyContentModified and NotifyEndEdit. NotifyDependantModified raises
        /// m_DependantVersion instead.
        /// </summary>
        private int m_ContentVersion;
        private int m_DependantVersion;
        private PointF m_ViewCentre;
        private float m_ViewZoom;
        private PointF m_BoundsTL;
        private PointF m_BoundsBR;
        private bool m_IsVisible;
        private bool m_IsLive;
        /// <summary>
        /// A camera with Interest above zero counts as stored. Interest stays 0 until StopViewing
        /// or the editing file sets it, so StartViewing and RestoreCamera leave the camera alone
        /// before then.
        /// </summary>
        private Vector3F m_CameraPosition;
        private Vector3F m_CameraLook;
        private float m_CameraInterest;
        private Vector3F m_DiagsCameraPosition;
        private Vector3F m_DiagsCameraLook;
        private float m_DiagsCameraInterest;
        private Vector3F m_StoredCameraPosition;
        private Vector3F m_StoredCameraLook;
        private float m_StoredCameraInterest;
        private bool m_IsMarqueeSelect;
        private PointF m_MarqueeTL;
        private SizeF m_MarqueeSize;
        /// <summary>
        /// Tracks the save pipeline; the IsReady, IsSaving, IsReadyToCommit and HasSaveFailed
        /// properties read from it.
        /// </summary>
        private SaveState m_SaveState;
        private ProcedureAnnotationViewModel m_EditAnnotationPosition;
        private ProcedureAnnotationViewModel m_EditAnnotationContent;
        private ConnectionDecorator m_HilightedConnection;
        private bool m_Dev_ExistsOnDisk;
        private string m_Dev_XML;
        /// <summary>
        /// Snapshot of the boundary taken by NotifyBeginElementMovement. NotifyElementMovement
        /// never shrinks the boundary below this snapshot during a drag.
        /// </summary>
        private PointF m_OriginalTopLeft;
        private PointF m_OriginalBottomRight;
        /// <summary>
        /// A static cache, so the backup root is computed once per process. BackupPath builds it
        /// from the library present at the first call.
        /// </summary>
        private static string m_BackupPath;

        /// <summary>
        /// Holds per-id editor objects, such as operator state and annotation view models. It is
        /// streamed as a whole into and out of the editing file.
        /// </summary>
        private StreamableObjectCollection m_EditingStateStore = new StreamableObjectCollection();

        /// <summary>
        /// Keyed by input id. LoadEditingData fills it from each "Input" block whether or not that
        /// block's value was kept, and a later block with the same id overwrites an earlier one.
        /// </summary>
        private Dictionary<int, OperatorMetadata> m_InputMetadataStore = new Dictionary<int, OperatorMetadata>();
        public Dictionary<int, OperatorMetadata> InputMetadataStore
        {
            get { return m_InputMetadataStore; }
        }

        private Commands2.DirtyFlag m_Dirtyness = new Commands2.DirtyFlag();
        /// <summary>
        /// Ids handed to PendSelection. CheckPendingSelection selects the operator carrying one of
        /// these ids when it arrives and drops the id, so each id selects at most once.
        /// </summary>
        private HashSet<int> m_OperatorsPendingSelection = new HashSet<int>();
        #endregion boiler

        public ProcedureProbe()
            : base()
        {
            CommonInit();
        }

        /// <summary>
        /// Shared setup for the constructor. The default bounds span 630 by 420 units, and the view
        /// starts centred inside them at NormalZoom.
        /// </summary>
        void CommonInit()
        {
            Selection = new MarshallingCollection();
            Connections = new ObservableCollection<ConnectionViewModel>();

            // Reasonable defaults
            m_ViewCentre = new PointF(410, 225);
            m_ViewZoom = NormalZoom;
            m_BoundsTL = new PointF(-30.0f, -20.0f);
            m_BoundsBR = new PointF(600.0f, 400.0f);
            Annotations = new ObservableCollection<ProcedureAnnotationViewModel>();
        }
			
        /// <summary>
        /// Derives both editing paths by appending to the procedure path. For example
        /// "Noise.Perlin.proc" gives "Noise.Perlin.procedit" and "Noise.Perlin.procedit.tmp". The
        /// property notification fires before the two editing paths are updated.
        /// </summary>
        void SetProcedurePath(string file_path)
        {
            m_ProcedureFilePath = file_path;
            NPC("ProcedureFilePath");

            m_EditingFilePath = m_ProcedureFilePath + "edit";
            m_IntermediateEditingFilePath = m_ProcedureFilePath + "edit.tmp";
        }

        /// <summary>
        /// Records the old path only when none is pending. After several renames before a save,
        /// PreCommitSave therefore still backs up the file under the name it really has on disk.
        /// </summary>
        void UpdateFilePath()
        {        
            if (m_OldProcedureFilePath == null)
            {
                m_OldProcedureFilePath = m_ProcedureFilePath;
            }

            // The name part comes from Name, which this class maps to DisplayName. Category
            // "Noise" and name "Perlin" give <ProjectDirectory>/Noise/Noise.Perlin.proc.
            string proc_filepath =  Path.Combine(Directory.ProjectDirectory, Category, Category + "." + Name + ".proc");

            SetProcedurePath(proc_filepath);
            Send(new MFilePathChanged(proc_filepath));
        }

        protected override void OnAdded()
        {
            base.OnAdded();

            if(LoadingStats != null)
            {
                LoadingStats.ProcedureCount++;
            }
        }

        /// <summary>
        /// Clearing HilightedConnection disposes any decorator first. The operator bond is unhooked
        /// and the field is nulled before NPC, so bindings that refresh read null rather than a
        /// disposed object, and the bond is disposed last.
        /// </summary>
        protected override void OnRemoving()
        {
            HilightedConnection = null;

            if(m_Operators != null)
            {
                RemoveBond(m_Operators);
                m_Operators.CollectionChanged -= OperatorsCollectionChanged;
                var to_clear = m_Operators as VirtualBond;
                m_Operators = null;
                NPC("Operators");
                to_clear.Dispose();
            }

            base.OnRemoving();
        }

        /// <summary>
        /// The stages run in order. Asking for Editable from a state below Viewable runs
        /// MakeViewable and then MakeEditable, because MakeViewable sets m_Usage before the second
        /// check reads it. Asking for Viewable when the procedure is already Editable does nothing.
        /// </summary>
        public void Ensure(ProcedureIs required_usage)
        {
            if (m_Usage < required_usage && m_Usage < ProcedureIs.Viewable)
            {
                MakeViewable();
            }

            if (m_Usage < required_usage && m_Usage < ProcedureIs.Editable)
            {
                MakeEditable();
            }
        }

        /// <summary>
        /// m_Usage is set first. Calls that come back into Ensure while loading, such as
        /// GetInputDescriptor from LoadEditingData, therefore see Viewable and do not recurse.
        /// </summary>
        void MakeViewable()
        {
            m_Usage = ProcedureIs.Viewable;

            // Note this uses a special "VirtualBond", one that doesn't get its root or owner set, like all other bonds
            // because its children (the inputs and outputs) need to know about parameters below this in the hierachy, 
            // but the UI services shouldn't.
            m_Inputs = new ProcedureInputsProbe(this);
            // The handler is attached before AddBond, so any input the collection gains once
            // bonded already goes through InputsCollectionChanged and gets its source offered to
            // connections.
            m_Inputs.CollectionChanged += InputsCollectionChanged;
            AddBond(m_Inputs);
            NPC("Inputs");

            m_Outputs = new ProcedureOutputsProbe(this);
            m_Outputs.CollectionChanged += OutputsCollectionChanged;
            AddBond(m_Outputs);
            NPC("Outputs");

            int loops = 1;
            int num_in = -1;
            int num_out = -1;

            // Each pass asks the engine to process again until both live counts reach the counts
            // read in Stream.
            while (m_Inputs.Count != m_OriginalInputCount || m_Outputs.Count != m_OriginalOutputCount)
            {
                if (m_Inputs.Count != num_in || m_Outputs.Count != num_out)
                {
                    num_in = m_Inputs.Count;
                    num_out = m_Outputs.Count;
                }

                // If the root reports no connection, the method returns early. The editing data
                // then stays unloaded and the IO positions are not refreshed for this call.
                if (!ProcessConnection())
                {
                    // Engine is still not sure - we must have an invalid connection.
                    return;
                }

                ++loops;

				// no more loop checking - the engine will do this for us
            }

            // If editing data is found, then actively load.
            LoadEditingData();

            // Notify inputs and outputs of their editing data.
            NotifyEditingData(Inputs.Cast<ProcedureElementProbe>());
            // Called only after LoadEditingData, so each input and output sees editing state that
            // has already been read.
            NotifyEditingData(Outputs.Cast<ProcedureElementProbe>());

            // Runs last because the editing data may have replaced m_BoundsTL, which anchors every
            // input and output.
            RefreshIOPositions();
        }

        /// <summary>
        /// Repeats the MakeViewable pattern for operators and constants. It loads no editing data
        /// itself, because operator state is already in m_EditingStateStore from MakeViewable.
        /// </summary>
        void MakeEditable()
        {
            m_Usage = ProcedureIs.Editable;

            m_Operators = new ProcedureOperatorsProbe(this);
            m_Operators.CollectionChanged += OperatorsCollectionChanged;
            AddBond(m_Operators);
            NPC("Operators");

            m_Constants = new ProcedureConstantsProbe(this);
            m_Constants.CollectionChanged += ConstantsCollectionChanged;
            AddBond(m_Constants);
            NPC("Constants");

            int loops = 1;
            int num_op = -1;
            int num_const = -1;

            while (m_Operators.Count != m_OriginalOperatorCount || m_Constants.Count != m_OriginalConstantCount)
            {
                if (m_Operators.Count != num_op || m_Constants.Count != num_const)
                {
                    num_op = m_Operators.Count;
                    num_const = m_Constants.Count;
                }

                if (!ProcessConnection())
                {
                    // Engine is still not sure - we must have an invalid connection.
                    return;
                }

                ++loops;
				// no more loop checking - the engine will do this for us
            }         
        }

        void NotifyEditingData(IEnumerable<ProcedureElementProbe> elements)
        {
            foreach (ProcedureElementProbe e in elements)
            {
                e.NotifyEditorData();
            }
        }

        /// <summary>
        /// The engine decides whether the hierarchy is consistent. A false result stops the
        /// count-matching loops in MakeViewable and MakeEditable.
        /// </summary>
        bool ProcessConnection()
        {
            Root.Process();
            return Root.IsConnected;
        }

        /// <summary>
        /// A procedure output acts as a sink inside the graph, so each added output gets a
        /// connection and each removed one loses its connection. Replace, Move and Reset actions
        /// are ignored.
        /// </summary>
        private void OutputsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (ProcedureOutputProbe item in e.NewItems)
                    {
                        SinkAdded(item.Sink);
                    }
                    break;

                case NotifyCollectionChangedAction.Remove:
                    foreach (ProcedureOutputProbe item in e.OldItems)
                    {
                        SinkRemoving(item.Sink);
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// A procedure input acts as a source inside the graph, so it is offered to or withdrawn
        /// from existing connections. Other actions are ignored.
        /// </summary>
        private void InputsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (ProcedureInputProbe item in e.NewItems)
                    {
                        SourceAdded(item.Source);
                    }
                    break;

                case NotifyCollectionChangedAction.Remove:
                    foreach (ProcedureInputProbe item in e.OldItems)
                    {
                        SourceRemoving(item.Source);
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// An operator's inputs are sinks and its outputs are sources, so each gets the same
        /// treatment as procedure outputs and inputs. If any added or removed operator has a
        /// nonzero AttachedNoteID, every ProcedureNote is told, so notes can update their
        /// attachment.
        /// </summary>
        private void OperatorsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            bool has_annotation_change = false;

            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (ProcedureOperatorProbe item in e.NewItems)
                {
                    SinksAdded(item.Inputs);
                    SourcesAdded(item.Outputs);

                    if (item.AttachedNoteID != 0)
                    {
                        has_annotation_change = true;
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (ProcedureOperatorProbe item in e.OldItems)
                {
                    SinksRemoving(item.Inputs);
                    SourcesRemoving(item.Outputs);

                    if (item.AttachedNoteID != 0)
                    {
                        has_annotation_change = true;
                    }
                }
            }

            // Rebuilt on every action, including Reset and Replace, which are otherwise ignored
            // here.
            m_OperatorIDs = Operators.Cast<ProcedureOperatorProbe>().Select(o => o.OperatorTypeID).ToList();

            if (has_annotation_change)
            {
                foreach (var note in this.Annotations.OfType<ProcedureNote>())
                {
                    note.NotifyNoteAttachementChange();
                }
            }
        }

        private void ConstantsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (ProcedureConstantProbe item in e.NewItems)
                    {
                        ConstantAdded(item);
                    }
                    break;

                case NotifyCollectionChangedAction.Remove:
                    foreach (ProcedureConstantProbe item in e.OldItems)
                    {
                        ConstantRemoving(item);
                    }
                    break;                
            }
        }

        /// <summary>
        /// Each new sink gets exactly one connection. Candidates are offered in a fixed order:
        /// procedure inputs, then operator outputs, then constants. The first candidate the
        /// connection accepts ends the search, so a procedure input wins over an operator output
        /// that would also fit. Null collections are skipped, which lets this run before the
        /// Editable stage.
        /// </summary>
        internal void SinkAdded(SinkViewModel sink)
        {
            ConnectionViewModel cvm = new ConnectionViewModel(sink, false);
            Connections.Add(cvm);

            if (Inputs != null)
            {
                foreach (ProcedureInputProbe input in Inputs)
                {
                    if (cvm.OfferSource(input.Source)) return;
                }
            }

            if (Operators != null)
            {
                foreach (ProcedureOperatorProbe op in Operators)
                {
                    foreach(OperatorOutputViewModel source in op.Sources)
                    {
                        if (cvm.OfferSource(source)) return;
                    }
                }
            }

            if (Constants != null)
            {
                foreach (ProcedureConstantProbe constant in Constants)
                {
                    if (cvm.OfferConstant(constant)) return;
                }
            }
        }

        /// <summary>
        /// If no connection has this sink, FirstOrDefault yields null and removing null leaves
        /// Connections unchanged.
        /// </summary>
        internal void SinkRemoving(SinkViewModel sink)
        {
            ConnectionViewModel cnx = Connections.Where(c=>c.Sink == sink).FirstOrDefault();
            Connections.Remove(cnx);
        }

        /// <summary>
        /// Every connection sees the new source and decides for itself whether to take it.
        /// </summary>
        internal void SourceAdded(SourceViewModel source)
        {
            foreach (ConnectionViewModel c in Connections)
            {
                c.OfferSource(source);
            }
        }

        internal void SourceRemoving(SourceViewModel source)
        {
            // ToArray fixes the set of matching connections before any of them is changed.
            // Clearing a connection's source alters the very property this filter reads.
            foreach (ConnectionViewModel c in Connections.Where(c=>c.Source == source).ToArray())
            {
                c.SetPotentialSource(null);
            }
        }

        internal void ConstantAdded(ProcedureConstantProbe constant)
        {
            foreach (ConnectionViewModel c in Connections)
            {
                c.OfferConstant(constant);
            }
        }

        /// <summary>
        /// Every connection is told, and each one decides whether the constant concerned it.
        /// </summary>
        internal void ConstantRemoving(ProcedureConstantProbe constant)
        {
            foreach (ConnectionViewModel c in Connections)
            {
                c.WithdrawConstant(constant);
            }
        }

        private void SinksAdded(IEnumerable<SinkViewModel> sinks)
        {
            foreach (SinkViewModel s in sinks)
            {
                SinkAdded(s);
            }
        }

        private void SourcesAdded(IEnumerable<SourceViewModel> sources)
        {
            foreach (SourceViewModel s in sources)
            {
                SourceAdded(s);
            }
        }

        private void SinksRemoving(IEnumerable<SinkViewModel> sinks)
        {
            foreach (SinkViewModel s in sinks)
            {
                SinkRemoving(s);
            }
        }

        private void SourcesRemoving(IEnumerable<SourceViewModel> sources)
        {
            foreach (SourceViewModel s in sources)
            {
                SourceRemoving(s);
            }
        }

        #region connection checking

        /// <summary>
        /// Yields operator outputs first and then procedure inputs, lazily. Operators is null until
        /// the Editable stage, so enumerating before then throws.
        /// </summary>
        public IEnumerable<SourceViewModel> EnumerateSources()
        {
            foreach (ProcedureOperatorProbe op in Operators)
            {
                foreach (OperatorOutputViewModel o in op.Outputs)
                {
                    yield return o;
                }
            }

            foreach (ProcedureInputProbe i in Inputs)
            {
                yield return i.Source;
            }
        }

        /// <summary>
        /// Filters the combined source list by exact DataType equality.
        /// </summary>
        public IEnumerable<SourceViewModel> EnumerateSourceType(DataType data_type)
        {
            return EnumerateSources().Where(svm => svm.DataType == data_type);
        }

        /// <summary>
        /// Yields operator inputs first and then procedure outputs. It needs the Editable stage
        /// just as EnumerateSources does.
        /// </summary>
        public IEnumerable<SinkViewModel> EnumerateSinks()
        {
            foreach (ProcedureOperatorProbe op in Operators)
            {
                foreach (ProcedureOperatorInputViewModel o in op.Inputs)
                {
                    yield return o;
                }
            }

            foreach (ProcedureOutputProbe o in Outputs)
            {
                yield return o.Sink;
            }
        }

        public IEnumerable<SinkViewModel> EnumerateSinkType(DataType data_type)
        {
            return EnumerateSinks().Where(svm => svm.DataType == data_type);
        }

        public IEnumerable<ProcedureConstantProbe> EnumerateConstants()
        {
            foreach (ProcedureConstantProbe pcp in Constants)
            {
                yield return pcp;
            }
        }
        #endregion

        /// <summary>
        /// Stores the boundary before a drag. NotifyElementMovement can then grow it from this
        /// fixed base instead of compounding earlier growth.
        /// </summary>
        public void NotifyBeginElementMovement(IEnumerable<ITranslatable> translatables)
        {
            m_OriginalTopLeft = BoundaryTopLeft;
            m_OriginalBottomRight = BoundaryBottomRight;
        }

        /// <summary>
        /// Unions the moved items' bounds, pads them by PreferredBoundsPadding, shifts both x
        /// limits by IOMarginWidth, and then unions the result with the pre-drag boundary. For one
        /// item at (100,100)-(200,150) with a stored boundary of (-30,-20)-(600,400), the padded
        /// box is (-100,50)-(100,200), and the boundary becomes (-100,-20)-(600,400). With no items
        /// the infinities lose every min/max, and the boundary reverts to the stored snapshot.
        /// </summary>
        public void NotifyElementMovement(IEnumerable<ITranslatable> translatables)
        {
            float xmin = float.PositiveInfinity;
            float ymin = float.PositiveInfinity;
            float xmax = float.NegativeInfinity;
            float ymax = float.NegativeInfinity;

            foreach (ITranslatable t in translatables)
            {
                Rect b = t.Bounds;
                xmin = Math.Min(xmin, (float)b.Left);
                ymin = Math.Min(ymin, (float)b.Top);
                xmax = Math.Max(xmax, (float)b.Right);
                ymax = Math.Max(ymax, (float)b.Bottom);
            }

            float margin = PreferredBoundsPadding;

            xmin -= margin;
            ymin -= margin;
            xmax += margin;
            ymax += margin;

            xmin -= IOMarginWidth;
            xmax -= IOMarginWidth;

            xmin = Math.Min(xmin, m_OriginalTopLeft.X);
            ymin = Math.Min(ymin, m_OriginalTopLeft.Y);
            xmax = Math.Max(xmax, m_OriginalBottomRight.X);
            ymax = Math.Max(ymax, m_OriginalBottomRight.Y);

            BoundaryTopLeft = new PointF(xmin, ymin);
            BoundaryBottomRight = new PointF(xmax, ymax);
        }

        public void NotifyEndElementMovement(IEnumerable<ITranslatable> elements)
        {
        }

        /// <summary>
        /// Bumps the content version, raises ContentChanged and then Changed with Content, notifies
        /// bindings, and lets Directory propagate the change to dependent procedures. NotifyEndEdit
        /// runs the same steps.
        /// </summary>
        public void NotifyContentModified()
        {
            ++m_ContentVersion;
            if(ContentChanged != null)
            {
                ContentChanged();
            }
            if(Changed != null)
            {
                Changed(this, whatChanges.Content);
            }
            NPC("ContentVersion");
            Directory.PropagateProcedureContentModification(this);
        }

        /// <summary>
        /// Bumps only the dependant version and tells the engine to invalidate the procedure,
        /// passing IsResource. Unlike content changes, it does not propagate through Directory.
        /// </summary>
        internal void NotifyDependantModified()
        {
            ++m_DependantVersion;
            
            if(DependantChanged != null)
            {
                DependantChanged();
            }
            if(Changed != null)
            {
                Changed(this, whatChanges.Dependant);
            }
            NPC("DependantVersion");
            
            Send(new MInvalidateProcedure(IsResource));
        }

        public event Action ContentChanged;
        public event Action DependantChanged;
        /// <summary>
        /// A flags enum, so a handler can test bits. Each raise in this class passes a single
        /// value.
        /// </summary>
        [Flags]
        public enum whatChanges
        {
            Nothing = 0,
            Content = 1,
            Dependant = 2,
        };
        public event Action<ProcedureProbe, whatChanges> Changed;

        /// <summary>
        /// Selecting the procedure is enough to force the Viewable stage. Deselecting changes
        /// nothing.
        /// </summary>
        protected override void OnSelectionChanged(bool is_selection)
        {
            if (is_selection)
            {
                Ensure(ProcedureIs.Viewable);
            }
        }

        public void PendSelection(int future_operator_id)
        {
            m_OperatorsPendingSelection.Add(future_operator_id);
        }

        /// <summary>
        /// Matches on ProcedureElementID. An operator whose id was pended is marked selected, added
        /// to Selection, and its id is then consumed.
        /// </summary>
        internal void CheckPendingSelection(ProcedureOperatorProbe newly_added_op)
        {
            int op_id = newly_added_op.ProcedureElementID;

            if (m_OperatorsPendingSelection.Contains(op_id))
            {
                newly_added_op.IsSelected = true;
                Selection.AddObject(newly_added_op);
                m_OperatorsPendingSelection.Remove(op_id);
            }
        }

        #region marquee
        public bool IsMarqueeSelect
        {
            get { return m_IsMarqueeSelect; }
            set
            {
                if (value != m_IsMarqueeSelect)
                {
                    m_IsMarqueeSelect = value;
                    NPC("IsMarqueeSelect");
                }
            }
        }

        public PointF MarqueeTopLeft
        {
            get { return m_MarqueeTL; }
            set
            {
                if (value != m_MarqueeTL)
                {
                    m_MarqueeTL = value;
                    NPC("MarqueeTopLeft");
                }
            }
        }

        public SizeF MarqueeSize
        {
            get { return m_MarqueeSize; }
            set
            {
                if (value != m_MarqueeSize)
                {
                    m_MarqueeSize = value;
                    NPC("MarqueeSize");
                }
            }
        }

        /// <summary>
        /// Normalises a marquee dragged up or left. Top-left (100,100) with size (-40,20) covers x
        /// from 60 to 100 and y from 100 to 120. Edges are inclusive, so an operator touching the
        /// marquee is yielded. Only operators are tested, and Operators must be loaded.
        /// </summary>
        public IEnumerable<ProcedureElementProbe> EnumerateMarquee()
        {
            float xmin = m_MarqueeTL.X;
            float ymin = m_MarqueeTL.Y;
            float xmax = xmin + m_MarqueeSize.Width;
            float ymax = ymin + m_MarqueeSize.Height;

            if (xmin > xmax)
            {
                float tmp = xmin;
                xmin = xmax;
                xmax = tmp;
            }

            if (ymin > ymax)
            {
                float tmp = ymin;
                ymin = ymax;
                ymax = tmp;
            }

            foreach (ProcedureOperatorProbe op in Operators)
            {
                float itemxmin = op.Location.X;
                float itemymin = op.Location.Y;
                float itemxmax = itemxmin + op.Size.Width;
                float itemymax = itemymin + op.Size.Height;

                if (itemxmin > xmax || itemxmax < xmin) continue;
                if (itemymin > ymax || itemymax < ymin) continue;

                yield return op;
            }
        }
        #endregion marquee

        #region intermediate
        public delegate void IntermediateSaveCompletedHandler(ProcedureProbe saved_proc);
        /// <summary>
        /// Raised from OnIntermediateSaveComplete on both success and failure. Handlers read
        /// IsReadyToCommit or HasSaveFailed to tell which one happened.
        /// </summary>
        public event IntermediateSaveCompletedHandler IntermediateSaveCompleted;
        #endregion intermediate

        #region declarations
        /// <summary>
        /// Invalid names throw FormatException before anything changes. The order of the later
        /// steps matters: UpdateFilePath reads Category, so the category has to be changed first.
        /// </summary>
        public string ProcedureCategory
        {
            get { return Category; }
            set
            {
                if (value != Category)
                {
                    if (FilenameValidationRule.Check(value) == false)
                    {
                        throw new FormatException(FilenameValidationRule.ErrorMessage);
                    }                        

                    ChangeCategory(value);
                    NPC("ProcedureCategory");
                    Send(new MCategoryChanged(value));

                    UpdateFilePath();
                    UpdateProcedureCatalogue();
                }
            }
        }

        /// <summary>
        /// Uses the same validation and order as ProcedureCategory. The comparison is against
        /// DisplayName, which Name also returns.
        /// </summary>
        public string ProcedureName
        {
            get { return DisplayName; }
            set
            {
                if (value != DisplayName)
                {
                    if (FilenameValidationRule.Check(value) == false)
                    {
                        throw new FormatException(FilenameValidationRule.ErrorMessage);
                    }

                    ChangeDisplayName(value);
                    NPC("ProcedureName");
                    Send(new MNameChanged(value));

                    UpdateFilePath();
                    UpdateProcedureCatalogue();
                }
            }
        }

        /// <summary>
        /// A description change does not touch the file path or the catalogue.
        /// </summary>
        public string ProcedureDescription
        {
            get { return Description; }
            set
            {
                if (value != Description)
                {
                    ChangeDescription(value);
                    NPC("ProcedureDescription");                 
                }
            }
        }

        public String ProcedureFilePath { get { return m_ProcedureFilePath; } }

        public String ProcedureEditingFilePath { get { return m_EditingFilePath; } }

        public List<int> OperatorIDs { get { return m_OperatorIDs; } }

        private void UpdateProcedureCatalogue()
        {
            Directory.NotifyProcedureCatalogueChange(this);
        }
        #endregion

        #region parameters
        /// <summary>
        /// Operators and Constants stay null until the Editable stage, and Inputs and Outputs stay
        /// null until the Viewable stage.
        /// </summary>
        public ProcedureOperatorsProbe Operators { get { return m_Operators; } }

        public ProcedureInputsProbe Inputs { get { return m_Inputs; } }

        public ProcedureConstantsProbe Constants { get { return m_Constants; } }

        public ProcedureOutputsProbe Outputs { get { return m_Outputs; } }

        /// <summary>
        /// The change sits inside a begin/end edit pair, so NotifyEndEdit bumps the content
        /// version. The engine receives the new value as a property-edit command, and the dirty
        /// flag records a data edit.
        /// </summary>
        public bool IsResource
        {
            get { return m_IsResource; }
            set
            {
                if (value != m_IsResource)
                {
                    NotifyBeginEdit(null);

                    m_IsResource = value;

                    NPC("IsResource");
                    SendCommand(new Belsarix.Engine.Commands.MEditPropertyCommand("IsResource", m_IsResource));

                    DirtyFlag.Modify(Commands2.DirtyFlag.Operation.DataEdit);

                    NotifyEndEdit(null);
                }
            }
        }

        /// <summary>
        /// True once MakeViewable has created the inputs, whatever the outcome of its processing
        /// loop.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                return (m_Inputs != null);
            }
        }

        public bool IsReady { get { return m_SaveState == SaveState.Editable; } }
        public bool IsSaving { get { return m_SaveState == SaveState.Saving; } }
        public bool IsReadyToCommit { get { return m_SaveState == SaveState.Saved; } }
        public bool HasSaveFailed { get { return m_SaveState == SaveState.Failed; } }

        public float LastSynthesisTime{get;set;}
        #endregion parameters

        #region editing state      
        /// <summary>
        /// Transitions: RequestSave moves Editable to Saving. The completion message moves Saving
        /// to Saved or Failed. A successful CommitSave or any AbandonSave returns the state to
        /// Editable.
        /// </summary>
        private enum SaveState
        {
            Editable,
            Saving,
            Saved,
            Failed
        };


        /// <summary>
        /// Null until LoadEditingData finds a DefaultInputs block or UpdateDefaultInputCollection
        /// creates it.
        /// </summary>
        public ObservableCollection<CapturedInput> DefaultInputs { get; private set; }

        public ObservableCollection<ProcedureAnnotationViewModel> Annotations { get; private set; }

        /// <summary>
        /// Position editing and content editing exclude each other. Choosing an annotation to move
        /// ends any content edit, and that editor is told through NotifyEndEditingContent before
        /// the field is cleared.
        /// </summary>
        public ProcedureAnnotationViewModel EditAnnotationPosition
        {
            get { return m_EditAnnotationPosition; }
            set
            {
                if (value != m_EditAnnotationPosition)
                {
                    Vice.Core.Tools.Tool.Global.ClearKeyboardFocus();

                    m_EditAnnotationPosition = value;
                    NPC("EditAnnotationPosition");
                    NPC("IsEditingAnnotationPosition");

                    if (m_EditAnnotationContent != null)
                    {
                        m_EditAnnotationContent.NotifyEndEditingContent();
                        m_EditAnnotationContent = null;
                        NPC("EditAnnotationContent");
                        NPC("IsEditingAnnotationContent");
                    }
                }
            }
        }

        public bool IsEditingAnnotationPosition
        {
            get { return m_EditAnnotationPosition != null; }
        }

        /// <summary>
        /// The old annotation is told it has ended before the new one is told it has begun, so at
        /// most one is in content editing at a time. Any position edit is then cleared.
        /// </summary>
        public ProcedureAnnotationViewModel EditAnnotationContent
        {
            get { return m_EditAnnotationContent; }
            set
            {
                if (value != m_EditAnnotationContent)
                {
                    Vice.Core.Tools.Tool.Global.ClearKeyboardFocus();

                    if (m_EditAnnotationContent != null)
                    {
                        m_EditAnnotationContent.NotifyEndEditingContent();
                    }

                    if (value != null)
                    {
                        value.NotifyBeginEditingContent();
                    }

                    m_EditAnnotationContent = value;
                    NPC("EditAnnotationContent");
                    NPC("IsEditingAnnotationContent");

                    if (m_EditAnnotationPosition != null)
                    {
                        m_EditAnnotationPosition = null;
                        NPC("EditAnnotationPosition");
                        NPC("IsEditingAnnotationPosition");
                    }
                }
            }
        }

        public bool IsEditingAnnotationContent
        {
            get { return m_EditAnnotationContent != null; }
        }

        /// <summary>
        /// The annotation comes from m_EditingStateStore under the given id. It is therefore
        /// written with the editing data and reloaded through RetrieveAnnotations.
        /// </summary>
        public T AddAnnotation<T>(int id) where T : ProcedureAnnotationViewModel
        {
            var annotation = GetEditingState<T>(id);
            annotation.Init(this, id);
            Annotations.Add(annotation);
            return annotation;
        }

        /// <summary>
        /// Removal covers both the visible list and the editing store, so a removed annotation is
        /// not saved again.
        /// </summary>
        public void RemoveAnnotation(ProcedureAnnotationViewModel annotation)
        {
            Annotations.Remove(annotation);
            RemoveEditingState(annotation);
        }

        /// <summary>
        /// Called only when the editing file has no legacy "Operators" block. Annotations are
        /// therefore restored only from files in the store-streamed layout.
        /// </summary>
        private void RetrieveAnnotations()
        {
            foreach (var a in GetAllEditingState<ProcedureAnnotationViewModel>())
            {
                a.Init(this, a.ID);
                Annotations.Add(a);
            }
        }


        public ConnectionDecorator HilightedConnectionDecoration
        {
            get { return m_HilightedConnection; }
        }

        /// <summary>
        /// The setter disposes any existing decorator and wraps the new connection in a fresh one.
        /// Setting the same connection again does nothing, and setting null clears the highlight.
        /// </summary>
        internal ConnectionViewModel HilightedConnection
        {
            get
            {
                if (m_HilightedConnection == null)
                {
                    return null;
                }
                else
                {
                    return m_HilightedConnection.Connection;
                }
            }
            set
            {
                if (m_HilightedConnection == null || m_HilightedConnection.Connection != value)
                {
                    if (m_HilightedConnection != null)
                    {
                        m_HilightedConnection.Dispose();
                        m_HilightedConnection = null;
                    }

                    if (value != null)
                    {
                        m_HilightedConnection = new ConnectionDecorator(value);
                    }

                    NPC("HilightedConnection");
                    NPC("HilightedConnectionDecoration");
                }
            }
        }

        public bool ExistsOnDisk
        {
            get { return m_Dev_ExistsOnDisk; }
            set
            {
                if (value != m_Dev_ExistsOnDisk)
                {
                    m_Dev_ExistsOnDisk = value;
                    NPC("ExistsOnDisk");
                }
            }
        }

        /// <summary>
        /// Reads the procedure file lazily on first access. Read errors are swallowed, so the value
        /// stays null and the read is tried again on the next get.
        /// </summary>
        public string XML
        {
            get
            {
                if (m_Dev_XML == null)
                {
                    Dev_LoadXML();
                }
                return m_Dev_XML;
            }
            set
            {
                throw new NotSupportedException("Direct xml editing nolonger supported.");
            }
        }

        /// <summary>
        /// The empty catch leaves m_Dev_XML unchanged when the file is missing or unreadable.
        /// </summary>
        private void Dev_LoadXML()
        {
            try
            {
                m_Dev_XML = File.ReadAllText(m_ProcedureFilePath);
            }
            catch
            {
            }
        }
        #endregion editing state

        #region viewing
        public PointF ViewCentre
        {
            get { return m_ViewCentre; }
            set
            {
                if (value != m_ViewCentre)
                {
                    m_ViewCentre = value;
                    NPC("ViewCentre");
                    NPC("ViewCentreScaled");
                }
            }
        }

        /// <summary>
        /// The centre in zoomed units. The defaults (410,225) at zoom 1.21 give (496.1,272.25).
        /// </summary>
        public PointF ViewCentreScaled
        {
            get { return new PointF(ViewCentre.X * ViewZoom, ViewCentre.Y * ViewZoom); }
        }

        /// <summary>
        /// No clamping happens here. MinimumZoom and MaximumZoom are not applied in this class.
        /// </summary>
        public float ViewZoom
        {
            get { return m_ViewZoom; }
            set
            {
                if (value != m_ViewZoom)
                {
                    m_ViewZoom = value;
                    NPC("ViewZoom");
                    NPC("ViewInvZoom");
                    NPC("ViewCentreScaled");

                    NPC("BoundaryTopLeftScaled");
                }
            }
        }

        /// <summary>
        /// Plain float division, so a zoom of 0 yields positive infinity.
        /// </summary>
        public float ViewInvZoom
        {
            get { return 1 / m_ViewZoom; }
        }

        public PointF BoundaryTopLeft
        {
            get { return m_BoundsTL; }
            set
            {
                if (value != m_BoundsTL)
                {
                    m_BoundsTL = value;
                    NPC("BoundaryTopLeft");
                    NPC("BoundarySize");
                    NPC("BoundarySizeWithIOMargin");
                    NPC("BoundaryTopLeftScaled");

                    RefreshIOPositions();
                }
            }
        }

        /// <summary>
        /// Inputs and outputs are placed relative to the top-left corner only. A move of the
        /// bottom-right corner also calls this, but still passes m_BoundsTL.
        /// </summary>
        private void RefreshIOPositions()
        {
            if (m_Inputs != null)
            {
                foreach (ProcedureInputProbe input in m_Inputs)
                {
                    input.Source.NotifyContainerMove(m_BoundsTL);
                }
            }
            if (m_Outputs != null)
            {
                foreach (ProcedureOutputProbe output in m_Outputs)
                {
                    output.Sink.NotifyContainerMove(m_BoundsTL);
                }
            }
        }


        public PointF BoundaryTopLeftScaled
        {
            get { return new PointF(BoundaryTopLeft.X * ViewZoom, BoundaryTopLeft.Y * ViewZoom); }
        }

        public PointF BoundaryBottomRight
        {
            get { return m_BoundsBR; }
            set
            {
                if (value != m_BoundsBR)
                {
                    m_BoundsBR = value;
                    NPC("BoundaryBottomRight");
                    NPC("BoundarySize");
                    NPC("BoundarySizeWithIOMargin");

                    RefreshIOPositions();
                }
            }
        }

        public SizeF BoundarySize
        {
            get { return new SizeF(m_BoundsBR.X - m_BoundsTL.X, m_BoundsBR.Y - m_BoundsTL.Y); }
        }

        /// <summary>
        /// Adds one IOMarginWidth on each side for the input and output columns. The default bounds
        /// give 630 + 300 = 930 by 420.
        /// </summary>
        public SizeF BoundarySizeWithIOMargin
        {
            get { return new SizeF(m_BoundsBR.X - m_BoundsTL.X + 2 * IOMarginWidth, m_BoundsBR.Y - m_BoundsTL.Y); }
        }

        public float IOMarginWidth
        {
            get { return 150.0f; }
        }

        public bool IsVisible
        {
            get { return m_IsVisible; }
            set
            {
                if (value != m_IsVisible)
                {
                    m_IsVisible = value;
                    NPC("IsVisible");
                }
            }
        }

        public bool IsLive
        {
            get { return m_IsLive; }
            set
            {
                if (value != m_IsLive)
                {
                    m_IsLive = value;
                    NPC("IsLive");
                }
            }
        }

        public MarshallingCollection Selection { get; private set; }
        public ObservableCollection<ConnectionViewModel> Connections { get; private set; }

        #endregion viewing

        #region version control
        public int ContentVersion { get { return m_ContentVersion; } }

        public int DependantVersion { get { return m_DependantVersion; } }

        public ProcedureIs Usage { get { return m_Usage; } }
        #endregion version control

        #region editing
        /// <summary>
        /// Applies each saved camera only if its Interest is above zero. Each camera's BeginChange
        /// and EndChange wrap all three assignments into one update.
        /// </summary>
        public void StartViewing(Camera camera, Camera diags_camera)
        {
            if (m_CameraInterest > 0 && camera != null)
            {
                camera.BeginChange();
                camera.Position = m_CameraPosition;
                camera.Look = m_CameraLook;
                camera.Interest = m_CameraInterest;
                camera.EndChange();
            }

            if (m_DiagsCameraInterest > 0 && diags_camera != null)
            {
                diags_camera.BeginChange();
                diags_camera.Position = m_DiagsCameraPosition;
                diags_camera.Look = m_DiagsCameraLook;
                diags_camera.Interest = m_DiagsCameraInterest;
                diags_camera.EndChange();
            }
        }

        /// <summary>
        /// Captures both cameras and writes the editing data straight to the committed editing
        /// path. This bypasses the dirty flag and the save pipeline, so camera state persists on
        /// close without a procedure save.
        /// </summary>
        public void StopViewing(Camera camera, Camera diags_camera)
        {
            if (camera != null)
            {
                m_CameraPosition = camera.Position;
                m_CameraLook = camera.Look;
                m_CameraInterest = camera.Interest;
            }

            if (diags_camera != null)
            {
                m_DiagsCameraPosition = diags_camera.Position;
                m_DiagsCameraLook = diags_camera.Look;
                m_DiagsCameraInterest = diags_camera.Interest;
            }

            SaveEditingData(m_EditingFilePath);
        }

        /// <summary>
        /// Marks the procedure dirty even when camera is null and nothing was stored.
        /// </summary>
        public void StoreCamera(Camera camera)
        {
            if (camera != null)
            {
                m_StoredCameraPosition = camera.Position;
                m_StoredCameraLook = camera.Look;
                m_StoredCameraInterest = camera.Interest;
            }

            DirtyFlag.Modify(Commands2.DirtyFlag.Operation.DataEdit);
        }

        /// <summary>
        /// Returns false when no stored camera exists, that is, when its Interest is zero, or when
        /// camera is null.
        /// </summary>
        public bool RestoreCamera(Camera camera)
        {
            if (m_StoredCameraInterest > 0 && camera != null)
            {
                camera.BeginChange();
                camera.Position = m_StoredCameraPosition;
                camera.Look = m_StoredCameraLook;
                camera.Interest = m_StoredCameraInterest;
                camera.EndChange();
                return true;
            }

            return false;
        }


        #endregion editing

        #region file io & versioning
        /// <summary>
        /// Looks up per-id editor state in the shared store. The true argument matches the loading
        /// path, which streams straight into the returned object.
        /// </summary>
        internal T GetEditingState<T>(int id) where T : IStreamable
        {
            return m_EditingStateStore.GetObject<T>(id, true);
        }

        internal IEnumerable<T> GetAllEditingState<T>() where T : IStreamable
        {
            return m_EditingStateStore.GetAllObjects<T>();
        }

        internal void RemoveEditingState(object state_object)
        {
            m_EditingStateStore.RemoveObject(state_object);
        }

        public ProcedureOperatorState EnsureOperatorState(int id)
        {
            return GetEditingState<ProcedureOperatorState>(id);
        }

        /// <summary>
        /// Turns a drop point into world space and clamps it inside the boundary, clear of the
        /// input column. With the default bounds, X is kept in 130..550 (-30+150+10 up to 600-50)
        /// and Y in -10..330 (-20+10 up to 400-70). Min is applied after Max, so when the boundary
        /// is too small the upper limit wins. The int cast truncates fractions.
        /// </summary>
        public void PrepareOperatorLocation(int id, System.Drawing.Point location)
        {
            ProcedureOperatorState os = GetEditingState<ProcedureOperatorState>(id);

            Vector2 world_pos = ((IViewTransform)this).ViewToWorld(new Vector2(location.X, location.Y));

            // adding from palette to canvas a little offset from the edge, rather than on the edge.
            int margin = 10;

            // note actual proc op size can be bigger, but want consistent drop location. (QUAD on proc op is 64)
            System.Drawing.Size stock_op_size = new System.Drawing.Size(50, 70); 
            
            world_pos.X = Math.Min(Math.Max(BoundaryTopLeft.X + IOMarginWidth + margin, world_pos.X), BoundaryBottomRight.X - stock_op_size.Width);
            world_pos.Y = Math.Min(Math.Max(BoundaryTopLeft.Y + margin, world_pos.Y), BoundaryBottomRight.Y - stock_op_size.Height);

            os.Location = new System.Drawing.Point((int)world_pos.X, (int)world_pos.Y);
        }

        /// <summary>
        /// The read order is fixed: the base data, the path, the engine version, the input, output,
        /// operator and constant counts, the resource flag, then one operator id per original
        /// operator. SetProcedurePath runs before LoadMetaData because LoadMetaData reads the
        /// editing path it derives.
        /// </summary>
        public override bool Stream(BinaryReader reader)
        {
            base.Stream(reader);

            string path = reader.ReadString();
            SetProcedurePath(path);

            m_EngineLoadedVersion = reader.ReadInt32();
            m_OriginalInputCount = reader.ReadInt32();
            m_OriginalOutputCount = reader.ReadInt32();
            m_OriginalOperatorCount = reader.ReadInt32();
            m_OriginalConstantCount = reader.ReadInt32();

            m_IsResource = reader.ReadBoolean();

            m_OperatorIDs = new List<int>();

            for (int i = 0; i < m_OriginalOperatorCount; ++i)
            {
                int op_id = reader.ReadInt32();
                m_OperatorIDs.Add(op_id);
            }

            // the editor needs to load metadata for crumb.
            LoadMetaData();

            if (m_EngineLoadedVersion == 0)
            {
                DirtyFlag.Modify(Commands2.DirtyFlag.Operation.DataEdit);
            }

            return true;
        }

        /// <summary>
        /// Writes the base data and then only the procedure path.
        /// </summary>
        public override bool Stream(BinaryWriter writer)
        {
            base.Stream(writer);
            writer.Write(m_ProcedureFilePath);
            return true;
        }

        /// <summary>
        /// Returns the text between the first opening tag and its matching closing tag. For "
        /// &lt;Category&gt;Noise&lt;/Category&gt;" the tag ends at index 11, the closing tag built
        /// is "&lt;/Category&gt;" (the substring keeps the '&gt;'), and the result is "Noise".
        /// Inputs shorter than 7 characters, or inputs without a closing tag, are returned whole.
        /// </summary>
        private static string ExtractXMLContent(string xml)
        {
            string ret = xml;

            if (xml.Length >= 7)
            {
                int start_tag_lt = xml.IndexOf('<');
                int start_tag_gt = xml.IndexOf('>', start_tag_lt + 1);

                string end_tag = "</" + xml.Substring(start_tag_lt+1, start_tag_gt - start_tag_lt);
                int end_tag_lt = xml.IndexOf(end_tag);

                if (start_tag_gt != -1 && end_tag_lt != -1)
                {
                    ret = xml.Substring(start_tag_gt + 1, end_tag_lt - start_tag_gt - 1);
                }
            }

            return ret;
        }

        /// <summary>
        /// Reads display text cheaply by scanning lines instead of parsing XML. An existing but
        /// empty editing file does nothing, because the else-if belongs to the File.Exists test.
        /// Without an editing file, a DisplayName such as "Noise.Perlin" is split into category
        /// "Noise" and name "Perlin". A name with any other number of dot-separated parts is left
        /// alone.
        /// </summary>
        private void LoadMetaData()
        {
            if (File.Exists(m_EditingFilePath))
            {
                FileInfo fi = new FileInfo(m_EditingFilePath);

                if (fi.Length > 0)
                {
                    // try to get Cat, Name, and Description directly from .procedit
                    // saving time by not initializing XMLReadStream, calling xmlreader.read() etc..

                    // pros: quick
                    // cons: procedit well-format is frustrating. "Cat or Name" can not be "",null, or ###. 
                    //       "Cat or Name" probably empty, if we did not have correct file saving order (i.e. save procedit after rename button clicked - which we do now)

                    string str_category = null;
                    string str_name = null;
                    string str_description = null;

                    using (StreamReader sr = new StreamReader(m_EditingFilePath))
                    {
                        while (!sr.EndOfStream)
                        {
                            string str = sr.ReadLine();

                            // Each line is tested against one tag only, in this order. A later
                            // line carrying the same tag overwrites the earlier value until all
                            // three values are found.
                            if (str.Contains("<Category>"))
                            {
                                str_category = ExtractXMLContent(str);
                            }
                            else if (str.Contains("<DisplayName>"))
                            {
                                str_name = ExtractXMLContent(str);
                            }
                            else if (str.Contains("<Description>"))
                            {
                                string str_desc_xml = str;
                                // A description may span lines. Lines are joined with '\n' until
                                // one contains the closing tag or the stream ends.
                                while (!str.Contains("</Description>") && !sr.EndOfStream)
                                {
                                    str = sr.ReadLine();
                                    str_desc_xml += '\n';
                                    str_desc_xml += str;
                                }

                                str_description = ExtractXMLContent(str_desc_xml);
                            }

                            // Stops reading once all three values are present.
                            if (str_category != null && str_name != null && str_description != null)
                            {
                                break;
                            }
                        }
                    }

                    // Any value that was not found becomes an empty string, so the display text is
                    // always overridden once the file has content.
                    OverrideDisplayText(((str_category != null) ? str_category : ""),
                                        ((str_name != null) ? str_name : ""),
                                        ((str_description != null) ? str_description : ""));

                    return;
                }       
            }
            else if (string.IsNullOrWhiteSpace(Category) || string.IsNullOrWhiteSpace(FunctionalName))
            {
                var new_desc = DisplayName.Split('.');

                if (new_desc.Length == 2)
                {
                    String category_name = new_desc[0];
                    String func_name = new_desc[1];
                    OverrideDisplayText(category_name, func_name, "");
                }
            }
        }

        /// <summary>
        /// Reads the editing file only when it exists and is non-empty; otherwise only the version
        /// check at the end runs. Blocks are read in the same order SaveEditingData writes them,
        /// and any block that is absent is skipped.
        /// </summary>
        private void LoadEditingData()
        {
            bool use_editing_file = false;

            // load .procedit if available.
            XMLReadStream xrs = new XMLReadStream();

            if (File.Exists(m_EditingFilePath))
            {
                // for safety, even if file exist, still need to check its size. 
                if (new FileInfo(m_EditingFilePath).Length > 0)
                {
                    xrs.Read(m_EditingFilePath);
                    use_editing_file = true;
                }
            }

            if (use_editing_file && xrs.StartBlock("ProcedureEditData"))
            {
                xrs.Attribute("version", ref m_EditorLoadedVersion);

                if (xrs.StartBlock("View"))
                {
                    xrs.Data("Centre", ref m_ViewCentre);
                    xrs.Data("Zoom", ref m_ViewZoom);

                    xrs.EndBlock();
                }

                if (xrs.StartBlock("Procedure"))
                {
                    // Files below version 1 carry no display text, so OverrideDisplayText is
                    // skipped for them.
                    if (m_EditorLoadedVersion >= 1)
                    {
                        string category_name = "";
                        xrs.Data("Category", ref category_name);

                        string display_name = "";
                        xrs.Data("DisplayName", ref display_name);

                        string description_text = "";
                        xrs.Data("Description", ref description_text);

                        OverrideDisplayText(category_name, display_name, description_text);
                    }

                    xrs.Data("TopLeft", ref m_BoundsTL);
                    xrs.Data("BottomRight", ref m_BoundsBR);
                    xrs.EndBlock();
                }

                // The legacy layout wraps per-operator state in an "Operators" block. Any other
                // file streams the whole store and then restores annotations from it.
                if (xrs.StartBlock("Operators"))
                {
                    while (xrs.StartBlockNoWrap("OperatorState"))
                    {
                        int operator_id = 0;
                        xrs.Attribute("id", ref operator_id);
                        // Streams into the store entry for this operator id, so MakeEditable's
                        // operators find their saved state by id.
                        m_EditingStateStore.GetObject<ProcedureOperatorState>(operator_id, true).Stream(xrs);
                        xrs.EndBlock();
                    }

                    xrs.EndBlock();
                }
                else
                {
                    m_EditingStateStore.Stream(xrs);

                    RetrieveAnnotations();
                }

                if (xrs.StartBlock("Camera"))
                {
                    xrs.Data("Position", ref m_CameraPosition);
                    xrs.Data("Look", ref m_CameraLook);
                    xrs.Data("Interest", ref m_CameraInterest);
                    xrs.EndBlock();
                }

                if (xrs.StartBlock("DiagsCamera"))
                {
                    xrs.Data("Position", ref m_DiagsCameraPosition);
                    xrs.Data("Look", ref m_DiagsCameraLook);
                    xrs.Data("Interest", ref m_DiagsCameraInterest);
                    xrs.EndBlock();
                }

                if (xrs.StartBlock("StoredCamera"))
                {
                    xrs.Data("Position", ref m_StoredCameraPosition);
                    xrs.Data("Look", ref m_StoredCameraLook);
                    xrs.Data("Interest", ref m_StoredCameraInterest);
                    xrs.EndBlock();
                }

                // A fresh collection replaces any existing one. UpdateDefaultInputCollection
                // afterwards removes entries for missing inputs and adds blank values for inputs
                // that have none.
                if (xrs.StartBlock("DefaultInputs"))
                {
                    DefaultInputs = new ObservableCollection<CapturedInput>();

                    while (xrs.StartBlockNoWrap("Input"))
                    {
                        int input_id = 0;
                        xrs.Attribute("id", ref input_id);

                        DataValue value = null;
                        xrs.Data("Value", ref value);

                        // check whether this default value is pending deletion.
                        IIODescriptor input_iod = GetInputDescriptor(input_id);

                        // A stored value whose type no longer matches the input's type is dropped.
                        // The input then later gets a blank value of the right type.
                        if (value != null && input_iod != null && value.DataType != input_iod.DataType)
                        {
                            // previous weird value. invalidate this.
                            value = null;
                        }

                        if (value != null)
                        {
                            // Duplicate ids in the file resolve to the last value read.
                            foreach (var di in DefaultInputs.Where(di => di.InputID == input_id).ToList())
                            {
                                DefaultInputs.Remove(di);
                            }

                            DefaultInputs.Add(new CapturedInput(input_id, value));
                        }


                        // Load the metadata. We haven't finished outputs yet, so loading the descriptor here isn't good.
                        OperatorMetadata md = new OperatorMetadata();
                        md.Stream("Metadata", xrs);

                        InputMetadataStore[input_id] = md;

                        xrs.EndBlock();
                    }

                    xrs.EndBlock();
                }

                // Now we can create default input values for inputs that don't adhere to their metadata
                // Note that orphaned metadata blocks can exist in the file too, we could garbage collect those.
                UpdateDefaultInputCollection();
            }

            xrs.Dispose();
            xrs = null;

            // Both versions default to 0, so an old engine stream with no editing file meets this
            // test. Engine version 1 with no file is an example, and such a procedure is marked
            // dirty.
            if (m_EngineLoadedVersion < ENGINE_VERSION_IDS_INTRODUCED &&
                m_EditorLoadedVersion < EDITOR_VERSION_IDS_INTRODUCED)
            {
                // This procedure was perhaps just loaded for the first time and may have automatically
                // changed whilst loading, e.g. Defaults renamed, so we should save it.
                DirtyFlag.Modify(Commands2.DirtyFlag.Operation.DataEdit);
            }
        }

        /// <summary>
        /// Always writes the current editor version. The editing store is written without an
        /// "Operators" wrapper, so a reload takes the store branch and restores annotations. The
        /// main camera is always written, while the diagnostics and stored cameras are written only
        /// when their Interest is above zero.
        /// </summary>
        private void SaveEditingData(string path_to_save_to)
        {
            XMLWriteStream xws = new XMLWriteStream();

            if (xws.StartBlock("ProcedureEditData"))
            {
                int editor_version = CURRENT_EDITOR_DATA_VERSION;

                xws.Attribute("version", ref editor_version);

                if (xws.StartBlock("View"))
                {
                    xws.Data("Centre", ref m_ViewCentre);
                    xws.Data("Zoom", ref m_ViewZoom);
                    xws.EndBlock();
                }

                if (xws.StartBlock("Procedure"))
                {
                    string category_name = Category;
                    xws.Data("Category", ref category_name);

                    string display_name = DisplayName;
                    xws.Data("DisplayName", ref display_name);

                    string description_text = Description;
                    xws.Data("Description", ref description_text);

                    xws.Data("TopLeft", ref m_BoundsTL);
                    xws.Data("BottomRight", ref m_BoundsBR);
                    xws.EndBlock();
                }

                m_EditingStateStore.Stream(xws);

                if (xws.StartBlock("Camera"))
                {
                    xws.Data("Position", ref m_CameraPosition);
                    xws.Data("Look", ref m_CameraLook);
                    xws.Data("Interest", ref m_CameraInterest);
                    xws.EndBlock();
                }

                if (m_DiagsCameraInterest > 0 && xws.StartBlock("DiagsCamera"))
                {
                    xws.Data("Position", ref m_DiagsCameraPosition);
                    xws.Data("Look", ref m_DiagsCameraLook);
                    xws.Data("Interest", ref m_DiagsCameraInterest);
                    xws.EndBlock();
                }

                if (m_StoredCameraInterest > 0 && xws.StartBlock("StoredCamera"))
                {
                    xws.Data("Position", ref m_StoredCameraPosition);
                    xws.Data("Look", ref m_StoredCameraLook);
                    xws.Data("Interest", ref m_StoredCameraInterest);
                    xws.EndBlock();
                }

                if (DefaultInputs != null && xws.StartBlock("DefaultInputs"))
                {
                    foreach (CapturedInput i in DefaultInputs)
                    {
                        xws.StartBlockNoWrap("Input");
                        int id = i.InputID;
                        xws.Attribute("id", ref id);

                        DataValue val = i.DataValue;
                        xws.Data("Value", ref val);

                        // Metadata comes from the live input descriptor, not from
                        // InputMetadataStore. GetInputDescriptor also calls Ensure(Viewable).
                        IIODescriptor iod = GetInputDescriptor(id);
                        if (iod != null && iod.Metadata != null)
                        {
                            iod.Metadata.Stream("Metadata", xws);
                        }

                        xws.EndBlock();
                    }

                    xws.EndBlock();
                }
            }

            xws.Write(path_to_save_to);
            xws.Dispose();
            xws = null;
        }


        /// <summary>
        /// Does nothing unless the procedure is dirty. If the directory cannot be created, it
        /// returns false with the save state unchanged. Otherwise it asks the engine to save and
        /// marks the state Saving; the result arrives through HandleSaveProcedureComplete.
        /// </summary>
        internal bool RequestSave()
        {
            if (DirtyFlag.IsDirty)
            {
                // If parent folder of .proc isn't located (Adaptive Procedure)
                try
                {
                    EnsureDirectoryExists(Path.GetDirectoryName(m_ProcedureFilePath));
                }
                catch (Exception)
                {
                    return false;
                }

                MSaveProcedure msg = new MSaveProcedure();
                SendCommand(msg);
                m_SaveState = SaveState.Saving;

                return true;
            }

            return false;
        }

        /// <summary>
        /// On success the editing data is written beside the engine's output as the .procedit.tmp
        /// file, and the engine's temporary path is kept for CommitSave. Listeners are told in both
        /// outcomes.
        /// </summary>
        private void OnIntermediateSaveComplete(bool success, string tempfilepath)
        {
            if (success)
            {
                SaveEditingData(m_IntermediateEditingFilePath);

                m_SaveState = SaveState.Saved;
                m_IntermediateProcedureFilePath = tempfilepath;
            }
            else
            {
                m_SaveState = SaveState.Failed;
            }

            if (IntermediateSaveCompleted != null)
            {
                IntermediateSaveCompleted(this);
            }
        }

        /// <summary>
        /// Always returns false after handling the message.
        /// </summary>
        public bool HandleSaveProcedureComplete(MSaveProcedureComplete save_complete)
        {
            OnIntermediateSaveComplete(save_complete.Success, save_complete.TempFilePath);
            return false;
        }
        #endregion

        #region save functionality
        /// <summary>
        /// Clears the pending old path before touching files, so a later rename starts a new
        /// record. The old procedure file and its editing file are moved into the backup folder,
        /// each named with its own last-write time. A same-named backup is deleted first, because
        /// File.Move throws if the target exists. File exceptions propagate; otherwise it always
        /// returns true.
        /// </summary>
        public bool PreCommitSave()
        {
            string old_path = m_OldProcedureFilePath;
            m_OldProcedureFilePath = null;

            if (old_path != null && File.Exists(old_path))
            {
                DateTime ts = File.GetLastWriteTime(old_path);

                string backup_name = old_path + '_' + GenerateBackupTimestamp(ts) + ".backup";
                backup_name = ChangeToBackupFolder(backup_name);

                if (File.Exists(backup_name))
                {
                    File.Delete(backup_name);
                }

                File.Move(old_path, backup_name);
            }

            if (old_path != null)
            {
                var old_edit = old_path + "edit";
                if (File.Exists(old_edit))
                {
                    DateTime edit_ts = File.GetLastWriteTime(old_edit);

                    string edit_name = old_edit + '_' + GenerateBackupTimestamp(edit_ts) + ".backup";
                    edit_name = ChangeToBackupFolder(edit_name);

                    if (File.Exists(edit_name))
                    {
                        File.Delete(edit_name);
                    }

                    File.Move(old_edit, edit_name);
                }
            }

            return true;
        }

        /// <summary>
        /// Both committed files are first moved to timestamped backups, and each move is checked.
        /// The intermediate files are then moved into place and checked as well. A false return
        /// leaves the save state at Saved. Only full success returns the state to Editable and
        /// records a save on the dirty flag.
        /// </summary>
        public bool CommitSave()
        {
            string comitted_file = ProcedureFilePath;
            string intermediate_file = m_IntermediateProcedureFilePath;
            string comitted_file_edit = m_EditingFilePath;
            string intermediate_file_edit = m_IntermediateEditingFilePath;

            string commit_file_backup = null;

            if (File.Exists(comitted_file))
            {
                DateTime ts = File.GetLastWriteTime(comitted_file);
                commit_file_backup = ProcedureFilePath + '_' + GenerateBackupTimestamp(ts) + ".backup";
                commit_file_backup = ChangeToBackupFolder(commit_file_backup);
            }

            string commit_file_edit_backup = null;

            if (File.Exists(comitted_file_edit))
            {
                DateTime ts = File.GetLastWriteTime(comitted_file_edit);
                commit_file_edit_backup = m_EditingFilePath + '_' + GenerateBackupTimestamp(ts) + ".backup";
                commit_file_edit_backup = ChangeToBackupFolder(commit_file_edit_backup);
            }

            if (commit_file_backup != null)
            {
                if (File.Exists(commit_file_backup))
                {
                    File.Delete(commit_file_backup);
                }

                // After the move, the committed file must be gone and the backup present;
                // otherwise the commit stops before the intermediate files are moved.
                File.Move(comitted_file, commit_file_backup);

                if (File.Exists(comitted_file) || !File.Exists(commit_file_backup))
                {
                    return false;
                }
            }

            if (commit_file_edit_backup != null)
            {
                if (File.Exists(commit_file_edit_backup))
                {
                    File.Delete(commit_file_edit_backup);
                }

                File.Move(comitted_file_edit, commit_file_edit_backup);

                if (File.Exists(comitted_file_edit) || !File.Exists(commit_file_edit_backup))
                {
                    return false;
                }
            }

            // The procedure file moves before the editing file. Both moves throw if an
            // intermediate file is missing, for example when the intermediate save failed.
            File.Move(intermediate_file, comitted_file);
            File.Move(intermediate_file_edit, comitted_file_edit);

            if (File.Exists(intermediate_file) ||
                !File.Exists(comitted_file) ||
                File.Exists(intermediate_file_edit) ||
                !File.Exists(comitted_file_edit))
            {
                return false;
            }

            m_SaveState = SaveState.Editable;

            DirtyFlag.Modify(Commands2.DirtyFlag.Operation.Save);
            return true;
        }

        public void AbandonSave()
        {
            m_SaveState = SaveState.Editable;
        }

        /// <summary>
        /// Produces 14 digits: a four-digit year, then two digits each for month, day, 24-hour
        /// hour, minute and second. Backup names therefore sort by last-write time.
        /// </summary>
        private static string GenerateBackupTimestamp(DateTime timestamp)
        {
            return string.Format("{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}", timestamp.Year, timestamp.Month, timestamp.Day, timestamp.Hour, timestamp.Minute, timestamp.Second);
        }

        /// <summary>
        /// The backup root is the platform temp area "ProcedureBackups" plus the last path segment
        /// of the procedures directory.
        /// </summary>
        private static string BackupPath
        {
            get
            {
                if (m_BackupPath == null)
                {
                    string project = Path.GetFileName(BelsarixRoot.Instance.GetLibrary().ProceduresDirectory);
                    m_BackupPath = Path.Combine(BelsarixRoot.GetTempPath("ProcedureBackups"), project);
                }

                return m_BackupPath;
            }
        }

        /// <summary>
        /// Maps a path under the procedures directory to the same relative path under BackupPath,
        /// creating folders as needed. A file at R/Noise/Noise.Perlin.proc_stamp.backup goes to
        /// BackupPath/Noise/Noise.Perlin.proc_stamp.backup. The Substring assumes the path lies
        /// inside that directory.
        /// </summary>
        private static string ChangeToBackupFolder(string filepath)
        {
            string root = Path.GetFullPath(BelsarixRoot.Instance.GetLibrary().ProceduresDirectory);
            string filedir = Path.GetDirectoryName(filepath);
            string filename = Path.GetFileName(filepath);

            string subdir = filedir.Substring(root.Length);

            if (subdir.StartsWith(Path.DirectorySeparatorChar.ToString()))
            {
                subdir = subdir.Substring(1);
            }

            filedir = Path.Combine(BackupPath, subdir);

            if (!System.IO.Directory.Exists(filedir))
            {
                System.IO.Directory.CreateDirectory(filedir);
            }

            string result = Path.Combine(filedir, filename);

            return result;
        }

        /// <summary>
        /// Creates missing parent folders first, recursing upward until it reaches an existing
        /// folder or a root with no parent.
        /// </summary>
        private static void EnsureDirectoryExists(string dir_path)
        {
            DirectoryInfo di = new DirectoryInfo(dir_path);

            if (!di.Exists)
            {
                if (di.Parent != null)
                {
                    EnsureDirectoryExists(di.Parent.FullName);
                }

                di.Create();
            }
        }
        #endregion file save functionality


        /// <summary>
        /// Maps NextDouble's [0,1) onto [from,to). Rand(10,20) with a draw of 0.25 gives 12.5.
        /// </summary>
        private float Rand(float from, float to)
        {
            return (to - from) * (float)m_Rnd.NextDouble() + from;
        }

        #region IViewTransform Members

        float IViewTransform.Zoom
        {
            get { return ViewZoom; }
        }

        /// <summary>
        /// Inverts the zoom and then offsets by the view centre. At zoom 1.21 with centre
        /// (410,225), the view point (121,-60.5) maps to (510,175).
        /// </summary>
        public Vector2 ViewToWorld(Vector2 view_pos)
        {
            float inv_zoom = ViewInvZoom;
            PointF vc = ViewCentre;
            return new Vector2(view_pos.X * inv_zoom + vc.X, view_pos.Y * inv_zoom + vc.Y);
        }

        #endregion

        #region IIO Members

        /// <summary>
        /// Returns 0 before the Viewable stage. Unlike the descriptor lookups, it does not force
        /// loading.
        /// </summary>
        public override int InputCount
        {
            get
            {
                if(m_Inputs == null)
                {
                    return 0;
                }
                return m_Inputs.Count;
            }
        }
        public override int OutputCount
        {
            get
            {
                if(m_Outputs == null)
                {
                    return 0;
                }
                return m_Outputs.Count;
            }
        }

        /// <summary>
        /// Returns 0 before the Viewable stage. The index is not range-checked here.
        /// </summary>
        public override int GetInputID(int index)
        {
            if(m_Inputs == null)
            {
                return 0;
            }
            return ((IIODescriptor)m_Inputs[index]).ConnectionID;
        }

        public override int GetOutputID(int index)
        {
            if(m_Outputs == null)
            {
                return 0;
            }
            return ((IIODescriptor)m_Outputs[index]).ConnectionID;
        }

        /// <summary>
        /// Forces the Viewable stage first, then matches on ConnectionID. It returns null when no
        /// input has that id.
        /// </summary>
        public override IIODescriptor GetInputDescriptor(int id)
        {
            Ensure(ProcedureIs.Viewable);

            return m_Inputs.Cast<IIODescriptor>().Where(iod => iod.ConnectionID == id).FirstOrDefault();
        }

        public override IIODescriptor GetOutputDescriptor(int id)
        {
            Ensure(ProcedureIs.Viewable);

            return m_Outputs.Cast<IIODescriptor>().Where(iod => iod.ConnectionID == id).FirstOrDefault();
        }

        /// <summary>
        /// Never returns null when input_id names an existing input. A stored value of the wrong
        /// type is discarded together with every entry for that id, and a blank value of the
        /// input's type replaces it. The input must exist, because its descriptor's DataType is
        /// read.
        /// </summary>
        public override DataValue GetDefaultInputValue(int input_id)
        {
            if (DefaultInputs == null)
            {
                UpdateDefaultInputCollection();
            }

            DataValue result = DefaultInputs.Where(v => v.InputID == input_id).Select(v => v.DataValue).FirstOrDefault();

            // Do a check on the data type before we expose it to the world.
            if (result != null)
            {
                IIODescriptor iod = GetInputDescriptor(input_id);
                if (result.DataType != iod.DataType)
                {
                    result = null;

                    // Cleanup any entries for this id in the collection.
                    foreach (var di in DefaultInputs.Where(di => di.InputID == input_id).ToList())
                    {
                        DefaultInputs.Remove(di);
                    }
                }
            }

            // We should always create one if we don't have one!
            if (result == null)
            {
                // The more correct thing to do is to see what the metadata says about this.
                result = new DataValue(GetInputDescriptor(input_id).DataType);
                DefaultInputs.Add(new CapturedInput(input_id, result));
            }

            return result;
        }

        /// <summary>
        /// Fetching the value may create it. The begin/end pair bumps the content version, and the
        /// dirty flag records a data edit.
        /// </summary>
        public void SetDefaultValue(int input_id, object new_value)
        {
            NotifyBeginEdit(null);
            GetDefaultInputValue(input_id).SetValue(new_value);
            DirtyFlag.Modify(Commands2.DirtyFlag.Operation.DataEdit);
            NotifyEndEdit(null);
        }

        /// <summary>
        /// Entries are keyed by ProcedureElementID. Entries whose input has gone are removed,
        /// working from a ToArray snapshot so the collection can change during the loop. Inputs
        /// with no entry then get a blank value of their type. Before the Viewable stage it only
        /// makes sure the collection exists.
        /// </summary>
        public void UpdateDefaultInputCollection()
        {
            if (DefaultInputs == null)
            {
                DefaultInputs = new ObservableCollection<CapturedInput>();
            }

            if (m_Inputs != null)
            {
                var list = DefaultInputs.ToArray();

                for (int index = 0; index < list.Length; ++index)
                {
                    var input = list[index];

                    var robust = m_Inputs.Where(i => i.ProcedureElementID == input.InputID).FirstOrDefault();

                    if (robust == null)
                    {
                        DefaultInputs.Remove(input);
                    }
                }

                foreach (ProcedureElementProbe proc_input in m_Inputs)
                {
                    var robust = DefaultInputs.Where(i => i.InputID == proc_input.ProcedureElementID).FirstOrDefault();

                    if (robust == null)
                    {
                        var pip = (ProcedureInputProbe)proc_input;
                        var new_di = new CapturedInput(proc_input.ProcedureElementID, new DataValue(pip.DataType));

                        DefaultInputs.Add(new_di);
                    }
                }
            }
        }

        #endregion

        #region IHasDirtyFlag Members
        public Commands2.IDirtyFlag DirtyFlag
        {
            get { return m_Dirtyness; }
        }

        /// <summary>
        /// Intentionally empty; all bookkeeping happens in NotifyEndEdit.
        /// </summary>
        public void NotifyBeginEdit(Commands2.Command instigator)
        {
        }

        public void NotifyEndEdit(Commands2.Command instigator)
        {
            ++m_ContentVersion;
            if (ContentChanged != null)
            {
                ContentChanged();
            }
            if (Changed != null)
            {
                Changed(this, whatChanges.Content);
            }
            NPC("ContentVersion");

            Directory.PropagateProcedureContentModification(this);
        }
        #endregion

        #region INotifyPropertyDescriptor Members
        protected override void OnNameChanged()
        {
            NPC("Name");
        }
        #endregion

        #region IPropertyViewModel Members

        /// <summary>
        /// Reads DisplayName and ignores writes, so renaming goes through ProcedureName.
        /// </summary>
        public String Name
        {
            get { return DisplayName; }
            set
            {
            }
        }

        string IPropertyViewModel.Description
        {
            get { return Description; }
            set
            {
            }
        }

        /// <summary>
        /// From here on, most IPropertyViewModel members throw NotSupportedException. Only Name,
        /// Description, IsNameEditable and Model return values.
        /// </summary>
        public Type DataType
        {
            get { throw new NotSupportedException(); }
        }

        public object Value
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public bool IsInherited
        {
            get { throw new NotSupportedException(); }
        }

        public bool IsOverridden
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public bool IsDirty
        {
            get { throw new NotSupportedException(); }
        }

        public bool IsAvailable
        {
            get { throw new NotSupportedException(); }
        }

        public bool IsEditable
        {
            get { throw new NotSupportedException(); }
        }

        public bool IsReadOnly
        {
            get { throw new NotSupportedException(); }
        }

        public bool IsNameEditable
        {
            get
            {
                // calling "property.Editable = false" ( LinkedList.Belsarix.cs ) for responder has no effect, since previous time, user can use double-click to rename scope/proc.
                // so programatically prevent triple-click (rename) from being invoked.
                return false;
            }
        }

        public bool IsDescriptionEditable
        {
            get { throw new NotSupportedException(); }
        }

        public bool IsContainer
        {
            get { throw new NotSupportedException(); }
        }

        public bool IsEnumeration
        {
            get { throw new NotSupportedException(); }
        }

        public bool IsRanged
        {
            get { throw new NotSupportedException(); }
        }

        bool IPropertyViewModel.IsOpen
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public string[] EnumNames
        {
            get { throw new NotSupportedException(); }
        }

        public int EnumIndex
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public bool EnumAsRadioButtons
        {
            get { throw new NotSupportedException(); }
        }

        public bool EnumAsFlags
        {
            get { throw new NotSupportedException(); }
        }

        public List<EnumerationViewModel> Enumerations
        {
            get { throw new NotSupportedException(); }
        }

        public object MinimumValue
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public object MaximumValue
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public object MinimumLimit
        {
            get { throw new NotSupportedException(); }
        }

        public object MaximumLimit
        {
            get { throw new NotSupportedException(); }
        }

        public object LargeStep
        {
            get { throw new NotSupportedException(); }
        }

        public object SmallStep
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Returns the probe itself, so property views bind straight to it.
        /// </summary>
        public object Model
        {
            get { return this; }
        }

        public bool IsWorldSpace
        {
            get { throw new NotSupportedException(); }
        }

        public bool IsFrame
        {
            get { throw new NotSupportedException(); }
        }

        public FrameOrigin FrameOrigin
        {
            get { throw new NotSupportedException(); }
        }
        #endregion

        #region IAppearanceApplicator
        public override string AppearanceSelector
        {
            get { return "ProcedureProbe_Normal"; }
        }

        #endregion

        #region Validation
        /// <summary>
        /// Counts bodies whose restore failed: a failure adds one and a success subtracts one. One
        /// failure followed by one success returns the count to zero. The count is not clamped.
        /// </summary>
        public void NotifyBodyRestoreState(bool restore_success)
        {
            BodiesWithRestoreIssuesCount += restore_success ? -1 : 1;
            NPC("BodiesWithRestoreIssuesCount");
        }
        #endregion

        #region utility routines

        // Iterates over every operator and annotation in the procedure.
        public System.Windows.Rect CalculateMinimalBounds()
        {
            // Emptiness is detected by xmin still holding MaxValue; the code then falls back to a
            // 400 by 300 box. That box pads to (-250,-200)-(250,200), and the shift by
            // IOMarginWidth gives Rect(-400,-200,500,400). Operators must be loaded.
            double xmin = double.MaxValue;
            double ymin = double.MaxValue;
            double xmax = double.MinValue;
            double ymax = double.MinValue;

            foreach (ProcedureOperatorProbe op in Operators)
            {
                System.Windows.Rect b = op.Bounds;
                xmin = Math.Min(xmin, b.Left);
                ymin = Math.Min(ymin, b.Top);
                xmax = Math.Max(xmax, b.Right);
                ymax = Math.Max(ymax, b.Bottom);
            }

            foreach (ProcedureAnnotationViewModel ann in Annotations)
            {
                xmin = Math.Min(xmin, ann.Left);
                ymin = Math.Min(ymin, ann.Top);
                xmax = Math.Max(xmax, ann.Right);
                ymax = Math.Max(ymax, ann.Bottom);
            }

            if (xmin == double.MaxValue)
            {
                xmin = -200;
                ymin = -150;
                xmax = +200;
                ymax = +150;
            }

            float margin = PreferredBoundsPadding;

            xmin -= margin;
            ymin -= margin;
            xmax += margin;
            ymax += margin;

            xmin -= IOMarginWidth;
            xmax -= IOMarginWidth;

            return new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        }
        #endregion

        #region IMarshallable
        /// <summary>
        /// Each marshal records the requested interface type, so GetInterface can return the
        /// procedure under that type.
        /// </summary>
        public override IInterfaceMarshal CreateMarshal<T>()
        {
            return new ProcedureProbeMarshal(this, typeof(T));
        }

        /// <summary>
        /// Keeps the procedure's OperatorTypeID alongside the reference. After Release,
        /// GetInterface can find the procedure again through the library directory, using the root
        /// chained in through the BondBoundary marshal.
        /// </summary>
        private class ProcedureProbeMarshal : ChainedMarshal
        {
            int m_ProcedureID;
            ProcedureProbe m_Procedure;
            Type m_Type;

            public ProcedureProbeMarshal(ProcedureProbe procedure, Type interface_type)
                : base(procedure.Root.CreateMarshal<BondBoundary>())
            {
                // If the probe does not implement the requested type, every field stays unset.
                // GetInterface then returns null and DefaultInterfaceType is null.
                if (interface_type.IsAssignableFrom(procedure.GetType()))
                {
                    m_Type = interface_type;
                    m_ProcedureID = procedure.OperatorTypeID;
                    m_Procedure = procedure;
                }
            }

            /// <summary>
            /// Resolves the procedure again only when the reference was dropped, a type was
            /// accepted and a source exists. It looks the procedure up by id in the library's
            /// directory.
            /// </summary>
            public override object GetInterface()
            {
                if (m_Procedure == null && m_Type != null && Source != null)
                {
                    var belsarix_root = (BelsarixRoot)Source.GetInterface();

                    if (belsarix_root != null)
                    {
                        m_Procedure = belsarix_root.GetLibrary().Directory.FindProcedure(m_ProcedureID);
                    }
                }
                return m_Procedure;
            }

            public override IEnumerable<object> GetInterfaces()
            {
                return new[] { GetInterface() };
            }

            public override IEnumerable<T> GetInterfaces<T>()
            {
                return GetInterfaces().OfType<T>();
            }

            public override Type DefaultInterfaceType
            {
                get { return m_Type; }
            }

            /// <summary>
            /// Drops only the reference and keeps the id. IsHot turns false until GetInterface
            /// resolves the procedure again.
            /// </summary>
            public override void Release()
            {
                m_Procedure = null;

                base.Release();
            }

            /// <summary>
            /// Matches by OperatorTypeID, so another instance with the same id also counts as
            /// contained.
            /// </summary>
            public override bool Contains(object o)
            {
                var proc = o as ProcedureProbe;

                if (proc != null && proc.OperatorTypeID == m_ProcedureID)
                {
                    return true;
                }

                return false;
            }

            public override bool IsHot
            {
                get { return m_Procedure != null; }
            }
        }
        #endregion

        #region helper methods for harmony setters

        private static string[] s_SuitableCaptureBoundsInputNames = { "Bounds", "Frame", "Where?", "Where", "Location", "In" };
        #endregion

        #region boiler
        /// <summary>
        /// Shared by NotifyElementMovement and CalculateMinimalBounds as the padding around
        /// content.
        /// </summary>
        public static readonly float PreferredBoundsPadding = 50;

        /// <summary>
        /// Public and mutable; ViewZoom applies none of these limits.
        /// </summary>
        public static float MaximumZoom = 4.0f;
        public static float NormalZoom = 1.21f; //discovered that some people don't like 1.0f. It too small to see operator ports for some resolutions.
        public static float MinimumZoom = 0.1f; //magic number! Found by experimentation. Do not exceed this, or weird things happen
        /// <summary>
        /// One generator shared by all instances through Rand.
        /// </summary>
        private static Random m_Rnd = new Random();
        #endregion
    }
}
