using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Vice.Core;

namespace Belsarix.Plugin
{
	// A handle for resizing/moving an easel by an edge/corner(s)
	public class ProcedureAnnotationPositioningHandle : ITranslatable, IMarshallable
	{
		// This handle's target easel
		private ProcedureAnnotationViewModel m_InitialTarget;
		/// <summary>
		/// The handle holds its easel only through a marshal, so it can find the easel again by ID
		/// after the easel object is replaced.
		/// </summary>
		private IInterfaceMarshal m_TargetMarshall;
		private IInterfaceMarshal TargetMarshal
		{
			get
			{
				// Built on first use rather than in the constructor, because the handles are
				// created inside the easel's constructor, before its Procedure and ID may be set.
				if (m_TargetMarshall == null && m_InitialTarget != null)
				{
					m_TargetMarshall = m_InitialTarget.CreateMarshal<ProcedureAnnotationViewModel>();
					m_InitialTarget = null;
				}
				return m_TargetMarshall;
			}
		}
		/// <summary>
		/// Throws if the handle was built with a null target, because TargetMarshal then stays
		/// null.
		/// </summary>
		private ProcedureAnnotationViewModel Target { get { return (ProcedureAnnotationViewModel)TargetMarshal.GetInterface(); } }

		// Encodes the type of handle when multiplied with the target size, e.g. when left_factor = 1 and the others are 0,
		// multiplying left_factor with the target size will give the left coordinate of the target easel. In other words,
		// targetsize * left_factor gives just this handle a quick access to the absolute left coordinate of this easel.
		internal int HandleType { get { return LeftFactor + (TopFactor << 1) + (RightFactor << 2) + (BottomFactor << 3); } }				
		private int LeftFactor { get; set; }
		private int TopFactor { get; set; }
		private int RightFactor { get; set; }
		private int BottomFactor { get; set; }

		// Informs the user of the correct way to scale the easel using this handle
		public Cursor EditCursor { get; private set; }

		// Description of the handle type
		public string Description { get; private set; }

		// The annotation this handle belongs to
		public ProcedureAnnotationViewModel NoteViewModel { get { return Target; } }

		public ProcedureAnnotationPositioningHandle(ProcedureAnnotationViewModel target, int left_factor, int top_factor, int right_factor, int bottom_factor)
		{
			m_InitialTarget = target;
			LeftFactor = left_factor;
			TopFactor = top_factor;
			RightFactor = right_factor;
			BottomFactor = bottom_factor;

			// figure out edit cursor
			bool left = LeftFactor != 0;
			bool top = TopFactor != 0;
			bool right = RightFactor != 0;
			bool bottom = BottomFactor != 0;
			if (left && top && right && bottom)
			{
				EditCursor = Cursors.SizeAll;
				Description = "C"; // centre
			}
			else if ((top && left) || (bottom && right))
			{
				EditCursor = Cursors.SizeNWSE;
				Description = top ? "TL" : "BR";
			}
			else if ((top && right) || (bottom && left))
			{
				EditCursor = Cursors.SizeNESW;
				Description = top ? "TR" : "BL";
			}
			else if (top || bottom)
			{
				EditCursor = Cursors.SizeNS;
				Description = top ? "T" : "B";
			}
			else if (left || right)
			{
				EditCursor = Cursors.SizeWE;
				Description = left ? "L" : "R";
			}
			else
			{
				EditCursor = Cursors.Arrow;
				Description = "?";
			}
		}

		public override string ToString()
		{
			return Description;
		}

		/// <summary>
		/// Each factor gets two bits here, against one in HandleType, so a factor of 2 or 3 still
		/// yields a distinct ID. Example: the top-left handle (1,1,0,0) gives 1 ^ 4 = 5.
		/// </summary>
		public int ID { get { return LeftFactor ^ (TopFactor << 2) ^ (RightFactor << 4) ^ (BottomFactor << 6); } }


