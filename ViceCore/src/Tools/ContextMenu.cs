/*
 * View models for a popup menu tree, plus the augmenter tools that open, run and dismiss it.
 * Releasing the right button over a ContextMenu tool sets a static request flag, which the next
 * Update turns into a root menu built from the active tools of the active view's Hover, Selection,
 * View and Editor toolboxes. Open menus live in the static Hierarchy, one per depth starting at
 * the root, and highlighting a submenu shows it while trimming deeper levels.
 * ContextMenuEntryActivation runs an entry on left release, and ContextMenuDismisser clears
 * Hierarchy on a press, wheel or drag start anywhere but over an entry.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace Vice.Core.Tools
{
    #region Menu abstraction and view model
    /// <summary>
    /// One menu line; Owner links it to its containing menu, and Execute hands Identifier to the
    /// owning Tool's ExecuteMenuItem.
    /// </summary>
    public class MenuEntryViewModel : INotifyPropertyChanged, Core.Common.IHighlightable
    {
        public MenuEntryViewModel(string name = "")
        {
            Name = name;
        }

        public bool IsEnabled { get; set; } = true;
        public MenuViewModel Owner { get; internal set; }
        public string Name { get; set; }
        public string Tooltip { get; set; }
        public bool IsReadOnly {  get { return !IsEnabled; } }
        public System.Windows.Point Position { get; set; }
        /// <summary>
        /// Position measured from the root menu's Position; an entry at (120,80) under a root at
        /// (100,50) gives (20,30).
        /// </summary>
        public System.Windows.Point RelativePosition
        {
            get
            {
                var root = FindRoot();
                if (root != null)
                    return (System.Windows.Point)(Position - root.Position);
                else
                    return new System.Windows.Point();
            }
        }

        /// <summary>
        /// Follows Owner links to the top; an entry with no owner is its own root.
        /// </summary>
        private MenuEntryViewModel FindRoot()
        {
            var current = this;
            while (current.Owner != null)
                current = current.Owner;
            return current;
        }

        private bool m_IsHighlighted = false;
        public bool IsHighlighted
        {
            get { return m_IsHighlighted; }
            set
            {
                // Acting only on change keeps repeated hover updates from re-raising the
                // notification or re-showing the owner.
                if (value != m_IsHighlighted)
                {
                    m_IsHighlighted = value;
                    NPC("IsHighlighted");
                    OnHighlight(m_IsHighlighted);
                }
            }
        }

        /// <summary>
        /// Showing the owner also closes any submenu deeper than it, so hovering a plain entry
        /// collapses a sibling submenu.
        /// </summary>
        protected virtual void OnHighlight(bool highlighted)
        {
            if (Owner != null)
                if (highlighted)
                    Owner.Show(true);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NPC(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        public Tool Tool;
        public object Identifier;

        /// <summary>
        /// Entries without a Tool cannot run even when enabled.
        /// </summary>
        public virtual bool CanExecute()
        {
            return IsEnabled && Tool != null;
        }

        public virtual void Execute()
        {
            if (Tool != null)
                Tool.ExecuteMenuItem(Identifier);
        }

        public virtual bool AutoClose
        {
            get
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Disabled so it never executes; HasName and HasNoName let the view choose between a titled
    /// heading and a plain line.
    /// </summary>
    public class MenuSeparatorViewModel : MenuEntryViewModel
    {
        public bool HasName { get { return !string.IsNullOrEmpty(Name); } }
        public bool HasNoName { get { return !HasName; } }
        public MenuSeparatorViewModel(string name = "") : base(name)
        {
            IsEnabled = false;
        }
    }

    public class MenuBoolPropertyViewModel : MenuEntryViewModel
    {
        private object m_Target;
        private System.Reflection.PropertyInfo m_Property;
        /// <summary>
        /// The target must expose a public bool property named property_name; the label defaults to
        /// that name when no display name is given.
        /// </summary>
        public MenuBoolPropertyViewModel(object target, string property_name, string display_name = null) : base(display_name != null ? display_name : property_name)
        {
            m_Target = target;
            m_Property = m_Target.GetType().GetProperty(property_name);
        }

        public bool Value
        {
            get { return (bool)m_Property.GetValue(m_Target); }
            set
            {
                m_Property.SetValue(m_Target, value);
                NPC("Value");
            }
        }

        /// <summary>
        /// Toggling leaves the menu open so several options can be flipped in one visit.
        /// </summary>
        public override bool AutoClose
        {
            get
            {
                return false;
            }
        }

        public override void Execute()
        {
            Value = !Value;
        }
    }

    /// <summary>
    /// A submenu whose Depth is its index in ContextMenu.Hierarchy (the root is 0); its items are
    /// filled by OnPopulate the first time it is shown.
    /// </summary>
    public class MenuViewModel : MenuEntryViewModel
    {
        public MenuViewModel(string name = "") : base(name)
        {
        }


        public MenuViewModel Parent { get { return Owner; } }
        public System.Collections.ObjectModel.ObservableCollection<MenuEntryViewModel> Items { get; private set; } = new System.Collections.ObjectModel.ObservableCollection<MenuEntryViewModel>();
        public int Depth;
        public bool IsPopulated;

        /// <summary>
        /// Children inherit this menu's Tool only when they have none, and child menus sit one
        /// level deeper.
        /// </summary>
        public void AddItem(MenuEntryViewModel entry)
        {
            entry.Owner = this;
            if (entry.Tool == null)
                entry.Tool = Tool;
            if (entry is MenuViewModel)
                ((MenuViewModel)entry).Depth = Depth + 1;
            Items.Add(entry);
        }

        /// <summary>
        /// Menus open on highlight instead of executing, so activation never runs them.
        /// </summary>
        public override bool CanExecute()
        {
            return false;
        }

        protected virtual void OnPopulate()
        {
        }

        /// <summary>
        /// Trims Hierarchy, then optionally places this menu at index Depth. For depth d it keeps
        /// d+1 levels when Hierarchy[d] is already this menu, else d levels to free the slot. With
        /// [root, A, B] and A at depth 1 highlighted, 2 levels stay and B closes; with a different
        /// submenu C at depth 1, only root stays and C is appended, giving [root, C].
        /// </summary>
        public void Show(bool active)
        {
            var test_depth = Depth;
            var depth_to_show = test_depth + 1;

            // Close menus deeper than this depth, or at the same depth but of a different variety
            var remaining_menus = depth_to_show;
            // The Count check makes index test_depth valid before it is read.
            if (ContextMenu.Hierarchy.Count >= remaining_menus && ContextMenu.Hierarchy[test_depth] != this)
                remaining_menus--;
            while (ContextMenu.Hierarchy.Count > remaining_menus)
                ContextMenu.Hierarchy.RemoveAt(ContextMenu.Hierarchy.Count-1);

            // Open self if required
            if (active)
            {
                if (!IsPopulated)
                {
                    OnPopulate();
                    IsPopulated = true;
                }
                // Ensure this now matches the closing depth
                if (ContextMenu.Hierarchy.Count < depth_to_show)
                    ContextMenu.Hierarchy.Add(this);
            }
        }

        /// <summary>
        /// Unlike the base, highlighting a submenu shows the submenu itself rather than its owner.
        /// </summary>
        protected override void OnHighlight(bool highlighted)
        {
            if (highlighted)
                Show(true);
        }
    }
    #endregion

    #region Context Menu tools
    public abstract class ContextMenu : Augmenter
    {
        /// <summary>
        /// Shared by every view and tool; index is menu depth, and clearing it closes every open
        /// menu.
        /// </summary>
        public static System.Collections.ObjectModel.ObservableCollection<MenuViewModel> Hierarchy = new System.Collections.ObjectModel.ObservableCollection<MenuViewModel>();

        /// <summary>
        /// Set by right release and consumed by Update, so the menu is built on the next update
        /// tick rather than inside the mouse event.
        /// </summary>
        static bool m_MenuRequest = false;
        public static bool MenuExecuted = false;

        protected virtual void OnContextMenuOpening() { }

        /// <summary>
        /// Claiming the right press keeps later tools from acting on it; the menu opens on release.
        /// </summary>
        public override bool MouseDown(System.Windows.Input.MouseButton button, System.Windows.Point pos)
        {
            if (button == System.Windows.Input.MouseButton.Right)
                return true;
            return base.MouseDown(button, pos);
        }

        public override bool MouseUp(System.Windows.Input.MouseButton button, System.Windows.Point pos)
        {
            if (button == System.Windows.Input.MouseButton.Right)
            {
                OnContextMenuOpening();
                m_MenuRequest = true;
                return true;
            }
            return base.MouseUp(button, pos);
        }

        public override void Update(float dt)
        {
            if (m_MenuRequest )
            {
                OpenMenu();
                m_MenuRequest = false;
            }
            base.Update(dt);
        }

        /// <summary>
        /// Clearing Hierarchy replaces any open menu, and the root is added only when some tool
        /// supplied items, so a right click with nothing to offer leaves no menu open.
        /// </summary>
        private void OpenMenu()
        {
            var root_menu = new MenuViewModel(null);
            root_menu.Name = "ContextMenu";
            var tool_stack = Vice.Core.View.Global.ActiveView.Tools;
            AddToolboxToMenu(root_menu, tool_stack.GetToolbox(Toolbox.ToolboxType.Hover), "Here");
            AddToolboxToMenu(root_menu, tool_stack.GetToolbox(Toolbox.ToolboxType.Selection), "Selected");
            AddToolboxToMenu(root_menu, tool_stack.GetToolbox(Toolbox.ToolboxType.View), "View");
            AddToolboxToMenu(root_menu, tool_stack.GetToolbox(Toolbox.ToolboxType.Editor), "Editor");
            Hierarchy.Clear();
            if (root_menu.Items.Count > 0)
                Hierarchy.Add(root_menu);
        }

        /// <summary>
        /// The heading text is used at most once, before the first tool that has items, unless
        /// those items begin with a separator. After a tool whose items begin with a separator, the
        /// next tool with items gets an unnamed separator, since heading is empty by then. Tools A
        /// ["x"], B [separator, "y"], C ["z"] give: "Here", x, separator, y, unnamed separator, z.
        /// </summary>
        private static void AddToolboxToMenu(MenuViewModel menu, Toolbox tools, string heading = null)
        {
            bool add_heading = !string.IsNullOrWhiteSpace(heading);
            foreach (var t in tools.EnumerateActiveTools())
            {
                var tool_menu_items = t.GetMenuItems();
                if (tool_menu_items != null && tool_menu_items.Length > 0)
                {
                    var tool_menu_starts_with_separator = tool_menu_items[0] is MenuSeparatorViewModel;

                    // Add heading if not starting with an entry
                    if (add_heading)
                    {
                        if (!tool_menu_starts_with_separator)
                            menu.AddItem(new MenuSeparatorViewModel(heading));
                        add_heading = false;
                        heading = "";
                    }

                    // Add menu items
                    for (int i = 0; i < tool_menu_items.Length; ++i)
                    {
                        // Items that are not view models become plain entries labelled by
                        // ToString, with their array index as Identifier; in {"Cut","Copy"}, Copy
                        // is sent to ExecuteMenuItem as 1.
                        var entry = tool_menu_items[i] as MenuEntryViewModel;
                        if (entry != null)
                        {
                            EnsureToolSet(entry, t);
                            menu.AddItem(entry);
                        }
                        else
                        {
                            menu.AddItem(new MenuEntryViewModel() { Tool = t, Identifier = i, Name = tool_menu_items[i].ToString() });
                        }
                    }

                    // Add heading next time, if current tool ends with a heading
                    if (tool_menu_starts_with_separator)
                        add_heading = true;
                }
            }
        }

        /// <summary>
        /// Fills Tool through the whole submenu tree, keeping any tool an entry already has.
        /// </summary>
        private static void EnsureToolSet(MenuEntryViewModel m, Tool t)
        {
            if (m.Tool == null)
                m.Tool = t;
            var parent_m = m as MenuViewModel;
            if (parent_m != null)
                foreach (var child_m in parent_m.Items)
                    EnsureToolSet(child_m, t);
        }
    }

    /// <summary>
    /// Runs the hovered entry on left release if it can execute, then closes every menu unless the
    /// entry's AutoClose is false; the event still goes to the base handler.
    /// </summary>
    [Tool.TargetAttribute(typeof(MenuEntryViewModel))]
    [Tool.Context(Toolbox.ToolboxType.Hover)]
    public class ContextMenuEntryActivation : Augmenter
    {
        public override bool MouseUp(System.Windows.Input.MouseButton button, System.Windows.Point pos)
        {
            if (button == System.Windows.Input.MouseButton.Left)
            {
                var menu_entry_vm = GetTargets<MenuEntryViewModel>().FirstOrDefault();
                if (menu_entry_vm != null)
                {
                    if (menu_entry_vm.CanExecute())
                    {
                        menu_entry_vm.Execute();
                        if (menu_entry_vm.AutoClose)
                            ContextMenu.Hierarchy.Clear();
                    }
                }
            }

            return base.MouseUp(button, pos);
        }
    }

    /// <summary>
    /// Targets anything under the cursor in the hover context and always returns false, so the
    /// input continues to the other tools after dismissal.
    /// </summary>
    [Tool.TargetAttribute(typeof(object))]
    [Tool.Context(Toolbox.ToolboxType.Hover)]
    public class ContextMenuDismisser : Augmenter
    {
        public override bool MouseDown(System.Windows.Input.MouseButton button, System.Windows.Point pos)
        {
            Dismiss();
            return false;
        }

        public override bool Wheel(float amount)
        {
            Dismiss();
            return false;
        }

        public override bool BeginDrag(System.Windows.Input.MouseButton button, System.Windows.Point pos)
        {
            Dismiss();
            return false;
        }

        private void Dismiss()
        {
            // With nothing hovered the first target is null, which is not an entry, so the menus
            // close.
            if (!(GetTargets<object>().FirstOrDefault() is MenuEntryViewModel))
                ContextMenu.Hierarchy.Clear();
        }
    }
    #endregion
}
