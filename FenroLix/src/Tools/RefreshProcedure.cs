/*
 * In the viewing toolbox, F5, F7 or a Trigger call rebuilds the live procedures through
 * MainWindow.RefreshLiveProcedures.
 */
using System.Windows.Input;
using Vice.Core;
using Vice.Core.Tools;

using Belsarix.Plugin;

namespace FenroLix.Tools
{
    [Context(Toolbox.ToolboxType.Viewing)]
    class RefreshProcedure
        : Augmenter
    {
        public override bool Press(Key key, System.Windows.Point pos)
        {
            if (key == Key.F7 || key == Key.F5)
            {
                // The press is consumed but does nothing. The rebuild runs on release, so holding
                // the key does not trigger it again.
                return true;
            }
            return base.Press(key, pos);
        }

        public override bool Release(Key key, System.Windows.Point pos)
        {
            if (key == Key.F7 || key == Key.F5)
            {
                Rebuild();
                return true;
            }
            return base.Release(key, pos);
        }

        public override void Trigger(object data)
        {
            Rebuild();
        }

        private void Rebuild()
        {
            MainWindow ed = (MainWindow)Global.ViewRoot;
            ed.RefreshLiveProcedures();
        }
    }
}