		/// <summary>
		/// The handle sits at the factor-weighted average of the easel's edges. Example: an easel
		/// 10..410 wide with left and right factors of 1 gives X = (10 + 410) / 2 = 210, the
		/// centre. Max(1, ...) keeps a zero-factor axis at 0 instead of dividing by zero.
		/// </summary>
		public Point Location
		{
			get { return new Point(((Target.Left * LeftFactor) + (Target.Right * RightFactor)) / Math.Max(1, LeftFactor + RightFactor),
				((Target.Top * TopFactor) + (Target.Bottom * BottomFactor)) / Math.Max(1, TopFactor + BottomFactor)); }
			set
			{
				Point adjustment = new Point();
				Point easel_origin = Target.Location;
				bool e1 = LeftFactor != 0;
				bool e2 = RightFactor != 0;

				// With both factors set, the easel is moved so that it is centred on the new point
				// and its width is kept. Example: width 400 and value.X 300 give new_left 100.
				if (e1 && e2)
				{
					// move origin instead of adjust width
					double width = Target.Width;
					double new_left = value.X - (width * 0.5);
					adjustment.X = new_left - Target.Left;
					easel_origin.X = new_left;
					Target.Location = easel_origin;
				}
				else if (e1)
				{
					adjustment.X = value.X - Target.Left;
					Target.Left = value.X;
				}
				else if (e2)
				{
					adjustment.X = value.X - Target.Right;
					Target.Right = value.X;
				}
				e1 = TopFactor != 0;
				e2 = BottomFactor != 0;
				if (e1 && e2)
				{
					// move origin instead of adjust height
					double height = Target.Height;
					double new_top = value.Y - (height * 0.5);
					adjustment.Y = new_top - Target.Top;
					easel_origin.Y = new_top;
					// easel_origin still carries any X already applied above, so setting the whole
					// Location here keeps both axes of a centre drag.
					Target.Location = easel_origin;
				}
				else if (e1)
				{
					adjustment.Y = value.Y - Target.Top;
					Target.Top = value.Y;
				}
				else if (e2)
				{
					adjustment.Y = value.Y - Target.Bottom;
					Target.Bottom = value.Y;
				}
				// The easel only acts on adjustments from its centre handle; edge and corner
				// handles report but are otherwise ignored.
				Target.NotifyAdjustment(this, adjustment);
			}
		}

		public object TranslationState
		{
			get { return null; }
			set { }
		}

		public Rect Bounds
		{
			// just indicate the handle's bounds as the target easel's location (and size, but constant)
			get { return new Rect(Target.Location, Target.Size); }
		}

        public double TranslationMultiplier
        {
			// handles are 1:1 with the mouse
            get { return 1.0; }
        }

		/// <summary>
		/// No clamping here; the easel's own setters keep the 50-unit minimum size.
		/// </summary>
		public Point MinimumTranslation
		{
			get { return new Point(double.MinValue, double.MinValue); }
		}

		public Point MaximumTranslation
		{
			get { return new Point(double.MaxValue, double.MaxValue); }
		}


		// chained marshal. Deals with the lifetime of the annotation interface through handles
		public IInterfaceMarshal CreateMarshal<T>()
		{
			return new AnnotationHandleMarshal(this);
		}
		private class AnnotationHandleMarshal : ChainedMarshal
		{
			private int m_HandleType;
			private ProcedureAnnotationPositioningHandle m_Handle;
			public AnnotationHandleMarshal(ProcedureAnnotationPositioningHandle handle) : base(handle.TargetMarshal)
			{
				m_HandleType = handle.HandleType;
				m_Handle = handle;
			}
			public override object GetInterface()
			{
				// After Release, or when this marshal is used apart from its handle, the handle is
				// found again by its HandleType on the easel the chained marshal resolves.
				if (m_Handle == null && Source != null)
				{
					ProcedureAnnotationViewModel proc = (ProcedureAnnotationViewModel)Source.GetInterface();
					if (proc != null)
						m_Handle = proc.Handles.Where(h => (h.HandleType == m_HandleType)).FirstOrDefault();
				}
				return m_Handle;
			}
			public override IEnumerable<object> GetInterfaces()
			{
				return new object[] { GetInterface() };
			}
			public override IEnumerable<T> GetInterfaces<T>()
			{
				return GetInterfaces().OfType<T>();
			}
			public override Type DefaultInterfaceType { get { return typeof(ProcedureAnnotationPositioningHandle); } }
			public override void Release()
			{
				m_Handle = null;
				base.Release();
			}

			public override bool Contains(object o)
			{
				// Matching is by handle type only, so the same handle on any easel counts as
				// contained.
				var pph = o as ProcedureAnnotationPositioningHandle;
				if (pph != null && pph.HandleType == m_HandleType)
					return true;
				return false;
			}
			public override bool IsHot { get { return m_Handle != null; } }
		}
	}
}
