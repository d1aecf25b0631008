/*
 * Base class for tools: a toolbox hands each tool its targets, contexts, view, undo history and
 * owning toolbox, then forwards input events to the virtual handlers. Targets are kept marshalled
 * and read back by interface type, while contexts may be raw or marshalled. The command API opens
 * commands in Begin and holds them as pending. End executes them and records them in the history
 * only once no pending command is still open. Drag-and-drop, the freeze flag and other cross-tool
 * state live in the one static Global object that every tool reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using Vice.Core.Common;
using Commands2;

namespace Vice.Core.Tools
{
    public abstract class Tool : INotifyPropertyChanged
    {
        #region Tool.ToolAttribute

        /// <summary>
        /// Names a type some target must expose for the tool to be offered; repeat the attribute to
        /// require several types, all of which must be met.
        /// </summary>
        [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
        public class TargetAttribute : Attribute {
            public Type TargetType;
            public TargetAttribute(Type t)
            {
                TargetType = t;
            }
        }

        /// <summary>
        /// Either places the tool in a toolbox type, leaving ContextType null, or requires a
        /// context of a given type, leaving ToolboxType Unknown; a class may carry several.
        /// </summary>
        [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
        public class ContextAttribute : Attribute
        {
            public Toolbox.ToolboxType ToolboxType;
            public Type ContextType;
            public ContextAttribute(Toolbox.ToolboxType t)
            {
                ToolboxType = t;
                ContextType = null;
            }
            public ContextAttribute(Type t)
            {
                ContextType = t;
                ToolboxType = Toolbox.ToolboxType.Unknown;
            }
        }

        #endregion

        #region Members

        /// <summary>
        /// View set by the toolbox; SetContexts appends it to the contexts when it is not already
        /// there.
        /// </summary>
        protected object View { get; private set; }
        private List<object> m_Contexts;
        public List<object> Contexts { get { return m_Contexts; } }
        /// <summary>
        /// Type names of the resolved contexts and targets, kept for display; null resolutions are
        /// left out.
        /// </summary>
        public ObservableCollection<object> Diags_Contexts { get; private set; }
        private List<IInterfaceMarshal> m_Targets;
        public ObservableCollection<object> Diags_Targets { get; private set; }
        public Point MousePosition { get; private set; }
        private Toolbox m_Toolbox;

        /// <summary>
        /// Decays from 1 to 0 through Update; see ActivityIndicator.
        /// </summary>
        private float m_ActivityIndicator = 0;
        #endregion

        #region Construction

        public Tool()
        {
            m_Contexts = new List<object>();
            Diags_Contexts = new ObservableCollection<object>();
            m_Targets = new List<IInterfaceMarshal>();
            Diags_Targets = new ObservableCollection<object>();
        }

        public override string ToString()
        {
            return GetType().Name;
        }
        #endregion

        #region Accessor

        /// <summary>
        /// Flattens every interface of every marshalled target, keeping those of type T; evaluated
        /// lazily, so it reads the targets anew on each enumeration.
        /// </summary>
        protected IEnumerable<T> GetTargets<T>()
        {
            foreach (IInterfaceMarshal im in m_Targets)
            {
                foreach (object o in im.GetInterfaces())
                {
                    if (o != null && o is T)
                    {
                        yield return (T)o;
                    }
                }
            }
        }

        /// Returns all the marshalled targets associated to this tool.
        public IEnumerable<IInterfaceMarshal> GetMarshalledTargets()
        {
            // Directly return the list, as it is already marshalled.
            return m_Targets;
        }

        /// <summary>
        /// Contexts may be stored raw or marshalled: marshalled ones contribute each interface of
        /// type T, raw ones themselves when they are T; nulls are skipped.
        /// </summary>
        protected IEnumerable<T> GetContexts<T>()
        {
            foreach ( object o in m_Contexts)
            {
                if ( o != null )
                {
                    IInterfaceMarshal im = o as IInterfaceMarshal;
                    if (im != null)
                    {
                        foreach (object io in im.GetInterfaces())
                        {
                            if (io != null && io is T)
                            {
                                yield return (T)io;
                            }
                        }
                    }
                    else if (o is T)
                    {
                        yield return (T)o;
                    }
                }
            }
        }
        #endregion

        #region SetContexts / SetTargets

        internal void SetToolbox(Toolbox tb)
        {
            m_Toolbox = tb;
        }

        /// <summary>
        /// Reports a change when the counts differ or any same-index pair fails
        /// ObjectMarshal.MatchObject, e.g. [a, b] against [a, c] differs at index 1. Only then is
        /// the passed list itself kept, with View appended, and the diagnostic names rebuilt.
        /// Returns whether anything changed.
        /// </summary>
        internal bool SetContexts(List<object> contexts)
        {
            bool changed = contexts.Count != m_Contexts.Count;
            for ( int i=0; i<Math.Min(contexts.Count, m_Contexts.Count); ++i)
            {
                if (!ObjectMarshal.MatchObject(contexts[i], m_Contexts[i]))
                {
                    changed = true;
                    break;
                }
            }

            if ( changed )
            {
                m_Contexts = contexts;
                if (View != null && !m_Contexts.Contains(View)) {
                    m_Contexts.Add(View);
                }

                Diags_Contexts.Clear();
                foreach (object o in m_Contexts)
                {
                    object resolved = o is IInterfaceMarshal ? ((IInterfaceMarshal)o).GetInterface() : o;
                    if (resolved != null)
                    {
                        Diags_Contexts.Add(resolved.GetType().Name);
                    }
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Same comparison as SetContexts; on change the stored list is rebuilt from the non-null
        /// targets, each marshalled, while the diagnostic names come from the targets as passed.
        /// </summary>
        internal bool SetTargets(List<object> targets)
        {
            bool changed = targets.Count != m_Targets.Count;
            for (int i = 0; i < Math.Min(targets.Count, m_Targets.Count); ++i )
            {
                if ( !ObjectMarshal.MatchObject(targets[i], m_Targets[i]))
                {
                    changed = true;
                    break;
                }
            }

            if ( changed )
            {
                m_Targets.Clear();
                m_Targets.AddRange(targets.Where(o => o != null).Select(o => ObjectMarshal.MarshalObject(o)));

                Diags_Targets.Clear();
                foreach (object o in targets)
                {
                    object resolved = o is IInterfaceMarshal ? ((IInterfaceMarshal)o).GetInterface() : o;
                    if (resolved != null)
                    {
                        Diags_Targets.Add(resolved.GetType().Name);
                    }
                }
                
                return true;
            }
            return false;
        }

        internal void SetView(object view)
        {
            View = view;
        }
        #endregion

        #region Tool Access API

        /// <summary>
        /// Returns the active tools of the owning toolbox's stack that are of the requested type,
        /// as the stack enumerates them; needs SetToolbox to have been called.
        /// </summary>
        protected IEnumerable<ToolType> FindTools<ToolType>()
        {
            return m_Toolbox.Stack.EnumerateActiveTools().OfType<ToolType>();
        }

        public Toolbox GetToolbox()
        {
            return m_Toolbox;
        }

        #endregion

        #region Tool Event Dispatch API

        /// <summary>
        /// Sets the flag on the shared Global state, so it applies to every tool, not just this
        /// one.
        /// </summary>
        protected void Freeze(bool want_frozen_tools)
        {
            Global.Frozen = want_frozen_tools;
        }

        public virtual void Activate()
        {

        }

        public virtual void Deactivate()
        {

        }

        public virtual void Trigger(object data)
        {

        }

        /// <summary>
        /// Each input handler returns whether it handled the event; every default here returns
        /// false.
        /// </summary>
        public virtual bool MouseDown(MouseButton button, Point pos)
        {
            return false;
        }

        public virtual bool MouseUp(MouseButton button, Point pos)
        {
            return false;
        }

        public virtual bool MouseDoubleClick(MouseButton button, Point pos)
        {
            return false;
        }

        /// <summary>
        /// Overrides should call the base so MousePosition stays current.
        /// </summary>
        public virtual bool MouseMove(Point pos, Vector delta)
        {
            MousePosition = pos;
            return false;
        }

        public virtual bool BeginDrag(MouseButton button, Point pos)
        {
            return false;
        }

        public virtual bool EndDrag(MouseButton button, Point pos)
        {
            return false;
        }

        public virtual bool Drag(MouseButton button, Point pos, Vector delta)
        {
            return false;
        }

        public virtual bool Wheel(float amount)
        {
            return false;
        }

        public virtual bool Press(Key key, Point pos)
        {
            return false;
        }

        public virtual bool Release(Key key, Point pos)
        {
            return false;
        }

        /// <summary>
        /// Overrides should call the base, or the activity indicator stops decaying.
        /// </summary>
        public virtual void Update(float dt)
        {
            UpdateActivityIndicator(dt);
        }

        public virtual object[] GetMenuItems()
        {
            return null;
        }

        public virtual void ExecuteMenuItem(object identifier)
        {

        }

        public virtual bool FlagKeyEventAsHandled
        {
            get
            {
                return true;
            }
        }

        #endregion

        #region Drag and Drop

        protected void StartDragAndDrop(object source)
        {
            Global.StartDragAndDrop(this, source);
        }

        protected void StopDragAndDrop()
        {
            Global.StopDragAndDrop(this);
        }

        #endregion

        #region IsAlt / IsControl / IsShift

        /// <summary>
        /// Win32 call reporting a key's state at the moment of the call rather than from the
        /// message queue; the high bit 0x8000 is set while the key is down.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(System.Windows.Forms.Keys vKey);

        protected bool IsAlt
        {
            get
            {
                // Keys.Menu is the Alt key.
                return (GetAsyncKeyState(System.Windows.Forms.Keys.Menu) & 0x8000) != 0;
            }
        }

        protected bool IsControl
        {
            get
            {
                return (GetAsyncKeyState(System.Windows.Forms.Keys.ControlKey) & 0x8000) != 0;
            }
        }

        protected bool IsShift
        {
            get
            {
                return (GetAsyncKeyState(System.Windows.Forms.Keys.ShiftKey) & 0x8000) != 0;
            }
        }

        #endregion

        #region Global Tool State (Drag & Drop)

        /// <summary>
        /// One instance read by every tool and toolbox.
        /// </summary>
        public static ToolGlobalStateData Global = new ToolGlobalStateData();

        #endregion

        #region Command API

        protected CommandHistory History { get; private set; }

        /// <summary>
        /// Commands opened by BeginCommand and not yet flushed by a closing End; they are executed
        /// and recorded together once all have closed.
        /// </summary>
        private List<Command> m_PendingCommands = new List<Command>();

        /// <summary>
        /// True while some pending command has not finished closing; a non-empty list of fully
        /// closed commands reads false.
        /// </summary>
        bool IsPendingCommands { get { return m_PendingCommands.Any(command => !command.IsCloseComplete); } }

        bool IsInteracting { get { return IsPendingCommands; } }

        internal void SetHistory(CommandHistory history)
        {
            History = history;
        }

        /// <summary>
        /// Opens and closes in one go, skipping End when Begin fails. Unlike EndCommand it leaves
        /// IsExecuteComplete unset, so the flush runs Execute on these commands.
        /// </summary>
        protected bool IssueCommand(Command command)
        {
            CommandSequence commands = new CommandSequence();
            commands.Add(command);
            return IssueCommand(commands);
        }

        protected bool IssueCommand(CommandSequence commands)
        {
            return BeginCommandInternal(commands) && EndCommandInternal(commands);
        }
        
        protected bool BeginCommand(Command command)
        {
            CommandSequence commands = new CommandSequence();
            commands.Add(command);
            return BeginCommand(commands);
        }

        protected bool BeginCommand(CommandSequence commands)
        {
            return BeginCommandInternal(commands);
        }

        protected bool EndCommand(Command command)
        {
            CommandSequence commands = new CommandSequence();
            commands.Add(command);
            return EndCommand(commands);
        }

        /// <summary>
        /// Marks the commands as already executed before closing, so the flush records them without
        /// calling Execute; their effect must already be applied during the interaction, as
        /// TextBoxEditing does with ApplyEdit.
        /// </summary>
        protected bool EndCommand(CommandSequence commands)
        {
            foreach (Command c in commands.EnumerateAllForwards())
            {
                c.IsExecuteComplete = true;
            }
            return EndCommandInternal(commands);
        }

        /// <summary>
        /// Opens each command and its opposite, linking the opposite back to its command when it
        /// has no back link yet. If any command still lacks an opposite it logs and returns false
        /// before anything becomes pending; otherwise all become pending and get NotifyBegin, in
        /// sequence order.
        /// </summary>
        private bool BeginCommandInternal(CommandSequence commands)
        {
            foreach (Command c in commands.EnumerateAllForwards())
            {
                if (c.Open()) c.IsOpenComplete = true;

                if ( c.Opposite != null && c.Opposite.Opposite == null )
                {
                    // If the opposite is a sequence, it is not built until the command is opened!
                    c.Opposite.Opposite= c;
                }
                if ( c.Opposite != null && c.Opposite.Open()) c.Opposite.IsOpenComplete = true;
            }

            foreach(Command c in commands.EnumerateAllForwards())
            {
                if ( c.Opposite == null )
                {
                    System.Console.WriteLine("Command " + c.ToString() + " has no undo.");
                    return false;
                }
            }

            foreach (Command c in commands.EnumerateAllForwards())
            { 
                m_PendingCommands.Add(c);
            }
                
            foreach (Command c in commands.EnumerateAllForwards())
            {
                c.NotifyBegin();
            }
            return true;
        }

        /// <summary>
        /// Closes each command and its opposite, then waits until no pending command is still open:
        /// e.g. with two BeginCommand calls outstanding, the first End only closes its commands,
        /// and the second End executes and records both.
        /// </summary>
        private bool EndCommandInternal(CommandSequence commands)
        {
            foreach (Command c in commands.EnumerateAllForwards())
            {
                if ( c.Close() ) c.IsCloseComplete = true;
                if (c.Opposite.Close()) c.Opposite.IsCloseComplete = true;
            }

            if ( !IsPendingCommands )
            {
                CommandSequence execute_sequence = new CommandSequence();
                foreach (Command command in m_PendingCommands)
                {
                    if ( !command.IsExecuteComplete )
                    {
                        command.Execute();
                        command.IsExecuteComplete = true;
                    }
                    execute_sequence.Add(command);
                }

                // Only the commands passed to this End are checked for effect, yet on any effect
                // all pending commands are recorded.
                bool any_effect = false;
                foreach (Command c in commands.EnumerateAllForwards())
                {
                    if ( c.CheckEffect() )
                    {
                        any_effect = true;
                    }
                }

                if (any_effect)
                {
                    // If this sequence contains a single command,
                    // then supply that command entirely and ignore
                    // the fake nester.
                    if (execute_sequence.CommandCount > 0)
                    {
                        ICommandExecution execute_set = execute_sequence;
                        if (execute_sequence.CommandCount == 1)
                        {
                            execute_set = m_PendingCommands[0];
                        }
                        History.Add(execute_set);
                    }

                    // Dirty marks and NotifyEnd happen only when something took effect; an end
                    // with no effect records and notifies nothing.
                    foreach (ICommandExecution c in execute_sequence.EnumerateAllForwards())
                    {
                        foreach (Command com in c.EnumerateDoCommands())
                        {
                            com.Dirty(DirtyFlag.Operation.Edit);
                        }
                    }

                    foreach (Command c in commands.EnumerateAllForwards())
                    {
                        c.NotifyEnd();
                    }
                }
            }

            // Pending is cleared once every pending command has closed, even when nothing is recorded.
            if ( !IsPendingCommands )
            {
                m_PendingCommands.Clear();
            }

            // Returns true in every case; only Begin can return false.
            return true;
        }

        #endregion

        #region Debugging

        /// <summary>
        /// Describes the first marshalled target of a targeted command with its dirty flag, using
        /// "?" for a flag the object lacks and as the whole result when there is no target.
        /// </summary>
        static public string DescribeTarget(Command cmd)
        {
            TargettedCommand tcmd = cmd as TargettedCommand;
            if ( tcmd != null )
            {
                IInterfaceMarshal m = tcmd.GetMarshalledTargets().FirstOrDefault();
                if ( m != null )
                {
                    object o = m.GetInterface();
                    if ( o != null )
                    {
                        IHasDirtyFlag dfo = o as IHasDirtyFlag;
                        string flag = dfo != null ? dfo.DirtyFlag.ToString() : "?";
                        return string.Format("{0} ({1})", o, flag);
                    }
                }
            }
            return "?";
        }

        /// <summary>
        /// Uses the short type name when ToString gives the full one, e.g. "Ns.Cmd" becomes "Cmd";
        /// a custom ToString is kept.
        /// </summary>
        static public string DescribeObject(object o)
        {
            string s = o.ToString();
            if (s == o.GetType().FullName)
            {
                s = o.GetType().Name; 
            }
            return s;
        }

        /// <summary>
        /// Builds one line per do-command in columns: target description padded to 50 characters,
        /// the command, then its opposite from column 100 when there is one.
        /// </summary>
        protected void DumpCommandSequence(IEnumerable<ICommandExecution> commands)
        {
            foreach (ICommandExecution c in commands)
            {
                foreach (Command com in c.EnumerateDoCommands())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(DescribeTarget(com));
                    while (sb.Length < 50)
                    {
                        sb.Append(' ');
                    }
                    sb.Append(DescribeObject(com));
                    if (com.Opposite != null)
                    {
                        while (sb.Length < 100)
                        {
                            sb.Append(' ');
                        }
                        sb.Append(DescribeObject(com.Opposite));
                    }
                }
            }
        }

        #endregion

        #region INotifyPropertyChanged

        /// <summary>
        /// Raises PropertyChanged for one property name; with no subscribers nothing happens.
        /// </summary>
        void NPC(string name)
        {
            if ( PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Activity Indicator

        /// <summary>
        /// Counts down by elapsed time, e.g. a dt of 0.25 takes a fresh trigger from 1 to 0 in four
        /// updates; Math.Max keeps it from going negative.
        /// </summary>
        private void UpdateActivityIndicator(float dt)
        {
            if (ActivityIndicator > 0)
            {
                // Progress downwards towards 0 at a constant rate.
                ActivityIndicator = Math.Max(0, ActivityIndicator - dt);
            }
        }
        /// <summary>
        /// Sets the indicator to full, from which Update decays it.
        /// </summary>
        internal void TriggerActivityIndicator()
        {
            ActivityIndicator = 1.0f;
        }

        public float ActivityIndicator
        {
            get
            {
                return m_ActivityIndicator;
            }
            // Notifies only on a real change, so the decay stops raising events once it rests at
            // 0.
            set
            {
                if (value != m_ActivityIndicator)
                {
                    m_ActivityIndicator = value;
                    NPC("ActivityIndicator");
                }
            }
        }

        #endregion
    }
}
