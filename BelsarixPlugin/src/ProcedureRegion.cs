/*
 * A rectangle that element movement can shift through ITranslatable, with a multiplier of 1 and no
 * practical translation limits.
 */
using System.Windows;

namespace Belsarix.Plugin
{
	public class ProcedureRegion : ITranslatable
	{
		private static Size ApproximateOperatorSize = new Size(75, 90);


		public ProcedureRegion(Rect bounds)
		{
			Bounds = bounds;
		}


		public ProcedureRegion(Point Location, Size Size)
		{
			Bounds = new Rect(Location, Size);
		}

		/// <summary>
		/// Without a size, the region takes a fixed 75 by 90 estimate.
		/// </summary>
		public ProcedureRegion(Point Location)
		{
			Bounds = new Rect(Location, ApproximateOperatorSize);
		}


		public Rect Bounds
		{
			get;
			set;
		}


		public Point Location
		{
			get
			{
				return Bounds.TopLeft;
			}

			set
			{
				// Rect is a struct, so the copy is changed and written back; the size is kept and
				// only the corner moves.
				Rect r = Bounds;
				r.Location = value;
				Bounds = r;
			}
		}


		public int ID
		{
			get;
			set;
		}


		public object TranslationState
		{
			get;
			set;
		}


		public double TranslationMultiplier { get { return 1.0; } }
		public Point MinimumTranslation { get { return new Point(double.MinValue, double.MinValue); } }
		public Point MaximumTranslation { get { return new Point(double.MaxValue, double.MaxValue); } }
	}
}
