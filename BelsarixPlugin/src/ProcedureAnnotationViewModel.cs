using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Vice.Core;
using Vice.Core.Maths;

namespace Belsarix.Plugin
{
	public class ProcedureAnnotationViewModel : INotifyPropertyChanged, IStreamable, IDisposable, IMarshallable
	{
		// minimum annotation dimensions
		private const double MIN_WIDTH = 50.0;
		private const double MIN_HEIGHT = 50.0;

		// the easel procedure this annotation belongs to
		public ProcedureProbe Procedure { get; private set; }


		// ID for serialising cross-references
		private static int m_LastID;
		private int m_ID;
		public int ID { get { return m_ID; } }

		// Location and size of the annotation
		private Point m_Location;
		public Point Location
		{
			get { return m_Location; }
			set
			{
				if (value != Location)
				{
					m_Location = value;
					NPC("Location"); NPC("Left"); NPC("Top"); NPC("Right"); NPC("Bottom");
				}
			}
		}
		private Size m_Size;
		public Size Size
		{
			get { return m_Size; }
			set
			{
				if (value != Size)
				{
					// Both setters clamp to the minimum, so the size never falls below 50 by 50
					// even when the caller asks for less.
					m_Size = new Size(Math.Max(MIN_WIDTH, value.Width), Math.Max(MIN_HEIGHT, value.Height));
					NPC("Size"); NPC("Width"); NPC("Height"); NPC("Right"); NPC("Bottom");
				}
			}
		}
		public double Width
		{
			get { return m_Size.Width; }
			set
			{
				if (value != Width)
				{
					// The struct field is changed in place; assigning through the Size property
					// would re-run the checks and raise a different set of notifications.
					m_Size.Width = Math.Max(MIN_WIDTH, value);
					NPC("Width"); NPC("Right"); NPC("Size");
				}
			}
		}
		public double Height
		{
			get { return m_Size.Height; }
			set
			{
				if (value != Height)
				{
					m_Size.Height = Math.Max(MIN_HEIGHT, value);
					NPC("Height"); NPC("Bottom"); NPC("Size");
				}
			}
		}

		// Because left/top/right/bottom are sometimes inconvenient, we allow explicit inspection of these co-ordinates for language
		// smoothing purposes
		public double Left
		{
			get { return m_Location.X; }
			set
			{
				if (value != Left)
				{
					// The left edge is moved and the right edge stays put. It is clamped so that
					// at least MIN_WIDTH remains. Example: Right 410 and value 380 give Left 360
					// and Width 50.
					value = Math.Min(value, Right - MIN_WIDTH);
					double w = Right - value;
					m_Location.X = value;
					m_Size.Width = w;
					NPC("Left"); NPC("Width"); NPC("Location"); NPC("Size");
				}
			}
		}
		public double Right
		{
			get { return Left + Width; }
			set
			{
				if (value != Right)
				{
					// The right edge can only grow away from Left; Location never changes here,
					// which is why it raises no Location notification.
					value = Math.Max(value, Left + MIN_WIDTH);
					m_Size.Width = value - Left;
					NPC("Right"); NPC("Width"); NPC("Size");
				}
			}
		}
		public double Top
		{
			get { return m_Location.Y; }
			set
			{
				if (value != Top)
				{
					value = Math.Min(value, Bottom - MIN_HEIGHT);
					double h = Bottom - value;
					m_Location.Y = value;
					m_Size.Height = h;
					NPC("Top"); NPC("Height"); NPC("Location"); NPC("Size");
				}
			}
		}
		public double Bottom
		{
			get { return Top + Height; }
			set
			{
				if (value != Bottom)
				{
					value = Math.Max(value, Top + MIN_HEIGHT);
					m_Size.Height = value - Top;
					NPC("Bottom"); NPC("Height"); NPC("Size");
				}
			}
		}

		// Each annotation consists of 9 handles, in a rectangle
		public ProcedureAnnotationPositioningHandle TopLeftHandle { get; set; }
		public ProcedureAnnotationPositioningHandle TopHandle { get; set; }
		public ProcedureAnnotationPositioningHandle TopRightHandle { get; set; }
		public ProcedureAnnotationPositioningHandle LeftHandle { get; set; }
		public ProcedureAnnotationPositioningHandle CentreHandle { get; set; }
		public ProcedureAnnotationPositioningHandle RightHandle { get; set; }
		public ProcedureAnnotationPositioningHandle BottomLeftHandle { get; set; }
		public ProcedureAnnotationPositioningHandle BottomHandle { get; set; }
		public ProcedureAnnotationPositioningHandle BottomRightHandle { get; set; }
		/// <summary>
		/// Always yields nine handles in this fixed order. The order is not used for lookup; the
		/// marshal finds a handle by its HandleType.
		/// </summary>
		public IEnumerable<ProcedureAnnotationPositioningHandle> Handles
		{
			get
			{
				yield return TopLeftHandle;
				yield return TopHandle;
				yield return TopRightHandle;
				yield return LeftHandle;
				yield return CentreHandle;
				yield return RightHandle;
				yield return BottomLeftHandle;
				yield return BottomHandle;
				yield return BottomRightHandle;
			}
		}

