/*
 * Base for dragging from a procedure connection point, where one left-button drag becomes either a
 * new connection or a reorder of the procedure's inputs or outputs. BeginDrag arms a Pending
 * state, Drag picks the mode once movement passes a threshold and then forwards updates, and
 * EndDrag commits. Deactivate cancels whatever is in progress. Subclasses supply connection
 * handling through the abstract members, while reordering is done here with insertion points and
 * an ICurrentInsertionIndex tool that reports which one is under the cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

using Vice.Core.Common;
using Vice.Core.Maths;
using Vice.Core.Tools;

using Belsarix.Plugin;
using Commands2;


namespace FenroLix.Tools
{
	abstract class ConnectionPointDragEditing : Augmenter
	{
		/// <summary>
		/// Pending means a drag started but no mode is chosen yet; Idle means nothing is in
		/// progress or the chosen mode failed to begin.
		/// </summary>
		enum InteractionState
		{
			Pending,
			Connecting,
			Rearranging,
			Idle
		}

		/// <summary>
		/// Sum of drag deltas since BeginDrag, used while Pending to choose the mode.
		/// </summary>
		Vector m_DragAccumulator;
		InteractionState m_InteractionState;

		protected abstract ConnectionPointViewModel ConnectionPoint { get; }
		protected abstract ProcedureElementsProbe ConnectionPointElements { get; }
		protected abstract RearrangeProcedureIOCommand CreateIORearrangementCommand(List<Int32> new_io);
		protected abstract bool BeginConnection(Point pos);
		protected abstract void UpdateConnection(Point pos);
		protected abstract void CancelConnection();
		protected abstract void EndConnection();

		protected ProcedureProbe Procedure
		{
			get { return ConnectionPoint.Procedure; }
		}

		protected bool AxisDependantOperation
		{
			get { return ConnectionPoint.IsRearrangementSupported; }
		}

		protected IEnumerable<ConnectionPointViewModel> ConnectionPoints
		{
			get
			{
				return ConnectionPointElements
					.Select(e => { return e.ElementViewModel as ConnectionPointViewModel; });
			}
		}

		/// <summary>
		/// Shows insertion points and clears the highlight on every IHighlightable target; always
		/// reports success.
		/// </summary>
		bool BeginRearrangement()
		{
			EnableInsertionPoints();
			foreach (IHighlightable input in GetTargets<IHighlightable>())
			{
				input.IsHighlighted = false;
			}
			return true;
		}

		void UpdateRearrangement()
		{
		}

		void CancelRearrangement()
		{
			DisableInsertionPoints();
		}

		/// <summary>
		/// Reads the index before clearing insertion points. It then moves the selected IDs, in
		/// their current order, in front of the first unselected element at or after that index; a
		/// rest_io of 0 stands for the end of the list. Example: IDs [1,2,3,4] with 2 and 3
		/// selected and index 4 give [1,4,2,3]. Index 1 skips 2 and 3 to land before 4, giving
		/// [1,2,3,4] again, so no command is issued.
		/// </summary>
		void EndRearrangement()
		{
			ICurrentInsertionIndex insertionPoints = FindTools<ICurrentInsertionIndex>().FirstOrDefault();
			Int32 insertionIndex = insertionPoints != null ? insertionPoints.InsertionIndex : -1;
			DisableInsertionPoints();
			if (insertionIndex != -1)
			{
				List<Int32> selected_io = ConnectionPointElements.Where(e => IsSelectedConnectionPoint((ConnectionPointViewModel)e.ElementViewModel)).Select(e => e.ProcedureElementID).ToList();
				List<Int32> old_io = ConnectionPointElements.Select(e => e.ProcedureElementID).ToList();
				List<Int32> non_selected = old_io.Where(i => !selected_io.Contains(i)).ToList();
				List<Int32> new_io = new List<Int32>();
				Int32 rest_io = insertionIndex == old_io.Count ? 0 : old_io[insertionIndex];
				while (selected_io.Contains(rest_io))
				{
					insertionIndex++;
					if (insertionIndex == old_io.Count)
					{
						rest_io = 0;
						break;
					}
					rest_io = old_io[insertionIndex];
				}

				foreach (int id in non_selected)
				{
					if (id == rest_io)
					{
						new_io.AddRange(selected_io);
					}
					new_io.Add(id);
				}
				if (rest_io == 0)
				{
					new_io.AddRange(selected_io);
				}
				// Only an actual change in order issues the rearrangement, inside a library
				// transaction.
				bool is_same = true;
				for (int i = 0; i < old_io.Count; i++)
				{
					if (old_io[i] != new_io[i])
					{
						is_same = false;
						break;
					}
				}
				if (!is_same)
				{
					CommandSequence sequence = new CommandSequence();
					sequence.Add(new BeginLibraryTransaction(Procedure));

					RearrangeProcedureIOCommand reorder = CreateIORearrangementCommand(new_io);
					sequence.Add(reorder);

					sequence.Add(new EndLibraryTransaction(Procedure));
					IssueCommand(sequence);
				}
			}
		}

		bool IsSelectedConnectionPoint(ConnectionPointViewModel cp)
		{
			return Procedure.Selection.ContainsObject(cp);
		}

		/// <summary>
		/// Element i gets an upper point with index i, and the last element also gets a lower point
		/// with index Count. Indices therefore run from 0 to Count, matching the end case in
		/// EndRearrangement.
		/// </summary>
		void EnableInsertionPoints()
		{
			ConnectionPointViewModel[] cps = ConnectionPoints.ToArray();
			int last = cps.Length - 1;
			for (int i = 0; i < cps.Length; i++)
			{
				ConnectionPointViewModel cp = cps[i];
				bool top = i == last;
				cp.EnableUpperInsertionPoint(i);
				if (top)
				{
					cp.EnableLowerInsertionPoint(i + 1);
				}
			}
		}

		void DisableInsertionPoints()
		{
			foreach (ConnectionPointViewModel cp in ConnectionPoints)
			{
				cp.ClearInsertionPoints();
			}
		}

		public override void Deactivate()
		{
			Cancel();
		}

		/// <summary>
		/// Undoes only the mode in progress, then always returns to Idle.
		/// </summary>
		protected void Cancel()
		{
			switch (m_InteractionState)
			{
				case InteractionState.Connecting:
					CancelConnection();
					break;

				case InteractionState.Rearranging:
					CancelRearrangement();
					break;
			}
			m_InteractionState = InteractionState.Idle;
		}

		public override bool BeginDrag(MouseButton button, Point pos)
		{
			if (button == MouseButton.Left)
			{
				m_DragAccumulator = new Vector();
				m_InteractionState = InteractionState.Pending;
				return true;
			}
			return false;
		}

		/// <summary>
		/// While Pending, rearrangement-capable points wait until the accumulated movement exceeds
		/// 10. They then pick a connection for mostly horizontal motion and a rearrangement
		/// otherwise: (8, 7) has length about 10.6 and |8| &gt; |7|, so it connects. Other points
		/// use a threshold of -1, so the first Drag call starts a connection. The left button is
		/// always reported handled.
		/// </summary>
		public override bool Drag(MouseButton button, Point pos, Vector delta)
		{
			if (button == MouseButton.Left)
			{
				switch (m_InteractionState)
				{
					case InteractionState.Pending:
						m_DragAccumulator += delta;
						double threshold = AxisDependantOperation ? 10 : -1;
						if (m_DragAccumulator.Length > threshold)
						{
							bool is_connection_drag = true;
							if (AxisDependantOperation)
							{
								is_connection_drag = Math.Abs(m_DragAccumulator.X) > Math.Abs(m_DragAccumulator.Y);
							}
							if (is_connection_drag)
							{
								if (BeginConnection(pos))
								{
									m_InteractionState = InteractionState.Connecting;
								}
								else
								{
									m_InteractionState = InteractionState.Idle;
								}
							}
							else
							{
								if (BeginRearrangement())
								{
									m_InteractionState = InteractionState.Rearranging;
								}
								else
								{
									m_InteractionState = InteractionState.Idle;
								}
							}
						}
						break;

					case InteractionState.Connecting:
						UpdateConnection(pos);
						break;

					case InteractionState.Rearranging:
						UpdateRearrangement();
						break;
				}
				return true;
			}
			return false;
		}

		public override bool EndDrag(MouseButton button, Point pos)
		{
			if (button == MouseButton.Left)
			{
				switch (m_InteractionState)
				{
					case InteractionState.Connecting:
						EndConnection();
						break;

					case InteractionState.Rearranging:
						EndRearrangement();
						break;
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Converts a view point to procedure world coordinates through Procedure, narrowing to
		/// Single and back.
		/// </summary>
		protected Point ViewToWorld(Point pos)
		{
			ProcedureProbe procedure = Procedure;
			Vector2 proc_pos = new Vector2((Single)pos.X, (Single)pos.Y);
			proc_pos = procedure.ViewToWorld(proc_pos);
			pos = new Point(proc_pos.X, proc_pos.Y);
			return pos;
		}
	}
}
