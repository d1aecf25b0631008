/*
 * Mirrors a synthesis scheduler on the client side. Small message classes stream geometry counts,
 * running state and reporting switches, and SynthesisScheduler exposes them as notifying
 * properties. Its stats handler updates the counts and, on the first message, fixes the start time
 * it shares with SynthesisJob. Its running-state handler updates IsRunning. Setting IsPaused or
 * either reporting flag sends the matching message. Process keeps the running time current and
 * adds paused time to an offset. The scheduler also collects child synthesizers and holds one
 * selected job, which can follow the latest started or the latest completed job.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using Vice.Core;

namespace Belsarix.Plugin
{
    #region Comms

    /// <summary>
    /// Reads the base fields first, then three Int32 counts in the order request, pending,
    /// synthesising. If the base read fails, the read stops.
    /// </summary>
    class MSchedulerStats : StreamedMessage
    {
        public int GeometryRequestCount;
        public int GeometryPendingCount;
        public int GeometrySynthesisingCount;

        protected override bool Stream(BinaryReader reader)
        {
            if (!base.Stream(reader))
                return false;

            GeometryRequestCount    = reader.ReadInt32();
            GeometryPendingCount    = reader.ReadInt32();
            GeometrySynthesisingCount = reader.ReadInt32();

            return true;
        }
    }


    /// <summary>
    /// Streams a single bool in both directions and does not call the base Stream. The
    /// parameterless constructor leaves IsRunning false until a read fills it in.
    /// </summary>
    class MSchedulerRunning : StreamedMessage
    {
        public bool IsRunning { get; private set; }

        public MSchedulerRunning()
        {
        }

        public MSchedulerRunning(bool is_running)
        {
            IsRunning = is_running;
        }

        protected override bool Stream(BinaryWriter writer)
        {
            writer.Write(IsRunning);
            return true;
        }

        protected override bool Stream(BinaryReader reader)
        {
            IsRunning = reader.ReadBoolean();
            return true;
        }
    }

    /// <summary>
    /// Write-only message carrying a single bool that switches IO reporting.
    /// </summary>
    class MEnableIOReporting : StreamedMessage
    {
        public bool IOReportingEnabled;

        public MEnableIOReporting()
        {
        }

        public MEnableIOReporting(bool enable_io_reporting)
        {
            IOReportingEnabled = enable_io_reporting;
        }

        protected override bool Stream(BinaryWriter writer)
        {
            writer.Write(IOReportingEnabled);
            return true;
        }
    }


    /// <summary>
    /// Write-only message carrying a single bool that switches job reporting.
    /// </summary>
    class MEnableJobReporting : StreamedMessage
    {
        public bool JobReportingEnabled;

        public MEnableJobReporting()
        {
        }

        public MEnableJobReporting(bool enable_job_reporting)
        {
            JobReportingEnabled = enable_job_reporting;
        }

        protected override bool Stream(BinaryWriter writer)
        {
            writer.Write(JobReportingEnabled);
            return true;
        }
    }

    #endregion


    /// <summary>
    /// The scheduler represents a farm of synthesisers that take work packages and turn them into
    /// GPU commands.
    /// </summary>
    public class SynthesisScheduler : Bond
    {
        #region Properties

        /// <summary>
        /// Reflects the running state last reported by a message, which is separate from the state
        /// requested through IsPaused.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                return m_IsActuallyRunning;
            }
            private set
            {
                if (value != m_IsActuallyRunning)
                {
                    m_IsActuallyRunning = value;
                    NPC("IsRunning");
                }
            }
        }

        public bool IsPaused
        {
            get
            {
                return !m_IsRequestedRunning;
            }
            set
            {
                // The guard passes only when the new value differs from the request. For example,
                // setting IsPaused to true while the request is running sets the request to false
                // and sends MSchedulerRunning(false); setting the same value again sends nothing.
                // IsRunning does not change here.
                if (value == m_IsRequestedRunning)
                {
                    m_IsRequestedRunning = !value;
                    NPC("IsPaused");
                    Send(new MSchedulerRunning(m_IsRequestedRunning));
                }
            }
        }

        /// <summary>
        /// False when there are no synthesizers. Synthesizers exists only after OnAdded has run.
        /// </summary>
        public bool IsSynthesiserAvailable { get { return Synthesizers.Any((s) => { return !s.IsBusy; }); } }

        public int GeometryRequestCount { get; private set; }
        public int GeometryPendingCount { get; private set; }
        public int GeometrySynthesisingCount { get; private set; }
        /// <summary>
        /// Counts only pending and in-progress geometry; the request count does not make the
        /// scheduler busy.
        /// </summary>
        public bool IsBusy { get { return GeometryPendingCount > 0 || GeometrySynthesisingCount > 0; } }

        /// <summary>
        /// m_StartTime stays 0 until the first stats message is handled.
        /// </summary>
        public bool IsStarted { get { return m_StartTime != 0; } }

        public ObservableCollection<GraphicsSynthesizer> Synthesizers { get; private set; }

        public int TimelineScale { get { return m_TimelineScale; } set { if (value != m_TimelineScale) { m_TimelineScale = value; NPC("TimelineScale"); NPC("RunningTime"); } } }
        /// <summary>
        /// Elapsed ms since the start, minus time spent paused, converted to seconds and multiplied
        /// by the scale. For example, a scale of 10, a start of 1000, a pause offset of 2000 and
        /// now = 8000 give 10 × 5000 / 1000 = 50.
        /// </summary>
        public double RunningTime { get { return (double)m_TimelineScale * (double)(Environment.TickCount - (m_StartTime + m_PauseOffset)) / 1000.0; } }
        public int OffsetTime { get { return m_PauseOffset; } }

        public SynthesisJob SelectedJob { get; private set; }

        public bool IsTrackingLatestStarted
        {
            get
            {
                return m_IsTrackingLatestStarted;
            }
            set
            {
                if (value != m_IsTrackingLatestStarted)
                {
                    m_IsTrackingLatestStarted = value;
                    NPC("IsTrackingLatestStarted");

                    // Turning tracking on selects the latest started job at once and switches off
                    // completed-job tracking, since only one mode can follow at a time. Turning it
                    // off leaves the current selection in place.
                    if (value)
                    {
                        SetSelectedJob(m_LatestStartedJob);

                        m_IsTrackingLatestComplete = false;
                        NPC("IsTrackingLatestComplete");
                    }
                }
            }
        }

        public bool IsTrackingLatestComplete
        {
            get
            {
                return m_IsTrackingLatestComplete;
            }
            set
            {
                if (value != m_IsTrackingLatestComplete)
                {
                    m_IsTrackingLatestComplete = value;
                    NPC("IsTrackingLatestComplete");

                    // This mirrors the started-job tracking: it selects the latest completed job
                    // and clears the other mode.
                    if (value)
                    {
                        SetSelectedJob(m_LatestCompletedJob);

                        m_IsTrackingLatestStarted = false;
                        NPC("IsTrackingLatestStarted");
                    }
                }
            }
        }

        public bool IsIOReportingEnabled
        {
            get
            {
                return m_IsIOReportingEnabled;
            }
            set
            {
                if (value != m_IsIOReportingEnabled)
                {
                    m_IsIOReportingEnabled = value;
                    NPC("IsIOReportingEnabled");
                    // Sent only when the flag actually changes.
                    Send(new MEnableIOReporting(value));
                }
            }
        }

        public bool IsJobReportingEnabled
        {
            get
            {
                return m_IsJobReportingEnabled;
            }
            set
            {
                if (value != m_IsJobReportingEnabled)
                {
                    m_IsJobReportingEnabled = value;
                    NPC("IsJobReportingEnabled");
                    Send(new MEnableJobReporting(value));
                }
            }
        }

        #endregion

        /// <summary>
        /// The collection is created here before the base call; before OnAdded, Synthesizers is
        /// null.
        /// </summary>
        protected override void OnAdded()
        {
            Synthesizers = new ObservableCollection<GraphicsSynthesizer>();

            base.OnAdded();
        }

        public override void Process(uint dt)
        {
            base.Process(dt);

            int now = Environment.TickCount;

            if (IsStarted)
            {
                // While running, only RunningTime is re-announced, so bound views advance.
                if (m_IsActuallyRunning)
                {
                    NPC("RunningTime");
                }
                else
                {
                    // While paused, the ticks since the previous Process call are added to the
                    // pause offset so RunningTime stays frozen. For example, a pause from 5000 to
                    // 7000 adds 2000.
                    m_PauseOffset += now - m_PrevTickCount;
                }
            }

            // The previous tick is updated on every call, started or not, so each pause measures
            // only the gap since the last call.
            m_PrevTickCount = now;
        }

        /// <summary>
        /// Synthesizers mirrors only the GraphicsSynthesizer children; other children are ignored
        /// here.
        /// </summary>
        protected override void OnAddedChild(Bond child, int index)
        {
            base.OnAddedChild(child, index);

            if (child is GraphicsSynthesizer)
            {
                Synthesizers.Add((GraphicsSynthesizer)child);
            }
        }

        protected override void OnRemovingChild(Bond child, int index)
        {
            base.OnRemovingChild(child, index);

            if (child is GraphicsSynthesizer)
            {
                Synthesizers.Remove((GraphicsSynthesizer)child);
            }
        }

        /// <summary>
        /// Switches the single selection by clearing the old job's flag and setting the new one's.
        /// Passing null clears the selection, and passing the current job does nothing.
        /// </summary>
        internal void SetSelectedJob(SynthesisJob selected_job)
        {
            if (selected_job != SelectedJob)
            {
                if (SelectedJob != null)
                    SelectedJob.IsSelected = false;

                // SelectedJob must be assigned before the new job's IsSelected is set. That setter
                // calls back into this method with the same job, and the equality check then
                // returns without doing anything.
                SelectedJob = selected_job;

                if (SelectedJob != null)
                    SelectedJob.IsSelected = true;

                NPC("SelectedJob");
            }
        }

        /// <summary>
        /// The job is always recorded as the latest started, but it is selected only in
        /// started-tracking mode.
        /// </summary>
        internal void NotifyJobStarted(SynthesisJob job)
        {
            m_LatestStartedJob = job;

            if (IsTrackingLatestStarted)
            {
                SetSelectedJob(job);
            }
        }

        /// <summary>
        /// The job is always recorded as the latest completed, but it is selected only in
        /// completed-tracking mode.
        /// </summary>
        internal void NotifyJobFinished(SynthesisJob job)
        {
            m_LatestCompletedJob = job;

            if (IsTrackingLatestComplete)
            {
                SetSelectedJob(job);
            }
        }

        private bool HandleSchedulerStats(MSchedulerStats stats)
        {
            // The first stats message fixes the start tick for this scheduler and the shared first
            // start used by every SynthesisJob.
            if (m_StartTime == 0)
            {
                m_StartTime = Environment.TickCount;

                SynthesisJob.FirstJobStart = m_StartTime;

                NPC("IsStarted");
                NPC("RunningTime");
            }

            // IsBusy is captured before the counts change so that a notification is raised only on
            // a busy/idle transition.
            bool was_busy = IsBusy;

            if (GeometryRequestCount != stats.GeometryRequestCount)
            {
                GeometryRequestCount = stats.GeometryRequestCount;
                NPC("GeometryRequestCount");
            }

            if (GeometryPendingCount != stats.GeometryPendingCount)
            {
                GeometryPendingCount = stats.GeometryPendingCount;
                NPC("GeometryPendingCount");
            }

            if (GeometrySynthesisingCount != stats.GeometrySynthesisingCount)
            {
                GeometrySynthesisingCount = stats.GeometrySynthesisingCount;
                NPC("GeometrySynthesisingCount");
            }

            if (IsBusy != was_busy)
            {
                NPC("IsBusy");
            }

            return false;
        }

        private bool HandleSchedulerRunning(MSchedulerRunning run_state)
        {
            // The reported state drives IsRunning, and therefore whether Process advances
            // RunningTime or grows the pause offset.
            IsRunning = run_state.IsRunning;
            NPC("RunningTime");

            return false;
        }

        private int m_StartTime = 0;
        /// <summary>
        /// Accumulated paused time in milliseconds, subtracted in RunningTime.
        /// </summary>
        private int m_PauseOffset = 0;
        private int m_PrevTickCount = 0;

        private bool m_IsTrackingLatestStarted = false;
        private SynthesisJob m_LatestStartedJob = null;
        private SynthesisJob m_LatestCompletedJob = null;

        private bool m_IsIOReportingEnabled = false;
        private bool m_IsJobReportingEnabled = false;

        /// <summary>
        /// The timeline scale defaults to 10 display units per second.
        /// </summary>
        private int m_TimelineScale = 10;

        /// <summary>
        /// The reported state and the requested state both start as running.
        /// </summary>
        private bool m_IsActuallyRunning = true;
        private bool m_IsRequestedRunning = true;

        /// <summary>
        /// Completed-job tracking is on by default, so the selection follows finished jobs until
        /// changed.
        /// </summary>
        private bool m_IsTrackingLatestComplete = true;
    }
}
