/*
 * Represents one synthesis job for a timeline view. It holds the start message and the
 * synthesizer, and once the job ends it also holds the job's statistics and messages. It raises
 * property-change notifications so bound views refresh. Status follows the statistics: no stats
 * means the job is active, stats mean it is completed, and success is read from the stats. Times
 * are Environment.TickCount milliseconds measured against a start shared by all jobs, then
 * converted to seconds and scaled for display. Selecting a job pushes it to its synthesizer's
 * scheduler, which owns the single selection.
 */
using Belsarix.Plugin.Interop;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Vice.Core;
using Vice.Core.Common;

namespace Belsarix.Plugin
{
    [PropertyDataTemplate("SynthesisJobDataTemplate")]
    public class SynthesisJob : INotifyPropertyChanged, IHighlightable, ISelectable, IPropertyViewModel, IDisposable
    {
        public MSynthesisStart JobSpec { get { return m_Job; } }

        public MSynthesisStats Statistics
        {
            get
            {
                return m_Stats;
            }
            // Assigning stats moves the job from active to completed. Every property derived from
            // m_Stats is therefore re-announced, including SynthesisTime, which switches from the
            // live tick count to the recorded Duration.
            set
            {
                m_Stats = value;
                NPC("Statistics");
                NPC("IsActive");
                NPC("IsCompleted");
                NPC("IsSuccessful");
                NPC("IsFailed");
                NPC("SynthesisTime");
                NPC("SynthesisTimeDesc");
                NPC("SynthesisDisplay");
            }
        }

        public List<string> Messages
        {
            get { return m_Messages; }
            // Replacing the list re-announces HasMessages; adding items to the existing list
            // raises nothing.
            set
            {
                m_Messages = value;
                NPC("Messages");
                NPC("HasMessages");
            }
        }

        /// <summary>
        /// A null list and an empty list both count as having no messages.
        /// </summary>
        public bool HasMessages { get { if (null == m_Messages) return false; return m_Messages.Count > 0; } }

        public GraphicsSynthesizer Synthesizer { get { return m_Synthesizer; } }

        /// <summary>
        /// The value is static and shared by all jobs. SynthesisScheduler sets it to its own start
        /// tick when it handles its first stats message.
        /// </summary>
        public static int FirstJobStart
        {
            get
            {
                return m_FirstJobStart;
            }
            set
            {
                m_FirstJobStart = value;
            }
        }

        public bool IsActive { get { return null == m_Stats; } }
        public bool IsCompleted { get { return null != m_Stats; } }

        /// <summary>
        /// Start in seconds relative to the shared first start plus this job's offset, both in ms.
        /// For example, a job start of 12500, a first start of 10000 and an offset of 500 give
        /// (12500 - 10500) / 1000 = 2.0.
        /// </summary>
        public double StartTime { get { return (JobSpec.StartTime - (m_FirstJobStart + m_TimelineOffset)) / 1000.0; } }
        public string StartTimeDesc { get { return StartTime.ToString("0.00"); } }

        /// <summary>
        /// While active, elapsed time is measured live from the job's start tick to now. For
        /// example, at now = 15300 with a start of 12500 it gives 2.8 seconds. After completion the
        /// stats Duration is returned as given.
        /// </summary>
        public double SynthesisTime { get { return IsActive ? (Environment.TickCount - JobSpec.StartTime) / 1000.0 : m_Stats.Duration; } }
        public string SynthesisTimeDesc { get { return SynthesisTime.ToString("0.00"); } }

        /// <summary>
        /// Display values are seconds multiplied by the integer timeline scale. With a scale of 10,
        /// a time of 2.8 seconds displays as 28.
        /// </summary>
        public double StartDisplay { get { return StartTime * m_TimelineScale; } }
        public double SynthesisDisplay { get { return SynthesisTime * m_TimelineScale; } }

        public bool IsSuccessful { get { return null != m_Stats && m_Stats.Success; } }
        public bool IsFailed { get { return null != m_Stats && !m_Stats.Success; } }

        /// <summary>
        /// Stays null while the job runs; IsActive, IsCompleted, IsSuccessful and IsFailed all test
        /// it.
        /// </summary>
        private GraphicsSynthesizer m_Synthesizer = null;
        private MSynthesisStart m_Job = null;
        private MSynthesisStats m_Stats = null;
        private List<string> m_Messages = null;
        private static int m_FirstJobStart = 0;
        /// <summary>
        /// Both timeline fields are set by the constructor; the scale can later change through
        /// NotifyScaleChange.
        /// </summary>
        int m_TimelineScale = 0;
        int m_TimelineOffset = 0;

