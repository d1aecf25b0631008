/*
 * Builds a read-only view of an octree analysis from a binary stream and keeps highlight state
 * consistent across it. EntityAnalysis is the top Bond and holds the target node.
 * EntityAnalysis_OctreeNode reads its bounds, flags, models and refinements, and models,
 * refinements and closures then read their own fields from the same reader in a fixed order, so
 * every read must match the writer's layout field for field. Setting IsHighlighted on a closure,
 * model or node goes to the root octree node. That node walks the tree, highlights every other
 * item with the same address, and records the address on EntityAnalysis, whose
 * DiagnosticHighlightChanged event reports the change.
 */
using System;
using System.IO;
using Vice.Core;
using Vice.Core.Common;
using Vice.Core.Maths;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.ComponentModel;
namespace Belsarix.Plugin
{
    /// <summary>
    /// Top of the analysis tree: octree nodes reach it through AnalysisRoot as the parent of their
    /// root node, and it holds the address of whichever node, model or closure is currently
    /// highlighted.
    /// </summary>
    public class EntityAnalysis : Bond
    {
        public nint TargetNode { get; private set; }

        #region Construction
        public EntityAnalysis()
        {
        }
        public EntityAnalysis(nint target_node)
        {
            TargetNode=target_node;
        }
        #endregion

        #region Serialisation
        /// <summary>
        /// Writes only the target node, as one 32-bit integer, and does not call the base Stream.
        /// </summary>
        public override bool Stream(BinaryWriter writer)
        {
            int addr=((IntPtr)TargetNode).ToInt32();
            writer.Write(addr);
            return true;
        }
        #endregion

        #region Highlight
        int m_HighlightedNode;
        /// <summary>
        /// Holds a node address while a node is highlighted and 0 after it is cleared;
        /// EntityAnalysis_OctreeNode.PropagateNodeHighlight writes it.
        /// </summary>
        public int DiagnosticHighlightedNode
        {
            get
            {
                return m_HighlightedNode;
            }
            set
            {
                // The event fires only on an actual change, so repeated writes of the same address
                // raise it once. Such writes happen when several matching items are highlighted in
                // turn.
                if (value != m_HighlightedNode)
                {
                    m_HighlightedNode=value;
                    if (DiagnosticHighlightChanged!=null)
                        DiagnosticHighlightChanged();
                }
            }
        }

        int m_HighlightedModel;
        /// <summary>
        /// Holds a model address while a model is highlighted and 0 after it is cleared;
        /// PropagateModelHighlight on the root node writes it.
        /// </summary>
        public int DiagnosticHighlightedModel
        {
            get
            {
                return m_HighlightedModel;
            }
            set
            {
                if (value!=m_HighlightedModel)
                {
                    m_HighlightedModel=value;
                    if (DiagnosticHighlightChanged!=null)
                        DiagnosticHighlightChanged();
                }
            }
        }

        int m_HighlightedClosure;
        /// <summary>
        /// Holds a closure address while a closure is highlighted and 0 after it is cleared;
        /// PropagateClosureHighlight on the root node writes it.
        /// </summary>
        public int DiagnosticHighlightedClosure
        {
            get
            {
                return m_HighlightedClosure;
            }
            set
            {
                if (value!=m_HighlightedClosure)
                {
                    m_HighlightedClosure=value;
                    if (DiagnosticHighlightChanged!=null)
                        DiagnosticHighlightChanged();
                }
            }
        }

        /// <summary>
        /// One argument-less event serves all three highlight properties, so a handler must read
        /// the three properties to learn what changed.
        /// </summary>
        public delegate void DiagnosticHighlightHandler();
        public event DiagnosticHighlightHandler DiagnosticHighlightChanged;
        #endregion
    }

