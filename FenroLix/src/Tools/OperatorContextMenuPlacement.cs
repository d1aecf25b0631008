/*
 * Builds the right-click menu for a procedure in the editor and adds the chosen operator to that
 * procedure. GetMenuItems records the mouse position in MenuOpenLocation, and ExecuteMenuItem
 * reads it later, so the menu must be built before an item can be executed. The menu shows a
 * Recent section and then two category trees: Procedures and Operators. The nested view models
 * fill themselves in OnPopulate, going from category, to display name, to functional name when
 * display names collide. Every leaf is an OperatorMenuViewModel whose Identifier is the operator
 * itself. ExecuteMenuItem casts that back, records it in RecentlyUsed, and issues one command
 * sequence wrapped in a library transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Belsarix.Plugin;
using Vice.Core;
using Vice.Core.Tools;

namespace FenroLix.Tools
{
    [Target(typeof(ProcedureProbe))]
    [Context(typeof(ProcedureEditor))]
    [Context(Toolbox.ToolboxType.Editing)]
    class OperatorContextMenuPlacement : Augmenter
    {
        /// <summary>
        /// Captured when the menu is built, so the new operator is placed where the menu was
        /// opened, not where the pointer is when the item is clicked.
        /// </summary>
        Point MenuOpenLocation;

        /// <summary>
        /// These properties cast Global.ViewRoot to MainWindow on every access and return its
        /// current lists, so the filtered lists are read at the moment they are used.
        /// </summary>
        protected Library Library { get { return ((MainWindow)Global.ViewRoot).Library; } }
        protected OperatorCollection OperatorList { get { return ((MainWindow)Global.ViewRoot).OperatorList; } }
        protected IList<OperatorProbeBase> Operators { get { return OperatorList.FilteredOperators; } }
        protected OperatorCollection ProcedureList { get { return ((MainWindow)Global.ViewRoot).ProcedureList; } }
        protected IList<OperatorProbeBase> Procedures { get { return ProcedureList.FilteredOperators; } }
        /// <summary>
        /// First() throws if the augmenter has no ProcedureProbe target.
        /// </summary>
        protected virtual ProcedureProbe Procedure { get { return GetTargets<ProcedureProbe>().First(); } }

        public override object[] GetMenuItems()
        {
            MenuOpenLocation = MousePosition;
            List<MenuEntryViewModel> menu = new List<MenuEntryViewModel>();
            
            // Most recently used.
            IList<int> recentOps = RecentlyUsed.GetRecentOperators();
            // The Recent separator and its entries appear only when at least one recent id is
            // stored.
            if (recentOps.Count > 0)
            {
                menu.Add(new MenuSeparatorViewModel("Recent"));
                foreach (int opType in recentOps)
                {
                    // An id is looked up as a procedure first and then as an operator. An id that
                    // matches neither is skipped here but stays in the recent list.
                    OperatorProbeBase op = Library.Directory.FindProcedure(opType);
                    if (op == null) op = Library.Directory.FindOperator(opType);
                    if (op != null)
                    {
                        // The label puts the functional name in brackets after the display name,
                        // so recent entries that share a display name can still be told apart.
                        MenuEntryViewModel menuEntry = new OperatorMenuViewModel(op.DisplayName + " (" + op.FunctionalName + ")", op);
                        menu.Add(menuEntry);
                    }
                }
            }

            // Add operators in categories based on display name.
            menu.Add(new MenuSeparatorViewModel("Add"));
            // The live filtered lists are passed in, and categories are worked out only when the
            // submenu populates.
            menu.Add(new CategoryMenuViewModel("Procedures", Procedures));
            menu.Add(new CategoryMenuViewModel("Operators", Operators));

            return menu.ToArray();
        }

        /// <summary>
        /// Top-level submenu that splits its operators into one child menu per distinct Category.
        /// </summary>
        class CategoryMenuViewModel : MenuViewModel
        {
            IEnumerable<OperatorProbeBase> Directory;

            public CategoryMenuViewModel(string name, IEnumerable<OperatorProbeBase> operators) : base(name) 
            {
                Directory = operators;
            }

            protected override void OnPopulate()
            {
                // The dictionary serves only as a set of distinct category names, and its values
                // are never read.
                Dictionary<string, object> cats = new Dictionary<string, object>();
                foreach (OperatorProbeBase op in Directory)
                {
                    cats[op.Category] = null;
                }
                foreach (string cat in cats.Keys)
                {
                    // Each child gets a deferred Where over Directory, so it is filtered again
                    // when that child populates.
                    AddItem(new OperatorsMenuViewModel(cat, Directory.Where(op => op.Category == cat)));
                }
            }
        }

        class OperatorsMenuViewModel 
            : MenuViewModel
        {
            IEnumerable<OperatorProbeBase> Directory;

            public OperatorsMenuViewModel(string name, IEnumerable<OperatorProbeBase> operators)
                : base(name)
            {
                Directory = operators; 
            }
            
            /// <summary>
            /// Operators with the same DisplayName are collected into one list, so one menu row
            /// stands for each distinct name.
            /// </summary>
            protected override void OnPopulate()
            {
                // Group by display name.
                Dictionary<string, List<OperatorProbeBase>> opNames = new Dictionary<string, List<OperatorProbeBase>>();
                foreach (OperatorProbeBase op in Directory)
                {
                    List<OperatorProbeBase> operatorGroup;
                    if (!opNames.TryGetValue(op.DisplayName, out operatorGroup))
                    {
                        operatorGroup = new List<OperatorProbeBase>();
                        opNames.Add(op.DisplayName, operatorGroup);
                    }
                    operatorGroup.Add(op);
                }

                // Add item directly, or a sub menu with a list of operators.
                foreach (string displayName in opNames.Keys)
                {
                    List<OperatorProbeBase> operatorGroup = opNames[displayName];
                    // If only one operator has this name it becomes a direct entry. If, say, two
                    // operators share it, the row becomes a submenu with two entries labelled by
                    // their functional names.
                    if (operatorGroup.Count == 1)
                    {
                        MenuEntryViewModel item = new OperatorMenuViewModel(displayName, operatorGroup[0]);
                        AddItem(item);
                    }
                    else
                    {
                        AddItem(new DisambiguationMenuViewModel(displayName, operatorGroup));
                    }
                }
            }
        }

        // When there are multiple operators with the same display name, this
        // provides the list of alternatives.
        class DisambiguationMenuViewModel 
            : MenuViewModel
        {
            IEnumerable<OperatorProbeBase> Directory;

            public DisambiguationMenuViewModel(string name, IEnumerable<OperatorProbeBase> operators)
                : base(name)
            {
                Directory = operators;
            }
            
            protected override void OnPopulate()
            {
                foreach (OperatorProbeBase op in Directory)
                {
                    MenuEntryViewModel item = new OperatorMenuViewModel(op.FunctionalName, op);
                    item.Identifier = op;
                    AddItem(item);
                }
            }
        }
        
        // The actual operator item.
        class OperatorMenuViewModel
            : MenuEntryViewModel
        {
            /// <summary>
            /// The operator's Appearance is carried with the entry alongside its name and tooltip.
            /// </summary>
            public OperatorProbeAppearance Appearance { get; private set; }

            public OperatorMenuViewModel(string name, OperatorProbeBase op)
                : base(name)
            {
                Identifier = op;
                Appearance = op.Appearance;
                // A tooltip is set only when the description has visible text. Otherwise Tooltip
                // is left unchanged.
                if (!String.IsNullOrWhiteSpace(op.Description)) Tooltip = op.Description;
            }
        }

        /// <summary>
        /// The identifier must be an OperatorProbeBase, as set by OperatorMenuViewModel, or the
        /// cast throws.
        /// </summary>
        public override void ExecuteMenuItem(object identifier)
        {
            OperatorProbeBase op = (OperatorProbeBase)identifier;
            Point opPosition = MenuOpenLocation;
            // The operator is recorded as recently used before it is added, so it appears in the
            // Recent section the next time the menu opens.
            RecentlyUsed.AddRecentOperator(op.OperatorTypeID);

            if (op is ProcedureProbe)
            {
                ProcedureProbe p = (ProcedureProbe)op;
                // A procedure being placed as an operator is made loaded before the add command is
                // built from it.
                p.Ensure(ProcedureIs.Loaded);
            }

            // Begin and end library-transaction commands wrap the add, so it is issued as one
            // sequence.
            Commands2.CommandSequence transaction = new Commands2.CommandSequence();
            transaction.Add(new BeginLibraryTransaction(Procedure));
            AddOperatorToProcedureCommand add = new AddOperatorToProcedureCommand(Procedure, op, false);
            transaction.Add(add);
            // The new operator's id is read from the command before the sequence is issued. WPF
            // double coordinates are cast to int, which truncates, so 120.7 becomes 120.
            Procedure.PrepareOperatorLocation(add.OperatorID, new System.Drawing.Point((int)opPosition.X, (int)opPosition.Y));
            transaction.Add(new EndLibraryTransaction(Procedure));
            IssueCommand(transaction);
        }
    }
}
