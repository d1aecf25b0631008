/*
 * While a drag hovers over a source, passes it as TargetSource to every ISourceMonitor tool, and
 * sets it back to null when the hover ends.
 */
using Belsarix.Plugin;
using Commands2;
using Vice.Core.Tools;
using System.Linq;

namespace FenroLix.Tools
{
	/// <summary>
	/// Notifies any ISourceMonitor tools while the mouse drags over a source.
	/// </summary>
	[Tool.Target(typeof(SourceViewModel))]
	[Tool.Context(Toolbox.ToolboxType.DragAndDrop)]
	class DraggingOverSource : Augmenter
	{
		SourceViewModel Source
		{
			get { return GetTargets<SourceViewModel>().First(); }
		}

		public override void Activate()
		{
			foreach (ISourceMonitor tool in FindTools<ISourceMonitor>())
			{
				tool.TargetSource = Source;
			}
		}

		public override void Deactivate()
		{
			foreach (ISourceMonitor tool in FindTools<ISourceMonitor>())
			{
				tool.TargetSource = null;
			}
		}
	}

}