    static class BoundsStreamExtensions
    {
        /// <summary>
        /// Reads an axis-aligned box as six floats: minimum X, Y, Z, then maximum X, Y, Z. Models
        /// and octree nodes both store their bounds in this layout.
        /// </summary>
        public static void StreamBounds(this BinaryReader reader, out Vector3 min, out Vector3 max)
        {
            min.X=reader.ReadSingle();
            min.Y=reader.ReadSingle();
            min.Z=reader.ReadSingle();
            max.X=reader.ReadSingle();
            max.Y=reader.ReadSingle();
            max.Z=reader.ReadSingle();
        }
    }

    /// <summary>
    /// One model stored in an octree node, with its owner and capture closures. Each instance keeps
    /// the node it came from so that highlight changes can reach the root of the tree.
    /// </summary>
    public class EntityAnalysis_Model : IHighlightable, ISelectable, INotifyPropertyChanged
    {
        EntityAnalysis_OctreeNode Node;

        #region Construction
        /// <summary>
        /// Field order here is the wire order: ID, address, geometry flag, mesh count, octree flag,
        /// error text, bounds, then owner closures and capture closures, each list prefixed by its
        /// count. Reading out of order shifts every later value.
        /// </summary>
        public EntityAnalysis_Model(EntityAnalysis_OctreeNode node, BinaryReader reader)
        {
            Node=node;
            ID=reader.ReadInt32();
            Address=reader.ReadInt32();
            HasGeometry=reader.ReadBoolean();
            MeshCount=reader.ReadInt32();

            IsInOctree=reader.ReadBoolean();

            ModellingError=reader.ReadString();

            Vector3 min, max;
            reader.StreamBounds(out min, out max);
            BoundsMin=min;
            BoundsMax=max;
            // Size is max minus min on each axis; for example, min (1,2,3) and max (4,6,9) give
            // (3,4,6).
            BoundsSize=new Vector3(BoundsMax.X-BoundsMin.X, BoundsMax.Y-BoundsMin.Y, BoundsMax.Z-BoundsMin.Z);

            var owner_count=reader.ReadInt32();
            Owners=new List<EntityAnalysis_Closure>();
            for (var owneri=0; owneri<owner_count; owneri++)
                Owners.Add(new EntityAnalysis_Closure(Node, reader));

            var closure_count=reader.ReadInt32();
            Closures=new List<EntityAnalysis_Closure>();
            for (var closurei=0; closurei<closure_count; closurei++)
                Closures.Add(new EntityAnalysis_Closure(Node, reader));
        }
        #endregion

        #region Description
        public int ID { get; private set; }
        public int Address { get; private set; }
        public bool HasGeometry { get; private set; }
        public int MeshCount { get; private set; }

        public bool IsInOctree { get; private set; }

        public string ModellingError { get; private set; }
        /// <summary>
        /// Null and empty text both count as no error.
        /// </summary>
        public bool HasError => !String.IsNullOrEmpty(ModellingError);

        public Vector3 BoundsMin { get; private set; }
        public Vector3 BoundsMax { get; private set; }
        public Vector3 BoundsSize { get; private set; }

        public bool HasOwners => (Owners.Count > 0);
        public List<EntityAnalysis_Closure> Owners { get; private set; }

        public bool HasClosures => (Closures.Count > 0);
        public List<EntityAnalysis_Closure> Closures { get; private set; }

        /// <summary>
        /// Eight upper-case hex digits with leading zeros: 255 gives 000000FF and -1 gives
        /// FFFFFFFF.
        /// </summary>
        public string AddressDesc => Address.ToString("X8");
        #endregion