        public SynthesisJob(GraphicsSynthesizer synth, MSynthesisStart start, int timeline_scale, int timeline_offset)
        {
            m_Synthesizer   = synth;
            m_Job           = start;
            m_TimelineScale = timeline_scale;
            m_TimelineOffset = timeline_offset;
        }

        /// <summary>
        /// Only the live-duration properties are re-announced. The caller must call this repeatedly
        /// while the job is active, because nothing else makes bound views re-read SynthesisTime.
        /// </summary>
        public void Update()
        {
            NPC("SynthesisTime");
            NPC("SynthesisTimeDesc");
            NPC("SynthesisDisplay");
        }

        /// <summary>
        /// A scale change affects only the display values; StartTime and SynthesisTime in seconds
        /// are unchanged.
        /// </summary>
        public void NotifyScaleChange(int scale)
        {
            m_TimelineScale = scale;
            NPC("StartDisplay");
            NPC("SynthesisDisplay");
        }

        #region INotifyPropertyChanged Interface

        // Notify Property Changed
        protected void NPC(string name)
        {
            // NPC does nothing when no handler is attached.
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        // INotifyPropertyChanged interface
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region IHighlightable Interface

        private bool m_IsHighlighted = false;

        public bool IsHighlighted
        {
            get
            {
                return m_IsHighlighted;
            }
            set
            {
                // The equality guard raises a notification only on a real change.
                if (value != m_IsHighlighted)
                {
                    m_IsHighlighted = value;
                    NPC("IsHighlighted");
                }
            }
        }

        #endregion

        #region ISelectable Interface

        private bool m_IsSelected = false;

        public bool IsSelected
        {
            get
            {
                return m_IsSelected;
            }
            set
            {
                // The guard also ends the callback loop: SetSelectedJob assigns this job and then
                // sets IsSelected to true, which by then is already true.
                if (value != m_IsSelected)
                {
                    m_IsSelected = value;
                    NPC("IsSelected");

                    // Only selecting is reported to the scheduler. Deselecting a job directly
                    // leaves the scheduler's SelectedJob pointing at it.
                    if (m_IsSelected)
                    {
                        m_Synthesizer.Scheduler.SetSelectedJob(this);
                    }
                }
            }
        }

        #endregion

        #region IPropertyViewModel Interface

        #region INotifyPropertyChanged

        // Handled by the other INotifyPropertyChanged

        #endregion

        #region Properties

        public string Name { get { return "Synthesis Job"; } set { throw new NotImplementedException(); } }
        public string Description { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public Type DataType { get { throw new NotImplementedException(); } }
        public object Value { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public bool IsInherited { get { throw new NotImplementedException(); } }
        public bool IsOverridden { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public bool IsDirty { get { throw new NotImplementedException(); } }
        public bool IsAvailable { get { throw new NotImplementedException(); } }
        public bool IsEditable { get { throw new NotImplementedException(); } }
        public bool IsReadOnly { get { throw new NotImplementedException(); } }
        public bool IsNameEditable { get { throw new NotImplementedException(); } }
        public bool IsDescriptionEditable { get { throw new NotImplementedException(); } }
        public bool IsContainer { get { throw new NotImplementedException(); } }
        public bool IsEnumeration { get { throw new NotImplementedException(); } }
        public bool IsRanged { get { throw new NotImplementedException(); } }
        public bool IsOpen { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public string[] EnumNames { get { throw new NotImplementedException(); } }
        public int EnumIndex { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public bool EnumAsRadioButtons { get { throw new NotImplementedException(); } }
        public bool EnumAsFlags { get { throw new NotImplementedException(); } }
        public List<EnumerationViewModel> Enumerations { get { throw new NotImplementedException(); } }
        public object MinimumValue { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public object MaximumValue { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public object MinimumLimit { get { throw new NotImplementedException(); } }
        public object MaximumLimit { get { throw new NotImplementedException(); } }
        public object LargeStep { get { throw new NotImplementedException(); } }
        public object SmallStep { get { throw new NotImplementedException(); } }
        public object Model { get { throw new NotImplementedException(); } }
        public bool IsWorldSpace { get { throw new NotImplementedException(); } }
        public bool IsFrame { get { throw new NotSupportedException(); } }
        public FrameOrigin FrameOrigin { get { throw new NotSupportedException(); } }

        #endregion

        #region IDisposable Methods

        public void Dispose()
        {
            throw new NotImplementedException();
        }

        #endregion

        #endregion
    }
}
