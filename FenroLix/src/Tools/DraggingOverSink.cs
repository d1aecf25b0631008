using Belsarix.Plugin;
using Commands2;
using Vice.Core.Tools;
using System.Linq;

namespace FenroLix.Tools
{
	/// <summary>
	/// Notifies any ISinkMonitor tools while the mouse drags over a sink.
	/// </summary>
	[Tool.Target(typeof(SinkViewModel))]
	[Tool.Context(Toolbox.ToolboxType.DragAndDrop)]
	class DraggingOverSink : Augmenter
	{
		/// <summary>
		/// First() throws if no sink is targeted.
		/// </summary>
		SinkViewModel Sink
		{
			get { return GetTargets<SinkViewModel>().First(); }
		}

		/// <summary>
		/// Each ISinkMonitor is told which sink is under the cursor and loses it again on
		/// Deactivate.
		/// </summary>
		public override void Activate()
		{
			foreach (ISinkMonitor tool in FindTools<ISinkMonitor>())
			{
				tool.TargetSink = Sink;
			}
		}

		public override void Deactivate()
		{
			foreach (ISinkMonitor tool in FindTools<ISinkMonitor>())
			{
				tool.TargetSink = null;
			}
		}
	}

}
