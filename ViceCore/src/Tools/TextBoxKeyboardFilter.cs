/*
 * Keyboard filter for a TextBox. It runs the shared Enter handling from KeyboardFilterBase. It
 * reports a key as wanted only when the box is enabled, not read-only and the key is a text-entry
 * or editing key. Key events are not flagged as handled, so the box's own WPF handlers still see
 * them.
 */
namespace Vice.Core.Tools
{
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    [Tool.Context(Toolbox.ToolboxType.Keyboard)]
    [Tool.Target(typeof(TextBox))]
    class TextBoxKeyboardFilter : KeyboardFilterBase
    {
        public override bool Press(Key key, Point pos)
        {
            CheckEnterPress(key);
            return IsKeyWanted(key);
        }

        public override bool Release(Key key, Point pos)
        {
            CheckEnterRelease(key);
            return IsKeyWanted(key);
        }

        // Let WPF event handlers still see the key events.
        public override bool FlagKeyEventAsHandled
        {
            get
            {
                return false;
            }
        }

        public bool IsKeyWanted(Key key)
        {
            return IsValueEditable() && IsTextEntryKey(key);
        }

        private bool IsValueEditable()
        {
            TextBox box = GetTargets<TextBox>().First();
            // A disabled or read-only box wants no key, so typing keys are not claimed for it.
            if (!box.IsEnabled || box.IsReadOnly)
            {
                return false;
            }
            return true;
        }

        private bool IsTextEntryKey(Key key)
        {
            if (key == Key.Tab ||
                key == Key.Back ||
                key == Key.Up ||
                key == Key.Down ||
                key == Key.Left ||
                key == Key.Right ||
                key == Key.PageUp ||
                key == Key.PageDown ||
                key == Key.Home ||
                key == Key.End ||
                key == Key.Insert ||
                key == Key.Delete)
            {
                return true;
            }
            // Ctrl with C, V, X or Insert, and Shift with Insert or Delete, are accepted before
            // the modifier check below rejects other chords.
            if (IsControl && 
                (key == Key.C || key == Key.V || key == Key.X || key == Key.Insert))
            {
                return true;
            }
            if (IsShift)
            {
                if (key == Key.Insert || key == Key.Delete)
                {
                    return true;
                }
            }

            // Any other key with Alt or Control held is not wanted: A alone returns true, but
            // Ctrl+A returns false.
            if (IsAlt || IsControl)
            {
                return false;
            }

            // Letters, digits, space, Enter, numeric keypad keys and operators, and the common
            // punctuation keys. The Oem range covers the Key enum members from OemSemicolon
            // through OemQuestion.
            if ((key >= Key.A && key <= Key.Z) ||
                (key >= Key.D0 && key <= Key.D9) ||
                key == Key.Space ||
                key == Key.Enter ||
                (key >= Key.NumPad0 && key <= Key.NumPad9) ||
                key == Key.Multiply ||
                key == Key.Divide ||
                key == Key.Subtract ||
                key == Key.Add ||
                (key >= Key.OemSemicolon && key <= Key.OemQuestion) ||
                key == Key.OemTilde ||
                key == Key.OemOpenBrackets ||
                key == Key.OemPipe ||
                key == Key.OemCloseBrackets ||
                key == Key.OemQuotes ||
                key == Key.OemBackslash)
            {
                return true;
            }
            return false;
        }
    }
}
