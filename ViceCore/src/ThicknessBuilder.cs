/*
 * Assembles a Thickness from four bindable sides and a Scale factor, multiplying each side by the
 * scale whenever Thickness is read. All five dependency properties share one change callback that
 * announces Thickness through INotifyPropertyChanged. A binding on Thickness therefore refreshes
 * whenever any input changes, even when the change arrives through a binding that bypasses the CLR
 * setters.
 */
using System.Windows;
using System.ComponentModel;

namespace Vice.Core
{
    public class ThicknessBuilder : FrameworkElement, INotifyPropertyChanged
    {
        public static readonly DependencyProperty LeftProperty = DependencyProperty.Register("Left", typeof(double), typeof(ThicknessBuilder), new FrameworkPropertyMetadata(0.0, DepPropChanged));
        public static readonly DependencyProperty TopProperty = DependencyProperty.Register("Top", typeof(double), typeof(ThicknessBuilder), new FrameworkPropertyMetadata(0.0, DepPropChanged));
        public static readonly DependencyProperty RightProperty = DependencyProperty.Register("Right", typeof(double), typeof(ThicknessBuilder), new FrameworkPropertyMetadata(0.0, DepPropChanged));
        public static readonly DependencyProperty BottomProperty = DependencyProperty.Register("Bottom", typeof(double), typeof(ThicknessBuilder), new FrameworkPropertyMetadata(0.0, DepPropChanged));
        /// <summary>
        /// Scale defaults to 1.0, so an unset scale leaves the sides as given; the sides default to
        /// 0.0.
        /// </summary>
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register("Scale", typeof(double), typeof(ThicknessBuilder), new FrameworkPropertyMetadata(1.0, DepPropChanged));

        public double Left
        {
            get { return (double)GetValue(LeftProperty); }
            // The setters also announce their own property name. The Thickness notification comes
            // from DepPropChanged, which SetValue triggers when the value differs.
            set { SetValue(LeftProperty, value); NPC("Left"); }
        }
        public double Top
        {
            get { return (double)GetValue(TopProperty); }
            set { SetValue(TopProperty, value); NPC("Top"); }
        }
        public double Right
        {
            get { return (double)GetValue(RightProperty); }
            set { SetValue(RightProperty, value); NPC("Right"); }
        }
        public double Bottom
        {
            get { return (double)GetValue(BottomProperty); }
            set { SetValue(BottomProperty, value); NPC("Bottom"); }
        }
        public double Scale
        {
            get { return (double)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); NPC("Scale"); }
        }

        public Thickness Thickness
        {
            // Computed on every read and never stored. Example: Left 2, Top 0, Right 4 and Bottom
            // 1 with Scale 1.5 give Thickness(3, 0, 6, 1.5).
            get { return new Thickness(Left * Scale, Top * Scale, Right * Scale, Bottom * Scale); }
        }

        /// <summary>
        /// Runs for changes from any source, setter or binding, so this is the one place that
        /// reliably announces Thickness.
        /// </summary>
        private static void DepPropChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ThicknessBuilder)d).NPC("Thickness");
        }

        /// <summary>
        /// Raises PropertyChanged only when a handler is attached.
        /// </summary>
        private void NPC(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
