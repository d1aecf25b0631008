/*
 * Sets the target procedure's boundary rectangle, or moves its elements by sending begin, move and
 * end movement notifications for a list of regions. Apply picks the mode from whether m_Regions is
 * set. The undo made in Open is a command that captured the procedure's bounds when it was built;
 * a latent command instead captures them in Close.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

using Belsarix.Net;

using Vice.Core;
using PointF = System.Drawing.PointF;

namespace Belsarix.Plugin
{
	public class EditProcedureBoundsCommand : Commands2.TargettedCommand
	{
		bool m_IsLatent;
		List<ProcedureRegion> m_Regions;
		Rect m_Bounds;

		bool IsFromRegions
		{
			get
			{
				return m_Regions != null;
			}
		}


		bool IsFromBounds
		{
			get
			{
				return !IsFromRegions;
			}
		}


		public EditProcedureBoundsCommand(ProcedureProbe proc)
			: base(ObjectMarshal.MarshalObject(proc))
		{
			//	Capture current bounding area
			CaptureProcedureBounds();
		}

		public EditProcedureBoundsCommand(ProcedureProbe proc, bool is_latent)
			: base(ObjectMarshal.MarshalObject(proc))
		{
			m_IsLatent = is_latent;
		}

		public EditProcedureBoundsCommand(ProcedureProbe proc, IEnumerable<PointF> new_locations)
			: base(ObjectMarshal.MarshalObject(proc))
		{
			// Each point becomes a 75 by 90 region with that point as its top-left corner.
			m_Regions = (from p in new_locations
						 select new ProcedureRegion(new Point(p.X, p.Y)))
							.ToList();
		}


		public EditProcedureBoundsCommand(ProcedureProbe proc, Rect bounds)
			: base(ObjectMarshal.MarshalObject(proc))
		{
			m_Bounds = bounds;
		}


		public EditProcedureBoundsCommand(ProcedureProbe proc, Point tl, Point br)
			: base(ObjectMarshal.MarshalObject(proc))
		{
			// Rect takes the smallest rectangle holding both points, so (10,20) and (5,40) give
			// Left 5, Top 20, Right 10, Bottom 40.
			m_Bounds = new Rect(tl, br);
		}


		/// <summary>
		/// Apply a modification to the boundaries of the operator probe
		/// </summary>
		/// <param name="bounds"></param>
		public void EditBounds(Rect bounds)
		{
			// Switches to bounds mode and applies at once, without going through Execute.
			m_Bounds = bounds;
			m_Regions = null;
			Apply();
		}


		protected override bool Open()
		{
			var success = base.Open();
			if (success)
			{
				if(Opposite == null)
				{ 
					// simple form, captures current bounds as region
					var procedure = GetTargets<ProcedureProbe>().FirstOrDefault();
					Opposite = new EditProcedureBoundsCommand(procedure);
				}
			}
			return success;
		}


		public override bool CheckEffect()
		{
			base.CheckEffect();
			// don't propogate to opposites or pool
			return false;
		}


		protected override bool Close()
		{
			// A latent command records the bounds as they are when it closes, so a later Execute
			// reapplies that captured rectangle.
			if (m_IsLatent)
			{
				//	Capture current bounding area
				CaptureProcedureBounds();
			}

			return base.Close();
		}


		protected override bool Execute()
		{
			Apply();
			return base.Execute();
		}


		private void Apply()
		{
			var procedure = GetTargets<ProcedureProbe>().First();

			if(IsFromBounds)
			{
				//	Update the boundary rect for the operator probe
				procedure.BoundaryBottomRight = new PointF((float)m_Bounds.Right, (float)m_Bounds.Bottom);
				procedure.BoundaryTopLeft = new PointF((float)m_Bounds.Left, (float)m_Bounds.Top);
			}

			else if(IsFromRegions)
			{
				// Regions are passed through all three movement notifications in one step.
				procedure.NotifyBeginElementMovement(m_Regions);
				procedure.NotifyElementMovement(m_Regions);
				procedure.NotifyEndElementMovement(m_Regions);
			}
		}


		private void CaptureProcedureBounds()
		{
			var procedure = GetTargets<ProcedureProbe>().FirstOrDefault();
			var tl = procedure.BoundaryTopLeft;
			var br = procedure.BoundaryBottomRight;
			m_Bounds = new Rect(new Point(tl.X, tl.Y), new Point(br.X, br.Y));
		}
	}
}
