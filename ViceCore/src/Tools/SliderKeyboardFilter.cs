/*
 * Keyboard filter for a Slider. It runs the shared Enter handling from KeyboardFilterBase on every
 * key. It reports a key as wanted only when the slider is enabled and the key is an arrow, PageUp,
 * PageDown, Home or End.
 */
namespace Vice.Core.Tools
{
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;

    [Tool.Context(Toolbox.ToolboxType.Keyboard)]
    [Tool.Target(typeof(Slider))]
    class SliderKeyboardFilter : KeyboardFilterBase
    {
        public override bool Press(Key key, Point pos)
        {
            CheckEnterPress(key);
            // Enter still goes through the base checks, but it is not in the wanted set here, so
            // the result for it is false.
            return IsKeyWanted(key);
        }

        public override bool Release(Key key, Point pos)
        {
            CheckEnterRelease(key);
            return IsKeyWanted(key);
        }

        public bool IsKeyWanted(Key key)
        {
            return IsValueEditable() && IsTextEntryKey(key);
        }

        private bool IsValueEditable()
        {
            Slider slider = GetTargets<Slider>().First();
            // A disabled slider wants no key at all, not even the navigation keys.
            if (!slider.IsEnabled)
            {
                return false;
            }
            return true;
        }

        private bool IsTextEntryKey(Key key)
        {
            if (key == Key.Up ||
                key == Key.Down ||
                key == Key.Left ||
                key == Key.Right ||
                key == Key.PageUp ||
                key == Key.PageDown ||
                key == Key.Home ||
                key == Key.End)
            {
                return true;
            }
            return false;
        }
    }
}
