/*
 * Records the insertion point under the cursor during a drag, highlights it, and exposes its index
 * through ICurrentInsertionIndex. ConnectionPointDragEditing reads that index when a rearrangement
 * ends.
 */
using Belsarix.Plugin;
using Commands2;
using System.Linq;

namespace FenroLix.Tools
{
	/// <summary>
	/// Keeps track of the currently highlighted insertion point while dragging
	/// </summary>
	[Vice.Core.Tools.Tool.Context(typeof(ProcedureEditor))]
	[Vice.Core.Tools.Tool.Target(typeof(InsertionPointViewModel))]
	[Vice.Core.Tools.Tool.Context(Vice.Core.Tools.Toolbox.ToolboxType.DragAndDrop)]
	class InsertionPointTracker : Vice.Core.Tools.Augmenter, ICurrentInsertionIndex
	{
		InsertionPointViewModel m_CurrentInsertionPoint;

		public int InsertionIndex
		{
			// -1 when no insertion point is current, which callers treat as no drop position.
			get { return m_CurrentInsertionPoint != null ? m_CurrentInsertionPoint.InsertionIndex : -1; }
		}

		public override void Activate()
		{
			Sync();
			base.Activate();
		}

		public override void Deactivate()
		{
			m_CurrentInsertionPoint.IsHighlighted = false;
			m_CurrentInsertionPoint = null;
			base.Deactivate();
		}

		/// <summary>
		/// Re-syncs on each drag move but returns false, so the drag is not treated as handled
		/// here.
		/// </summary>
		public override bool Drag(System.Windows.Input.MouseButton button, System.Windows.Point pos, System.Windows.Vector delta)
		{
			Sync();
			return false;
		}

		private void Sync()
		{
			InsertionPointViewModel ip = GetTargets<InsertionPointViewModel>().FirstOrDefault();
			m_CurrentInsertionPoint = ip;
			m_CurrentInsertionPoint.IsHighlighted = true;
		}
	}
}
