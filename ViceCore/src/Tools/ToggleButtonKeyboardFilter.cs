/*
 * Keyboard filter for a ToggleButton. It runs the shared Enter handling from KeyboardFilterBase,
 * and reports Space and Enter as wanted only while the button is enabled.
 */
namespace Vice.Core.Tools
{
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;

    [Tool.Context(Toolbox.ToolboxType.Keyboard)]
    [Tool.Target(typeof(ToggleButton))]
    class ToggleButtonKeyboardFilter : KeyboardFilterBase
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

        public bool IsKeyWanted(Key key)
        {
            // Unlike the slider filter, Enter is wanted here as well as going through the base
            // Enter checks.
            return IsValueEditable() && IsButtonControlKey(key);
        }

        private bool IsValueEditable()
        {
            ToggleButton button = GetTargets<ToggleButton>().First();
            if (!button.IsEnabled)
            {
                return false;
            }
            return true;
        }

        private bool IsButtonControlKey(Key key)
        {
            if (key == Key.Space ||
                key == Key.Enter)
            {
                return true;
            }
            return false;
        }
    }
}
