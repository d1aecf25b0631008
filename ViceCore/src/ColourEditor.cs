/*
 * Exposes a bindable Colour as three separate double channels so each can be edited alone while
 * both sides stay in step. Setting Red, Green or Blue rebuilds the Colour and writes it to the
 * Input dependency property. Any change to Input, whether from a binding or a setter, copies its
 * R, G and B into the backing fields and announces all three channels.
 */
using System.Windows;
using System.ComponentModel;

namespace Vice.Core
{
    public class ColourEditor : FrameworkElement, INotifyPropertyChanged
    {
        public static DependencyProperty InputProperty { get; set; }
        static ColourEditor()
        {
            InputProperty = DependencyProperty.Register("Input", typeof(Colour), typeof(ColourEditor), new FrameworkPropertyMetadata(new Colour(), InputPropChanged));
        }

        public Colour Input
        {
            get { return (Colour)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); NPC("Input"); }
        }

        private double m_Red;
        private double m_Green;
        private double m_Blue;
        public double Red { get { return m_Red; } set { if (value != m_Red) { m_Red = value; NPC("Red"); RefreshInput(); } } }
        public double Green { get { return m_Green; } set { if (value != m_Green) { m_Green = value; NPC("Green"); RefreshInput(); } } }
        public double Blue { get { return m_Blue; } set { if (value != m_Blue) { m_Blue = value; NPC("Blue"); RefreshInput(); } } }

        private static void InputPropChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (ColourEditor)d;
            var i = c.Input;
            // The fields are written directly rather than through the setters, so updating the
            // channels here does not call RefreshInput and push Input back again.
            c.m_Red = i.R;
            c.m_Green = i.G;
            c.m_Blue = i.B;
            c.NPC("Red");
            c.NPC("Green");
            c.NPC("Blue");
        }

        private void RefreshInput()
        {
            // A fresh Colour is built from all three current channels, so changing one channel
            // keeps the other two. SetValue then runs InputPropChanged.
            var i = new Colour((float)Red, (float)Green, (float)Blue);
            SetValue(InputProperty, i);
        }

        private void NPC(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
