/*
 * Declares interfaces that hand a tool its target sink, source or procedure, and the index of a
 * new procedure's output or input; only the procedure target is readable.
 */
using Belsarix.Plugin;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Xml.Serialization;

namespace FenroLix.Tools
{
    interface ISinkMonitor
    {
        SinkViewModel TargetSink { set; }
        int NewProcedureOutputIndex { set; }
    }
    interface ISourceMonitor
    {
        SourceViewModel TargetSource { set; }
        int NewProcedureInputIndex { set; }
    }
    interface IProcedureMonitor
    {
        ProcedureProbe TargetProcedure { get; set; }
    }
}
