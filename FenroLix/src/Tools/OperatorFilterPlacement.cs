/*
 * Drag-and-drop placement of operators into a procedure. The source tool starts a drag-and-drop
 * with the targeted operator on a left drag in an operator source view. The destination tools work
 * while an operator is the drag context: they claim drag moves during drag-and-drop, and on drop
 * they issue one command sequence that adds the operator between library transaction commands. The
 * subclasses differ only in how they reach the procedure: through an element, a connection or a
 * note.
 */
using Belsarix.Plugin;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Vice.Core.Tools;

namespace FenroLix.Tools
{
  [Tool.Target(typeof(OperatorProbeBase))]
	[Tool.Context(typeof(IOperatorSourceView))]
  [Tool.Context(Toolbox.ToolboxType.Selection)]
  class OperatorDragPlacementSource : Augmenter
  {
    OperatorProbeBase SourceOperator
    {
      get { return GetTargets<OperatorProbeBase>().First(); }
    }
    private bool m_IsDragging = false;

    public override void Activate()
    {
      m_IsDragging = false;
      Deactivate();
    }
    public override bool BeginDrag(MouseButton button, Point pos)
    {
      if (button == MouseButton.Left)
      {
        // Marks that this tool started the drag, so Drag and EndDrag claim only left-button events
        // of a drag it began.
        m_IsDragging = true;
        StartDragAndDrop(SourceOperator);
        return true;
      }
      return false;
    }
    public override bool Drag(MouseButton button, Point pos, Vector delta)
    {
      if (button == MouseButton.Left && m_IsDragging)
      {
        return true;
      }
      return false;
    }
    public override bool EndDrag(MouseButton button, Point pos)
    {
      if (button == MouseButton.Left && m_IsDragging)
      {
        m_IsDragging = false;
        return true;
      }
      return false;
    }
  }

  [Tool.Target(typeof(ProcedureProbe))]
  [Tool.Context(typeof(OperatorProbeBase))]
  [Tool.Context(typeof(ProcedureEditor))]
  [Tool.Context(Toolbox.ToolboxType.Creation)]
  class OperatorDragPlacementDestination : Augmenter
  {
    private OperatorProbeBase SourceOperator
    {
      get { return GetContexts<OperatorProbeBase>().First(); }
    }
    protected virtual ProcedureProbe Procedure
    {
      get { return GetTargets<ProcedureProbe>().First(); }
    }

    public override bool Drag(MouseButton button, Point pos, Vector delta)
    {
      // Claims every drag move while drag-and-drop is in progress, whatever the button.
      if (Vice.Core.Tools.Tool.Global.IsDragAndDropActive)
      {
        return true;
      }
      return false;
    }
    public override bool EndDrag(MouseButton button, Point pos)
    {
      if (Vice.Core.Tools.Tool.Global.IsDragAndDropActive)
      {
        // Records the dropped operator type as recently used before the commands are built.
        RecentlyUsed.AddRecentOperator(SourceOperator.OperatorTypeID);
        // When the dropped operator is itself a procedure, its operators are loaded before it is
        // added.
        ProcedureProbe assembly = SourceOperator as ProcedureProbe;
        if (assembly != null)
        {
          assembly.Ensure(ProcedureIs.OperatorsLoaded);
        }

        // The add is bracketed by begin and end library transaction commands and issued as one
        // CommandSequence.
        Commands2.CommandSequence seq = new Commands2.CommandSequence();
        seq.Add(new BeginLibraryTransaction(Procedure));
        AddOperatorToProcedureCommand cmd = new AddOperatorToProcedureCommand(Procedure, SourceOperator, false);
        seq.Add(cmd);
        // The location is prepared with the new operator's id before the sequence is issued, using
        // the drop point truncated to integers, so (120.7, 45.2) becomes (120, 45).
        Procedure.PrepareOperatorLocation(cmd.OperatorID, new System.Drawing.Point((int)pos.X, (int)pos.Y));
        seq.Add(new EndLibraryTransaction(Procedure));
        IssueCommand(seq);
        return true;
      }
      // Without an active drag-and-drop, the drop falls through to the base handler.
      return base.EndDrag(button, pos);
    }
  }


  [Tool.Target(typeof(IProcedureElement))]
	[Tool.Context(typeof(OperatorProbeBase))]
	[Tool.Context(Toolbox.ToolboxType.Creation)]
	class OperatorDragPlacementDestinationElement : OperatorDragPlacementDestination
	{
		protected override ProcedureProbe Procedure
		{
			get
			{
				return GetTargets<IProcedureElement>().First().GetProcedure();
			}
		}
	}

  [Tool.Target(typeof(ConnectionViewModel))]
	[Tool.Context(typeof(OperatorProbeBase))]
	[Tool.Context(Toolbox.ToolboxType.Creation)]
	class OperatorDragPlacementDestinationConnection : OperatorDragPlacementDestination
	{
		protected override ProcedureProbe Procedure
		{
			get
			{
        // The procedure comes from the source end when it is present, otherwise from the sink; a
        // connection with neither yields null.
        ConnectionViewModel connection = GetTargets<ConnectionViewModel>().First();
        if (connection.Source != null)
        {
          return connection.Source.Procedure;
        }
        else if (connection.Sink != null)
        {
          return connection.Sink.Procedure;
        }
        return null;
			}
		}
	}

  [Tool.Target(typeof(ProcedureNote))]
	[Tool.Context(typeof(OperatorProbeBase))]
	[Tool.Context(Toolbox.ToolboxType.Creation)]
	class OperatorDragPlacementDestinationNote : OperatorDragPlacementDestination
	{
		protected override ProcedureProbe Procedure
		{
			get
			{
        return GetTargets<ProcedureNote>().First().Procedure;
			}
		}
	}
}
