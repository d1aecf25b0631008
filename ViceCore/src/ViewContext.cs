/*
 * Connects one view element to its own ToolStack. It routes the element's mouse, wheel, keyboard
 * and focus events to tool layers and keeps the Editor, Control, Keyboard and Hover targets
 * current. Each instance registers in View.Global.Views on construction, and Dispose unregisters
 * it and unhooks its handlers. Mouse moves walk up the element tree to find the hit view, store
 * the hit data in View.Global and pick the active context, whose tools receive later input.
 * Selection changes are only recorded when they happen and reach the Control layer in the next
 * Update.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;

using D = System.Drawing;
using S = Sharp3D.Math.Core;

using Vice.Core.Tools;

namespace Vice.Core
{
    public class ViewContext : IDisposable, INotifyPropertyChanged
    {
        public ToolStack Tools { get; private set; }
        public object[] Targets { get; private set; }
        public MarshallingCollection Selection { get; private set; }
        public IView View { get; private set; }

        /// <summary>
        /// on_preview selects the tunnelling Preview button and wheel events instead of the
        /// bubbling ones, so the context sees that input before child elements can handle it.
        /// </summary>
        public ViewContext(IView view, MarshallingCollection selection_set, object[] targets, bool on_preview = false)
        {
            View = view;

            Selection = selection_set;
            if (Selection != null)
                Selection.CollectionChanged += HandleSelectionChanged;

            Targets = targets;

            /// Tools are a stack, so each context has its own
            Tools = new ToolStack();
            // The view and the supplied targets feed the Editor layer, which sets the stack's view;
            // the current selection reaches the Selection layer on the first Update.
            Tools.SetTargets(Toolbox.ToolboxType.Editor, new object[] { view }.Concat(targets).ToArray());
            // Without a selection set, the pending value is an empty array, so the first Update
            // still sets the Control layer, with no targets.
            m_NewSelection = Selection != null ? Selection.ToArray() : new IInterfaceMarshal[0];

            HookInteraction(View as FrameworkElement, on_preview);

            // Registration makes this context visible to UpdateAll and to the active-view lookup
            // used by mouse and key handling.
            Vice.Core.View.Global.Views.Add(this);
        }

        public void Dispose()
        {
            Vice.Core.View.Global.Views.Remove(this);

            if (Selection != null)
                Selection.CollectionChanged -= HandleSelectionChanged;

            // This also releases this context's share of the ViewRoot key hook counted by
            // KeyHookReference.
            UnhookInteraction(View as FrameworkElement);
        }

        /// <summary>
        /// Holds the pending selection snapshot, where null means nothing waits to be applied. The
        /// change handler writes it and Update consumes it.
        /// </summary>
        IInterfaceMarshal[] m_NewSelection = null;
        private void HandleSelectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only a copy is taken here; tool targets change later in Update, so several changes
            // within one tick collapse into the last snapshot.
            m_NewSelection = Selection.ToArray();
        }

        /// <summary>
        /// Every context applies its pending selection before any tools update, so tools see the
        /// new Control targets in the same tick.
        /// </summary>
        public static void UpdateAll(float dt)
        {
            foreach(var vc in Vice.Core.View.Global.Views)
                vc.Update(dt);
            foreach(var vc in Vice.Core.View.Global.Views)
                vc.Tools.Update(dt);
        }

        public void Update(float dt)
        {
            /// View Selection

            if (m_NewSelection != null)
            {
                Tools.SetTargets(Toolbox.ToolboxType.Control, m_NewSelection);
                // Clearing the snapshot makes each selection change reach the Control layer once
                // rather than on every tick.
                m_NewSelection = null;
            }
        }

        /// <summary>
        /// Counts contexts hosted in non-window elements. The first of them hooks keys on ViewRoot
        /// and the decrement back to zero unhooks it, so the root carries a single pair of key
        /// handlers. A Window always gets its own key hooks.
        /// </summary>
        private static int KeyHookReference = 0;
        private void HookInteraction(FrameworkElement element, bool on_preview = false)
        {
            if (on_preview)
            {
                element.MouseMove += InteractionMouseMove;
                element.PreviewMouseDown += InteractionMouseDown;
                element.PreviewMouseUp += InteractionMouseUp;
                element.PreviewMouseWheel += InteractionMouseWheel;
            }
            else
            {
                element.MouseMove += InteractionMouseMove;
                element.MouseDown += InteractionMouseDown;
                element.MouseUp += InteractionMouseUp;
                element.MouseWheel += InteractionMouseWheel;
            }

            FrameworkElement key_hook = null;
            if (element is Window)
                key_hook = element;
            else if (KeyHookReference++ == 0)
                key_hook = Vice.Core.View.Global.ViewRoot;
            if (key_hook != null)
            {
                key_hook.PreviewKeyDown += InteractionKeyDown;
                key_hook.PreviewKeyUp += InteractionKeyUp;
            }

            var ui_element = View as UIElement;
            if (ui_element != null)
            {
                // Passing true subscribes to events already marked handled, so focus moves inside
                // controls that handle them still reach this context.
                ui_element.AddHandler(UIElement.PreviewGotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnElementGotKeyboardFocus), true);
                ui_element.AddHandler(UIElement.PreviewLostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnElementLostKeyboardFocus), true);
                ui_element.AddHandler(UIElement.GotMouseCaptureEvent, new MouseEventHandler(OnElementGotMouseFocus), true);
            }
        }

        private void OnElementGotMouseFocus(object sender, MouseEventArgs e)
        {
            // When mouse capture goes to an element inside a Slider's template, the Slider itself
            // is treated as gaining focus. Dragging a slider therefore sets it as the Keyboard
            // target.
            if (e.OriginalSource != null && e.OriginalSource is FrameworkElement)
            {
                if (((FrameworkElement)e.OriginalSource).TemplatedParent is Slider)
                {
                    var repeat_button = ((FrameworkElement)e.OriginalSource).TemplatedParent;
                    OnElementFocusChanged(sender, null, repeat_button, true);
                }
            }
        }

        private void OnElementGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            OnElementKeyboardFocusChanged(sender, e, true);
        }

        private void OnElementLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            OnElementKeyboardFocusChanged(sender, e, false);
        }

        private void OnElementKeyboardFocusChanged(object sender, KeyboardFocusChangedEventArgs e, bool got)
        {
            OnElementFocusChanged(sender, e.OldFocus, e.NewFocus, got);
        }

        private void OnElementFocusChanged(object sender, object old_focus, object new_focus, bool got)
        {
            // These types are matched by exact GetType comparison, so subclasses of them do not
            // change the Keyboard targets.
            var test_types = new Type[] { typeof(TextBox), typeof(Slider), typeof(ToggleButton) };

            var s = View.ToString();
            var si = s.IndexOf('.');
            if (si != -1)
                s = s.Substring(si + 1);

            var old = old_focus != null ? old_focus.ToString() : "";
            var new_ = new_focus != null ? new_focus.ToString() : "";

            Func<string, string> type_converter = (n) =>
            {
                // Find first `: `
                var i = n.IndexOf(": ");
                if (i != -1)
                    return n.Substring(i + 2);
                return n;
            };

            old = type_converter(old);
            new_ = type_converter(new_);

            var old_not_null = old_focus != null && test_types.Contains(old_focus.GetType());
            var new_not_null = new_focus != null && test_types.Contains(new_focus.GetType());
            // On loss, the Keyboard layer is emptied only when the control losing focus is a test
            // type. On gain, the layer receives the control and, if set, its DataContext.
            if (old_not_null || new_not_null)
            {
                FrameworkElement instancer = null;
                if (!got && old_not_null)
                {
                    instancer = (FrameworkElement)old_focus;
                    Tools.SetTargets(Toolbox.ToolboxType.Keyboard);
                    instancer.Unloaded -= KeyboardFocusControlUnloaded;
                }

                if (got && new_not_null)
                {
                    instancer = (FrameworkElement)new_focus;
                    var targets = new List<object>();
                    if (new_focus != null)
                        targets.Add(new_focus);
                    if (new_focus is FrameworkElement)
                    {
                        var cs = ((FrameworkElement)new_focus).DataContext;
                        if (cs != null)
                            targets.Add(cs);
                    }
                    Tools.SetTargets(Toolbox.ToolboxType.Keyboard, targets.ToArray());
                    // While the control is focused, unloading it empties the Keyboard layer. The
                    // matching removal of this hook happens on focus loss.
                    instancer.Unloaded += KeyboardFocusControlUnloaded;
                }
            }
        }

        private void KeyboardFocusControlUnloaded(object sender, RoutedEventArgs e)
        {
            Tools.SetTargets(Toolbox.ToolboxType.Keyboard);
        }

        private void UnhookInteraction(FrameworkElement element)
        {
            // Both the bubbling and the Preview mouse handlers are removed because which set was
            // attached is not recorded, and removing an unattached handler has no effect.
            element.MouseMove -= InteractionMouseMove;
            element.MouseDown -= InteractionMouseDown;
            element.MouseUp -= InteractionMouseUp;
            element.MouseWheel -= InteractionMouseWheel;

            element.PreviewMouseDown -= InteractionMouseDown;
            element.PreviewMouseUp -= InteractionMouseUp;
            element.PreviewMouseWheel -= InteractionMouseWheel;

            FrameworkElement key_hook = null;
            if (element is Window)
                key_hook = element;
            else if (--KeyHookReference == 0)
                key_hook = Vice.Core.View.Global.ViewRoot;
            if (key_hook != null)
            {
                key_hook.PreviewKeyDown -= InteractionKeyDown;
                key_hook.PreviewKeyUp -= InteractionKeyUp;
            }

            var ui_element = View as UIElement;
            if (ui_element != null)
            {
                ui_element.RemoveHandler(UIElement.PreviewGotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnElementGotKeyboardFocus));
                ui_element.RemoveHandler(UIElement.PreviewLostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnElementLostKeyboardFocus));
                ui_element.RemoveHandler(UIElement.GotMouseCaptureEvent, new MouseEventHandler(OnElementGotMouseFocus));
            }
        }

        /// <summary>
        /// Replays a mouse move from a supplied location instead of a WPF event. The tree walk
        /// starts at this context's own View, and the root-relative position given to the tools is
        /// (0, 0).
        /// </summary>
        public void NotifyMouseMove(object sender, System.Drawing.Point location)
        {
            IView view_hit = null;
            var hit_stack = new List<HitStackItem>();
            // While tools are frozen, the hit view and hit stack stored in View.Global are reused,
            // and ActiveView keeps the context chosen before freezing.
            if (!Tool.Global.Frozen)
            {
                // Walks upward, trying the logical parent, then the templated parent, then the
                // visual parent. Each IView met overwrites view_hit, so the outermost IView
                // ancestor wins, and the stack runs from the start element outward.
                for (var obj = View as DependencyObject; obj != null;)
                {
                    if (obj is IView)
                        view_hit = (IView)obj;
                    hit_stack.Add(new HitStackItem(obj));

                    var parent = LogicalTreeHelper.GetParent(obj);
                    if (parent == null && obj is FrameworkElement)
                        parent = ((FrameworkElement)obj).TemplatedParent;
                    if (parent == null)
                        parent = System.Windows.Media.VisualTreeHelper.GetParent(obj);
                    obj = parent;
                }

                // The active context is the registered one whose View is the hit view. If none
                // matches, ActiveView becomes null and no tools receive the move.
                var current_active = Vice.Core.View.Global.Views.Where(v => v.View == view_hit).FirstOrDefault();
                Vice.Core.View.Global.HitView = view_hit;
                Vice.Core.View.Global.HitStack = hit_stack;
                Vice.Core.View.Global.ActiveView = current_active;
            }
            else
            {
                view_hit = Vice.Core.View.Global.HitView;
                hit_stack = Vice.Core.View.Global.HitStack;
            }

            var active_tools = Vice.Core.View.Global.ActiveView != null ? Vice.Core.View.Global.ActiveView.Tools : null;

            var hit_element = view_hit as IInputElement;
            // The position is measured from the hit view's centre: a 200 by 100 view with the
            // pointer at (150, 20) gives (50, -30). Without an input-element hit view it stays (0,
            // 0).
            var d = new Point(0, 0);
            if (hit_element != null)
            {
                d = new Point(location.X, location.Y);

                var ra = view_hit as FrameworkElement;
                if (ra != null)
                {
                    var sx = (float)ra.ActualWidth;
                    var sy = (float)ra.ActualHeight;
                    d = new Point(d.X - sx * .5f, d.Y - sy * .5f);
                }
            }
            if (active_tools != null)
            {
                // The first FrameworkElement in the hit stack, the one nearest the start element,
                // becomes the Hover target; First() requires the stack to hold at least one.
                active_tools.MouseMove(d, new Point(0, 0));

                // Store hover target
                active_tools.SetTargets(Toolbox.ToolboxType.Hover, new[] { hit_stack.Where(h => h.Element is FrameworkElement).First().Data });
            }
        }

        /// <summary>
        /// Follows the same flow as NotifyMouseMove, but the walk starts at the element the event
        /// came from, the position comes from the event, and the tools also get the pointer
        /// relative to ViewRoot.
        /// </summary>
        private void InteractionMouseMove(object sender, MouseEventArgs mea)
        {
            IView view_hit = null;
            var hit_stack = new List<HitStackItem>();
            if (!Tool.Global.Frozen)
            {
                for (var obj = mea.OriginalSource as DependencyObject; obj != null;)
                {
                    if (obj is IView)
                        view_hit = (IView)obj;
                    hit_stack.Add(new HitStackItem(obj));

                    var parent = LogicalTreeHelper.GetParent(obj);
                    if (parent == null && obj is FrameworkElement)
                        parent = ((FrameworkElement)obj).TemplatedParent;
                    if (parent == null)
                        parent = System.Windows.Media.VisualTreeHelper.GetParent(obj);
                    obj = parent;
                }

                var current_active = Vice.Core.View.Global.Views.Where(v => v.View == view_hit).FirstOrDefault();
                Vice.Core.View.Global.HitView = view_hit;
                Vice.Core.View.Global.HitStack = hit_stack;
                Vice.Core.View.Global.ActiveView = current_active;
            }
            else
            {
                view_hit = Vice.Core.View.Global.HitView;
                hit_stack = Vice.Core.View.Global.HitStack;
            }

            var active_tools = Vice.Core.View.Global.ActiveView != null ? Vice.Core.View.Global.ActiveView.Tools : null;

            var hit_element = view_hit as IInputElement;
            var d = new Point(0, 0);
            if (hit_element != null)
            {
                d = mea.GetPosition(hit_element);
                var ra = view_hit as FrameworkElement;
                if (ra != null)
                {
                    var sx = (float)ra.ActualWidth;
                    var sy = (float)ra.ActualHeight;
                    d = new Point(d.X - sx * .5f, d.Y - sy * .5f);
                }
            }
            if (active_tools != null)
            {
                active_tools.MouseMove(d, mea.GetPosition(Vice.Core.View.Global.ViewRoot));

                // Store hover target
                active_tools.SetTargets(Toolbox.ToolboxType.Hover, new[] { hit_stack.Where(h => h.Element is FrameworkElement).First().Data });
            }
        }

        /// <summary>
        /// While tools are frozen, button and wheel input goes to the active view's tools even when
        /// another context received the event. Otherwise this context's own tools take it.
        /// </summary>
        private ToolStack ActiveTools
        {
            get
            {
                ToolStack active_tools = null;
                if (Tool.Global.Frozen && Vice.Core.View.Global.ActiveView != null)
                    active_tools = Vice.Core.View.Global.ActiveView.Tools;
                if (active_tools == null)
                    active_tools = this.Tools;
                return active_tools;
            }
        }

        private void InteractionMouseUp(object sender, MouseButtonEventArgs e)
        {
            ActiveTools.MouseUp(e.ChangedButton);
        }

        private void InteractionMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A double click sends MouseDoubleClick first and then MouseDown as well, so tools see
            // both for the second press.
            if (e.ClickCount >= 2)
                ActiveTools.MouseDoubleClick(e.ChangedButton);

            ActiveTools.MouseDown(e.ChangedButton);
        }

        private void InteractionMouseWheel(object sender, MouseWheelEventArgs mea)
        {
            // One wheel notch of 120 becomes 1.0, and two notches back (-240) become -2.0.
            ActiveTools.Wheel(mea.Delta / 120f);
        }

        private void InteractionKeyDown(object sender, KeyEventArgs e)
        {
            // Keys go to the active view's tools and fall back to this context when no view is
            // active, since one root key hook can serve several contexts.
            ViewContext instancer = Vice.Core.View.Global.ActiveView;
            if (instancer == null)
                instancer = this;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so the
            // real key is unwrapped before the tools see it.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (instancer.Tools.Press(key))
            {
                // Marking the event handled once a tool claims the key stops further routing of
                // this key event.
                e.Handled = true;
            }
        }

        private void InteractionKeyUp(object sender, KeyEventArgs e)
        {
            ViewContext instancer = Vice.Core.View.Global.ActiveView;
            if (instancer == null)
                instancer = this;
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (instancer.Tools.Release(key))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Available to derived classes, and does nothing when no handler is attached.
        /// </summary>
        protected void NPC(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