        #region Highlighting
        /// <summary>
        /// Called for every model during a tree-wide closure walk. It highlights owners and
        /// closures that share the closure's address, skipping the instance that started the
        /// change. Each such assignment runs that closure's own setter, which starts another walk
        /// from the root. The walks end because setters act only when the value changes.
        /// </summary>
        internal void PropagateClosureHighlightInternal(EntityAnalysis_Closure closure, bool is_highlighted)
        {
            foreach (var owner in Owners)
            {
                if (owner==closure)
                    continue;
                if (owner.Address==closure.Address)
                    owner.IsHighlighted=is_highlighted;
            }
            foreach (var other_closure in Closures)
            {
                if (other_closure==closure)
                    continue;
                if (other_closure.Address==closure.Address)
                    other_closure.IsHighlighted=is_highlighted;
            }
        }
        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        void NPC(string name)
        {
            if (PropertyChanged!=null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        #region IHighlightable
        bool m_IsHighlighted;
        public bool IsHighlighted
        {
            get
            {
                return m_IsHighlighted;
            }
            set
            {
                // Bindings are notified first, then the root highlights every other model in the
                // tree with the same address. The equality check stops the repeat walks that those
                // highlights trigger.
                if (value!=m_IsHighlighted)
                {
                    m_IsHighlighted=value;
                    NPC("IsHighlighted");
                    Node.RootNode.PropagateModelHighlight(this, m_IsHighlighted);
                }
            }
        }
        #endregion

        #region ISelectable
        bool m_IsSelected;
        public bool IsSelected
        {
            get
            {
                return m_IsSelected;
            }
            set
            {
                if (value!=m_IsSelected)
                {
                    m_IsSelected=value;
                    NPC("IsSelected");
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// A captured closure read from the stream and shown through the named data template. Several
    /// instances may share one address, and their highlighting is kept in step.
    /// </summary>
    [PropertyDataTemplate("EntityAnalysis_ClosureDataTemplate")]
    public class EntityAnalysis_Closure : IHighlightable, ISelectable, INotifyPropertyChanged, IProcedureElement, IPropertyViewModel, IDisposable
    {
        EntityAnalysis_OctreeNode Node;
        ProcedureProbe m_Procedure;

        #region Construction
        /// <summary>
        /// Reads address before ID, the reverse of EntityAnalysis_Model. It then reads the capture
        /// state as an int cast to ProcedureClosure.CaptureAnalysis, followed by a count-prefixed
        /// list of captured inputs that each read their own bytes.
        /// </summary>
        public EntityAnalysis_Closure(EntityAnalysis_OctreeNode node, BinaryReader reader)
        {
            Node=node;
            Address=reader.ReadInt32();
            ID=reader.ReadInt32();
            State=(ProcedureClosure.CaptureAnalysis)reader.ReadInt32();

            var input_count=reader.ReadInt32();
            Inputs=new List<CapturedInput>();
            for (var inputi=0; inputi<input_count; inputi++)
            {
                var input=new CapturedInput(reader);
                Inputs.Add(input);
            }
        }
        #endregion

        #region Description
        public int Address { get; private set; }
        public int ID { get; private set; }
        public ProcedureClosure.CaptureAnalysis State { get; private set; }

        /// <summary>
        /// Only the Ok state counts as valid; every other state is invalid, including any state
        /// that has no IsState_ property below.
        /// </summary>
        public bool IsValid => State==ProcedureClosure.CaptureAnalysis.Ok;
        public bool IsInvalid => !IsValid;

        public bool IsState_NoFrame => State==ProcedureClosure.CaptureAnalysis.NoFrame;
        public bool IsState_NoOutput => State==ProcedureClosure.CaptureAnalysis.NoOutput;
        public bool IsState_EvalFail => State==ProcedureClosure.CaptureAnalysis.EvalFail;
        public bool IsState_TooBig => State==ProcedureClosure.CaptureAnalysis.TooBig;
        public bool IsState_NeedsGeometry => State==ProcedureClosure.CaptureAnalysis.NeedsGeometry;

        /// <summary>
        /// Looks the procedure up lazily by ID in the node's Directory, then calls Setup on each
        /// input with its list index. A null result leaves the cache empty, so the next read
        /// repeats both the lookup and the Setup calls.
        /// </summary>
        public ProcedureProbe Procedure
        {
            get
            {
                if (m_Procedure==null)
                {
                    m_Procedure=Node.Directory.FindProcedure(ID);
                    for (var i=0; i<Inputs.Count; i++)
                    {
                        Inputs[i].Setup(i, m_Procedure);
                    }
                }
                return m_Procedure;
            }
        }

        public bool HasInputs => (Inputs.Count>0);
        public List<CapturedInput> Inputs { get; private set; }

        public string AddressDesc => Address.ToString("X8");
        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        void NPC(string name)
        {
            if (PropertyChanged!=null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        #region IHighlightable
        bool m_IsHighlighted;
        public bool IsHighlighted
        {
            get
            {
                return m_IsHighlighted;
            }
            set
            {
                if (value!=m_IsHighlighted)
                {
                    m_IsHighlighted=value;
                    NPC("IsHighlighted");
                    // Closure highlighting spans the whole tree, reaching model owners, model
                    // closures and refinement closures that share the address.
                    Node.RootNode.PropagateClosureHighlight(this, m_IsHighlighted);
                }
            }
        }
        #endregion

        #region ISelectable
        bool m_IsSelected;
        public bool IsSelected
        {
            get
            {
                return m_IsSelected;
            }
            set
            {
                if (value!=m_IsSelected)
                {
                    m_IsSelected=value;
                    NPC("IsSelected");
                }
            }
        }
        #endregion

        #region IProcedureElement
        /// <summary>
        /// Prefers the procedure of the first owner of the first model in this closure's node. Only
        /// when the node has no model, or that model has no owner, does it fall back to this
        /// closure's own Procedure.
        /// </summary>
        public ProcedureProbe GetProcedure()
        {
            var model=Node.Models.FirstOrDefault();
            if (model!=null)
            {
                var potential_closure=model.Owners.FirstOrDefault();
                if (potential_closure!=null)
                    return potential_closure.Procedure;
            }
            return Procedure;
        }
        public int ProcedureElementID => 0;
        #endregion

        #region IPropertyViewModel
        public string Name { get; set; }
        public string Description { get; set; }
        public Type DataType => null;
        public object Value { get; set; }
        public bool IsInherited => false;
        public bool IsOverridden { get; set; }
        public bool IsDirty => false;
        public bool IsAvailable => false;
        public bool IsEditable => false;
        public bool IsReadOnly => false;
        public bool IsNameEditable => false;
        public bool IsDescriptionEditable => false;
        public bool IsContainer => false;
        public bool IsEnumeration => false;
        public bool IsRanged => false;
        public bool IsOpen { get; set; }
        public string[] EnumNames => null;
        public int EnumIndex { get; set; }
        public bool EnumAsRadioButtons => false;
        public bool EnumAsFlags => false;
        public List<EnumerationViewModel> Enumerations => null;
        public object MinimumValue { get; set; }
        public object MaximumValue { get; set; }
        public object MinimumLimit => null;
        public object MaximumLimit => null;
        public object LargeStep => null;
        public object SmallStep => null;
        /// <summary>
        /// Returns the closure itself as the model behind this property entry.
        /// </summary>
        public object Model => this;
        public bool IsWorldSpace => false;
        public bool IsFrame => false;
        public FrameOrigin FrameOrigin => default(FrameOrigin);
        public void Dispose()
        {
        }
        #endregion
    }

    /// <summary>
    /// A refinement record of an octree node: its state, an Octants integer and the closures
    /// captured for it.
    /// </summary>
    public class EntityAnalysis_Refinement
    {
        EntityAnalysis_OctreeNode Node;

        #region Construction
        /// <summary>
        /// Reads the state as an int cast to RefinementState, then Octants, then a count-prefixed
        /// closure list. Each closure gets the owning node so its highlights reach the tree root.
        /// </summary>
        public EntityAnalysis_Refinement(EntityAnalysis_OctreeNode node, BinaryReader reader)
        {
            Node=node;
            var state=reader.ReadInt32();
            State=(RefinementState)state;
            Octants=reader.ReadInt32();

            var closure_count=reader.ReadInt32();
            Closures=new List<EntityAnalysis_Closure>();
            for (var closurei=0; closurei<closure_count; closurei++)
                Closures.Add(new EntityAnalysis_Closure(Node, reader));
        }
        #endregion

        #region Description
        public RefinementState State { get; private set; }
        public int Octants { get; private set; }
        public bool HasClosures => (Closures.Count>0);
        public List<EntityAnalysis_Closure> Closures { get; private set; }

        public enum RefinementState
        {
            Unrefined,
            Pending,
            Success,
            Failed
        }
        #endregion

        #region Highlighting
        /// <summary>
        /// Refinements take part only in closure highlighting; the model highlight walk never
        /// visits them.
        /// </summary>
        internal void PropagateClosureHighlightInternal(EntityAnalysis_Closure closure, bool is_highlighted)
        {
            foreach (var other_closure in Closures)
            {
                if (other_closure==closure)
                    continue;

                if (other_closure.Address==closure.Address)
                    other_closure.IsHighlighted=is_highlighted;
            }
        }
        #endregion
    }

    /// <summary>
    /// One octree node of the analysis tree, filled by Stream. Child nodes are Bond children, so a
    /// node's place in the tree comes from Parent and Children, not from the data read here.
    /// </summary>
    public class EntityAnalysis_OctreeNode : Bond, IHighlightable
    {
        /// <summary>
        /// Bit field read from the stream; bits 8 to 11 back the IsBad_ properties.
        /// </summary>
        int NodeFlags;

        #region Construction
        public EntityAnalysis_OctreeNode()
        {
        }

        /// <summary>
        /// Reads block bounds, block size, index, depth, address, five refinement flags and the
        /// flag word, then count-prefixed models and refinements. Nested records read from the same
        /// reader, so the node's data must be laid out contiguously in this order.
        /// </summary>
        public override bool Stream(BinaryReader reader)
        {
            Vector3 min, max;
            reader.StreamBounds(out min, out max);
            BlockBoundsMin=min;
            BlockBoundsMax=max;

            BlockSize=reader.ReadSingle();

            NodeIndex=reader.ReadInt32();
            NodeDepth=reader.ReadInt32();
            Address=reader.ReadInt32();
            IsRefined=reader.ReadBoolean();
            IsRefining=reader.ReadBoolean();
            IsRefinementRequired=reader.ReadBoolean();
            IsRefinementPossible=reader.ReadBoolean();
            IsRefinementLeaf=reader.ReadBoolean();
            NodeFlags=reader.ReadInt32();

            var model_count=reader.ReadInt32();
            Models=new List<EntityAnalysis_Model>();
            for (var modeli=0; modeli<model_count; modeli++)
                Models.Add(new EntityAnalysis_Model(this, reader));

            var refinement_count=reader.ReadInt32();
            Refinements=new List<EntityAnalysis_Refinement>();
            for (var refinementi=0; refinementi<refinement_count; refinementi++)
                Refinements.Add(new EntityAnalysis_Refinement(this, reader));

            return true;
        }
        #endregion

        #region Description
        public Vector3 BlockBoundsMin { get; private set; }
        public Vector3 BlockBoundsMax { get; private set; }

        public float BlockSize { get; private set; }

        public int NodeIndex { get; private set; }
        public int NodeDepth { get; private set; }
        public int Address { get; private set; }
        public bool IsRefined { get; private set; }
        public bool IsRefining { get; private set; }
        public bool IsRefinementRequired { get; private set; }
        public bool IsRefinementPossible { get; private set; }
        public bool IsRefinementLeaf { get; private set; }

        /// <summary>
        /// For example, flags 0x500 set bits 8 and 10, so IsBad_NoBounds and IsBad_BadClosures are
        /// true and the other two are false.
        /// </summary>
        public bool IsBad_NoBounds => (NodeFlags&(1<<8))!=0;
        public bool IsBad_TooBig => (NodeFlags&(1<<9))!=0;
        public bool IsBad_BadClosures => (NodeFlags&(1<<10))!=0;
        public bool IsBad_NoClosures => (NodeFlags&(1<<11))!=0;

        public bool HasModels => (Models.Count > 0);
        public List<EntityAnalysis_Model> Models { get; private set; }

        public bool HasRefinements => (Refinements.Count > 0);
        public List<EntityAnalysis_Refinement> Refinements { get; private set; }

        public string AddressDesc => Address.ToString("X8");

        /// <summary>
        /// The low three bits of the index pick the octant, one bit per axis: index 5 (binary 101)
        /// gives X=1, Y=0, Z=1 and OctantDesc 101.
        /// </summary>
        public int OctantX => NodeIndex&1;
        public int OctantY => (NodeIndex&2)>>1;
        public int OctantZ => (NodeIndex&4)>>2;
        public string OctantDesc => $"{OctantX}{OctantY}{OctantZ}";

        /// <summary>
        /// These need a parent. With three siblings, the first is first, the second mid and the
        /// third last; a lone child is none of first, mid or last.
        /// </summary>
        public bool IsOnlyChild => Parent.Children.Count==1;
        public bool IsFirstChild => !IsOnlyChild && (Parent.Children.IndexOf(this)==0);
        public bool IsLastChild => !IsOnlyChild && (Parent.Children.IndexOf(this)==(Parent.Children.Count-1));
        public bool IsMidChild => !IsOnlyChild && !IsFirstChild && !IsLastChild;
        #endregion

        /// <summary>
        /// Null when the node has no Root; otherwise the root is cast to BelsarixRoot, so the tree
        /// must live under that type.
        /// </summary>
        internal OperatorInspection Directory =>
            Root==null ? null : ((BelsarixRoot)Root).GetLibrary().Directory;
        /// <summary>
        /// Climbs while the parent is still an octree node, so it returns the topmost octree node.
        /// </summary>
        internal EntityAnalysis_OctreeNode RootNode =>
            Parent is EntityAnalysis_OctreeNode ? ((EntityAnalysis_OctreeNode)Parent).RootNode : this;
        /// <summary>
        /// The cast requires the root octree node's parent to be an EntityAnalysis.
        /// </summary>
        internal EntityAnalysis AnalysisRoot => (EntityAnalysis)RootNode.Parent;

        #region Highlighting
        bool m_IsHighlighted;
        public bool IsHighlighted
        {
            get
            {
                return m_IsHighlighted;
            }
            set
            {
                if (value!=m_IsHighlighted)
                {
                    m_IsHighlighted=value;
                    NPC("IsHighlighted");
                    // Node highlighting does not spread to other nodes; it only records this
                    // node's address on the analysis.
                    RootNode.PropagateNodeHighlight(this, m_IsHighlighted);
                }
            }
        }

        /// <summary>
        /// Called on the root node: it first updates matching closures throughout the tree, then
        /// records the address on the analysis, or 0 when unhighlighting.
        /// </summary>
        internal void PropagateClosureHighlight(EntityAnalysis_Closure closure, bool is_highlighted)
        {
            PropagateClosureHighlightInternal(closure, is_highlighted);
            AnalysisRoot.DiagnosticHighlightedClosure=is_highlighted ? closure.Address : 0;
        }

        /// <summary>
        /// Depth-first walk over this node's models and refinements, then over each child that is
        /// an octree node; other kinds of Bond child are skipped.
        /// </summary>
        internal void PropagateClosureHighlightInternal(EntityAnalysis_Closure closure, bool is_highlighted)
        {
            foreach (var model in Models)
            {
                model.PropagateClosureHighlightInternal(closure, is_highlighted);
            }
            foreach (var refinement in Refinements)
            {
                refinement.PropagateClosureHighlightInternal(closure, is_highlighted);
            }
            foreach (Bond child in Children)
            {
                var child_node=child as EntityAnalysis_OctreeNode;
                if (child_node!=null)
                    child_node.PropagateClosureHighlightInternal(closure, is_highlighted);
            }
        }

        /// <summary>
        /// Works like PropagateClosureHighlight but for models, matching only other models by
        /// address.
        /// </summary>
        internal void PropagateModelHighlight(EntityAnalysis_Model model, bool is_highlighted)
        {
            PropagateModelHighlightInternal(model, is_highlighted);
            AnalysisRoot.DiagnosticHighlightedModel=is_highlighted ? model.Address : 0;
        }

        /// <summary>
        /// A model matches when it has the same address and is not the instance that changed.
        /// </summary>
        internal void PropagateModelHighlightInternal(EntityAnalysis_Model model, bool is_highlighted)
        {
            foreach (var other_model in Models)
            {
                if (other_model==model)
                    continue;

                if (other_model.Address==model.Address)
                    other_model.IsHighlighted=is_highlighted;
            }
            foreach (Bond child in Children)
            {
                var child_node=child as EntityAnalysis_OctreeNode;
                if (child_node!=null)
                    child_node.PropagateModelHighlightInternal(model, is_highlighted);
            }
        }

        /// <summary>
        /// Records only the address, or 0 when unhighlighting.
        /// </summary>
        internal void PropagateNodeHighlight(EntityAnalysis_OctreeNode node, bool is_highlighted)
        {
            AnalysisRoot.DiagnosticHighlightedNode=is_highlighted ? node.Address : 0;
        }
        #endregion
    }

    /// <summary>
    /// A tree entry that carries only a name, from which it recovers an index and an address.
    /// </summary>
    public class EntityAnalysis_DummyNode : Bond
    {
        #region Construction
        public EntityAnalysis_DummyNode()
        {
        }

        /// <summary>
        /// The index is the text from position 4 up to the first ':', and the address is the hex
        /// text starting two characters after that ':'. For example, abcd12: 00FF gives index 12
        /// and address 255. A ':' at position 4 or earlier, or no ':' at all, leaves both strings
        /// null, and TryParse then leaves the index at 0.
        /// </summary>
        public override bool Stream(BinaryReader reader)
        {
            Name=reader.ReadString();
            var index_of_term=Name.IndexOf(':');
            string digits=null;
            string hex=null;
            if (index_of_term!=-1 && index_of_term>4)
            {
                digits=Name.Substring(4, index_of_term-4);
                hex=Name.Substring(index_of_term+2);
            }
            var index=0;
            int.TryParse(digits, out index);
            NodeIndex=index;
            var address=Convert.ToUInt32(hex, 16);
            // The hex text is parsed unsigned and then cast to int, so values from 80000000 up
            // become negative; AddressDesc still prints them as the same eight hex digits.
            Address=(int)address;
            return true;
        }
        #endregion

        #region Description
        public string Name { get; private set; }
        public int NodeIndex { get; private set; }
        public int Address { get; private set; }
        public string AddressDesc => Address.ToString("X8");

        public int OctantX => NodeIndex&1;
        public int OctantY => (NodeIndex&2)>>1;
        public int OctantZ => (NodeIndex&4)>>2;
        public string OctantDesc => $"{OctantX}{OctantY}{OctantZ}";

        public bool IsOnlyChild => Parent.Children.Count==1;
        public bool IsFirstChild => !IsOnlyChild && (Parent.Children.IndexOf(this)==0);
        public bool IsLastChild => !IsOnlyChild && (Parent.Children.IndexOf(this)==(Parent.Children.Count-1));
        public bool IsMidChild => !IsOnlyChild && !IsFirstChild && !IsLastChild;
        #endregion
    }
}
