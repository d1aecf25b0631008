/*
 * Window placement that can be saved between sessions, plus a small enum-to-text mapping element.
 * WindowPersistence's public fields are what XmlSerializer writes. RestoreWindow applies saved
 * bounds and maximised state to a window, then hooks its events so the fields keep tracking it.
 * EnumToStringMapper is a FrameworkElement that sets Output from Input using a Map string of
 * Name=Text pairs. It exposes the static InputProperty that the editing tools look up by
 * reflection.
 */
namespace Vice.Core
{
    using System;
    using System.Windows;
    using System.Xml.Serialization;

    public class WindowPersistence
    {
        public Rect WindowRestoreBounds;
        public bool WindowMaximized;
        [XmlIgnore]
        public Window TargetWindow;

        /**
         * Restore the window size/pos and show maximised state, if appropriate
         */
        public void RestoreWindow(Window window)
        {
            TargetWindow = window;
            // A zero saved width means nothing was stored, as with a new instance. Then the
            // window's own size and state are used and no position is applied.
            bool have_config = (WindowRestoreBounds.Width != 0);
            int w = (int)(have_config ? WindowRestoreBounds.Width : TargetWindow.Width);
            int h = (int)(have_config ? WindowRestoreBounds.Height : TargetWindow.Height);
            // int.MinValue marks that no saved position exists.
            int x = have_config ? (int)WindowRestoreBounds.Left : int.MinValue;
            int y = have_config ? (int)WindowRestoreBounds.Top : int.MinValue;
            bool is_config_pos_valid = (x != int.MinValue);
            bool was_maximised = have_config ? WindowMaximized : TargetWindow.WindowState == WindowState.Maximized;

            // IsValidWindowPos returns only is_config_pos_valid, so without saved settings the
            // size and maximise steps below are skipped too.
            if( IsValidWindowPos( is_config_pos_valid, x, y, w, h, was_maximised ) )
            {
                if (is_config_pos_valid)
                {
                    // The int casts truncate fractional positions and sizes, so 100.7 becomes 100.
                    TargetWindow.Left = x;
                    TargetWindow.Top = y;
                }
                TargetWindow.Width = w;
                TargetWindow.Height = h;
                if (was_maximised)
                {
                    // Maximising waits for Loaded, so the window first takes the restored normal
                    // position and size.
                    TargetWindow.Loaded += (s, e) => { TargetWindow.WindowState = WindowState.Maximized; };
                }
            }

            // Save window state whenever it might change
            TargetWindow.StateChanged += (s, e) => { StoreWindowState(); };
            TargetWindow.LocationChanged += (s, e) => { StoreWindowState(); };
            TargetWindow.SizeChanged += (s, e) => { StoreWindowState(); };
        }

        /**
         * Store various bits of window state that we will preserve between user sessions
         */
        private void StoreWindowState()
        {
            // RestoreBounds is the normal-state rectangle even while the window is maximised, so
            // the saved bounds stay the unmaximised ones.
            WindowRestoreBounds = TargetWindow.RestoreBounds;
            WindowMaximized = TargetWindow.WindowState == WindowState.Maximized;
        }

        /**
         * If this window postion/status isn't valid then use defaults manually.
         */
        private bool IsValidWindowPos(bool is_config_pos_valid, int x, int y, int w, int h, bool was_maximised)
        {
            return is_config_pos_valid;
        }
    }

    /// <summary>
    /// Example: with Map "Red=Stop,Green=Go" and Input Green, Output becomes Go. Either property
    /// changing runs the lookup again.
    /// </summary>
    public class EnumToStringMapper : FrameworkElement
    {
        private Enum m_Input;
        private string m_MapString;
        /// <summary>
        /// A public static field named InputProperty is the member that SliderEditing finds by
        /// reflection to follow this element's input binding.
        /// </summary>
        public static DependencyProperty InputProperty = DependencyProperty.Register(
            "Input",
            typeof(Enum),
            typeof(EnumToStringMapper),
            new PropertyMetadata(InputChanged));

        public Enum Input
        {
            get
            {
                return m_Input;
            }
            set
            {
                // The field is written before SetValue, so the InputChanged callback stores the
                // same value.
                if (value != m_Input)
                {
                    m_Input = value;
                    SetValue(InputProperty, value);
                }
            }
        }

        private string InputName
        {
            get
            {
                // A null input is matched by an empty name.
                if (m_Input == null)
                {
                    return "";
                }
                return m_Input.ToString();
            }
        }
        
        public static DependencyProperty MapProperty = DependencyProperty.Register(
            "Map",
            typeof(string),
            typeof(EnumToStringMapper),
            new PropertyMetadata(MapChanged));

        public string Map
        {
            get
            {
                return m_MapString;
            }
            set
            {
                if (value != m_MapString)
                {
                    m_MapString = value;
                    SetValue(MapProperty, value);
                }
            }
        }

        public static DependencyProperty OutputProperty = DependencyProperty.Register(
            "Output",
            typeof(string),
            typeof(EnumToStringMapper),
            new PropertyMetadata(""));

        public string Output
        {
            get
            {
                return (string)GetValue(OutputProperty);
            }
            set
            {
                SetValue(OutputProperty, value);
            }
        }
        
        private static void MapChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            EnumToStringMapper node = (EnumToStringMapper)d;
            // Changes made through bindings arrive here rather than through the setter, so the
            // field is synced from the new value before refreshing.
            node.m_MapString = (string)e.NewValue;
            node.Refresh();
        }
                
        private static void InputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            EnumToStringMapper node = (EnumToStringMapper)d;
            node.m_Input = (Enum)e.NewValue;
            node.Refresh();
        }

        private void Refresh()
        {
            if (m_MapString != null)
            {
                // Pairs are checked in order, and the first whose name equals the input's text
                // wins. A pair without exactly one '=' is skipped. Names are not trimmed, so "Red
                // = Stop" does not match Red.
                string[] vals = m_MapString.Split(',');
                foreach (string map in vals)
                {
                    string[] bits = map.Split('=');
                    if ((bits.Length == 2) && (bits[0] == InputName))
                    {
                        // With no match, or a null Map, Output keeps its previous value instead of
                        // being reset.
                        Output = bits[1];
                        break;
                    }
                }
            }
        }
    }
}
