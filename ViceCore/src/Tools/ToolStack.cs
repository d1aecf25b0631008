/*
 * Dispatches one view's input to six layered toolboxes: Editor, View, Selection, Hover, Drag and
 * Keyboard. The Keyboard toolbox and the CommandHistory are static, so every stack shares them.
 * SetTargets sets one layer's targets and passes them to other layers as context. Each input event
 * walks the active tools in priority order and stops at the first that returns true. Press, move
 * and release are turned into BeginDrag, Drag and EndDrag from tracked mouse state; button and key
 * handlers use m_LastMousePos, which only MouseMove updates.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Commands2;

namespace Vice.Core.Tools
{
    public class ToolStack : INotifyPropertyChanged
    {
        public ToolStack()
        {
            // Create toolboxes appropriate to each context
            m_Toolboxes[Toolbox.ToolboxType.Editor] = new Toolbox(this, Toolbox.ToolboxType.Editor);
            m_Toolboxes[Toolbox.ToolboxType.View] = new Toolbox(this, Toolbox.ToolboxType.View);
            m_Toolboxes[Toolbox.ToolboxType.Selection] = new Toolbox(this, Toolbox.ToolboxType.Selection);
            m_Toolboxes[Toolbox.ToolboxType.Hover] = new Toolbox(this, Toolbox.ToolboxType.Hover);
            m_Toolboxes[Toolbox.ToolboxType.Drag] = new Toolbox(this, Toolbox.ToolboxType.Drag);
            // Keyboard tools are global because keyboard focus is global. It won't work if you have different selections
            // for mouse and keyboard :-)
            if (GlobalKeyboardTools == null)
                GlobalKeyboardTools = new Toolbox(null, Toolbox.ToolboxType.Keyboard);
            m_Toolboxes[Toolbox.ToolboxType.Keyboard] = GlobalKeyboardTools;

            // Every toolbox, the shared keyboard one included, records into the one static
            // history, so undo spans all views.
            foreach (var kvp in m_Toolboxes)
                kvp.Value.SetHistory(m_History);

            // Lists the toolboxes from Editor to Keyboard, the reverse of the priority order in
            // EnumerateActiveTools.
            Diags_Stack = new System.Collections.ObjectModel.ObservableCollection<Toolbox>();
            Diags_Stack.Add(EditorTools);
            Diags_Stack.Add(ViewTools);
            Diags_Stack.Add(SelectionTools);
            Diags_Stack.Add(HoverTools);
            Diags_Stack.Add(DragTools);
            Diags_Stack.Add(KeyboardTools);
        }

#region Toolbox declaration, creation, and data context binding
        // Tool lists are in order of precedence
        Dictionary<Toolbox.ToolboxType, Toolbox> m_Toolboxes = new Dictionary<Toolbox.ToolboxType, Toolbox>();

        Toolbox EditorTools { get { return m_Toolboxes[Toolbox.ToolboxType.Editor]; } }
        Toolbox ViewTools { get { return m_Toolboxes[Toolbox.ToolboxType.View]; } }
        Toolbox SelectionTools { get { return m_Toolboxes[Toolbox.ToolboxType.Selection]; } }
        Toolbox HoverTools { get { return m_Toolboxes[Toolbox.ToolboxType.Hover]; } }
        Toolbox DragTools { get { return m_Toolboxes[Toolbox.ToolboxType.Drag]; } }
        Toolbox KeyboardTools { get { return m_Toolboxes[Toolbox.ToolboxType.Keyboard]; } }

        public object View { get; private set; }
        public System.Collections.ObjectModel.ObservableCollection<Toolbox> Diags_Stack { get; private set; }
#endregion

        /// <summary>
        /// Returns null for any type the constructor did not create.
        /// </summary>
        public Toolbox GetToolbox(Toolbox.ToolboxType type)
        {
            Toolbox ret_tool;
            if (m_Toolboxes.TryGetValue(type, out ret_tool))
                return ret_tool;
            return null;
        }

#region Target setting
        /// <summary>
        /// Sets the current targets of the given toolbox.
        /// </summary>
        public void SetTargets(Toolbox.ToolboxType type, params object[] targets)
        {
            // Setting one layer's targets also passes them down as context: the editor's targets
            // (the view and what it shows) are the context of the View, Selection and Hover
            // layers, and the selection is the Hover layer's context too.
            switch (type)
            {
                // Hover and Drag targets share the drag logic. Work happens only when the first
                // target changes by reference, so repeated reports of the same object do nothing.
                case Toolbox.ToolboxType.Hover:
                case Toolbox.ToolboxType.Drag:
                    // Start drag preparation
                    if (!m_IsDragging && Tool.Global.IsDragAndDropActive)
                    {
                        // Clearing the remembered target makes the next report count as a change,
                        // so drag tools are retargeted.
                        m_IsDragging = true;
                        m_CurrentHoverTarget = null;
                    }

                    if (targets.FirstOrDefault() != m_CurrentHoverTarget)
                    {
                        // Moving onto a new object with the button held starts a drag even below
                        // the 4-unit distance threshold; StartDrag sets m_IsDragging, so the
                        // dragging branch below is then skipped until the next change.
                        if (!m_IsDragging && m_IsButtonDown)
                            StartDrag(m_LastMousePos);

                        if (!m_IsDragging)
                        {
                            if (type == Toolbox.ToolboxType.Hover)
                            {
                                // View and hover tools act on what is under the cursor; hover tools
                                // see the selection and editor targets as context; drag tools keep
                                // their targets but get the new hover targets as context.
                                ViewTools.SetTargets(targets, EditorTools.GetMarshalledTargets());
                                HoverTools.SetTargets(targets, SelectionTools.GetMarshalledTargets());
                                DragTools.SetTargets(DragTools.GetMarshalledTargets(), targets);
                            }
                            else
                                DragTools.SetTargets(targets, HoverTools.GetMarshalledTargets().SelectMany(im => im.GetInterfaces()));
                        }
                        else
                        {
                            // An external drag-and-drop supplies its source as context; otherwise
                            // the hover targets do.
                            IEnumerable<object> drag_target = null;
                            if (Tool.Global.IsDragAndDropActive)
                                drag_target = new object[] { Tool.Global.DragSource };
                            else
                                drag_target = HoverTools.GetMarshalledTargets();

                            DragTools.SetTargets(targets, drag_target);
                        }

                        m_CurrentHoverTarget = targets.FirstOrDefault();
                    }
                    break;
                // Editor targets are their own context; view tools keep their targets but take the
                // new editor targets as context, and the first IView found, or null, becomes View.
                case Toolbox.ToolboxType.Editor:
                    EditorTools.SetTargets(targets, targets);
                    ViewTools.SetTargets(ViewTools.GetMarshalledTargets(), targets);
                    SetView(targets.OfType<IView>().FirstOrDefault());
                    break;
                case Toolbox.ToolboxType.View:
                    ViewTools.SetTargets(targets, EditorTools.GetMarshalledTargets());
                    SelectionTools.SetTargets(SelectionTools.GetMarshalledTargets(), targets);
                    break;
                case Toolbox.ToolboxType.Selection:
                    // Selection tools act on the selection plus the editor targets, with the
                    // editor targets as context.
                    SelectionTools.SetTargets(targets.Concat(EditorTools.GetMarshalledTargets()), EditorTools.GetMarshalledTargets());
                    // The hover tools stay in place while a drag is under way; ResetDrag passes
                    // the new selection on when it ends.
                    if (!m_IsDragging)
                        HoverTools.SetTargets(HoverTools.GetMarshalledTargets(), SelectionTools.GetMarshalledTargets());
                    break;
                case Toolbox.ToolboxType.Keyboard:
                    // Keyboard tools get no context.
                    KeyboardTools.SetTargets(targets, new object[0]);
                    break;
            }
        }

        /// <summary>
        /// Every toolbox but the editor's gets the view, and listeners are told through
        /// PropertyChanged.
        /// </summary>
        private void SetView(object view)
        {
            View = view;
            ViewTools.SetView(view);
            SelectionTools.SetView(view);
            HoverTools.SetView(view);
            DragTools.SetView(view);
            KeyboardTools.SetView(view);
            NPC("View");
        }
#endregion

#region Message 'pumping'
        /// <summary>
        /// Lazy, so each call reads the toolboxes' active tools at the time of enumeration.
        /// </summary>
        public IEnumerable<Tool> EnumerateActiveTools()
        {
            // In order of priority
            foreach (var t in KeyboardTools.EnumerateActiveTools())
             yield return t;
            foreach (var t in DragTools.EnumerateActiveTools())
             yield return t;
            foreach (var t in HoverTools.EnumerateActiveTools())
                yield return t;
            foreach (var t in SelectionTools.EnumerateActiveTools())
                yield return t;
            foreach (var t in ViewTools.EnumerateActiveTools())
                yield return t;
            foreach (var t in EditorTools.EnumerateActiveTools())
                yield return t;            
        }


        /// <summary>
        /// Every active tool is updated; unlike input, no tool can stop the walk.
        /// </summary>
        public void Update(float dt)
        {
            foreach (var t in EnumerateActiveTools())
                t.Update(dt);
        }

        /// <summary>
        /// The press position is the last position seen by MouseMove, and it is what the drag
        /// threshold measures from.
        /// </summary>
        public bool MouseDown(System.Windows.Input.MouseButton button )
        {
            // Set up possible dragging
            m_DragButton = button;
            m_DragStartPos = m_LastMousePos;
            m_IsButtonDown = true;

            // ToArray fixes the list of tools before any handler runs, so a handler that changes
            // targets does not alter which tools are asked.
            foreach (var t in EnumerateActiveTools().ToArray())
            {
                if (t.MouseDown(button, m_LastMousePos))
                {
                    t.TriggerActivityIndicator();
                    return true;
                }
            }
            return false;
        }

        public bool MouseDoubleClick(System.Windows.Input.MouseButton button)
        {
            foreach (var t in EnumerateActiveTools().ToArray())
            {
                if (t.MouseDoubleClick(button, m_LastMousePos))
                {
                    t.TriggerActivityIndicator();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Drag state is captured before the flags are cleared, so this release becomes a drop when
        /// a drag was under way.
        /// </summary>
        public bool MouseUp(System.Windows.Input.MouseButton button)
        {
            bool is_dragging = m_IsDragging || Tool.Global.IsDragAndDropActive;
            m_IsDragging = false;
            m_IsButtonDown = false;

            if (is_dragging)
            {
                if (DoDrop(button, m_LastMousePos))
                    return true;
            }
            else
            {
                // If a tool handles the release, the method returns without the drag cleanup
                // below.
                foreach (var t in EnumerateActiveTools().ToArray())
                {
                    if (t.MouseUp(button, m_LastMousePos))
                        return true;
                }
            }

            // If there was no drop, make sure we clear our drag data
            if (Tool.Global.IsDragAndDropActive)
                Tool.Global.StopDragAndDrop(null);
            Tool.Global.ResetAllDragToolboxes();
            return false;
        }

        /// <summary>
        /// The first tool accepting EndDrag ends any external drag-and-drop with itself as
        /// receiver, and all drag toolboxes are reset.
        /// </summary>
        internal bool DoDrop(System.Windows.Input.MouseButton button, System.Windows.Point mouse_pos)
        {
            // Drag accepted. Do the drop.
            foreach (var t in EnumerateActiveTools().ToArray())
            {
                if (t.EndDrag(button, mouse_pos))
                {
                    if (Tool.Global.IsDragAndDropActive)
                        Tool.Global.StopDragAndDrop(t);
                    Tool.Global.ResetAllDragToolboxes();
                    t.TriggerActivityIndicator();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Drag position is stored in application coordinates, while tools get view coordinates and
        /// a zoom-corrected delta.
        /// </summary>
        public bool MouseMove(System.Windows.Point pos, System.Windows.Point application_pos)
        {
            Tool.Global.DragPosition = application_pos;

            var delta = CalcMouseDelta(pos);

            if (m_IsDragging || Tool.Global.IsDragAndDropActive)
            {
                if (DoDrag(pos, delta))
                    return true;
            }
            else
            {
                var move = pos - m_DragStartPos;
                // Length is Euclidean: from a press at (10,10), (13,13) gives about 4.24 and
                // starts a drag, while (12,13) gives about 3.6 and is a normal move.
                if (m_IsButtonDown && move.Length > 4)
                {
                    if (StartDrag(pos))
                        return true;
                }
                else
                {
                    foreach (var t in EnumerateActiveTools().ToArray())
                    {
                        if (t.MouseMove(pos, delta))
                        {
                            t.TriggerActivityIndicator();
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Every drag step reports the button from the original press.
        /// </summary>
        internal bool DoDrag(System.Windows.Point pos, System.Windows.Vector delta)
        {
            foreach (var t in EnumerateActiveTools().ToArray())
            {
                if (t.Drag(m_DragButton, pos, delta))
                {
                    t.TriggerActivityIndicator();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// m_IsDragging stays true even when no tool accepts BeginDrag, so later moves go to DoDrag
        /// until release.
        /// </summary>
        private bool StartDrag(System.Windows.Point pos)
        {
            m_IsDragging = true;
            foreach (var t in EnumerateActiveTools().ToArray())
            {
                if (t.BeginDrag(m_DragButton, pos))
                {
                    t.TriggerActivityIndicator();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Clearing drag targets runs while m_IsDragging may still be true, so the hover branch of
        /// SetTargets is not taken. The hover tools then see any selection made during the drag.
        /// </summary>
        internal void ResetDrag()
        {
            SetTargets(Toolbox.ToolboxType.Drag, new object[0]);
            m_IsDragging = false;
            // Clearing the button flag means a further move cannot start a drag until the next
            // MouseDown.
            m_IsButtonDown = false;
            HoverTools.SetTargets(HoverTools.GetMarshalledTargets(), SelectionTools.GetMarshalledTargets());
        }

        public bool Wheel(float amount)
        {
            foreach (var t in EnumerateActiveTools().ToArray())
            {
                if (t.Wheel(amount))
                {
                    t.TriggerActivityIndicator();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The walk stops at the first tool that handles the key, but the caller gets that tool's
        /// FlagKeyEventAsHandled rather than true.
        /// </summary>
        public bool Press(System.Windows.Input.Key key)
        {
            foreach (var t in EnumerateActiveTools().ToArray())
            {
                if (t.Press(key, m_LastMousePos))
                {
                    t.TriggerActivityIndicator();
                    return t.FlagKeyEventAsHandled;
                }
            }
            return false;
        }

        public bool Release(System.Windows.Input.Key key)
        {
            foreach (var t in EnumerateActiveTools().ToArray())
            {
                if (t.Release(key, m_LastMousePos))
                {
                    t.TriggerActivityIndicator();
                    return t.FlagKeyEventAsHandled;
                }
            }
            return false;
        }

        /// <summary>
        /// Static, so all stacks share one undo history.
        /// </summary>
        private static Commands2.CommandHistory m_History = new CommandHistory();
        // A global keyboard is required because keyboard focus is inherently global.
        static Toolbox GlobalKeyboardTools;

        /// <summary>
        /// Updated only by CalcMouseDelta.
        /// </summary>
        System.Windows.Point m_LastMousePos;
        System.Windows.Point m_DragStartPos;
        System.Windows.Input.MouseButton m_DragButton;
        bool m_IsButtonDown = false; // Is a button currently pressed
        bool m_IsDragging = false; // Active drag signal sent
        object m_CurrentHoverTarget = null; // The object currently being hovered over, for drag & drop enter/exit messages

        /// <summary>
        /// Computes the move from the last position, stores the new position, then divides by the
        /// zoom of the first editor target that is an IViewTransform. A raw delta of (10,4) at zoom
        /// 2 becomes (5,2).
        /// </summary>
        private System.Windows.Vector CalcMouseDelta(System.Windows.Point pos)
        {
            System.Windows.Vector delta = pos - m_LastMousePos;
            m_LastMousePos = pos;

            // The following sets the delta to be measured in 'document' space
            // by compensating for the view zoom
            var view_transform = EditorTools.GetMarshalledTargets().
                Where(im => im.GetInterface() is IViewTransform).
                Select(im => (IViewTransform)im.GetInterface()).
                FirstOrDefault();
            if (view_transform != null)
            {
                float zoom_result = 1.0f / view_transform.Zoom;
                delta = new System.Windows.Vector(delta.X * zoom_result, delta.Y * zoom_result);
            }
            return delta;
        }
#endregion

        protected void NPC(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
