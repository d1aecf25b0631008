/*
 * Publishes this anchor control's position relative to an enclosing Grid through the Position
 * dependency property. On every layout pass it climbs the element tree from itself, picks the Grid
 * by whether its DataContext is a procedure input or output view model, and stores its own origin
 * transformed into that Grid's coordinates.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Belsarix.Plugin
{
	public partial class AnchorPoint : UserControl
	{
		public static readonly DependencyProperty PositionProperty = DependencyProperty.Register("Position", typeof(Point), typeof(AnchorPoint), new FrameworkPropertyMetadata(new Point(0, 0)));


		public Point Position
		{
			get
			{
				return (Point)GetValue(PositionProperty);
			}
			set
			{
				// Compares with the last value set here, not the live property value, so layout
				// passes that leave the position unchanged skip SetValue.
				if(value != m_CachedPosition)
				{
					SetValue(PositionProperty, value);
					m_CachedPosition = value;
				}
			}
		}
		private Point m_CachedPosition;

		public AnchorPoint()
		{
			InitializeComponent();
			LayoutUpdated += AnchorPoint_LayoutUpdated;
		}

		/// <summary>
		/// Finds the next FrameworkElement parent of elem.
		/// </summary>
		/// <param name="elem"></param>
		/// <returns></returns>
		private static FrameworkElement FindFrameworkParent(FrameworkElement elem)
		{
			FrameworkElement f = VisualTreeHelper.GetParent(elem) as FrameworkElement;
			if (f == null)
				f = LogicalTreeHelper.GetParent(elem) as FrameworkElement;
			if (f == null)
				f = elem.Parent as FrameworkElement;
			if (f == null)
				f = elem.TemplatedParent as FrameworkElement;
			return f;
		}

		private void AnchorPoint_LayoutUpdated(object sender, System.EventArgs e)
		{
			//Procedures still need an accurate position on layout
			bool for_proc_input = DataContext is ProcedureInputViewModel || DataContext is ProcedureOutputViewModel;
			bool for_chip = !for_proc_input;

			System.Collections.Generic.List<FrameworkElement> elements = new System.Collections.Generic.List<FrameworkElement>();
			System.Collections.Generic.List<object> data_contexts = new System.Collections.Generic.List<object>();

			FrameworkElement el = this;
			FrameworkElement anchor_parent = null;
			while (el != null)
			{
				elements.Add(el);
				data_contexts.Add(el.DataContext);

				// For chips each Grid seen replaces the last, so the anchor is the outermost Grid
				// before the stop, e.g. this, Border, Grid A, then Grid B whose parent holds a
				// ProcedureProbe gives Grid B.
				if (for_chip && el is Grid)
				{
					anchor_parent = el as Grid;
				}

				FrameworkElement parent = FindFrameworkParent(el);
				if (for_chip && parent != null && parent.DataContext is ProcedureProbe)
				{
					break;
				}
				else if(for_proc_input && parent != null && el.DataContext is ProcedureProbe && el is Grid)
				{ 
					// Inputs and outputs anchor to the first Grid that has a parent and whose own
					// DataContext is a ProcedureProbe.
					anchor_parent = el as Grid;
					break;
				}
				else
				{
					el = parent;
				}
			}


			if (anchor_parent != null)
			{
				Position = this.TransformToVisual(anchor_parent).Transform(new Point());
			}
		}
	}
}
