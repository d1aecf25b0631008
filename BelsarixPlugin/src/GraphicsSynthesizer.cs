/*
 * Tracks synthesis jobs for one synthesizer whose parent is a SynthesisScheduler, turning incoming
 * start, report, stats and analysis messages into job records. A start message creates a job and
 * appends it to Jobs. The newest entry counts as the active job and is updated on each Process
 * tick. Later stats messages are matched by JobID, fill in the results and notify the scheduler.
 * Scheduler TimelineScale changes are pushed to every kept job while the synthesizer is attached.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

using Vice.Core;
using System.IO;

namespace Belsarix.Plugin
{
  public class GraphicsSynthesizer : BondBoundary
  {
    public ObservableCollection<SynthesisJob> Jobs { get; private set; }
    /// <summary>
    /// One-based position among the scheduler's synthesizers; IndexOf gives -1 when this
    /// synthesizer is absent, so the result is then 0.
    /// </summary>
    public int SynthesizerIndex { get { return Scheduler.Synthesizers.IndexOf(this) + 1; } }
    public SynthesisScheduler Scheduler
    {
      // Null when the parent is not a SynthesisScheduler; every member below that dereferences
      // Scheduler relies on that parent.
      get { return Parent as SynthesisScheduler; }
    }

    private SynthesisJob ActiveJob {
      // The most recently added job, whether or not it has completed; null when Jobs is empty.
      get { return Jobs.LastOrDefault(); }
    }

    private SynthesisJob LastCompletedJob
    {
      get { return Jobs.Where(j => j.IsCompleted).LastOrDefault(); }
    }

    public bool IsBusy {
      get {
        var active_job = ActiveJob;
        return (active_job != null) && (!active_job.IsCompleted);
      }
    }

    public GraphicsSynthesizer()
    {
      Jobs = new ObservableCollection<SynthesisJob>();
    }

    public override void Process(uint dt)
    {
      base.Process(dt);
      if (ActiveJob != null)
        ActiveJob.Update();
    }

    protected override void OnAdded()
    {
      base.OnAdded();
      // Subscribed here and unsubscribed in OnRemoving before base runs, so scale updates reach
      // jobs only while attached.
      Scheduler.PropertyChanged += Scheduler_PropertyChanged;
    }

    protected override void OnRemoving()
    {
      Scheduler.PropertyChanged -= Scheduler_PropertyChanged;
      base.OnRemoving();
    }

    private void Scheduler_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "TimelineScale")
      {
        foreach (var job in Jobs)
          job.NotifyScaleChange(Scheduler.TimelineScale);
      }
    }

    public bool HandleSynthesisStart(MSynthesisStart start)
    {
      var job = new SynthesisJob(this, start, Scheduler.TimelineScale, Scheduler.OffsetTime);
      start.Setup(FindAncestor<Library>(), job);
      Jobs.Add(job);
      NPC("ActiveJob");
      // Caps the history at 100 jobs by dropping the oldest: adding a 101st job removes index 0.
      while (Jobs.Count > 100)
        Jobs.RemoveAt(0);
      Scheduler.NotifyJobStarted(job);
      return true;
    }

    public bool HandleSynthesisReport(MSynthesisReport report)
    {
      var job = Jobs.Where(j => j.JobSpec.JobID == report.JobID).FirstOrDefault();
      job.Messages = report.Messages;

      return false;
    }

    public bool HandleSynthesisStats(MSynthesisStats stats)
    {
      var job = Jobs.Where(j => j.JobSpec.JobID == stats.JobID).FirstOrDefault();
      job.Statistics = stats;

      NPC("RecentJob");

      // Cross-reference type IDs ...
      Library lib = FindAncestor<Library>();
      if (lib != null)
      {
        // Stamps each listed type's procedure with this run's duration; IDs with no procedure in
        // the directory are skipped.
        foreach (int type_id in stats.TypeIDs)
        {
          var probe = lib.Directory.FindProcedure(type_id);
          if (probe != null)
            probe.LastSynthesisTime = stats.Duration;
        }
      }

      Scheduler.NotifyJobFinished(job);

      return true;
    }

    public bool HandleNotifySynthesisAnalysis(MNotifySynthesisAnalysis notify)
    {
      foreach (string path in notify.FilePaths)
      {
        GraphVis gv = new GraphVis(path);
        // Each path gets its own viewer, which is shown and then disposed when it signals
        // completion.
        gv.Finished += () =>
        {
          // Finished, show as window and clean up.
          gv.Show();
          gv.Dispose();
          gv = null;
        };
        gv.Start();
      }
      return false;
    }
  }
}
