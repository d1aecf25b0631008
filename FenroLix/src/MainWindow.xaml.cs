using Belsarix.Analytics;
using Belsarix.Plugin;
using Belsarix.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;
using System.Windows.Interop;
using Vice.Core;
using FenroLix;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Collections.Specialized;
using Vice.Core.Tools;

namespace FenroLix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged, IRemoteEditor
    {
        /// <summary>
        /// m_Library is assigned in the LibraryReady callback, so this reads null until the engine
        /// reports its library; Update, UpdateLoading and the selection properties test it before
        /// use.
        /// </summary>
        public Library Library
        {
            get
            {
                return m_Library;
            }
        }
        public BelsarixRoot Belsarix
        {
            get
            {
                return m_Belsarix;
            }
        }

        #region Editor Configuration

        /// <summary>
        /// Fetched from WatermarkLoader on every read; nothing is cached here, so a binding that
        /// rereads it gets whatever the loader returns at that moment.
        /// </summary>
        public ImageSource Logo
        {
            get
            {
                return WatermarkLoader.GetWatermarkImage();
            }
        }

        public Size LogoSize
        {
            get
            {
                return WatermarkLoader.GetWatermarkSize();
            }
        }

        /// <summary>
        /// Maps the build's client string to a display label. The stock 'Belsarix' client yields
        /// 'Demo' in the Demo phase and an empty string in any other phase; any other client name
        /// is returned unchanged whatever the phase.
        /// </summary>
        public string Client
        {
            get
            {
                if (BelsarixVersion.Client == "Belsarix")
                {
                    if (BelsarixVersion.Phase == "Demo")
                    {
                        return "Demo";
                    }
                    else
                    {
                        return "";
                    }
                }
                else
                {
                    return BelsarixVersion.Client;
                }
            }
        }

        /// <summary>
        /// Raises notices for both this property and IsBasicUI, because IsBasicUI is its negation
        /// and has no setter of its own; without the second notice, bindings on the basic flag
        /// would go stale.
        /// </summary>
        public bool IsAdvancedUI
        {
            get
            {
                return m_IsAdvancedUI;
            }
            set
            {
                if (value != m_IsAdvancedUI)
                {
                    m_IsAdvancedUI = value;
                    NPC("IsAdvancedUI");
                    NPC("IsBasicUI");
                }
            }
        }

        public bool IsBasicUI
        {
            get
            {
                return !IsAdvancedUI;
            }
        }

        /// <summary>
        /// While true, OnClosing hides the window instead of closing it, SetCameraMode and
        /// ShowProcedures return at once, diagnostic highlights are ignored and RendererReady
        /// builds no main layer or physics control. ForceClose clears it so a close can go through.
        /// </summary>
        public bool IsSidekick
        {
            get
            {
                return m_IsSidekick;
            }
            set
            {
                if (value != m_IsSidekick)
                {
                    m_IsSidekick = value;
                    NPC("IsSidekick");
                    NPC("IsStandalone");
                }
            }
        }

        public bool IsStandalone
        {
            get
            {
                return !IsSidekick;
            }
        }

        /// <summary>
        /// Starts true and is cleared once by UpdateLoading when the library and all its procedures
        /// are loaded; Update calls UpdateLoading only while this is still true, so the finishing
        /// work runs a single time.
        /// </summary>
        bool m_IsLoading = true;
        public BondViewModel BelsarixHierarchyViewModel
        {
            get;
            private set;
        }

        public bool IsLoading
        {
            get
            {
                return m_IsLoading;
            }
        }

        /// <summary>
        /// Status text for the loading overlay; set to null once loading has nothing more to
        /// report.
        /// </summary>
        public string LoadingDesc
        {
            get;
            private set;
        }

        /// <summary>
        /// Polled from Update each tick while loading and picks one of three states: no library or
        /// directory yet, procedures still being instrumented, or done. Only the done branch hands
        /// the directory to both browser lists, records startup time to analytics and clears
        /// IsLoading.
        /// </summary>
        void UpdateLoading()
        {
            bool have_library = Library != null && Library.Directory != null;
            
            bool loaded_procedures = false;
            string procs_desc = null;
            if (have_library && Library.Directory.LibraryStats != null)
            {
                var val_stats = Library.Directory.LibraryStats;
                var loaded_stats = Library.Directory.LoadedStats;
                int proc_count = val_stats.ProcedureCount;
                int proc_loaded = loaded_stats.ProcedureCount;
                // Truncated integer percentage of loaded procedures: 37 loaded of 120 gives 3700 /
                // 120 = 30.83, shown as 'Instrumenting procedures (30%)'.
                int percentage_proc_loaded = (int)((100.0f * proc_loaded) / proc_count);

                loaded_procedures = proc_loaded == proc_count;
                procs_desc = String.Format("Instrumenting procedures ({0}%)", percentage_proc_loaded);
            }
            else
            {
                // Without directory stats there is nothing to count, so procedures are treated as
                // loaded and only have_library decides the state below.
                loaded_procedures = true;
            }
            
            bool loading_complete = true;
            string desc = null;
            if (!have_library)
            {
                desc = "Populating procedure library";
            }
            else if (!loaded_procedures)
            {
                desc = procs_desc;
            }
            else
            {
                // Setting loading_complete to false in this branch is what lets the block at the
                // end clear m_IsLoading; the other two branches leave it true so the overlay stays
                // up with their description.
                loading_complete = false;
                ProcedureList.SetSource(Library.Directory);
                OperatorList.SetSource(Library.Directory);

                // Elapsed time from the constructor's start to the first tick that finds
                // everything loaded, sent to analytics in whole milliseconds.
                TimeSpan startup_duration = DateTime.Now - m_StartTimer;
                m_Analytics?.Timing("Application", "Startup", (int)startup_duration.TotalMilliseconds);
            }

            // Notifies only on a real change so bindings are not refreshed on every tick of the
            // loading poll.
            if (desc != LoadingDesc)
            {
                LoadingDesc = desc;
                NPC("LoadingDesc");
            }

            if (!loading_complete)
            {
                m_IsLoading = false;
                NPC("IsLoading");
            }
        }

        public OperatorCollection ProcedureList
        {
            get;
            private set;
        }

        public OperatorCollection OperatorList
        {
            get;
            private set;
        }

        /// <summary>
        /// Typed as object so bindings can assign any item; values that are neither null nor a
        /// ProcedureProbe are ignored without notice. A change disposes every view targeting the
        /// old procedure, points the editor at the new one, ensures it is instrumented, builds
        /// fresh view contexts for the editor and development panel, routes the property editor to
        /// its selection, logs an Edit event and opens or selects its tab.
        /// </summary>
        public object SelectedProcedureObject
        {
            get
            {
                return m_SelectedProcedure;
            }
            set
            {
                if (value != m_SelectedProcedure)
                {
                    if (value == null || value is ProcedureProbe)
                    {
                        if (m_SelectedProcedure != null)
                        {
                            // Materialised with ToArray so the loop disposes from a fixed snapshot
                            // rather than enumerating the live Views collection while views are
                            // disposed.
                            var to_close = View.Global.Views.Where(v => v.Targets.Contains(m_SelectedProcedure)).ToArray();
                            foreach (var view in to_close)
                            {
                                view.Dispose();
                            }
                        }

                        m_SelectedProcedure = (ProcedureProbe)value;

                        m_ProcedureEditor.Procedure = m_SelectedProcedure;
                        if (m_SelectedProcedure != null)
                        {
                            m_SelectedProcedure.Ensure(ProcedureIs.Instrumented);
                            if (m_SelectedProcedure != null)
                            {
                                new ViewContext(m_ProcedureEditor, m_SelectedProcedure.Selection, new ProcedureProbe[] { m_SelectedProcedure });
                                new ViewContext(m_DevelopmentPanel, new MarshallingCollection(), new MainWindow[] { this });
                                SwitchSelectionSet(m_SelectedProcedure, m_SelectedProcedure.Selection);

                                string proj_name = m_ProjectName;
                                // Analytics key is the project name, a backslash, then the
                                // procedure's full name, e.g. project 'P' and procedure name 'N'
                                // give 'P\N'.
                                string proc_name = proj_name + "\\" + m_SelectedProcedure.FullName;
                                m_Analytics?.Open(proc_name, "Edit");
                            }
                        }

                        // Called even for null, where ActivateProcedure does nothing; the notices
                        // come last so listeners see editor, views and tabs already updated.
                        ActivateProcedure(m_SelectedProcedure);

                        NPC("SelectedProcedureObject");
                        NPC("SelectedProcedure");
                    }
                }
            }
        }

        /// <summary>
        /// Finds the tab entry whose procedure is the current selection by reference; null when
        /// nothing is selected or no tab holds it.
        /// </summary>
        public ActiveProcedure SelectedActiveProcedure
        {
            get
            {
                return m_ActiveProcedures.Where(ap => ap.Procedure == this.SelectedProcedureObject).FirstOrDefault();
            }
        }

        /// <summary>
        /// Finds or creates the tab for proc, hooking its PropertyChanged only when the entry is
        /// new so the handler is never attached twice, then marks it selected. If the entry reports
        /// that IsSelected change, ActiveProcedurePropertyChanged deselects the other tabs; its
        /// reassignment of SelectedProcedureObject is a no-op when proc is already selected.
        /// RefreshActiveProcedures then relinks neighbours.
        /// </summary>
        void ActivateProcedure(ProcedureProbe proc)
        {
            if (proc != null)
            {
                ActiveProcedure ap = m_ActiveProcedures.Where(p => p.Procedure == proc).FirstOrDefault();
                if (ap == null)
                {
                    ap = new ActiveProcedure(proc);
                    m_ActiveProcedures.Add(ap);
                    ap.PropertyChanged += ActiveProcedurePropertyChanged;
                }

                ap.IsSelected = true;

                RefreshActiveProcedures();
            }
        }

        /// <summary>
        /// Removes proc's tab and, when that tab was the selected one, selects a neighbour. Both
        /// indices come from one pass before removal, and new_id is the selected index minus one,
        /// floored at 0. Example: tabs [A,B,C] with B selected and B closed give sel_id = proc_id =
        /// 1 and new_id = 0, so A becomes selected; closing selected A gives new_id 0, which after
        /// removal is the former B.
        /// </summary>
        void DeactivateProcedure(ProcedureProbe proc)
        {
            if (proc != null)
            {
                int sel_id = -1;
                int proc_id = -1;
                for (int i = 0; i < m_ActiveProcedures.Count; ++i)
                {
                    if (m_ActiveProcedures[i].IsSelected)
                    {
                        sel_id = i;
                    }
                    if (m_ActiveProcedures[i].Procedure == proc)
                    {
                        proc_id = i;
                    }
                }

                int new_id = System.Math.Max(0, sel_id - 1);

                ActiveProcedure ap = m_ActiveProcedures[proc_id];
                m_ActiveProcedures.Remove(ap);
                // Detached so later changes on the removed entry no longer reach this window or
                // try to reselect its procedure.
                ap.PropertyChanged -= ActiveProcedurePropertyChanged;

                // Closing a tab other than the selected one leaves the current selection
                // untouched.
                if (proc_id == sel_id)
                {
                    if (m_ActiveProcedures.Count > 0)
                    {
                        SelectedProcedureObject = m_ActiveProcedures[new_id].Procedure;
                    }
                    else
                    {
                        SelectedProcedureObject = null;
                    }
                }
            }
        }

        /// <summary>
        /// Gives each tab its previous and next entries, null at either end; with three tabs, index
        /// 0 gets (null, tab 1) and index 2 gets (tab 1, null). SelectedActiveProcedure is derived,
        /// so it is re-announced afterwards.
        /// </summary>
        void RefreshActiveProcedures()
        {
            for (int p = 0; p < ActiveProcedures.Count; ++p)
            {
                ActiveProcedure prev = p > 0 ? ActiveProcedures[p - 1] : null;
                ActiveProcedure next = p < ActiveProcedures.Count - 1 ? ActiveProcedures[p + 1] : null;
                ActiveProcedures[p].SetAdjacent(prev, next);
            }

            NPC("SelectedActiveProcedure");
        }

        /// <summary>
        /// Shared handler for every tab entry. A tab becoming selected makes its procedure the
        /// edited one and clears IsSelected on the others, keeping at most one selected; IsClosing
        /// removes the tab; IsLive makes that procedure the only live one without touching the
        /// filter text.
        /// </summary>
        void ActiveProcedurePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ActiveProcedure ap = (ActiveProcedure)sender;
            // Only the change to true is acted on, so the false notices caused by the deselect
            // loop below fall through every branch instead of recursing.
            if (e.PropertyName == "IsSelected" && ap.IsSelected == true)
            {
                SelectedProcedureObject = ap.Procedure;

                foreach (ActiveProcedure other_ap in ActiveProcedures)
                {
                    if (other_ap != ap)
                    {
                        if (other_ap.IsSelected)
                        {
                            other_ap.IsSelected = false;
                        }
                    }
                }
            }
            else if (e.PropertyName == "IsClosing")
            {
                DeactivateProcedure(ap.Procedure);
            }
            else if (e.PropertyName == "IsLive")
            {
                SetLiveProcedures(new ProcedureProbe[] { ap.Procedure }, false);
            }
        }

        /// <summary>
        /// Wrapper given to the property editor UI as its data context; SwitchSelectionSet swaps
        /// its source and Update refreshes it each tick.
        /// </summary>
        private CollectionViewModel m_PropertyCollection = new CollectionViewModel();

        /// <summary>
        /// Points the property editor at a new selection set. Keyboard focus is cleared first, the
        /// collection source is swapped, and the previous property view context is disposed before
        /// the new one is built for view_context, so no more than one such context exists.
        /// </summary>
        public void SwitchSelectionSet(object view_context, MarshallingCollection selection_set)
        {
            Tool.Global.ClearKeyboardFocus();

            m_PropertyCollection.Source = selection_set;

            if (m_PropertyViewContext != null)
            {
                m_PropertyViewContext.Dispose();
                m_PropertyViewContext = null;
            }

            m_PropertyViewContext = new ViewContext(m_PropertyEditor, selection_set, new object[] { view_context });
        }

        /// <summary>
        /// Selection shared by the operator and procedure browsers, created in the constructor;
        /// each change only raises m_GlobalSelectionChanged, and Update turns that into the
        /// Is...Selected notices once per tick however many edits happened.
        /// </summary>
        public MarshallingCollection GlobalSelectionSet { get; private set; }

        public ProcedureProbe SelectedProcedure
        {
            get
            {
                return m_SelectedProcedure;
            }
        }

        public ObservableCollection<ActiveProcedure> ActiveProcedures
        {
            get
            {
                return m_ActiveProcedures;
            }
        }

        /// <summary>
        /// SetLiveProcedures replaces this list with a new instance rather than editing it, so a
        /// reference taken earlier keeps holding the previous set.
        /// </summary>
        public List<ProcedureProbe> LiveProcedures
        {
            get
            {
                return m_LiveProcedures;
            }
        }

        /// <summary>
        /// The first live procedure stands in for the whole set when storing or resetting the
        /// camera, pacing synthesis and logging analytics; null when the set is empty.
        /// </summary>
        public ProcedureProbe LiveProcedure
        {
            get
            {
                if (m_LiveProcedures.Count > 0)
                {
                    return m_LiveProcedures[0];
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Writing new text rebuilds the live set from it through ApplyLiveProcedureFilter, which
        /// may ask the user to confirm a match of more than ten procedures.
        /// </summary>
        public string LiveProcedureFilter
        {
            get
            {
                return m_LiveProcedureFilter;
            }
            set
            {
                if (value != m_LiveProcedureFilter)
                {
                    m_LiveProcedureFilter = value;
                    NPC("LiveProcedureFilter");

                    ApplyLiveProcedureFilter();
                }
            }
        }

        /// <summary>
        /// Full names of the live set, one per line, in live-set order; empty string when nothing
        /// is live.
        /// </summary>
        public string LiveProcedureMatchList
        {
            get
            {
                return String.Join("\n", LiveProcedures.Select(p => p.FullName));
            }
        }

        public int LiveProcedureMatchCount
        {
            get
            {
                return LiveProcedures.Count;
            }
        }

        /// <summary>
        /// Writing a new path replaces the file system watcher at once; the value is saved on close
        /// and read back in LibraryReady.
        /// </summary>
        public string WatchDirectory
        {
            get
            {
                return m_WatchDirectory;
            }
            set
            {
                if (value != m_WatchDirectory)
                {
                    m_WatchDirectory = value;
                    NPC("WatchDirectory");

                    ApplyWatchDirectory();
                }
            }
        }

        /// <summary>
        /// Button-style binding: it reads as false at all times, writing true triggers Save and
        /// writing false does nothing.
        /// </summary>
        public bool SaveProceduresButton
        {
            get
            {
                return false;
            }
            set
            {
                if (value)
                {
                    // Save all procedures.

                    Save();
                }
            }
        }

        /// <summary>
        /// Driven by UpdateSaveStateTracking, which also tells the plugin root when this flag
        /// flips.
        /// </summary>
        public bool IsUnsavedChanges
        {
            get
            {
                return m_AnyUnsavedProcedures;
            }
            set
            {
                if (value != m_AnyUnsavedProcedures)
                {
                    m_AnyUnsavedProcedures = value;
                    NPC("IsUnsavedChanges");
                }
            }
        }

        /// <summary>
        /// Writing true makes the first ProcedureProbe in the global selection the edited one; with
        /// none in the selection, FirstOrDefault gives null and the edited procedure is cleared.
        /// </summary>
        public bool EditSelectedProcedureButton
        {
            get
            {
                return false;
            }
            set
            {
                if (value)
                {
                    // Edit the first selected procedure.

                    var proc = GlobalSelectionSet.GetObjects<ProcedureProbe>().FirstOrDefault();
                    SelectedProcedureObject = proc;
                }
            }
        }

        /// <summary>
        /// Writing true makes the first selected procedure the only live one and sets the filter
        /// text to its name; with none selected, the null is dropped and the live set becomes empty
        /// with an empty filter.
        /// </summary>
        public bool ViewSelectedProcedureButton
        {
            get
            {
                return false;
            }
            set
            {
                if (value)
                {
                    // View the first selected procedure.

                    var proc = GlobalSelectionSet.GetObjects<ProcedureProbe>().FirstOrDefault();
                    SetLiveProcedures(new ProcedureProbe[] { proc }, true);
                }
            }
        }

        /// <summary>
        /// Moves the highlight handler from the previous analysis to the new one, so only the
        /// current analysis can drive viewport highlighting.
        /// </summary>
        public EntityAnalysis UniverseAnalysis
        {
            get
            {
                return m_UniverseAnalysis;
            }
            set
            {
                if (value != m_UniverseAnalysis)
                {
                    if (m_UniverseAnalysis != null)
                    {
                        m_UniverseAnalysis.DiagnosticHighlightChanged -= UniverseAnalysis_DiagnosticHighlightChanged;
                    }

                    m_UniverseAnalysis = value;
                    
                    if (m_UniverseAnalysis != null)
                    {
                        m_UniverseAnalysis.DiagnosticHighlightChanged += UniverseAnalysis_DiagnosticHighlightChanged;
                    }
                    NPC("UniverseAnalysis");
                }
            }
        }

        /// <summary>
        /// Analyses the main entity (the last one added to a universe) and shows its analysis.
        /// </summary>
        public ICommand UniverseAnalysisCommand
        {
            // Returns a new command object on each read; its CanExecute answers true
            // unconditionally.
            get
            {
                return new AnalyseCommand(this);
            }
        }

        /// <summary>
        /// Reaches into the window's private main entity, so executing it does nothing until an
        /// entity has been added to a universe. CanExecuteChanged has empty accessors because the
        /// CanExecute answer never changes.
        /// </summary>
        class AnalyseCommand : ICommand
        {
            MainWindow m_Window;
            public AnalyseCommand(MainWindow window) { m_Window = window; }
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object parameter) { return true; }
            public void Execute(object parameter)
            {
                if (m_Window.m_MainEntity != null)
                {
                    m_Window.m_MainEntity.Analyse();
                    m_Window.UniverseAnalysis = m_Window.m_MainEntity.Analysis;
                }
            }
        }

        /// <summary>
        /// Copies the analysis's highlighted node, model and closure ids onto the main layer's
        /// bonded properties. Skipped in sidekick mode, where RendererReady never creates
        /// m_MainLayer.
        /// </summary>
        void UniverseAnalysis_DiagnosticHighlightChanged()
        {
            if (this.IsSidekick) return;

            if (UniverseAnalysis != null)
            {
                int node_id = UniverseAnalysis.DiagnosticHighlightedNode;
                int model_id = UniverseAnalysis.DiagnosticHighlightedModel;
                int closure_id = UniverseAnalysis.DiagnosticHighlightedClosure;

                if (m_MainLayer.BondedProperties != null)
                {
                    m_MainLayer.BondedProperties.SetProperty("Highlight Addressed Node", node_id);
                    m_MainLayer.BondedProperties.SetProperty("Highlight Addressed Model", model_id);
                    m_MainLayer.BondedProperties.SetProperty("Highlight Addressed Closure", closure_id);
                }
            }
        }

        /// <summary>
        /// Only raises a flag; Update folds it into m_RequestAccumulator and re-synthesises when
        /// the pacing timer allows, so a burst of changes between ticks costs one request.
        /// </summary>
        void HandleLiveProcedureChanged(ProcedureProbe proc, ProcedureProbe.whatChanges changed)
        {
            m_UpdateRequested = true;
        }

        /// <summary>
        /// Arms the grid rebind countdown to at least GRID_UPDATE_TIMEOUT; Update counts it down
        /// and rebinds the grid closure when it reaches zero, so several changes inside that window
        /// lead to one rebind.
        /// </summary>
        void HandleGridProcedureChanged(ProcedureProbe proc, ProcedureProbe.whatChanges changed)
        {
            m_UpdateTimer_Grid = System.Math.Max(m_UpdateTimer_Grid, GRID_UPDATE_TIMEOUT);
        }

        /// <summary>
        /// The getter asks the browser selection tool about the grid procedure; the setter selects
        /// the grid whatever value is written and then re-notifies so the binding rereads the
        /// actual state.
        /// </summary>
        public bool IsGridSelected
        {
            get
            {
                if (m_GridProcedure != null)
                {
                    return FenroLix.Tools.ProcedureBrowserSelect.IsSelected(m_GridProcedure);
                }
                return false;
            }
            set
            {
                if (m_GridProcedure != null)
                {
                    FenroLix.Tools.ProcedureBrowserSelect.Select(m_GridProcedure, false, false);
                }
                NPC("IsGridSelected");
            }
        }

        /// <summary>
        /// Resolves the main entity's view model in the hierarchy and asks or tells the engine
        /// panel selection tool about it; reads false before any entity exists, and writing selects
        /// it for any value.
        /// </summary>
        public bool IsViewportSelected
        {
            get
            {
                if (m_MainEntity != null)
                {
                    BondViewModel model = BelsarixHierarchyViewModel.FindViewModel(m_MainEntity);
                    if (model != null)
                    {
                        return FenroLix.Tools.EnginePanelBondSelect.IsSelected(model);
                    }
                }
                return false;
            }
            set
            {
                if (m_MainEntity != null)
                {
                    BondViewModel model = BelsarixHierarchyViewModel.FindViewModel(m_MainEntity);
                    if (model != null)
                    {
                        FenroLix.Tools.EnginePanelBondSelect.Select(model);
                    }
                    NPC("IsViewportSelected");
                }
            }
        }

        /// <summary>
        /// Same pattern for the camera physics bond, which exists only after RendererReady has run
        /// outside sidekick mode.
        /// </summary>
        public bool IsPhysicsSelected
        {
            get
            {
                if (m_CameraPhysics != null)
                {
                    BondViewModel model = BelsarixHierarchyViewModel.FindViewModel(m_CameraPhysics);
                    if (model != null)
                    {
                        return FenroLix.Tools.EnginePanelBondSelect.IsSelected(model);
                    }
                }
                return false;
            }
            set
            {
                if (m_CameraPhysics != null)
                {
                    BondViewModel model = BelsarixHierarchyViewModel.FindViewModel(m_CameraPhysics);
                    if (model != null)
                    {
                        FenroLix.Tools.EnginePanelBondSelect.Select(model);
                    }
                    NPC("IsPhysicsSelected");
                }
            }
        }

        /// <summary>
        /// Asks the root for its renderer on each access; when GetRenderer gives null, the getter
        /// reads false and the setter does nothing.
        /// </summary>
        public bool IsRendererSelected
        {
            get
            {
                Renderer renderer = m_Belsarix.GetRenderer();
                if (renderer != null)
                {
                    BondViewModel model = BelsarixHierarchyViewModel.FindViewModel(renderer);
                    if (model != null)
                    {
                        return FenroLix.Tools.EnginePanelBondSelect.IsSelected(model);
                    }
                }
                return false;
            }
            set
            {
                Renderer renderer = m_Belsarix.GetRenderer();
                if (renderer != null)
                {
                    BondViewModel model = BelsarixHierarchyViewModel.FindViewModel(renderer);
                    if (model != null)
                    {
                        FenroLix.Tools.EnginePanelBondSelect.Select(model);
                    }
                    NPC("IsRendererSelected");
                }
            }
        }

        /// <summary>
        /// Same pattern for the library's synthesis scheduler, guarded against a missing library or
        /// scheduler.
        /// </summary>
        public bool IsSynthesisSchedulerSelected
        {
            get
            {
                if (m_Library != null && m_Library.Scheduler != null)
                {
                    BondViewModel model = BelsarixHierarchyViewModel.FindViewModel(m_Library.Scheduler);
                    if (model != null)
                    {
                        return FenroLix.Tools.EnginePanelBondSelect.IsSelected(model);
                    }
                }
                return false;
            }
            set
            {
                if (m_Library != null && m_Library.Scheduler != null)
                {
                    BondViewModel model = BelsarixHierarchyViewModel.FindViewModel(m_Library.Scheduler);
                    if (model != null)
                    {
                        FenroLix.Tools.EnginePanelBondSelect.Select(model);
                    }
                    NPC("IsSynthesisSchedulerSelected");
                }
            }
        }

        /// <summary>
        /// Shows or hides the hosted viewport window and re-announces the heights, since both
        /// viewport heights read 0 while it is hidden.
        /// </summary>
        public bool IsViewportVisible
        {
            get
            {
                return m_ViewportVisible;
            }
            set
            {
                if (value != m_ViewportVisible)
                {
                    m_ViewportVisible = value;
                    NPC("IsViewportVisible");
                    if (m_ViewportVisible)
                    {
                        m_ViewportWindow.Show();
                    }
                    else
                    {
                        m_ViewportWindow.Hide();
                    }
                    NPC("SmallViewportHeight");
                    NPC("LargeViewportHeight");
                    NPC("ViewportHeight");
                }
            }
        }

        public ViewGlobalStateData ViewGlobalState
        {
            get
            {
                return View.Global;
            }
        }

        public ToolGlobalStateData ToolGlobalState
        {
            get
            {
                return Tool.Global;
            }
        }

        /// <summary>
        /// Both handles are built in the constructor from the saved widths; the panel width
        /// properties read and write through them.
        /// </summary>
        public SeparatorHandle LeftSplitter { get; private set; }
        public SeparatorHandle RightSplitter { get; private set; }

        /// <summary>
        /// The width is saved to Configuration as an int, so 212.7 is stored as 212 and comes back
        /// as 212 at the next start.
        /// </summary>
        public double LeftPanelWidth
        {
            get
            {
                return LeftSplitter.GetValue();
            }
            set
            {
                if (value != LeftPanelWidth)
                {
                    LeftSplitter.SetValue(value);
                    Configuration.SetValue("LeftPanelWidth", (int)value);
                    NPC("LeftPanelWidth");
                }
            }
        }

        /// <summary>
        /// Persisted the same way as LeftPanelWidth; its handle is built with a translation
        /// multiplier of -1.
        /// </summary>
        public double RightPanelWidth
        {
            get
            {
                return RightSplitter.GetValue();
            }
            set
            {
                if (value != RightPanelWidth)
                {
                    RightSplitter.SetValue(value);
                    Configuration.SetValue("RightPanelWidth", (int)value);
                    NPC("RightPanelWidth");
                }
            }
        }

        /// <summary>
        /// Any change is refused while the edited procedure is editing annotation content. A change
        /// re-announces width, height, margin and small height, which all depend on this flag.
        /// </summary>
        public bool IsLargeViewport
        {
            get
            {
                return m_IsLargeViewport;
            }
            set
            {
                if (SelectedProcedure != null && SelectedProcedure.IsEditingAnnotationContent)
                {
                    return;
                }

                if (value != m_IsLargeViewport)
                {
                    m_IsLargeViewport = value;
                    NPC("IsLargeViewport");
                    NPC("ViewportWidth");
                    NPC("ViewportHeight");
                    NPC("ViewportMargin");
                    NPC("SmallViewportHeight");
                }
            }
        }

        bool m_IsLargeViewport;
        /// <summary>
        /// Seconds before the grid closure is rebound after a grid change; DoMouseWheel also uses
        /// this 0.01 as its lower bound for zoom speed.
        /// </summary>
        const float GRID_UPDATE_TIMEOUT = 0.01f;

        public float ViewportWidth
        {
            get
            {
                if (IsLargeViewport)
                {
                    return LargeViewportWidth;
                }
                else
                {
                    return SmallViewportWidth;
                }
            }
        }

        public float ViewportHeight
        {
            get
            {
                if (IsLargeViewport)
                {
                    return LargeViewportHeight;
                }
                else
                {
                    return SmallViewportHeight;
                }
            }
        }

        /// <summary>
        /// Large mode insets the right edge by the small viewport width and has no top inset; small
        /// mode has a 15 top inset and no right inset. With small width 640: large gives (0, 0,
        /// 640, 0) and small gives (0, 15, 0, 0).
        /// </summary>
        public Thickness ViewportMargin
        {
            get
            {
                float top = 0;
                float right_inset = IsLargeViewport ? m_SmallViewportWidth : top;
                float top_inset = IsLargeViewport ? 0 : top + 15;

                Thickness margin = new Thickness(0.0, top_inset, right_inset, 0.0);

                return margin;
            }
        }

        /// <summary>
        /// Fed from the small frame's SizeChanged; NaN widths are ignored. The height is kept at
        /// three quarters of the width, so 640 gives 480. In large mode only the margin depends on
        /// this width, otherwise the active viewport width and height do.
        /// </summary>
        public float SmallViewportWidth
        {
            get
            {
                return m_SmallViewportWidth;
            }
            set
            {
                if (!float.IsNaN(value))
                {
                    m_SmallViewportWidth = value;
                    m_SmallViewportHeight = m_SmallViewportWidth * (3.0f / 4.0f);
                    NPC("SmallViewportWidth");
                    NPC("SmallViewportHeight");
                    if (IsLargeViewport)
                    {
                        NPC("ViewportMargin");
                    }
                    else
                    {
                        NPC("ViewportWidth");
                        NPC("ViewportHeight");
                    }
                }
            }
        }

        /// <summary>
        /// Reads 0 in large mode or when the viewport is hidden; writes are discarded because the
        /// height always derives from the width.
        /// </summary>
        public float SmallViewportHeight
        {
            get
            {
                if (IsLargeViewport || !IsViewportVisible)
                {
                    return 0.0f;
                }
                else
                {
                    return m_SmallViewportHeight;
                }
            }
            set
            {
            }
        }

        /// <summary>
        /// Fed from the large frame's SizeChanged; ViewportWidth is announced only in large mode,
        /// since in small mode it does not read this value.
        /// </summary>
        float LargeViewportWidth
        {
            get
            {
                return m_LargeViewportWidth;
            }
            set
            {
                if (value != m_LargeViewportWidth)
                {
                    m_LargeViewportWidth = value;
                }

                if (IsLargeViewport)
                {
                    NPC("ViewportWidth");
                }
            }
        }

        /// <summary>
        /// Reads 0 while the viewport is hidden, matching SmallViewportHeight, so the layout
        /// collapses in both modes.
        /// </summary>
        float LargeViewportHeight
        {
            get
            {
                if (IsViewportVisible)
                {
                    return m_LargeViewportHeight;
                }
                else
                {
                    return 0.0f;
                }
            }
            set
            {
                if (value != m_LargeViewportHeight)
                {
                    m_LargeViewportHeight = value;
                }

                if (IsLargeViewport)
                {
                    NPC("ViewportHeight");
                }
            }
        }

        float m_LargeViewportWidth;
        float m_LargeViewportHeight;

        /// <summary>
        /// Defaults until the first SizeChanged arrives; their 4:3 ratio matches what the
        /// SmallViewportWidth setter derives.
        /// </summary>
        float m_SmallViewportWidth = 640;
        float m_SmallViewportHeight = 480;

        /// <summary>
        /// View context for the viewport host, created in LibraryReady; HandleMouseUp compares it
        /// with the active view and HandleMouseMove forwards pointer moves to it.
        /// </summary>
        ViewContext m_ViewportPanel;
        #endregion

        #region Startup Parameters

        /// <summary>
        /// Defaults for the startup switches read by ApplyCommandlineArgs; the synthesiser
        /// overrides stay 0 unless -synths or -buffer give a number, and are passed as they are to
        /// the BelsarixRoot constructor.
        /// </summary>
        int m_NetworkPort = 1942;
        List<string> m_EnableLogCategories = new List<string>();
        int m_SynthesiserCountOverride = 0;
        int m_SynthesiserBufferOverride = 0;
        bool m_EnableSynthesisDiags = false;
        bool m_EnableGraphDiags = false;
        #endregion

        #region Modes

        /// <summary>
        /// Radio-style binding: writing true switches to normal mode, writing false is ignored.
        /// </summary>
        public bool IsNormalCamera
        {
            get
            {
                return m_CameraMode == ECameraMode.Normal;
            }
            set
            {
                if (value)
                {
                    SetCameraMode(ECameraMode.Normal);
                }
            }
        }

        /// <summary>
        /// The setter switches to Diags for any written value; when already in Diags, SetCameraMode
        /// instead snaps the diags camera onto the main camera.
        /// </summary>
        public bool IsDiagsCamera
        {
            get
            {
                return m_CameraMode == ECameraMode.Diags;
            }
            set
            {
                SetCameraMode(ECameraMode.Diags);
            }
        }

        public bool IsMixedCamera
        {
            get
            {
                return m_CameraMode == ECameraMode.Mixed;
            }
            set
            {
                SetCameraMode(ECameraMode.Mixed);
            }
        }

        /// <summary>
        /// With left Shift held in normal mode and a live procedure present, writing stores the
        /// main camera on that procedure instead of asking for a reset. Otherwise it sets a request
        /// flag that Update consumes on its next tick, where the property is re-announced after the
        /// flag is cleared.
        /// </summary>
        public bool IsCameraReset
        {
            get
            {
                return m_IsCameraResetRequest;
            }
            set
            {
                /// Errr.... this is very confusing as the IsCameraReset property has an additional side-effect.

                if (LiveProcedure != null && Keyboard.IsKeyDown(Key.LeftShift) && m_CameraMode == ECameraMode.Normal)
                {
                    // Store normal camera when shift is held down..
                    LiveProcedure.StoreCamera(m_Camera);
                }
                else
                {
                    m_IsCameraResetRequest = true;
                }
            }
        }

        bool m_IsCameraResetRequest;

        #endregion

        #region Configuration

        /// <summary>
        /// No-op in sidekick mode. On a real change it chooses the main and guide cameras and
        /// whether the camera should be drawn, then applies that to both guide and main layers:
        /// Normal uses m_Camera for both and hides it, while Diags and Mixed both guide with
        /// m_DiagsCamera and show the camera. Requesting Diags while already in Diags copies
        /// position, look and interest from the main camera inside one BeginChange/EndChange pair.
        /// </summary>
        void SetCameraMode(ECameraMode mode)
        {
            if (IsSidekick)
            {
                return;
            }
            if (mode != m_CameraMode)
            {
                m_CameraMode = mode;

                // Update which layers are visible...

                Camera main_camera = null;
                Camera guide_camera = null;
                bool camera_visible = false;

                switch (mode)
                {
                    case ECameraMode.Normal:
                        {
                            main_camera = m_Camera;
                            guide_camera = m_Camera;
                        }
                        break;

                    case ECameraMode.Diags:
                        {
                            main_camera = m_Camera;
                            guide_camera = m_DiagsCamera;
                            camera_visible = true;
                        }
                        break;

                    case ECameraMode.Mixed:
                        {
                            main_camera = m_Camera;
                            guide_camera = m_DiagsCamera;
                            camera_visible = true;
                        }
                        break;
                }

                // Depends on RendererReady having created the layers and both cameras.
                m_GuideLayer.ChangeCamera(main_camera, guide_camera);
                m_GuideLayer.ShowCamera(main_camera, camera_visible);

                m_MainLayer.ChangeCamera(main_camera, guide_camera);
                m_MainLayer.ShowCamera(main_camera, camera_visible);

                NPC("IsNormalCamera");
                NPC("IsDiagsCamera");
                NPC("IsMixedCamera");
            }
            else
            {
                if (mode == ECameraMode.Diags)
                {
                    // Direct match the diags cam to the main camera.

                    m_DiagsCamera.BeginChange();
                    m_DiagsCamera.Position = m_Camera.Position;
                    m_DiagsCamera.Look = m_Camera.Look;
                    m_DiagsCamera.Interest = m_Camera.Interest;
                    m_DiagsCamera.EndChange();
                }
            }
        }

        #endregion

        /// <summary>
        /// Order matters: switches are parsed before ProceduresDirectory is checked and
        /// BelsarixRoot built from it; the root exists before log categories are enabled and
        /// Configuration loaded; InitializeComponent runs before any named control is touched; and
        /// StartMonitors subscribes only after the root exists. Each early failure closes the
        /// window and returns before the timer is created, leaving m_Belsarix null.
        /// </summary>
        public MainWindow()
        {
            m_StartTimer = DateTime.Now;

            string app_name = "FenroLix";
            string version_num = BelsarixVersion.Number;
            string version_source = BelsarixVersion.Source;
            string app_id = "FenroLix";
            // The analytics app id carries the build configuration, e.g. configuration 'Shipping'
            // gives 'FenroLix.Shipping'.
            app_id += "." + BelsarixVersion.Configuration;
            // Null (nothing posted) when the AnalyticsAddress setting of FenroLix.exe.config is empty.
            m_Analytics = HttpAnalytics.FromSettings();
            m_Analytics?.Start( app_name, app_id, version_num, version_source );

            // Reports each unhandled dispatcher exception as its type name, a colon and its
            // message, or the type name alone for an empty message. Handled is not set, so the
            // exception otherwise proceeds as it would without this handler.
            Application.Current.DispatcherUnhandledException += (object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) =>
            {
                if (m_Analytics != null)
                {
                    string crash_desc = e.Exception.GetType().Name;
                    if (!String.IsNullOrEmpty(e.Exception.Message))
                    {
                        crash_desc += ":";
                        crash_desc += e.Exception.Message;
                    }
                    m_Analytics?.Exception( crash_desc, true);
                }
            };

            View.Global.SetViewRoot(this);

            ApplyCommandlineArgs();

            // With the engine in-process a project directory is required up front; a remote editor
            // learns its directory from the library in LibraryReady instead.
            if (BelsarixRoot.IsEngineAvailable && string.IsNullOrEmpty(ProceduresDirectory))
            {
                MessageBox.Show("No project name set.  Please set with '-project=NAME' command line parameter.  Enclose names with spaces within quotation marks.", "Belsarix");
                this.Close();
                return;
            }

            // Any exception from building the root closes the window without a message, and
            // m_Belsarix stays null.
            try
            {
                m_Belsarix = new BelsarixRoot(ProceduresDirectory, m_SynthesiserCountOverride, m_SynthesiserBufferOverride, true );
            }
            catch
            {
                this.Close();
                return;
            }

            BelsarixHierarchyViewModel = new BondViewModel(m_Belsarix);

            // Runs the root in the server role on m_NetworkPort, which -port can override.
            m_Belsarix.Start(BondRole.Server, "127.0.0.1", m_NetworkPort);

            ApplyCommandlineLogSettings();

            // In-process, the per-project configuration is loaded here by project name; the remote
            // case loads it in LibraryReady once the directory is known.
            if (BelsarixRoot.IsEngineAvailable)
            {
                if (string.IsNullOrEmpty(m_ProjectName))
                {
                    MessageBox.Show("No project name set.  Please set with '-project=NAME' command line parameter.  Enclose names with spaces within quotation marks.", "Belsarix");
                    this.Close();
                    return;
                }
                Configuration.Load("Editor.cfg", m_ProjectName);
            }

            InitializeComponent();

            Versioning(app_name);

            m_TimerMark = DateTime.Now;

            // 10 ms dispatcher timer that runs Update on the UI thread. dt is real elapsed seconds
            // capped at 0.1, so a 300 ms stall reaches Update as 0.1 and timers and camera motion
            // advance by at most that per tick.
            m_Timer = new DispatcherTimer();
            m_Timer.Interval = TimeSpan.FromMilliseconds(10);
            m_Timer.Tick += (s, ev) =>
            {
                DateTime now = DateTime.Now;
                TimeSpan delta = now - m_TimerMark;
                float dt = (float)delta.TotalSeconds;
                dt = Math.Min(dt, 0.1f);
                m_TimerMark = now;
                Update(dt);
            };
            m_Timer.Start();

            StartMonitors();

            // The viewport window raises Windows Forms mouse events, hence the separate handler
            // signatures; the WPF host takes wheel and key events.
            m_ViewportWindow.MouseDown += HandleMouseDown;
            m_ViewportWindow.MouseUp += HandleMouseUp;
            m_ViewportWindow.MouseMove += HandleMouseMove;
            m_ViewportWindow.MouseWheel += HandleMouseWheel;

            m_ViewportHost.MouseWheel += FormMouseWheel;

            m_ViewportHost.KeyDown += HandleKeyDown;
            m_ViewportHost.KeyUp += HandleKeyUp;

            DynamicUIBuilder.BackupPath = BelsarixRoot.GetTempPath("UIXamlBackups");

            // Each panel's content comes from a XAML file in the UI folder under the Data
            // directory, paired with its editing control and host; every builder is polled in
            // Update.
            m_ProcEditorUI = new DynamicUIBuilder(ProcGraphXAMLFile, this.m_ProcXAMLEditing, m_ProcedureEditor);
            m_PropertyEditorUI = new DynamicUIBuilder(PropEditorXAMLFile, this.m_PropertyXAMLEditing, m_PropertyEditor);
            m_PropertyEditorUI.DataContext = m_PropertyCollection;

            // The procedure and operator browsers load the same XAML file and differ only in the
            // collection type bound as their data context.
            m_ProcedureBrowserUI = new DynamicUIBuilder(OperatorBrowserXAMLFile, this.m_OperatorBrowserXAMLEditing, m_ProcedureBrowser);
            ProcedureList = new OperatorCollection(OperatorCollection.OperatorCollectionType.Procedures);
            m_ProcedureBrowserUI.DataContext = ProcedureList;

            m_OperatorBrowserUI = new DynamicUIBuilder(OperatorBrowserXAMLFile, this.m_OperatorBrowserXAMLEditing, m_OperatorBrowser);
            OperatorList = new OperatorCollection(OperatorCollection.OperatorCollectionType.Operators);
            m_OperatorBrowserUI.DataContext = OperatorList;

            m_DragSourceDisplayUI = new DynamicUIBuilder(DragSourceDisplayXAMLFile, this.m_DragSourceDisplayXAMLEditing, this.m_DragSourceDisplay);
            this.m_DragSourceDisplayUI.DataContext = this;

            m_EnginePanelUI = new DynamicUIBuilder(EnginePanelXAMLFile, this.m_EnginePanelXAMLEditing, this.m_EnginePanel);
            this.m_EnginePanelUI.DataContext = this;

            m_EntityAnalysisPanelUI = new DynamicUIBuilder(EntityAnalysisPanelXAMLFile, this.m_EntityAnalysisPanelXAMLEditing, this.m_EntityAnalysisPanel);
            this.m_EntityAnalysisPanelUI.DataContext = this;

            m_MenuPanelUI = new DynamicUIBuilder(MenuPanelXAMLFile, this.m_MenuPanelXAMLEditing, this.m_MenuDisplay);
            this.m_MenuPanelUI.DataContext = this;

            GlobalSelectionSet = new MarshallingCollection();
            // Only raises a flag; Update turns it into selection notices once per tick however
            // many changes arrived.
            GlobalSelectionSet.CollectionChanged += (s, e) =>
            {
                m_GlobalSelectionChanged = true;
            };

            Toolbox.RegisterTools(typeof(MainWindow));

            // Only width is taken from the small frame, because its height follows the 4:3 rule in
            // SmallViewportWidth.
            m_SmallViewportFrame.SizeChanged += (sender, e) =>
            {
                if (e.WidthChanged)
                {
                    this.SmallViewportWidth = (float)e.NewSize.Width;
                }
            };

            m_LargeViewportFrame.SizeChanged += (sender, e) =>
            {
                if (e.WidthChanged)
                {
                    this.LargeViewportWidth = (float)e.NewSize.Width;
                }
                if (e.HeightChanged)
                {
                    this.LargeViewportHeight = (float)e.NewSize.Height;
                }
            };

            // Initial widths come from Configuration with defaults of 200 and 300; both handles
            // allow horizontal translation from 150 to 1000.
            LeftSplitter = new SeparatorHandle(this, "LeftPanelWidth", Configuration.GetValue<int>("LeftPanelWidth", 200));
            LeftSplitter.MinimumTranslation = new Point(150.0, 0.0);
            LeftSplitter.MaximumTranslation = new Point(1000.0, 0.0);

            RightSplitter = new SeparatorHandle(this, "RightPanelWidth", Configuration.GetValue<int>("RightPanelWidth", 300));
            RightSplitter.MinimumTranslation = new Point(150.0, 0.0);
            RightSplitter.MaximumTranslation = new Point(1000.0, 0.0);
            RightSplitter.TranslationMultiplier = -1.0;

            InitMenu();
        }

        /// <summary>
        /// Closes the tabs of procedures being removed, iterating a copy of the tab list because
        /// DeactivateProcedure removes from it. Then drops them from the live set and, only if
        /// something was dropped, reapplies it with set_filter true, so the filter text becomes the
        /// remaining procedure's name when one is left and empty otherwise.
        /// </summary>
        public void NotifyProcedureRemoving(IEnumerable<ProcedureProbe> procedures_being_removed)
        {
            foreach (var ap in this.ActiveProcedures.ToList())
            {
                if (procedures_being_removed.Contains(ap.Procedure))
                {
                    DeactivateProcedure(ap.Procedure);
                }
            }
            var new_proc_list = new List<ProcedureProbe>(this.LiveProcedures);
            foreach (var proc in procedures_being_removed)
            {
                new_proc_list.Remove(proc);
            }
            if (new_proc_list.Count < this.LiveProcedures.Count)
            {
                SetLiveProcedures(new_proc_list, true);
            }
        }

        /// <summary>
        /// Follows the shared context menu hierarchy so the window can report when a menu is open
        /// and where it opened.
        /// </summary>
        void InitMenu()
        {
            MenuHierarchy = Vice.Core.Tools.ContextMenu.Hierarchy;
            MenuHierarchy.CollectionChanged += MenuHierarchy_CollectionChanged;
        }

        /// <summary>
        /// Acts only when the menu switches between open and closed. On opening, the mouse position
        /// relative to the drag source display is stored on the first menu entry and in
        /// MenuLocation before MenuActive is announced.
        /// </summary>
        private void MenuHierarchy_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            bool is_active = MenuHierarchy.Count > 0;
            if (is_active != MenuActive)
            {
                MenuActive = is_active;
                if (MenuActive)
                {
                    // Just switched on - store the mouse...
                    Point mouse = Mouse.GetPosition(m_DragSourceDisplay);
                    ((MenuEntryViewModel)MenuHierarchy[0]).Position = mouse;
                    MenuLocation = mouse;
                    NPC("MenuLocation");
                }

                NPC("MenuActive");
            }
        }

        public bool MenuActive { get; set; }
        public Point MenuLocation { get; set; }
        public ObservableCollection<MenuViewModel> MenuHierarchy { get; set; }

        /// <summary>
        /// Sidekick mode only hides. With a library loaded: while a save-then-quit is pending every
        /// close is cancelled; otherwise, unless forced, the user is asked about unsaved work, and
        /// Yes starts a save, cancels this close and lets Update close again once saving ends. Past
        /// those checks, state is persisted and the live set, selection and engine root are torn
        /// down.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (this.IsSidekick)
            {
                // The sidekick can never be closed, only hidden
                e.Cancel = true;
                Hide();
                return;
            }

            if (this.Library != null)
            {
                // Update clears this flag before calling Close again when saving finishes, so that
                // second call gets past here.
                if (m_QuitAfterSave)
                {
                    e.Cancel = true;
                    return;
                }

                if (!m_ForcedClose)
                {
                    MessageBoxResult user_selection = CheckUnsavedWork();
                    if (user_selection == MessageBoxResult.Yes)
                    {
                        Save();
                        m_QuitAfterSave = true;
                        e.Cancel = true;
                        return;
                    }
                    else if (user_selection == MessageBoxResult.Cancel)
                    {
                        e.Cancel = true;
                        return;
                    }
                }

                // 0 is stored when nothing is being edited; at the next start, when the stored id
                // finds no procedure, the test or diagnostic-cube procedure is chosen instead.
                int procedure_tid = m_SelectedProcedure != null ? m_SelectedProcedure.OperatorTypeID : 0;
                Configuration.SetValue("EditingProcedure", procedure_tid);

                // Live set saved as comma-separated 8-digit hex type ids, e.g. ids 255 and 4096
                // give '000000FF,00001000'; RendererReady parses them back with
                // NumberStyles.HexNumber.
                string viewing = string.Join(",", LiveProcedures.Select(p => p.OperatorTypeID.ToString("X8")));
                Configuration.SetValue("ViewingProcedures", viewing);
                Configuration.SetValue("ViewingFilter", m_LiveProcedureFilter);

                Configuration.SetValue("WatchDirectory", m_WatchDirectory);
                Configuration.Save();

                SetLiveProcedures(null);

                SelectedProcedureObject = null;

                // The field is cleared before Stop so Update, which returns at once on a null
                // root, no longer touches it during or after shutdown.
                BelsarixRoot ar = m_Belsarix;
                m_Belsarix = null;
                ar?.Stop();

            }

            m_Analytics?.Stop();

            base.OnClosing(e);
        }

        /// <summary>
        /// Prompts only when the library reports unsaved procedures; otherwise answers No so the
        /// close goes ahead without saving.
        /// </summary>
        MessageBoxResult CheckUnsavedWork()
        {
            if (Library != null && Library.UnsavedProcedureCount > 0)
            {
                return MessageBox.Show("You have unsaved work.  Save now?", "Save changes?", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            }
            else
            {
                return MessageBoxResult.No;
            }
        }

        /// <summary>
        /// Saves by finding the operator browser's view and triggering the first active tool whose
        /// type name contains 'Save'; if either the view or such a tool is absent, nothing happens.
        /// </summary>
        void Save()
        {
            var view = View.Global.Views.Where(v => v.View == this.m_OperatorBrowser).FirstOrDefault();
            if (view != null)
            {
                foreach (Tool t in view.Tools.EnumerateActiveTools())
                {
                    if (t.GetType().Name.Contains("Save"))
                    {
                        t.Trigger(null);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds "&lt;project&gt; - FenroLix (&lt;number&gt;)". Phase is appended unless it is
        /// blank or "Commercial", configuration unless it is "Shipping", and client unless it is
        /// blank or "Belsarix".
        /// </summary>
        void Versioning(string app_name)
        {
            // Example: project 'P', number 'N', phase 'Beta', configuration 'Debug' and client
            // 'Belsarix' give 'P - FenroLix (N) - Beta - Debug'.
            StringBuilder sb = new StringBuilder();

            if (!string.IsNullOrWhiteSpace(ProjectName))
            {
                sb.Append(ProjectName);
                sb.Append(" - ");
            }

            sb.Append(app_name);
            sb.Append(" (").Append(BelsarixVersion.Number).Append(")");

            if (!string.IsNullOrWhiteSpace(BelsarixVersion.Phase) && BelsarixVersion.Phase != "Commercial")
            {
                sb.Append(" - ").Append(BelsarixVersion.Phase);
            }

            if (BelsarixVersion.Configuration != "Shipping")
            {
                sb.Append(" - ").Append(BelsarixVersion.Configuration);
            }

            if (!string.IsNullOrWhiteSpace(BelsarixVersion.Client) && BelsarixVersion.Client != "Belsarix")
            {
                sb.Append(" - ").Append(BelsarixVersion.Client);
            }

            Title = sb.ToString();
        }

        /// <summary>
        /// Applies saved size, position and maximised state, then subscribes so later moves,
        /// resizes and state changes are written back. int.MinValue marks no saved position, in
        /// which case only the size is applied. Maximising waits for Loaded when the window is not
        /// loaded yet.
        /// </summary>
        void RestoreWindow()
        {
            // Reset window position.

            int win_width = (int)this.Width;
            int win_height = (int)this.Height;
            int win_top = int.MinValue;
            int win_left = int.MinValue;

            win_width = Configuration.GetValue<int>("MainWindow.Width", win_width);
            win_height = Configuration.GetValue<int>("MainWindow.Height", win_height);

            win_left = Configuration.GetValue<int>("MainWindow.X", win_left);
            win_top = Configuration.GetValue<int>("MainWindow.Y", win_top);

            // Only X is tested; StoreWindowState writes X and Y together, so a saved X implies a
            // saved Y.
            bool valid_pos = (win_left != int.MinValue);

            bool was_maximised = Configuration.GetValue<bool>("MainWindow.IsMaximised", this.WindowState == System.Windows.WindowState.Maximized);

            if (IsValidWindowPos(valid_pos, win_left, win_top, win_width, win_height, was_maximised))
            {
                if (valid_pos)
                {
                    this.Left = win_left;
                    this.Top = win_top;
                }
                this.Width = win_width;
                this.Height = win_height;
                if (was_maximised)
                {
                    if (this.IsLoaded)
                    {
                        this.WindowState = System.Windows.WindowState.Maximized;
                    }
                    else
                    {
                        this.Loaded += (s, e) =>
                        {
                            this.WindowState = System.Windows.WindowState.Maximized;
                        };
                    }
                }
            }

            this.StateChanged += (s, e) =>
            {
                StoreWindowState();
            };

            this.LocationChanged += (s, e) =>
            {
                StoreWindowState();
            };

            this.SizeChanged += (s, e) =>
            {
                StoreWindowState();
            };
        }

        /// <summary>
        /// RestoreBounds is used so a maximised or minimised window still records its normal size
        /// and position, with the maximised flag kept as a separate entry.
        /// </summary>
        void StoreWindowState()
        {
            Configuration.SetValue("MainWindow.X", (int)RestoreBounds.Left);
            Configuration.SetValue("MainWindow.Y", (int)RestoreBounds.Top);
            Configuration.SetValue("MainWindow.Width", (int)RestoreBounds.Width);
            Configuration.SetValue("MainWindow.Height", (int)RestoreBounds.Height);
            Configuration.SetValue("MainWindow.IsMaximised", this.WindowState == System.Windows.WindowState.Maximized);
        }

        bool IsValidWindowPos(bool is_config_pos_valid, int x, int y, int w, int h, bool was_maximised)
        {
            return true;
        }

        /// <summary>
        /// Win32 call used for modifier checks during camera control; the high bit 0x8000 of its
        /// result means the key is down at the time of the call.
        /// </summary>
        [DllImport("user32.dll")]
        static extern short GetAsyncKeyState(System.Windows.Forms.Keys vKey);

        /// <summary>
        /// Subscribes to the root's readiness events and registers this window as remote editor.
        /// Each handler fills in part of the state the rest of the class null-checks: LibraryReady
        /// the library and views, MultiverseReady tracking of the main entity, RendererReady the
        /// viewport, cameras, layers and the restored live set.
        /// </summary>
        void StartMonitors()
        {
            m_Belsarix.LibraryReady +=
                () =>
                {
                    /// We're supposed to have a library...
                    m_Library = m_Belsarix.GetLibrary();
                    // In-process, the procedures directory and diagnostic switches are pushed to
                    // the library. As a remote editor, directory and project name are taken from
                    // the library and that project's configuration is loaded, which the
                    // constructor did not do.
                    if (BelsarixRoot.IsEngineAvailable)
                    {
                        m_Library.SetProceduresDirectory(ProceduresDirectory);

                        m_Library.Send(new MPropertyChanged("EnableSynthesisDiags", m_EnableSynthesisDiags));
                        m_Library.Send(new MPropertyChanged("EnableGraphDiags", m_EnableGraphDiags));
                    }
                    else
                    {
                        m_ProceduresDirectory = m_Library.ProceduresDirectory;
                        m_ProjectName = Path.GetFileName(this.ProceduresDirectory);
                        Configuration.Load("Editor.cfg", m_ProceduresDirectory);
                    }

                    // Window restore, DataContext and WatchDirectory come after the branch above
                    // because in the remote case Configuration has only just been loaded.
                    RestoreWindow();

                    this.DataContext = this;

                    // Assigned through the property so the watcher starts when the saved path
                    // exists.
                    this.WatchDirectory = Configuration.GetValue<string>("WatchDirectory", "");

                    ((VirtualBond)Library).PropertyChanged += HandleLibraryPropertyChanged;

                    // The two browsers share GlobalSelectionSet; the engine, analysis and viewport
                    // panels target the library with no selection set, and the menu display
                    // targets this window.
                    new ViewContext(m_OperatorBrowser, GlobalSelectionSet, new object[] { m_Library, OperatorList }, true );
                    new ViewContext(m_ProcedureBrowser, GlobalSelectionSet, new object[] { m_Library, ProcedureList }, true );
                    new ViewContext(m_EnginePanel, null, new object[] { m_Library }, true );
                    new ViewContext(m_EntityAnalysisPanel, null, new object[] { m_Library }, true );
                    m_ViewportPanel = new ViewContext(m_ViewportHost, null, new object[] { m_Library }, true );
                    new ViewContext(m_MenuDisplay, null, new object[] { this }, true );
                    
                    { NPC("Library"); }
                };

            m_Belsarix.MultiverseReady +=
                () =>
                {
                    m_Multiverse = m_Belsarix.GetMultiverse();

                    // Every entity added to any universe overwrites m_MainEntity, so it tracks the
                    // most recently added one.
                    m_Multiverse.UniverseAdded += (Universe u) =>
                    {
                        u.EntityAdded += (Entity n) =>
                        {
                            m_MainEntity = n;
                        };
                    };
                };

            m_Belsarix.RendererReady +=
                () =>
                {
                    /// We have a renderer...
                    Renderer renderer = m_Belsarix.GetRenderer();
                    this.IsViewportVisible = true;

                    // The viewport renders into the native handle of the hosted window; its view
                    // model gets a bonding override flag.
                    m_Viewport = renderer.Viewports.AddViewport(new Viewport(m_ViewportWindow.Handle));
                    this.BelsarixHierarchyViewModel.FindViewModel(m_Viewport).IsPropertyBondingOverride = true;
                    // Both cameras start at (0, 4, -3) looking at the origin; Update's camera
                    // reset falls back to the same pose.
                    var camera_pos = new Sharp3D.Math.Core.Vector3F(0.0f, 4.0f, -3.0f);
                    var camera_r = new Sharp3D.Math.Core.Vector3F(0.0f, 0.0f, 0.0f);
                    m_Camera = renderer.Cameras.AddCamera(new Camera());
                    m_Camera.LookAt(camera_r, camera_pos, 10.0f);
                    m_Camera.SetHighPriority(true);
                    m_CameraMode = ECameraMode.Normal;

                    m_DiagsCamera = renderer.Cameras.AddCamera(new Camera(camera_r, camera_pos, 90.0f, 1.0f));
                    m_DiagsCamera.LookAt(camera_r, camera_pos, 10.0f);
                    m_DiagsCamera.SetHighPriority(true);

                    // Layers are added in order: grey clear, guide layer for the grid, then the
                    // main layer for live procedures, which sidekick mode leaves out.
                    m_Viewport.AddLayer(new ClearLayer(true, System.Drawing.Color.FromArgb(96, 96, 96)));

                    m_GuideLayer = new UniverseLayer(m_Camera);
                    m_Viewport.AddLayer(m_GuideLayer);

                    if (!this.IsSidekick)
                    {
                        // The sidekick doesn't need to access the multiverse, else it will conflict with the editor.

                        m_MainLayer = new UniverseLayer(m_Camera);
                        m_Viewport.AddLayer(m_MainLayer);
                    }

                    if (!IsSidekick)
                    {
                        // The physics camera control is bound to the main layer's id, so it exists
                        // only when the main layer does.
                        m_CameraPhysics = new CameraControl_Physics(m_MainLayer.ID);
                        m_Camera.AddBond(m_CameraPhysics);
                    }

                    // Rebuilds the live set from the saved hex ids, skipping entries that fail to
                    // parse and ids the library no longer finds. When none survive it falls back
                    // to the single 'ViewingProcedure' id, defaulting to the edited procedure's
                    // type id. Holding left Shift during startup skips the restore.
                    string viewing_procs = Configuration.GetValue<string>("ViewingProcedures", "");
                    List<ProcedureProbe> viewing_procs_list = new List<ProcedureProbe>();
                    {
                        string[] bits = viewing_procs.Split(',');
                        foreach (string bit in bits)
                        {
                            int value = 0;
                            if (int.TryParse(bit, NumberStyles.HexNumber, null, out value))
                            {
                                ProcedureProbe proc = Library.Directory.FindProcedure(value);
                                if (proc != null)
                                {
                                    viewing_procs_list.Add(proc);
                                }
                            }
                        }
                    }
                    if (viewing_procs_list.Count == 0)
                    {
                        int viewing_proc = Configuration.GetValue<int>("ViewingProcedure", this.SelectedProcedure != null ? this.SelectedProcedure.OperatorTypeID : 0);
                        ProcedureProbe proc = Library.Directory.FindProcedure(viewing_proc);
                        if (proc != null)
                        {
                            viewing_procs_list.Add(proc);
                        }
                    }

                    if (viewing_procs_list.Count > 0)
                    {
                        if (!Keyboard.IsKeyDown(Key.LeftShift))
                        {
                            SetLiveProcedures(viewing_procs_list, false);
                        }
                    }
                    // Written to the field rather than the property so the saved filter text is
                    // shown without rerunning the match or its confirmation prompt.
                    m_LiveProcedureFilter = Configuration.GetValue<string>("ViewingFilter", "");

                    NPC("LiveProcedureFilter");
                    NPC("Renderer");

                    this.IsViewportVisible = true;
                };

            m_Belsarix.RemoteEditor = this;
        }

        /// <summary>
        /// Retried each tick from Update until the grid procedure is found; it needs the library
        /// directory and the guide layer. Once found, the grid is baked, its changes arm the grid
        /// countdown, and its closure becomes the guide layer's only content.
        /// </summary>
        void InitDrawingAids()
        {
            if (m_GridProcedure == null && Library != null && Library.Directory != null && m_GuideLayer != null)
            {
                m_GridProcedure = Library.Directory.FindProcedure("Environment", "Grid");
                if (m_GridProcedure != null)
                {
                    m_GridProcedure.Ensure(ProcedureIs.Baked);
                    m_GridProcedure.Changed += HandleGridProcedureChanged;
                    m_GridClosure = new ProcedureClosure(m_GridProcedure);
                    m_GuideLayer.SetClosures(new ProcedureClosure[] { m_GridClosure });
                }
            }
        }

        public void RefreshLiveProcedures()
        {
            ShowProcedures();
        }

        /// <summary>
        /// Bakes each live procedure and gives the main layer a fresh closure per procedure,
        /// replacing the previous set; an empty live set clears the layer.
        /// </summary>
        void ShowProcedures()
        {
            if (IsSidekick) return;

            var closure_list = new List<ProcedureClosure>();
            foreach (ProcedureProbe proc in LiveProcedures)
            {
                proc.Ensure(ProcedureIs.Baked);
                var closure = new ProcedureClosure(proc);
                closure_list.Add(closure);
            }

            if (this.m_MainLayer != null)
            {
                m_MainLayer.SetClosures(closure_list);
            }
        }

        /// <summary>
        /// Returns the text after '-name:' or '/name=' with the name matched case-insensitively and
        /// ':' or '=' as separator, or null when arg is not that switch. '-Project=Foo' with name
        /// 'project' gives 'Foo'; '-project' alone gives null, so a flag switch needs a trailing
        /// separator; '-synthdiags:' gives an empty string, which callers still treat as present.
        /// </summary>
        string MatchCommandlineSwitch(string arg, string name)
        {
            if (arg.Length > 2)
            {
                if (arg[0] == '-' || arg[0] == '/')
                {
                    int pos = arg.IndexOf(name, StringComparison.OrdinalIgnoreCase);
                    if (pos == 1)
                    {
                        int end = 1 + name.Length;
                        if (end < arg.Length && (arg[end] == ':' || arg[end] == '='))
                        {
                            return arg.Substring(end + 1);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Each argument is checked against the switches in order and handled by the first match.
        /// Numeric switches keep their defaults when the value does not parse as an int. -log
        /// categories are only collected here and enabled later.
        /// </summary>
        void ApplyCommandlineArgs()
        {
            // Quick and dirty, can probably be sorted into some standard cmdline parsing mechanism?

            foreach (string arg in Environment.GetCommandLineArgs())
            {
                string str = null;

                if ((str = MatchCommandlineSwitch(arg, "log")) != null)
                {
                    m_EnableLogCategories.Add(str);
                }
                else if ((str = MatchCommandlineSwitch(arg, "quiet")) != null)
                {
                    Logging.LogEnableCategory(str, false);
                }
                else if ((str = MatchCommandlineSwitch(arg, "synths")) != null)
                {
                    int value = 0;
                    if (int.TryParse(str, out value))
                    {
                        m_SynthesiserCountOverride = value;
                    }
                }
                else if ((str = MatchCommandlineSwitch(arg, "buffer")) != null)
                {
                    int value = 0;
                    if (int.TryParse(str, out value))
                    {
                        m_SynthesiserBufferOverride = value;
                    }
                }
                else if ((str = MatchCommandlineSwitch(arg, "synthdiags")) != null)
                {
                    m_EnableSynthesisDiags = true;
                }
                else if ((str = MatchCommandlineSwitch(arg, "graphdiags")) != null)
                {
                    m_EnableGraphDiags = true;
                }
                else if ((str = MatchCommandlineSwitch(arg, "project")) != null)
                {
                    // A path value sets the project name to its file name without extension and
                    // the directory to its parent; a bare name resolves to a folder of that name
                    // under DataDirectory. Ignored when the engine runs remotely.
                    if (BelsarixRoot.IsEngineAvailable)
                    {
                        if (str.Contains("\\") || str.Contains("/"))
                        {
                            m_ProjectName = Path.GetFileNameWithoutExtension(str);
                            m_ProceduresDirectory = Path.GetDirectoryName(str);
                        }
                        else
                        {
                            m_ProjectName = str;
                            // DataDirectory throws ApplicationException when no Data folder is
                            // found, and that exception leaves the constructor.
                            m_ProceduresDirectory = Path.Combine(DataDirectory, ProjectName);
                        }
                    }
                    else
                    {
                        Vice.Core.Logging.LogMessage("Belsarix", "Running as remote editor, supplied project ignored.");
                    }
                }
                else if ((str = MatchCommandlineSwitch(arg, "port")) != null)
                {
                    int value = 0;
                    if (int.TryParse(str, out value))
                    {
                        m_NetworkPort = value;
                    }
                }
            }
        }

        void ApplyCommandlineLogSettings()
        {
            // Needed to detect the command line args before creating root, but need them in effect after it's created.

            foreach (string c in m_EnableLogCategories)
            {
                Logging.LogEnableCategory(c, true);
            }
        }

        /// <summary>
        /// Runs once per timer tick with capped dt. Order: camera keys, view contexts, auto-orbit,
        /// pending camera reset, engine processing, paced re-synthesis, grid setup and refresh,
        /// one-off initial selection, batched selection notices, hierarchy refresh, loading status,
        /// deferred quit, disconnect check, then the dynamic UI builders and save tracking.
        /// </summary>
        void Update(float dt)
        {
            // Do not put anything above this as it will skip out many important startup routines.
            if (m_Belsarix == null) return;

            UpdateKeys(dt);

            ViewContext.UpdateAll(dt);

            if (m_AutoRotateCamera && this.m_Camera != null)
            {
                // Orbit rate falls as interest grows: interest 0 gives 30 / 150 = 0.2 per second
                // of dt, interest 150 gives 30 / 300 = 0.1.
                double range = m_Camera.Interest + 150;
                double period = 30 / range;
                this.m_Camera.Orbit(dt * (float)(period), 0.0f);
            }

            if (m_IsCameraResetRequest)
            {
                m_IsCameraResetRequest = false;
                NPC("IsCameraReset");
                // The reset targets whichever camera is being driven; the live procedure's stored
                // camera is restored, else the default pose. Without a live procedure the flag is
                // cleared and nothing moves.
                Camera cam = (m_CameraMode == ECameraMode.Diags) ? m_DiagsCamera : m_Camera;
                if (LiveProcedure != null)
                {
                    if (!LiveProcedure.RestoreCamera(cam))
                    {
                        cam.BeginChange();
                        cam.LookAt(new Sharp3D.Math.Core.Vector3F(0.0f, 0.0f, 0.0f), new Sharp3D.Math.Core.Vector3F(0.0f, 4.0f, -3.0f), 10.0f);
                        cam.EndChange();
                    }
                }
            }

            m_Belsarix.Process();

            if (LiveProcedure != null)
            {
                float synth_time = LiveProcedure.LastSynthesisTime;
                // Minimum gap between re-syntheses: a quarter of the last synthesis time divided
                // by the number of synthesisers, e.g. 0.8 s with 4 synthesisers gives 0.05 s.
                float resched_period_paced = (0.25f * synth_time / (Library.Scheduler.Synthesizers.Count));

                bool reschedule = false;

                // Each tick turns a pending change flag into one accumulated request.
                if (m_UpdateRequested)
                {
                    m_RequestAccumulator += 1;
                    m_UpdateRequested = false;
                }

                // See if we have enough time to do something after

                m_SynthesisTimer -= dt;
                if (m_SynthesisTimer <= 0 && m_RequestAccumulator > 0)
                {
                    reschedule = true;
                }

                if (reschedule)
                {
                    if (Library.Scheduler.IsSynthesiserAvailable)
                    {
                        ShowProcedures();
                        // After a re-synthesis the backlog is cut to at most one: 3 pending leaves
                        // 1, and 1 leaves 0. The timer restarts at the paced period; when no
                        // synthesiser is free, the request waits for a later tick.
                        m_RequestAccumulator = System.Math.Min(m_RequestAccumulator - 1, 1);  /// we always allow one to pile up in cases where synthesis time is > resched paced
                        m_SynthesisTimer = resched_period_paced;
                    }
                }
            }

            if (m_GridProcedure == null)
            {
                InitDrawingAids();
            }

            // Grid countdown armed by HandleGridProcedureChanged; the rebind happens once, on the
            // tick it drops to zero or below.
            if (m_UpdateTimer_Grid > 0)
            {
                m_UpdateTimer_Grid -= dt;

                if (m_UpdateTimer_Grid <= 0)
                {
                    m_GuideLayer.SetClosures( new ProcedureClosure[] { m_GridClosure });
                }
            }

            // Runs once, when the library, its procedure list and a ready renderer are all
            // present. Picks the saved EditingProcedure, falling back to Tests/Main and then
            // Primitive/DiagnosticCube, makes it the edited and globally selected procedure, and
            // hooks renames so the live filter is matched again without the confirmation prompt.
            if (!this.m_InitialSelection && Library != null && Library.Directory != null && Library.Directory.Procedures != null && m_Belsarix != null && m_Belsarix.GetRenderer() != null && m_Belsarix.GetRenderer().IsReady)
            {
                // We can now choose the initial selection...

                int tid = Configuration.GetValue<int>("EditingProcedure", 0);

                ProcedureProbe selection = Library.Directory.FindProcedure(tid);

                ProcedureProbe cube = Library.Directory.Procedures.Where(p => p.Category == "Tests" && p.DisplayName == "Main").FirstOrDefault();
                if (cube == null)
                {
                    cube = Library.Directory.Procedures.Where(p => p.Category == "Primitive" && p.DisplayName == "DiagnosticCube").FirstOrDefault();
                }

                if (selection == null)
                {
                    selection = cube;
                }

                if (selection != null)
                {
                    this.SelectedProcedureObject = selection;
                    this.GlobalSelectionSet.Clear();
                    this.GlobalSelectionSet.AddObject(selection);
                    SwitchSelectionSet(Library.Directory, this.GlobalSelectionSet);
                    selection.IsSelected = true;
                }

                this.m_InitialSelection = true;

                Library.Directory.ProcedureRenamed += (proc) =>
                {
                    ApplyLiveProcedureFilter(false);
                };
            }

            // Batched notices for the selection-derived properties, raised at most once per tick
            // after any global selection change.
            if (m_GlobalSelectionChanged)
            {
                m_GlobalSelectionChanged = false;
                NPC("IsViewportSelected");
                NPC("IsSceneSelected");
                NPC("IsGridSelected");
                NPC("IsRendererSelected");
                NPC("IsSynthesisSchedulerSelected");
            }

            BelsarixHierarchyViewModel.Update();

            if (m_IsLoading)
            {
                UpdateLoading();
            }

            // Second half of save-then-quit: once saving ends, the flag is cleared before Close so
            // OnClosing's pending-quit check lets it through, and its unsaved-work prompt appears
            // only if procedures are still unsaved.
            if (Library != null)
            {
                if (!this.Library.IsSaving && m_QuitAfterSave)
                {
                    m_QuitAfterSave = false;
                    this.Close();
                }
            }

            if (m_Library != null && m_Belsarix != null)
            {
                // A lost connection closes the window without prompting, through ForceClose.
                if (!m_Belsarix.IsConnected)
                {
                    ForceClose();
                }
            }

            m_ProcEditorUI.Update();
            m_PropertyEditorUI.Update();
            m_ProcedureBrowserUI.Update();
            m_OperatorBrowserUI.Update();
            m_DragSourceDisplayUI.Update();
            m_EnginePanelUI.Update();
            m_EntityAnalysisPanelUI.Update();
            m_MenuPanelUI.Update();
            m_PropertyCollection.Update();

            UpdateSaveStateTracking();
        }

        /// <summary>
        /// Clears sidekick mode so OnClosing cannot turn the close into a hide, and sets
        /// m_ForcedClose so the unsaved-work prompt is skipped.
        /// </summary>
        void ForceClose()
        {
            this.IsSidekick = false;
            this.m_ForcedClose = true;
            this.Close();
        }

        string ProjectName
        {
            get
            {
                return m_ProjectName;
            }
        }

        /// <summary>
        /// Looks for a Data folder in the current directory and then up to four parent levels, five
        /// candidates in all, taking the first that exists; throws ApplicationException when none
        /// does. Evaluated anew on every access, including each XAML path below.
        /// </summary>
        string DataDirectory
        {
            get
            {
                /// This is currently a _terrible_ idea.. relying on the specifics of the filesystem layout.

                string curDir = Environment.CurrentDirectory;

                string lookup = "";
                string found = null;
                // lookup grows by one parent per pass: '', '..\', '..\..\' and so on, each
                // combined with the current directory and 'Data'.
                for (int n = 0; n < 5; n++)
                {
                    string cand = System.IO.Path.GetFullPath(System.IO.Path.Combine(curDir, lookup, "Data"));
                    if (System.IO.Directory.Exists(cand))
                    {
                        found = cand;
                        break;
                    }
                    lookup = "..\\" + lookup;
                }

                if (found == null)
                {
                    throw new ApplicationException("Unable to find Data directory.");
                }

                found = System.IO.Path.GetFullPath( found );

                return found;
            }
        }

        string ProceduresDirectory
        {
            get
            {
                return m_ProceduresDirectory;
            }
        }

        string UIDirectory
        {
            get
            {
                return Path.Combine(DataDirectory, "UI");
            }
        }

        /// <summary>
        /// Every bindable property here notifies through this method; names are plain strings, so
        /// renaming a property means updating its NPC strings too.
        /// </summary>
        protected void NPC(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        IAnalytics m_Analytics;
        Library m_Library;
        BelsarixRoot m_Belsarix;
        Multiverse m_Multiverse;
        UniverseLayer m_GuideLayer;
        UniverseLayer m_MainLayer;
        Entity m_MainEntity;
        Viewport m_Viewport;
        Camera m_Camera;
        Camera m_DiagsCamera;
        ECameraMode m_CameraMode;
        CameraControl_Physics m_CameraPhysics;
        DispatcherTimer m_Timer;
        DateTime m_StartTimer;
        DateTime m_TimerMark;

        ///
        ProcedureProbe m_GridProcedure;
        ProcedureClosure m_GridClosure;
        ///

        ProcedureProbe m_SelectedProcedure;
        /// <summary>
        /// Tab list for open procedures; ActivateProcedure hooks each entry's PropertyChanged and
        /// DeactivateProcedure unhooks it.
        /// </summary>
        ObservableCollection<ActiveProcedure> m_ActiveProcedures = new ObservableCollection<ActiveProcedure>();
        List<ProcedureProbe> m_LiveProcedures = new List<ProcedureProbe>();
        string m_LiveProcedureFilter;
        string m_WatchDirectory;
        System.IO.FileSystemWatcher m_DirectoryWatcher;
        EntityAnalysis m_UniverseAnalysis;
        #region Misc state management.

        bool m_InitialSelection = false;
        bool m_QuitAfterSave = false;
        string m_ProjectName;
        string m_ProceduresDirectory;
        /// <summary>
        /// Synthesis pacing state: a flag set by change and watcher events, the accumulated request
        /// backlog, and seconds left before the next allowed re-synthesis; m_UpdateTimer_Grid is
        /// the grid rebind countdown.
        /// </summary>
        bool m_UpdateRequested;
        int m_RequestAccumulator;
        float m_SynthesisTimer;
        float m_UpdateTimer_Grid;

        /// <summary>
        /// Only one button is tracked at a time; the latest press clears the other two.
        /// </summary>
        bool m_LeftDown;
        bool m_MiddleDown;
        bool m_Rightdown;
        System.Drawing.Point m_LastPos;
        bool m_ViewportVisible;
        bool m_AutoRotateCamera;
        bool m_ForcedClose;
        bool m_AnyUnsavedProcedures;
        /// <summary>
        /// Used as a set of held keys; the values are always null.
        /// </summary>
        Dictionary<System.Windows.Input.Key, object> m_KeysDown = new Dictionary<System.Windows.Input.Key, object>();
        bool m_IsAdvancedUI;
        bool m_IsSidekick;
        DynamicUIBuilder m_ProcEditorUI;
        DynamicUIBuilder m_PropertyEditorUI;
        DynamicUIBuilder m_ProcedureBrowserUI;
        DynamicUIBuilder m_OperatorBrowserUI;
        DynamicUIBuilder m_DragSourceDisplayUI;
        DynamicUIBuilder m_EnginePanelUI;
        DynamicUIBuilder m_EntityAnalysisPanelUI;
        DynamicUIBuilder m_MenuPanelUI;
        ViewContext m_PropertyViewContext;
        bool m_GlobalSelectionChanged;
        /// <summary>
        /// Re-entrancy guard for SetLiveProcedures; set for the duration of one call.
        /// </summary>
        bool m_SetLiveFlag;
        #endregion

        #region Remote editing

        /// <summary>
        /// Remote-editor entry that switches sidekick mode on or off.
        /// </summary>
        public void EnableSidekick(bool enable)
        {
            IsSidekick = enable;
        }

        /// <summary>
        /// Id 0 only brings the window forward. Any other id is looked up and made the edited
        /// procedure, which clears the selection if nothing is found. A minimised window is
        /// restored to normal before being shown.
        /// </summary>
        public void ShowProcedure(int proc_id)
        {
            if (proc_id != 0)
            {
                var proc = Library.Directory.FindProcedure(proc_id);
                SelectedProcedureObject = proc;
            }
            this.Activate();
            if (this.WindowState == System.Windows.WindowState.Minimized)
            {
                this.WindowState = System.Windows.WindowState.Normal;
            }
            this.Show();
        }

        /// <summary>
        /// A connection disruption reported by the remote side closes the window without prompting.
        /// </summary>
        public void NotifyConnectionDisruption()
        {
            ForceClose();
        }

        public void RemoteSaveRequested()
        {
            Save();
        }
        #endregion

        /// <summary>
        /// Forwards the start or end of saving to the plugin root together with whether unsaved
        /// procedures remain, and shows a wait cursor while the library reports an edit in
        /// progress.
        /// </summary>
        void HandleLibraryPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSaving")
            {
                if (Library.IsSaving)
                {
                    global::Belsarix.Plugin.BelsarixRoot.Instance.NotifySaveStatus(true, Library.UnsavedProcedureCount > 0);
                }
                else
                {
                    global::Belsarix.Plugin.BelsarixRoot.Instance.NotifySaveStatus(false, Library.UnsavedProcedureCount > 0);
                }
            }
            else if (e.PropertyName == "IsEditInProgress")
            {
                if (Library.IsEditInProgress)
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                }
                else
                {
                    Mouse.OverrideCursor = null;
                }
            }
        }

        /// <summary>
        /// Polls the global dirty flag each tick; zero means nothing to do. A positive result
        /// clears the unsaved state, but only when the library has no unsaved procedures left; a
        /// negative result sets it. The plugin root is told only when the state flips.
        /// </summary>
        void UpdateSaveStateTracking()
        {
            int dirty = Commands2.DirtyFlag.CheckGlobalChanges();
            if (dirty != 0)
            {
                if (dirty > 0)
                {
                    if (Library.UnsavedProcedureCount <= 0 && this.IsUnsavedChanges == true)
                    {
                        IsUnsavedChanges = false;
                        if (global::Belsarix.Plugin.BelsarixRoot.Instance != null)
                        {
                            global::Belsarix.Plugin.BelsarixRoot.Instance?.NotifySaveStatus(Library.IsSaving, false);
                        }
                    }
                }
                else
                {
                    if (this.IsUnsavedChanges == false)
                    {
                        IsUnsavedChanges = true;
                        global::Belsarix.Plugin.BelsarixRoot.Instance?.NotifySaveStatus(Library.IsSaving, true);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilt from DataDirectory on every access, so each read repeats the Data folder search.
        /// </summary>
        string ProcGraphXAMLFile 
        {
            get
            {
                return Path.Combine(UIDirectory, "ProcedureGraph.xaml");
            }
        }

        string PropEditorXAMLFile
        {
            get
            {
                return Path.Combine(UIDirectory, "PropertyEditor.xaml");
            }
        }

        string OperatorBrowserXAMLFile
        {
            get
            {
                return Path.Combine(UIDirectory, "OperatorBrowser.xaml");
            }
        }

        string DragSourceDisplayXAMLFile
        {
            get
            {
                return Path.Combine(UIDirectory, "DragSourceDisplay.xaml");
            }
        }

        string EnginePanelXAMLFile
        {
            get
            {
                return Path.Combine(UIDirectory, "EnginePanel.xaml");
            }
        }

        string EntityAnalysisPanelXAMLFile
        {
            get
            {
                return Path.Combine(UIDirectory, "EntityAnalysisPanel.xaml");
            }
        }

        string MenuPanelXAMLFile
        {
            get
            {
                return Path.Combine(UIDirectory, "MenuDisplay.xaml");
            }
        }

        #region Mouse Handling

        /// <summary>
        /// Records a single held button, testing Left, then Middle, then Right, and the press
        /// position that HandleMouseMove measures its deltas from.
        /// </summary>
        void HandleMouseDown(object sender, System.Windows.Forms.MouseEventArgs mea)
        {
            if (mea.Button.HasFlag(System.Windows.Forms.MouseButtons.Left))
            {
                this.m_LeftDown = true;
                this.m_MiddleDown = false;
                this.m_Rightdown = false;
            }
            else if (mea.Button.HasFlag(System.Windows.Forms.MouseButtons.Middle))
            {
                this.m_LeftDown = false;
                this.m_MiddleDown = true;
                this.m_Rightdown = false;
            }
            else if (mea.Button.HasFlag(System.Windows.Forms.MouseButtons.Right))
            {
                this.m_LeftDown = false;
                this.m_MiddleDown = false;
                this.m_Rightdown = true;
            }

            this.m_LastPos = mea.Location;
        }
        
        /// <summary>
        /// Releasing the left button while the viewport view is active toggles auto-orbit, so a
        /// plain click starts or stops it.
        /// </summary>
        void HandleMouseUp(object sender, System.Windows.Forms.MouseEventArgs mea)
        {
            this.m_LeftDown = false;
            this.m_MiddleDown = false;
            this.m_Rightdown = false;
            if (mea.Button == System.Windows.Forms.MouseButtons.Left && View.Global.ActiveView == m_ViewportPanel)
            {
                this.m_AutoRotateCamera = !this.m_AutoRotateCamera;
            }
        }

        /// <summary>
        /// Forwards the move to the viewport view context and takes focus, then drives the camera
        /// in use by the pixel delta: middle drag orbits one degree per pixel with Alt, slides with
        /// Shift, elevates with Ctrl and pans otherwise; right drag rotates at half a degree per
        /// pixel and stops auto-orbit. A left drag moves no camera here.
        /// </summary>
        void HandleMouseMove(object sender, System.Windows.Forms.MouseEventArgs mea)
        {
            this.m_ViewportPanel.NotifyMouseMove(sender, mea.Location);
            this.m_ViewportWindow.Focus();

            Camera cam = (m_CameraMode == ECameraMode.Diags) ? m_DiagsCamera : m_Camera;
            if (cam != null)
            {
                float dx = mea.Location.X - this.m_LastPos.X;
                float dy = mea.Location.Y - this.m_LastPos.Y;
                this.m_LastPos = mea.Location;

                cam.BeginChange();

                bool alt = (GetAsyncKeyState(System.Windows.Forms.Keys.Menu) & 0x8000) != 0;
                bool ctrl = (GetAsyncKeyState(System.Windows.Forms.Keys.ControlKey) & 0x8000) != 0;
                bool shift = (GetAsyncKeyState(System.Windows.Forms.Keys.ShiftKey) & 0x8000) != 0;

                // Translation per pixel scales with interest: interest 200 gives 1 unit per pixel
                // and interest 20 gives 0.1.
                float drift = 0.005f * cam.Interest;

                if (!this.m_LeftDown)
                {
                    if (this.m_MiddleDown)
                    {
                        if (alt)
                        {
                            cam.Orbit(dx * Vice.Core.Maths.Constants.DegreesToRadians, -dy * Vice.Core.Maths.Constants.DegreesToRadians);
                        }
                        else if (shift)
                        {
                            cam.Slide(dx * drift, dy * drift);
                        }
                        else if (ctrl)
                        {
                            cam.Elevate(dy * drift);
                        }
                        else
                        {
                            cam.Pan(-dx * drift, -dy * drift);
                        }
                    }
                    else if (this.m_Rightdown)
                    {
                        cam.Rotate(dx * Vice.Core.Maths.Constants.DegreesToRadians * 0.5f, -dy * Vice.Core.Maths.Constants.DegreesToRadians * 0.5f);
                        this.m_AutoRotateCamera = false;
                    }
                }
                cam.EndChange();
            }
        }

        /// <summary>
        /// Polled each tick rather than per key event. With Ctrl up, W and S or X dolly forward and
        /// back, D and A move sideways, E and Q raise and lower, each at 0.05 times interest per
        /// tick without dt scaling; opposing keys cancel. Moving the main camera stops auto-orbit.
        /// </summary>
        void UpdateKeys(float dt)
        {
            bool ctrl = (GetAsyncKeyState(System.Windows.Forms.Keys.ControlKey) & 0x8000) != 0;

            Camera cam = (m_CameraMode == ECameraMode.Diags) ? m_DiagsCamera : m_Camera;
            if (cam != null)
            {
                if (!ctrl)
                {
                    float drift = 0.05f * cam.Interest;

                    bool w_key = m_KeysDown.ContainsKey(System.Windows.Input.Key.W);
                    bool s_key = m_KeysDown.ContainsKey(System.Windows.Input.Key.S) || m_KeysDown.ContainsKey(System.Windows.Input.Key.X);
                    bool a_key = m_KeysDown.ContainsKey(System.Windows.Input.Key.A);
                    bool d_key = m_KeysDown.ContainsKey(System.Windows.Input.Key.D);
                    bool e_key = m_KeysDown.ContainsKey(System.Windows.Input.Key.E);
                    bool q_key = m_KeysDown.ContainsKey(System.Windows.Input.Key.Q);
                    if (w_key || s_key || a_key || d_key || e_key || q_key)
                    {
                        // Each axis sums its two keys: interest 100 with W and D held gives d = 5
                        // and s = 5, while W with S gives d = 0.
                        float d = (((w_key ? 1.0f : 0.0f) + (s_key ? (-1.0f) : 0.0f)) * drift);
                        float s = (((d_key ? 1.0f : 0.0f) + (a_key ? (-1.0f) : 0.0f)) * drift);
                        float v = (((e_key ? 1.0f : 0.0f) + (q_key ? (-1.0f) : 0.0f)) * drift);

                        cam.BeginChange();
                        if (w_key | s_key | a_key | d_key)
                        {
                            cam.Dolly(s, d);
                        }
                        if (e_key | q_key)
                        {
                            cam.Elevate(v);
                        }
                        cam.EndChange();

                        if (cam == m_Camera)
                        {
                            m_AutoRotateCamera = false;
                        }
                    }
                }
            }
        }


        #endregion

        #region Zoom

        void FormMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            DoMouseWheel(e.Delta);
        }
        void HandleMouseWheel(object sender, System.Windows.Forms.MouseEventArgs mea)
        {
            DoMouseWheel(mea.Delta);
        }

        /// <summary>
        /// Zoom step is delta times 0.007 times max(0.01, 0.1 times interest): one notch of 120 at
        /// interest 50 gives 0.84 x 5 = 4.2, and at interest 0 gives 0.84 x 0.01 = 0.0084. It
        /// checks m_Camera but moves the diags camera in Diags mode.
        /// </summary>
        void DoMouseWheel(int delta)
        {
            if (m_Camera != null)
            {
                var cam = (m_CameraMode == ECameraMode.Diags) ? m_DiagsCamera : m_Camera;

                cam.BeginChange();
                float amt = delta * 0.007f;
                float speed = Math.Max(GRID_UPDATE_TIMEOUT, 0.1f * cam.Interest);
                float wheel = amt * speed;

                cam.Approach(wheel);

                cam.EndChange();
            }
        }
        #endregion

        #region Key Handling

        /// <summary>
        /// Indexer assignment rather than Add, so auto-repeat of a held key overwrites the entry
        /// instead of throwing on a duplicate key.
        /// </summary>
        void HandleKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            m_KeysDown[e.Key] = null;
        }

        void HandleKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (m_KeysDown.ContainsKey(e.Key))
            {
                m_KeysDown.Remove(e.Key);
            }
        }

        #endregion

        #region Alternative Xaml Loading

        /// <summary>
        /// Searches the resources of the procedure editor, property editor and procedure browser
        /// content in that order, each only when its content is a UserControl, returning the first
        /// non-null hit or null.
        /// </summary>
        public object TryFindDynamicResource(string name)
        {
            object r = null;

            if (this.m_ProcedureEditor.Content is UserControl)
            {
                r = ((UserControl)this.m_ProcedureEditor.Content).Resources[name];
            }
            if (r == null && this.m_PropertyEditor.Content is UserControl)
            {
                r = ((UserControl)this.m_PropertyEditor.Content).Resources[name];
            }
            if (r == null && this.m_ProcedureBrowser.Content is UserControl)
            {
                r = ((UserControl)this.m_ProcedureBrowser.Content).Resources[name];
            }

            return r;
        }

        #endregion

        #region Engine Control...

        /// <summary>
        /// Replaces the live set with in_procs minus nulls, and null input empties it. Only when
        /// the ordered list differs does it stop viewing on the old first procedure, unhook and
        /// clear IsLive on the old set, display the new set, reset pacing and start viewing on the
        /// new first one. Order counts: [A,B] to [B,A] is a change.
        /// </summary>
        void SetLiveProcedures(IEnumerable<ProcedureProbe> in_procs, bool set_filter = false)
        {
            // stop mysterious recursion...
            if (m_SetLiveFlag)
                return;
            // Nested calls made while this runs are dropped, not deferred.
            m_SetLiveFlag = true;

            var procs = new List<ProcedureProbe>();
            if (in_procs != null)
            {
                procs.AddRange(in_procs.Where(p => p != null));
            }

            // A different count is a change without comparing items; equal counts are compared
            // position by position.
            bool proc_list_changed = m_LiveProcedures.Count != procs.Count;
            if (!proc_list_changed)
            {
                for (int i = 0; i < Math.Min(m_LiveProcedures.Count, procs.Count); ++i)
                {
                    if (m_LiveProcedures[i] != procs[i])
                    {
                        proc_list_changed = true;
                        break;
                    }
                }
            }

            if (proc_list_changed)
            {
                if (LiveProcedure != null)
                {
                    LiveProcedure.StopViewing(m_Camera, m_DiagsCamera);
                }
                foreach (ProcedureProbe proc in m_LiveProcedures)
                {
                    proc.Changed -= HandleLiveProcedureChanged;
                    proc.IsLive = false;
                }
                m_LiveProcedures = procs;
                ShowProcedures();
                NPC("LiveProcedures");
                NPC("LiveProcedure");
                NPC("LiveProcedureMatchList");
                NPC("LiveProcedureMatchCount");

                if (LiveProcedure != null)
                {
                    string proj_name = ProjectName;
                    string proc_name = proj_name + "\\" + LiveProcedure.FullName;
                    m_Analytics?.Open(proc_name, "View");
                }

                // Requests for the old set are discarded and the timer zeroed, so the next request
                // for the new set re-synthesises without waiting.
                m_UpdateRequested = false;
                m_RequestAccumulator = 0;
                m_SynthesisTimer = 0;
                if (LiveProcedure != null)
                {
                    LiveProcedure.StartViewing(m_Camera, m_DiagsCamera);
                }
                foreach (ProcedureProbe proc in m_LiveProcedures)
                {
                    proc.Changed += HandleLiveProcedureChanged;
                    proc.IsLive = true;
                }
            }
            // With set_filter the filter text follows the new set: one procedure's full name, or
            // empty. For more than one procedure the field is emptied without raising
            // LiveProcedureFilter.
            if (set_filter)
            {
                this.m_LiveProcedureFilter = "";
                if (this.LiveProcedures.Count == 1)
                {
                    this.m_LiveProcedureFilter = LiveProcedure.FullName;
                    NPC("LiveProcedureFilter");
                }
                else if (this.LiveProcedures.Count == 0)
                {
                    this.m_LiveProcedureFilter = "";
                    NPC("LiveProcedureFilter");
                }
            }
            m_SetLiveFlag = false;
        }

        /// <summary>
        /// Turns the filter into anchored regexes, one per '+'-separated part: '*' becomes '.*',
        /// '?' becomes '.', the listed metacharacters are escaped and other characters stay
        /// literal. 'Env*+Tests.Main' matches names starting with 'Env' or exactly 'Tests.Main'; an
        /// empty part becomes '^$'. Each procedure is added once, in library order.
        /// </summary>
        void ApplyLiveProcedureFilter(bool is_interactive = true)
        {
            var regex_list = new List<Regex>();
            foreach ( var spec in this.m_LiveProcedureFilter.Split('+') )
            {
                StringBuilder regexb = new StringBuilder();

                regexb.Append('^');

                foreach (char c in spec)
                {
                    if ("^[.${(\\+)|<>".Contains(c))
                    {
                        regexb.Append('\\').Append(c);
                    }
                    else if (c == '*')
                    {
                        regexb.Append(".*");
                    }
                    else if (c == '?')
                    {
                        regexb.Append('.');
                    }
                    else
                    {
                        regexb.Append(c);
                    }
                }

                regexb.Append('$');

                string real_regex = regexb.ToString();
                regex_list.Add( new Regex(real_regex) );
            }

            var matching_procedures = new List<ProcedureProbe>();
            foreach (var p in Library.Directory.Procedures)
            {
                foreach (var re_c in regex_list)
                {
                    if (re_c.Match(p.FullName).Success)
                    {
                        if (!matching_procedures.Contains(p))
                        {
                            matching_procedures.Add(p);
                        }
                    }
                }
            }

            // More than ten matches asks for confirmation when interactive; cancelling leaves the
            // live set as it was while the filter text keeps its new value.
            if (matching_procedures.Count > 10 && is_interactive)
            {
                if (MessageBox.Show(String.Format("The search expression '{0}' matches {1} procedures.\nAre you sure you want to view/evaluate this many procedures at once?",
                                    this.m_LiveProcedureFilter, matching_procedures.Count), "View Multiple Procedures", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                {
                    return;
                }
            }

            this.SetLiveProcedures(matching_procedures);
        }

        /// <summary>
        /// Disposes any previous watcher, then watches the directory tree for writes, file names
        /// and directory names only when the path is non-blank and exists. Only Changed is
        /// subscribed; Created, Deleted and Renamed have no handler here.
        /// </summary>
        void ApplyWatchDirectory()
        {
            if (m_DirectoryWatcher != null)
            {
                m_DirectoryWatcher.Dispose();
                m_DirectoryWatcher = null;
            }

            if (!String.IsNullOrWhiteSpace(m_WatchDirectory) && Directory.Exists( m_WatchDirectory ) )
            {
                m_DirectoryWatcher = new FileSystemWatcher();
                m_DirectoryWatcher.Path = m_WatchDirectory;
                m_DirectoryWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName;
                m_DirectoryWatcher.IncludeSubdirectories = true;

                m_DirectoryWatcher.Changed += OnWatchedDirectoryChanged;
                m_DirectoryWatcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// FileSystemWatcher raises this on a worker thread; it only sets the request flag, which
        /// Update reads on the UI thread.
        /// </summary>
        void OnWatchedDirectoryChanged(object sender, FileSystemEventArgs e)
        {
            m_UpdateRequested = true;
        }

        /// <summary>
        /// Opens the folder dialog at the current watch directory, or at the library's procedures
        /// directory when none is set; only OK applies the choice.
        /// </summary>
        public void SelectWatchDirectory(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
            if (!String.IsNullOrWhiteSpace(m_WatchDirectory))
            {
                fbd.SelectedPath = m_WatchDirectory;
            }
            else
            {
                fbd.SelectedPath = Library.ProceduresDirectory;
            }
            if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.WatchDirectory = fbd.SelectedPath;
            }
        }

        public void ClearWatchDirectory(object sender, RoutedEventArgs e)
        {
            // An empty path disposes the watcher without starting another, and is what gets saved
            // on close.
            this.WatchDirectory = "";
        }

        #endregion
    }
}