		// an easel handle has been moved
		internal void NotifyAdjustment(ProcedureAnnotationPositioningHandle handle, Point amount)
		{
			if (handle == CentreHandle)
				NotifyAnnotationMove(amount);
		}

		// A virtual function to allow subclasses of ProcedureAnnotationViewModel to be notified when their easel has moved
		protected virtual void NotifyAnnotationMove(Point amount) { }

		// Virtual functions to notify the annotation's view when text editing starts and finishes
		public virtual void NotifyBeginEditingContent() { }
		public virtual void NotifyEndEditingContent() { }


		// Creates a standalone blank annotation easel
		public ProcedureAnnotationViewModel()
		{
			// Common constructor work
			CommonInit();
		}
		/// <summary>
		/// Sets up an easel made with the parameterless constructor. It can be called only once,
		/// because a second call with a set Procedure throws.
		/// </summary>
		public void Init(ProcedureProbe owner, int ID)
		{
			if (Procedure != null) throw new ArgumentException("Already set up");
			Procedure = owner;
			m_ID = ID;
		}
		public ProcedureAnnotationViewModel(ProcedureProbe owner, int ID)
		{
			// Common constructor work
			CommonInit();
			
			// Record ownership data
			Procedure = owner;
			m_ID = ID;

			// (Re)generate default annotation transform info
			m_Location = new Point(10.0, 10.0);
			m_Size = new Size(400.0, 300.0);
		}

		// Common construction work
		private void CommonInit()
		{
			// Create positioning handles
			TopLeftHandle		= new ProcedureAnnotationPositioningHandle(this, 1, 1, 0, 0);
			TopHandle			= new ProcedureAnnotationPositioningHandle(this, 0, 1, 0, 0);
			TopRightHandle		= new ProcedureAnnotationPositioningHandle(this, 0, 1, 1, 0);
			LeftHandle			= new ProcedureAnnotationPositioningHandle(this, 1, 0, 0, 0);
			CentreHandle		= new ProcedureAnnotationPositioningHandle(this, 1, 1, 1, 1);
			RightHandle			= new ProcedureAnnotationPositioningHandle(this, 0, 0, 1, 0);
			BottomLeftHandle	= new ProcedureAnnotationPositioningHandle(this, 1, 0, 0, 1);
			BottomHandle		= new ProcedureAnnotationPositioningHandle(this, 0, 0, 0, 1);
			BottomRightHandle	= new ProcedureAnnotationPositioningHandle(this, 0, 0, 1, 1);
		}

		// Generates a unique ID for serialisation
		public static int GenerateID()
		{
			return ++m_LastID;
		}


		// Notify property change
		protected void NPC(string name)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(name));
		}
		public event PropertyChangedEventHandler PropertyChanged;


		// IStreamable
		// Streams easel data in/out to a serialstream, given an existing procedure
		public virtual bool Stream(IStream stream)
		{
			bool ok = true;
			// The same calls serve both load and save. On load, m_ID is read before it raises
			// m_LastID below.
			ok &= stream.Data("ID", ref m_ID);
			ok &= stream.Data("Location", ref m_Location);
			ok &= stream.Data("Size", ref m_Size);
			// make sure whenever a easel is streamed it forces the generator to generate IDs over what was just loaded
			m_LastID = Math.Max(m_LastID, m_ID);
			return ok;
		}
		public void Dispose()
		{
			
		}


		public IInterfaceMarshal CreateMarshal<T>()
		{
			return new AnnotationMarshal(this);
		}
		private class AnnotationMarshal : ChainedMarshal
		{
			// Marshals an easel back to its owner using its ID
			private int m_AnnotationID;
			private ProcedureAnnotationViewModel m_Annotation;
			/// <summary>
			/// Requires Procedure to be set; an easel that was neither built with an owner nor
			/// given one by Init has none here.
			/// </summary>
			public AnnotationMarshal(ProcedureAnnotationViewModel vm) : base(vm.Procedure.CreateMarshal<ProcedureProbe>())
			{
				m_AnnotationID = vm.ID;
				m_Annotation = vm;
			}
			public override object GetInterface()
			{
				// The easel is found again by ID in the owning procedure's Annotations. The result
				// is null if it has since been removed.
				if (m_Annotation == null && Source != null)
				{
					ProcedureProbe proc = (ProcedureProbe)Source.GetInterface();
					if (proc != null)
						m_Annotation = proc.Annotations.Where(a => (a.ID == m_AnnotationID)).FirstOrDefault();
				}
				return m_Annotation;
			}
			public override IEnumerable<object> GetInterfaces()
			{
				return new object[] { GetInterface() };
			}
			public override IEnumerable<T> GetInterfaces<T>()
			{
				return GetInterfaces().OfType<T>();
			}
			public override Type DefaultInterfaceType { get { return typeof(ProcedureAnnotationViewModel); } }
			public override void Release()
			{
				m_Annotation = null;
				base.Release();
			}

			public override bool Contains(object o)
			{
				var e = o as ProcedureAnnotationViewModel;
				if (e != null && e.ID == m_AnnotationID)
					return true;
				return false;
			}
			public override bool IsHot { get { return m_Annotation != null; } }
		}
    }
}
