/*
 * A toolbox is itself a tool that decides which tool types apply to its current targets and
 * contexts. A static registry of concrete Tool types is filled from assemblies. On each real
 * change of targets or contexts, the toolbox deactivates its running tools. It then keeps the
 * registered types whose toolbox-type attribute equals its own and whose target and context
 * requirements are all met. It creates, wires and activates one instance of each such Augmenter
 * and only lists the other types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using Vice.Core.Common;
using System.Windows.Input;

namespace Vice.Core.Tools
{
    public class Toolbox : Tool
    {
        #region Construction

        public Toolbox(ToolStack stack, ToolboxType type)
        {
            Stack = stack;
            m_Type = type;

            AvailableToolTypes = new ObservableCollection<Type>();
            ActiveTools = new ObservableCollection<Tool>();
        }

        /// <summary>
        /// Registers this assembly's tools before the class is first used; other assemblies are
        /// added by calling RegisterTools.
        /// </summary>
        static Toolbox()
        {
            AllToolTypes = new List<Type>();

            RegisterTools(typeof(Toolbox));
        }

        /// <summary>
        /// Adds every non-abstract Tool subclass of the given type's assembly, Toolbox included;
        /// calling it twice for one assembly lists its types twice.
        /// </summary>
        public static void RegisterTools(Type type_in_assembly_containing_tools)
        {
            Type[] all_types = type_in_assembly_containing_tools.Assembly.GetTypes();
            foreach (Type t in all_types)
            {
                if ( typeof(Tool).IsAssignableFrom(t) && !t.IsAbstract )
                {
                    AllToolTypes.Add(t);
                }
            }
        }
        #endregion

        #region Public API

        /// <summary>
        /// Shared by all toolboxes and filled only by RegisterTools.
        /// </summary>
        public static List<Type> AllToolTypes { get; private set; }

        public ObservableCollection<Type> AvailableToolTypes { get; private set; }
        public ObservableCollection<Tool> ActiveTools { get; private set; }

        internal ToolStack Stack { get; private set; }
        public ToolboxType Type { get { return m_Type; } }

        public enum ToolboxType
        {
            Unknown,
            Editor,
            View,
            Selection,
            Hover,
            Drag,
            Keyboard,

            // Other names of the layers above, as the tools and views use them: global commands
            // on the editor, text entry on the view under the cursor, actions on the selection,
            // gestures starting on the hovered element, and drops while dragging.
            Control = Selection,
            Action = Editor,
            Persistent = Editor,
            Viewing = Editor,
            Table = Editor,
            MouseHover = Editor,
            TextEntry = View,
            Browser = Selection,
            Library = Selection,
            MouseGesture = Selection,
            Structure = Selection,
            Default = Hover,
            Editing = Hover,
            MouseDrag = Hover,
            System = Hover,
            Creation = Drag,
            DragAndDrop = Drag
        }

        #endregion

        #region Context/Target Manipulation

        /// <summary>
        /// Configures the "tools" command to use the given targets.
        /// </summary>
        public void SetTargets(IEnumerable<object> targets, IEnumerable<object> contexts)
        {
            // Contexts are set before targets, and both calls always run, so neither is skipped
            // when the other has changed.
            bool contexts_changed = SetContexts(contexts.ToList());
            bool targets_changed = SetTargets(targets.ToList());

            if ( contexts_changed || targets_changed )
            {
                // Deactivate auguments.
                while ( ActiveTools.Count > 0 )
                {
                    // Tools are deactivated oldest first, and each is removed only after its
                    // Deactivate returns.
                    ActiveTools[0].Deactivate();
                    ActiveTools.RemoveAt(0);
                }

                // Query which commands are available.
                AvailableToolTypes.Clear();
                foreach (Type tool_type in AllToolTypes)
                {
                    // A type's toolbox is the first non-Unknown toolbox type among its context
                    // attributes; a type without one defaults to Unknown and is offered only by a
                    // toolbox of that type.
                    Toolbox.ToolboxType t = tool_type.GetCustomAttributes(typeof(Tool.ContextAttribute), false)
                        .Where(tc => ((Tool.ContextAttribute)tc).ToolboxType != ToolboxType.Unknown)
                        .Select(tc => ((Tool.ContextAttribute)tc).ToolboxType)
                        .FirstOrDefault();
                    if (  t == Type)
                    {
                        IEnumerable<Type> required_targets = tool_type.GetCustomAttributes(typeof(Tool.TargetAttribute), false).Select(ta => ((Tool.TargetAttribute)ta).TargetType);
                        IEnumerable<Type> required_contexts = tool_type.GetCustomAttributes(typeof(Tool.ContextAttribute), false)
                            .Where(ca => ((Tool.ContextAttribute)ca).ContextType != null && ((Tool.ContextAttribute)ca).ToolboxType == ToolboxType.Unknown)
                            .Select(ca => ((Tool.ContextAttribute)ca).ContextType);
                        // Each required type counts once if any target object is assignable to it,
                        // e.g. a tool requiring TextBox and Slider with only a TextBox target
                        // meets 1 of 2 and is not offered.
                        int targets_met = required_targets.Count(rt => GetTargets<object>().Any(obj => rt.IsAssignableFrom(obj.GetType())));
                        int contexts_met = required_contexts.Count(rc => GetContexts<object>().Any(obj => rc.IsAssignableFrom(obj.GetType())));

                        if (targets_met == required_targets.Count() && contexts_met == required_contexts.Count())
                        {
                            AvailableToolTypes.Add(tool_type);
                        }
                    }
                }

                // Activate relevant augmenters.
                foreach (Type available_type in AvailableToolTypes)
                {
                    if ( typeof(Augmenter).IsAssignableFrom(available_type))
                    {
                        // Each activation creates a fresh instance, so nothing of an earlier
                        // instance carries over.
                        Tool tool = (Tool)Activator.CreateInstance(available_type);
                        ActiveTools.Add(tool);

                        // Get all required targets
                        IEnumerable<Type> required_targets = available_type.GetCustomAttributes(typeof(Tool.TargetAttribute), false).Select(ta => ((Tool.TargetAttribute)ta).TargetType);
                        // Get all required contexts
                        IEnumerable<Type> required_contexts = available_type.GetCustomAttributes(typeof(Tool.ContextAttribute), false)
                            .Where(ca => ((Tool.ContextAttribute)ca).ContextType != null)
                            .Select(ca => ((Tool.ContextAttribute)ca).ContextType);

                        // Create an ordered list of compatible contexts based on whats available.
                        IEnumerable<object> tool_targets = GetTargets<object>().Where(obj => required_targets.Any(rt => rt.IsAssignableFrom(obj.GetType())));
                        // Each tool sees only the targets and contexts matching its own attribute
                        // types, in the toolbox's order.
                        IEnumerable<object> tool_contexts = GetContexts<object>().Where(obj => required_contexts.Any(rc => rc.IsAssignableFrom(obj.GetType())));


                        // Wiring comes before Activate, which may use targets, history and
                        // toolbox; the view is set before the contexts so SetContexts can append
                        // it.
                        tool.SetToolbox(this);
                        tool.SetHistory(History);
                        tool.SetView(View);
                        tool.SetTargets(tool_targets.ToList());
                        tool.SetContexts(tool_contexts.ToList());
                        tool.Activate();
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Yields the most recently added tool first.
        /// </summary>
        public IEnumerable<Tool> EnumerateActiveTools()
        {
            for (int i = ActiveTools.Count-1; i >= 0; --i)
            {
                yield return ActiveTools[i];
            }
        }

        private ToolboxType m_Type;
    }
}
