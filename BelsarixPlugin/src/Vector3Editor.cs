/*
 * A WPF element that exposes the Input vector dependency property as separately bindable X, Y and
 * Z doubles. A change to Input copies its components into the fields. A change to any component
 * rebuilds Input.
 */
using System.ComponentModel;
using System.Windows;
using Vice.Core.Maths;

namespace Belsarix.Plugin
{
	public class Vector3Editor : FrameworkElement, INotifyPropertyChanged
	{
		public static DependencyProperty InputProperty { get; private set; }
		public Vector3 Input { get { return (Vector3)GetValue(InputProperty); } set { SetValue(InputProperty, value); NPC("Input"); } }
		static Vector3Editor()
		{
			InputProperty = DependencyProperty.Register("Input", typeof(Vector3), typeof(Vector3Editor), new FrameworkPropertyMetadata(new Vector3(), InputPropChanged));
		}

		private double m_X, m_Y, m_Z;
		public double X { get { return m_X; } set { if (value != m_X) { m_X = value; NPC("X"); RefreshInput(); } } }
		public double Y { get { return m_Y; } set { if (value != m_Y) { m_Y = value; NPC("Y"); RefreshInput(); } } }
		public double Z { get { return m_Z; } set { if (value != m_Z) { m_Z = value; NPC("Z"); RefreshInput(); } } }

		/// <summary>
		/// Writes the fields directly instead of going through the X, Y and Z setters, so
		/// RefreshInput does not write Input back while it is changing.
		/// </summary>
		private static void InputPropChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			// Base on Input values
			var v = (Vector3Editor)d;
			var nv = v.Input;
			v.m_X = nv.X;
			v.m_Y = nv.Y;
			v.m_Z = nv.Z;
			v.NPC("X"); v.NPC("Y"); v.NPC("Z");
		}
		private void RefreshInput()
		{
			// Refresh underlying vector
			var nv = new Vector3((float)X, (float)Y, (float)Z);
			// Input is set only when a component differs after conversion to float, which stops
			// needless property-change rounds.
			if (nv.X != Input.X || nv.Y != Input.Y || nv.Z != Input.Z)
				SetValue(InputProperty, nv);
		}
		private void NPC(string name)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(name));
		}
		public event PropertyChangedEventHandler PropertyChanged;
	}
}
