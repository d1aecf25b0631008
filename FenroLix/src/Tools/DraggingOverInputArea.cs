/*
 * While a drag hovers over the procedure's input or output area, suggests appending a new input or
 * output at the end. It does this by passing the current count to every ISourceMonitor or
 * ISinkMonitor tool respectively. Deactivate sends -1 so the monitors know the suggestion no
 * longer applies.
 */
using Belsarix.Plugin;
using Commands2;
using Vice.Core.Tools;
using System;
using System.Linq;
using System.Windows;

namespace FenroLix.Tools
{
	/// <summary>
	/// Tells any ISourceMonitor tools where a new procedure input would go while the mouse drags over the input area.
	/// </summary>
	[Tool.Target(typeof(ProcedureInputsProbe))]
	[Tool.Context(Toolbox.ToolboxType.DragAndDrop)]
	class DraggingOverInputArea : Augmenter
	{
		int SuggestedIndex
		{
			get;
			set;
		}

		ProcedureInputsProbe Inputs
		{
			get { return GetTargets<ProcedureInputsProbe>().First(); }
		}

		ProcedureProbe Procedure
		{
			get { return Inputs.Procedure; }
		}

		public override bool MouseMove(Point pos, Vector delta)
		{
			return base.MouseMove(pos, delta);
		}

		/// <summary>
		/// Count is one past the last existing index, so the suggestion is to append.
		/// </summary>
		public override void Activate()
		{
			SuggestedIndex = Inputs.Count;
			NotifyMonitors(SuggestedIndex);
		}

		public override void Deactivate()
		{
			NotifyMonitors(-1);
		}

		void NotifyMonitors(Int32 index)
		{
			foreach (ISourceMonitor tool in FindTools<ISourceMonitor>())
			{
				tool.NewProcedureInputIndex = index;
			}
		}
	}

	[Tool.Target(typeof(ProcedureOutputsProbe))]
	[Tool.Context(Toolbox.ToolboxType.DragAndDrop)]
	class DraggingOverOutputArea : Augmenter
	{
		int SuggestedIndex
		{
			get;
			set;
		}

		ProcedureOutputsProbe Outputs
		{
			get { return GetTargets<ProcedureOutputsProbe>().First(); }
		}

		ProcedureProbe Procedure
		{
			get { return Outputs.Procedure; }
		}

		public override bool MouseMove(Point pos, Vector delta)
		{
			return base.MouseMove(pos, delta);
		}

		/// <summary>
		/// NewConnectionFromSource, an ISinkMonitor, treats any value other than -1 as a request to
		/// add a procedure output.
		/// </summary>
		public override void Activate()
		{
			SuggestedIndex = Outputs.Count;
			NotifyMonitors(SuggestedIndex);
		}

		public override void Deactivate()
		{
			NotifyMonitors(-1);
		}

		void NotifyMonitors(Int32 index)
		{
			foreach (ISinkMonitor tool in FindTools<ISinkMonitor>())
			{
				tool.NewProcedureOutputIndex = index;
			}
		}
	}
}
