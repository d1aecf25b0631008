/*
 * Defines keyboard-driven tools, the panel view types they attach to, and the filtered operator
 * and procedure list behind the browser panel. The action tools claim a key combination on press
 * and run their action on release: they toggle the advanced UI, dump and display the bond graph,
 * save the library, or toggle the large viewport. The text-entry tools claim typing keys only
 * while a text box inside their panel has keyboard focus. OperatorCollection takes entries from an
 * OperatorInspection source and filters them by kind, by status flags and by a name or keyword
 * filter. It groups the survivors into category sets sorted by name and merges those sets into an
 * observable list that can be updated piecemeal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.IO;

using Vice.Core;
using Vice.Core.Tools;

using FenroLix.Tools;

namespace FenroLix
{
	#region Advanced Mode

	[Tool.Context(Vice.Core.Tools.Toolbox.ToolboxType.Action)]
	class AdvancedModeTool : Augmenter
	{
		/// <summary>
		/// Alt+F12 is only claimed here; the toggle waits for the release, so one press and release
		/// flips the mode exactly once.
		/// </summary>
		public override bool Press(Key key, Point pos)
		{
			if (key == Key.F12 && IsAlt)
			{
				return true;
			}
			return base.Press(key, pos);
		}

		/// <summary>
		/// Press and Release must agree on the key test: if only one of them matched, the two
		/// halves of the keystroke would be handled by different tools.
		/// </summary>
		public override bool Release(Key key, Point pos)
		{
			if (key == Key.F12 && IsAlt)
			{
				ToggleAdvancedMode();
				return true;
			}
			return base.Release(key, pos);
		}
		
		/// <summary>
		/// Runs the same toggle without any key; the data argument is ignored.
		/// </summary>
		public override void Trigger(object data)
		{
			ToggleAdvancedMode();
		}

		private void ToggleAdvancedMode()
		{
			// The cast throws if Global.ViewRoot is not a MainWindow, so this tool relies on that
			// window being the view root.
			MainWindow window = (MainWindow)Global.ViewRoot;
			window.IsAdvancedUI = !window.IsAdvancedUI;
		}
	}

	[Tool.Context(Vice.Core.Tools.Toolbox.ToolboxType.Action)]
	class ShowBondGraph : Augmenter
	{
		/// <summary>
		/// Relative to the current working directory, three levels up; the dump, the existence
		/// check and GraphVis all use this same path.
		/// </summary>
		protected string GraphFilePath
		{
			get { return @"..\..\..\bond_hierarchy_graph.gv"; }
		}

		/// <summary>
		/// Holds the generator from the latest Show until its Finished handler or the next Show
		/// disposes it and sets the field back to null.
		/// </summary>
		private Belsarix.Plugin.GraphVis m_Generator = null;

		public override bool Press(Key key, Point pos)
		{
			if (key == Key.F10 && IsAlt)
			{
				return true;
			}
			return base.Press(key, pos);
		}

		public override bool Release(Key key, Point pos)
		{
			if (key == Key.F10 && IsAlt)
			{
				Show();
				return true;
			}
			return base.Release(key, pos);
		}
		
		public override void Trigger(object data)
		{
			Show();
		}
		
		private void Show()
		{
			// A generator still running from an earlier call is disposed first, so at most one
			// GraphVis is held at a time.
			if (m_Generator != null)
			{
				m_Generator.Dispose();
				m_Generator = null;
			}
			// An old dump is deleted before the new one is written, so GraphVis can never read a
			// leftover graph if the dump writes nothing.
			if (File.Exists(GraphFilePath))
			{
				File.Delete(GraphFilePath);
			}
			((MainWindow)Global.ViewRoot).Belsarix.Debug_DumpRemoteBondGraph(GraphFilePath);
			m_Generator = new Belsarix.Plugin.GraphVis(GraphFilePath);
			// The handler is attached before Start, so a run that finishes at once still shows the
			// graph and releases the generator.
			m_Generator.Finished += () =>
			{
				m_Generator.Show();
				m_Generator.Dispose();
				m_Generator = null;
			};
			m_Generator.Start();
		}
	}
	#endregion

	#region Command Context

	[Tool.Context(Vice.Core.Tools.Toolbox.ToolboxType.Action)]
	class SaveTool : Augmenter
	{
		/// <summary>
		/// Adds nothing to the base behaviour.
		/// </summary>
		public override void Activate()
		{
			base.Activate();
		}

		/// <summary>
		/// Ctrl+S is claimed on press, and the library is saved once, on release.
		/// </summary>
		public override bool Press(Key key, Point pos)
		{
			if (key == Key.S && IsControl)
			{
				return true;
			}
			return base.Press(key, pos);
		}

		public override bool Release(Key key, Point pos)
		{
			if (key == Key.S && IsControl)
			{
				Save();
				return true;
			}
			return base.Release(key, pos);
		}

		public override void Trigger(object data)
		{
			Save();
		}
		
		/// <summary>
		/// Saves the library held by the main window; the same cast rule as the other action tools
		/// applies.
		/// </summary>
		private void Save()
		{
			MainWindow window = (MainWindow)Global.ViewRoot;
			window.Library.Save();
		}
	}

	#endregion

	#region Development Panel

	/// <summary>
	/// Has no members; its type is the context that DevelopmentPanelTextEntry names in Tool.Context
	/// and looks up through GetContexts.
	/// </summary>
	public class DevelopmentPanel : DynamicView
	{
	}

	[Tool.Context(Vice.Core.Tools.Toolbox.ToolboxType.TextEntry)]
	[Tool.Context(typeof(DevelopmentPanel))]
	public class DevelopmentPanelTextEntry : Augmenter
	{
		/// <summary>
		/// Letters, digits, space, return, delete and backspace count as typing while a text box in
		/// this panel has keyboard focus; claiming them keeps tool shortcuts out of text fields.
		/// </summary>
		private bool IsTextEntryKey(Key key)
		{
			// First throws if no DevelopmentPanel context is present, so this tool depends on
			// being active inside that panel.
			if (!IsTextEntry(GetContexts<DevelopmentPanel>().First()))
			{
				return false;
			}
			// The WPF Key enum lists A to Z and D0 to D9 in unbroken runs, so two range tests
			// cover them; numpad digits and punctuation are not claimed.
			if (key >= Key.A && key <= Key.Z || key >= Key.D0 && key <= Key.D9)
			{
				return true;
			}
			if (key == Key.Space || key == Key.Return || key == Key.Delete || key == Key.Back)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// True while a text box inside the given panel has keyboard focus.
		/// </summary>
		internal static bool IsTextEntry(System.Windows.Media.Visual panel)
		{
			var text_box = Keyboard.FocusedElement as System.Windows.Controls.TextBox;
			return text_box != null && panel.IsAncestorOf(text_box);
		}

		/// <summary>
		/// Returns false, so these claims are not meant to mark the key event handled, and the
		/// keystroke can still reach the focused text box.
		/// </summary>
		public override bool FlagKeyEventAsHandled
		{
			get { return false; }
		}

		public override bool Press(Key key, Point pos)
		{
			return IsTextEntryKey(key);
		}

		public override bool Release(Key key, Point pos)
		{
			return IsTextEntryKey(key);
		}
	}

	#endregion

	#region Viewport/Engine Panel

	/// <summary>
	/// Serves as the context type for EnginePanelTextEntry, which uses it the same way
	/// DevelopmentPanelTextEntry uses DevelopmentPanel.
	/// </summary>
	public class EnginePanel : DynamicView, ISelectableView
	{
	}

	[Tool.Context(Vice.Core.Tools.Toolbox.ToolboxType.TextEntry)]
	[Tool.Context(typeof(EnginePanel))]
	public class EnginePanelTextEntry : Augmenter
	{
		private bool IsTextEntryKey(Key key)
		{
			// Reuses the focus test from DevelopmentPanelTextEntry with the engine panel as the
			// ancestor; FlagKeyEventAsHandled is not overridden here, so the base value applies.
			if (!DevelopmentPanelTextEntry.IsTextEntry(GetContexts<EnginePanel>().First()))
			{
				return false;
			}
			if (key >= Key.A && key <= Key.Z || key >= Key.D0 && key <= Key.D9)
			{
				return true;
			}
			if (key == Key.Space || key == Key.Return || key == Key.Delete || key == Key.Back)
			{
				return true;
			}
			return false;
		}

		public override bool Press(Key key, Point pos)
		{
			return IsTextEntryKey(key);
		}

		public override bool Release(Key key, Point pos)
		{
			return IsTextEntryKey(key);
		}
	}

	/// <summary>
	/// Space, with or without modifiers, toggles the large viewport; Space is also one of the keys
	/// the text-entry tools claim while a panel text box has focus.
	/// </summary>
	[Tool.Context(Vice.Core.Tools.Toolbox.ToolboxType.Action)]
	class ToggleLargeViewport : Augmenter
	{
		public override bool Press(Key key, Point pos)
		{
			if (key == Key.Space)
			{
				return true;
			}
			return base.Press(key, pos);
		}

		public override bool Release(Key key, Point pos)
		{
			if (key == Key.Space)
			{
				Toggle();
				return true;
			}
			return base.Release(key, pos);
		}
		
		private void Toggle()
		{
			MainWindow window = (MainWindow)Global.ViewRoot;
			window.IsLargeViewport = !window.IsLargeViewport;
		}
	}

	#endregion

	#region Menu Panel

	public class MenuPanel : DynamicView
	{
	}
	
	#endregion

	#region Browser Panel
	
	public class OperatorBrowser : DynamicView, IOperatorSourceView, IViewContextMenu, ISelectableView
	{
	}

	public class OperatorCollection : IDisposable, System.ComponentModel.INotifyPropertyChanged
	{
		/// <summary>
		/// The values are bit flags: the constructor tests bit 1 for operators and bit 2 for
		/// procedures, so Both (3) turns on both lists.
		/// </summary>
		public enum OperatorCollectionType { Operators = 1, Procedures = 2, Both = 3 };

		private Belsarix.Plugin.OperatorInspection m_OperatorSource;

		public bool ShowProcedures
		{
			get { return m_ShowProcedures; }
			// The setter is only used by the constructor; a change raises a notification and
			// rebuilds the directory.
			private set
			{
				if (value != m_ShowProcedures)
				{
					m_ShowProcedures = value; NPC("ShowProcedures"); RebuildDirectory();
				}
			}
		}
		private bool m_ShowProcedures;

		public bool ShowOperators
		{
			get { return m_ShowOperators; }
			private set
			{
				if (value != m_ShowOperators)
				{
					m_ShowOperators = value; NPC("ShowOperators"); RebuildDirectory();
				}
			}
		}
		private bool m_ShowOperators;

		public bool ShowObsolete
		{
			get { return m_ShowObsolete; }
			// The obsolete, hidden and experimental flags are stored under keys with no
			// ConfigPrefix, so every collection shares them.
			set
			{
				if (value != m_ShowObsolete)
				{
					m_ShowObsolete = value; NPC("ShowObsolete");
					Configuration.SetValue("ShowObsoleteOperators", value);
					RebuildDirectory();
				}
			}
		}
		private bool m_ShowObsolete;

		public bool ShowHidden
		{
			get { return m_ShowHidden; }
			set
			{
				if (value != m_ShowHidden)
				{
					m_ShowHidden = value; NPC("ShowHidden");
					Configuration.SetValue("ShowHiddenOperators", value);
					RebuildDirectory();
				}
			}
		}
		private bool m_ShowHidden;

		public bool ShowExperimental
		{
			get { return m_ShowExperimental; }
			set
			{
				if (value != m_ShowExperimental)
				{
					m_ShowExperimental = value; NPC("ShowExperimental");
					Configuration.SetValue("ShowExperimentalOperators", value);
					RebuildDirectory();
				}
			}
		}
		private bool m_ShowExperimental;

		public string NameFilter
		{
			get { return m_NameFilter; }
			set
			{
				// Any change runs PrepareFilter before RebuildDirectory, so the keyword filter is
				// current when entries are tested, and the value is then stored under this
				// collection's prefix. PrepareFilter calls IndexOf on the value, so it must not be
				// null.
				if (value != m_NameFilter)
				{
					m_NameFilter = value; NPC("NameFilter");
					NPC("IsNameFilterActive");
					NPC("IsNameFilterInactive");
					PrepareFilter(); RebuildDirectory();
					Configuration.SetValue(ConfigPrefix + "NameFilter", m_NameFilter);
				}
			}
		}
		private string m_NameFilter;

		/// <summary>
		/// Active means the filter holds more than whitespace, so a filter of only spaces counts as
		/// inactive but is still used as a substring match.
		/// </summary>
		public bool IsNameFilterActive
		{
			get
			{
				return !string.IsNullOrWhiteSpace(NameFilter);
			}
			set
			{
				if (value != IsNameFilterActive)
				{
					// Turning the filter off parks the text; turning it on brings it back. For
					// example, with "noise" active, false stores "" as NameFilter and "noise" as
					// SavedNameFilter, and true sets NameFilter back to "noise".
					if (value)
					{
						NameFilter = SavedNameFilter;
					}
					else
					{
						// The old text is read before clearing, because the NameFilter setter
						// overwrites it.
						string old = NameFilter;
						NameFilter = "";
						SavedNameFilter = old;
						Configuration.SetValue(ConfigPrefix + "SavedNameFilter", SavedNameFilter);
					}
					NPC("IsNameFilterActive");
					NPC("IsNameFilterInactive");
				}
			}
		}

		public bool IsNameFilterInactive
		{
			get { return !IsNameFilterActive; }
		}

		public string SearchPromptText
		{
			// When both kinds are shown, the procedure prompt is used.
			get { return ShowProcedures ? "Search procedures..." : "Search operators..."; }
		}

		public string SavedNameFilter
		{
			get; private set;
		}

		//--------------------------------------------------------------------
		// The filtered collection of operators, >>> system use only <<<
		public List<Belsarix.Plugin.OperatorProbeBase> FilteredOperators { get; private set; }

		// The filtered sets of operators, >>> system use only <<<
		private List<Belsarix.Plugin.OperatorSet> FilteredOperatorSets { get; set; }

		// The available operator list, synchronized with FilteredOperatorSets
		public System.Collections.ObjectModel.ObservableCollection<Belsarix.Plugin.OperatorSet> AvailableOperators { get; private set; }

		public delegate void CollectionChangedHandler(System.Collections.Specialized.NotifyCollectionChangedAction change);
		/// <summary>
		/// Raised after the directory has been rebuilt for a change in the source's procedure list,
		/// passing on only the kind of change.
		/// </summary>
		public event CollectionChangedHandler ProcedureCollectionChanged;

		public OperatorCollection(OperatorCollectionType type)
		{
			FilteredOperators = new List<Belsarix.Plugin.OperatorProbeBase>();
			FilteredOperatorSets = new List<Belsarix.Plugin.OperatorSet>();
			AvailableOperators = new System.Collections.ObjectModel.ObservableCollection<Belsarix.Plugin.OperatorSet>();
			// m_NameFilter starts out null, so assigning "" passes the setter's change test and
			// leaves the field non-null. Both flags are still false here, so ConfigPrefix is ""
			// and the value is written under the key "NameFilter".
			NameFilter = ""; // Force validation of the NameFilter (for the appropriate collection)
			// The flags are set before LoadConfig, because ConfigPrefix depends on them to choose
			// the keys for the stored filters.
			ShowProcedures = (type & OperatorCollectionType.Procedures) > 0;
			ShowOperators = (type & OperatorCollectionType.Operators) > 0;
			LoadConfig();
		}

		private void LoadConfig()
		{
			// The fields are assigned directly, so no notification, write-back or rebuild happens;
			// the loaded values first take effect at the next RebuildDirectory, such as the one in
			// SetSource.
			m_ShowObsolete = Configuration.GetValue("ShowObsoleteOperators", false);
			m_ShowHidden = Configuration.GetValue("ShowHiddenOperators", false);
			m_ShowExperimental = Configuration.GetValue("ShowExperimentalOperators", false);
			// Assigning the field bypasses PrepareFilter; SetSource prepares a stored
			// "keyword:names" filter once the library exists.
			m_NameFilter = Configuration.GetValue(ConfigPrefix + "NameFilter", "");
			SavedNameFilter = Configuration.GetValue(ConfigPrefix + "SavedNameFilter", "");
		}

		/// <summary>
		/// For example, a Both collection stores its filter as "OperatorAndProcedureNameFilter" and
		/// an operators-only collection stores it as "OperatorNameFilter"; with neither flag set
		/// the prefix is "".
		/// </summary>
		private string ConfigPrefix
		{
			get
			{
				string prefix = "";
				if (ShowProcedures && ShowOperators)
				{
					prefix = "OperatorAndProcedure";
				}
				else if (ShowOperators)
				{
					prefix = "Operator";
				}
				else if (ShowProcedures)
				{
					prefix = "Procedure";
				}
				return prefix;
			}
		}

		public void SetSource(Belsarix.Plugin.OperatorInspection operator_source)
		{
			// The handlers are moved from the old source to the new one, so only one source ever
			// drives rebuilds.
			if (m_OperatorSource != null)
			{
				m_OperatorSource.Procedures.CollectionChanged -= Procedures_CollectionChanged;
				m_OperatorSource.Operators.CollectionChanged -= Operators_CollectionChanged;
			}

			m_OperatorSource = operator_source;

			if (m_OperatorSource != null)
			{
				m_OperatorSource.Procedures.CollectionChanged += Procedures_CollectionChanged;
				m_OperatorSource.Operators.CollectionChanged += Operators_CollectionChanged;
				// The keyword filters query the global library, so they are prepared only once a
				// source exists.
				PrepareFilter();
			}

			// Runs for a null source as well; that empties the filtered lists, and Sync then
			// removes every visible set.
			RebuildDirectory();
		}

		/// <summary>
		/// Detaches the source handlers and clears AvailableOperators through SetSource(null).
		/// </summary>
		public virtual void Dispose()
		{
			SetSource(null);
		}

		/// <summary>
		/// Any change in the procedure list, whatever its kind, rebuilds the whole directory before
		/// listeners are told.
		/// </summary>
		private void Procedures_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			RebuildDirectory();
			if (ProcedureCollectionChanged != null)
			{
				ProcedureCollectionChanged(e.Action);
			}
		}

		private void Operators_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			RebuildDirectory();
		}

		/// <summary>
		/// The filter syntax is "keyword:names". The keyword is lowercased, and a trailing "+" sets
		/// invert, which adds the named procedures themselves to the result. For example,
		/// "above+:Blur" gives the ID of Blur plus every procedure that EnumerateOuterProcedures
		/// returns for it, while "above:Blur" gives only the latter.
		/// </summary>
		private void PrepareFilter()
		{
			m_ExplicitFilter = null;
			// Only the first colon splits the text; any later colons stay in the names part.
			int index = m_NameFilter.IndexOf(':');
			if (index != -1)
			{
				string filter = m_NameFilter.Substring(0, index).ToLower();
				string procedure_names = m_NameFilter.Substring(index + 1);
				bool invert = filter.EndsWith("+");
				if (invert)
				{
					filter = filter.Substring(0, filter.Length - 1);
				}
				// An unknown keyword, or names that resolve to no procedure, leaves
				// m_ExplicitFilter null. The whole text, colon included, is then used as a plain
				// substring filter.
				if (filter == "needs" || filter == "above" || filter == "outside")
				{
					List<Belsarix.Plugin.ProcedureProbe> procedures = ParseProcedures(procedure_names);
					if (procedures.Count > 0)
					{
						// When invert is false the set starts empty, so only the related
						// procedures pass.
						m_ExplicitFilter = GetProcedureIds(invert ? procedures : null);
						foreach (Belsarix.Plugin.ProcedureProbe procedure in Belsarix.Plugin.BelsarixRoot.Instance.GetLibrary().Directory.EnumerateOuterProcedures(procedures))
						{
							m_ExplicitFilter.Add(procedure.OperatorTypeID);
						}
					}
				}
				else if (filter == "usedby" || filter == "below" || filter == "inside")
				{
					List<Belsarix.Plugin.ProcedureProbe> procedures = ParseProcedures(procedure_names);
					if (procedures.Count > 0)
					{
						m_ExplicitFilter = GetProcedureIds(invert ? procedures : null);
						foreach (Belsarix.Plugin.ProcedureProbe procedure in Belsarix.Plugin.BelsarixRoot.Instance.GetLibrary().Directory.EnumerateInnerProcedures(procedures))
						{
							m_ExplicitFilter.Add(procedure.OperatorTypeID);
						}
					}
				}
				else if (filter == "without" || filter == "contains")
				{
					List<Belsarix.Plugin.ProcedureProbe> procedures = ParseProcedures(procedure_names);
					if (procedures.Count > 0)
					{
						m_ExplicitFilter = GetProcedureIds(invert ? procedures : null);
						foreach (Belsarix.Plugin.ProcedureProbe procedure in Belsarix.Plugin.BelsarixRoot.Instance.GetLibrary().Directory.EnumerateProceduresContaining(procedures))
						{
							m_ExplicitFilter.Add(procedure.OperatorTypeID);
						}
					}
				}
				else if (filter == "within" || filter == "contents")
				{
					List<Belsarix.Plugin.ProcedureProbe> procedures = ParseProcedures(procedure_names);
					if (procedures.Count > 0)
					{
						m_ExplicitFilter = GetProcedureIds(invert ? procedures : null);
						foreach (Belsarix.Plugin.ProcedureProbe procedure in Belsarix.Plugin.BelsarixRoot.Instance.GetLibrary().Directory.EnumerateProceduresContained(procedures))
						{
							m_ExplicitFilter.Add(procedure.OperatorTypeID);
						}
					}
				}
			}
		}

		/// <summary>
		/// A null argument yields an empty set that callers fill with related IDs.
		/// </summary>
		private static HashSet<int> GetProcedureIds(IEnumerable<Belsarix.Plugin.ProcedureProbe> procedures)
		{
			HashSet<int> ids = new HashSet<int>();
			if (procedures != null)
			{
				foreach (Belsarix.Plugin.ProcedureProbe procedure in procedures)
				{
					ids.Add(procedure.OperatorTypeID);
				}
			}
			return ids;
		}

		/// <summary>
		/// Names are separated by commas and trimmed. Names that are not found are dropped, and
		/// each procedure is kept only once however often it is named.
		/// </summary>
		private List<Belsarix.Plugin.ProcedureProbe> ParseProcedures(string procedure_names)
		{
			string[] names = procedure_names.Split(',');
			List<Belsarix.Plugin.ProcedureProbe> procedures = new List<Belsarix.Plugin.ProcedureProbe>();
			foreach (string name in names)
			{
				// Support both 'category.procedure' and just 'procedure'
				string n = name.Trim();
				// Only the first dot splits category from title; a name with no dot is looked up
				// with a null category.
				int index = n.IndexOf('.');
				string category = null;
				string title = n;
				if (index != -1)
				{
					category = n.Substring(0, index);
					title = n.Substring(index + 1);
				}
				Belsarix.Plugin.ProcedureProbe p = Belsarix.Plugin.BelsarixRoot.Instance.GetLibrary().Directory.FindProcedure(category, title);
				if (p == null)
				{
					// Support searching by hex ID number.
					int id = 0;
					// A name that is not found is tried as a hex ID; for example "Fade" becomes
					// 0xFADE. Parse failures are swallowed and leave the ID at 0, which is never
					// looked up.
					try { id = Convert.ToInt32(n, 16); } catch { }
					if (id != 0)
					{
						p = Belsarix.Plugin.BelsarixRoot.Instance.GetLibrary().Directory.FindProcedure(id);
					}
				}
				if (p != null && !procedures.Contains(p))
				{
					procedures.Add(p);
				}
			}
			return procedures;
		}

		/// <summary>
		/// Null means no keyword filter is active; otherwise only entries whose OperatorTypeID is
		/// in the set pass, and the name substring test is skipped.
		/// </summary>
		HashSet<int> m_ExplicitFilter;

		/// <summary>
		/// Recomputes the filtered lists from scratch on every change and then merges them into the
		/// visible list.
		/// </summary>
		private void RebuildDirectory()
		{
			FilteredOperatorSets.Clear();
			FilteredOperators.Clear();
			// Procedures are added before operators, so within a category set the procedures come
			// first.
			if (m_OperatorSource != null)
			{
				foreach (Belsarix.Plugin.ProcedureProbe procedure in m_OperatorSource.Procedures)
				{
					if (FilterOperator(procedure))
					{
						AddOperator(procedure);
					}
				}
				foreach (Belsarix.Plugin.OperatorProbe @operator in m_OperatorSource.Operators)
				{
					if (FilterOperator(@operator))
					{
						AddOperator(@operator);
					}
				}
			}
			Sync();
		}

		// Synchronizes the filtered set of operators with the visibly available list, allowing for
		// incremental updates to the visibly available collection without just blasting it.
		private void Sync()
		{
			// Maps the names of the visible sets; whatever is still left in this map after the
			// loop below is removed.
			Dictionary<string, Belsarix.Plugin.OperatorSet> ops = new Dictionary<string, Belsarix.Plugin.OperatorSet>();
			// Create a lookup of available operators
			foreach (Belsarix.Plugin.OperatorSet op in AvailableOperators)
			{
				ops[op.Name] = op;
			}
			// Look for each filtered operator. If the operator is within the available set, then
			// resync it. Otherwise, insert it.
			foreach (Belsarix.Plugin.OperatorSet desired in FilteredOperatorSets)
			{
				Belsarix.Plugin.OperatorSet op = null;
				if (!ops.TryGetValue(desired.Name, out op))
				{
					op = desired;
					// Finds the first visible set whose name sorts after the new one and inserts
					// there. This keeps AvailableOperators in string.Compare order, provided it
					// was sorted before. For example, inserting Blur into [Color, Noise] stops at
					// index 0.
					int index = 0;
					for (; index < AvailableOperators.Count; ++index)
					{
						if (string.Compare(op.Name, AvailableOperators[index].Name) < 0)
						{
							break;
						}
					}
					if (index < AvailableOperators.Count)
					{
						AvailableOperators.Insert(index, op);
					}
					else
					{
						AvailableOperators.Add(op);
					}
				}
				else
				{
					ops.Remove(op.Name);
					// A set that is already visible keeps its object and only takes the contents
					// of the new one, so the visible item is not replaced.
					op.Sync(desired);
				}
			}
			// Remove any of the available operators that are no longer in the filtered set. (Note that
			// anything that was in the filtered set will have had operators removed from it by the Sync).
			foreach (string s in ops.Keys)
			{
				for (int i = 0; i < AvailableOperators.Count; ++i)
				{
					if (AvailableOperators[i].Name == s)
					{
						AvailableOperators.RemoveAt(i);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Adds the entry to the flat list and to the set for its Category, creating that set when
		/// needed.
		/// </summary>
		private void AddOperator(Belsarix.Plugin.OperatorProbeBase op)
		{
			FilteredOperators.Add(op);
			// The set is found by a linear search on the category name.
			Belsarix.Plugin.OperatorSet set = FilteredOperatorSets.Where((s) => { return s.Name == op.Category; }).FirstOrDefault();
			if (set == null)
			{
				set = new Belsarix.Plugin.OperatorSet(op.Category);
				// New sets are inserted in name order, the same ordering Sync uses, so both lists
				// stay sorted alike.
				int i = 0;
				for (; i < FilteredOperatorSets.Count; ++i)
				{
					if (string.Compare(set.Name, FilteredOperatorSets[i].Name) < 0)
					{
						break;
					}
				}
				if (i < FilteredOperatorSets.Count)
				{
					FilteredOperatorSets.Insert(i, set);
				}
				else
				{
					FilteredOperatorSets.Add(set);
				}
			}
			set.Add(op);
		}

		/// <summary>
		/// The checks run in order: the entry's kind must be shown, then its obsolete, experimental
		/// and hidden flags must be allowed, then the keyword or name filter must pass.
		/// </summary>
		private bool FilterOperator(Belsarix.Plugin.OperatorProbeBase op)
		{
			if ((op.IsActuallyOperator && !ShowOperators) || (op.IsActuallyProcedure && !ShowProcedures))
			{
				return false;
			}
			if ((op.IsObsolete && !ShowObsolete) || (op.IsExperimental && !ShowExperimental) || (op.IsHidden && !ShowHidden))
			{
				return false;
			}
			// The keyword ID set takes precedence: while it exists the name text is not matched at
			// all.
			if (m_ExplicitFilter != null)
			{
				if (!m_ExplicitFilter.Contains(op.OperatorTypeID))
				{
					return false;
				}
			}
			else if (m_NameFilter != null && m_NameFilter.Length > 0)
			{
				// The filter is a case-insensitive substring of the category, functional name or
				// display name; for example "blu" matches a display name "Gaussian Blur".
				bool cat_match = op.Category.IndexOf(m_NameFilter, StringComparison.OrdinalIgnoreCase) != -1;
				bool fun_match = op.FunctionalName.IndexOf(m_NameFilter, StringComparison.OrdinalIgnoreCase) != -1;
				bool lab_match = op.DisplayName.IndexOf(m_NameFilter, StringComparison.OrdinalIgnoreCase) != -1;
				if (!cat_match && !fun_match && !lab_match)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Searches only the visible sets, so a procedure that is currently filtered out is
		/// reported as absent.
		/// </summary>
		public bool Contains(Belsarix.Plugin.ProcedureProbe p)
		{
			foreach (Belsarix.Plugin.OperatorSet opset in AvailableOperators)
			{
				if (opset.Operators.Contains(p))
				{
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Raises PropertyChanged for the given name; it does nothing when there are no
		/// subscribers.
		/// </summary>
		protected void NPC(string name)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
			}
		}
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
	}
	
	#endregion

	#region Editor Panel

	public class ProcedureEditor : DynamicView, ISelectableView
	{
		// The procedure loaded into the editor
		public Belsarix.Plugin.ProcedureProbe Procedure { get; set; }
	}
	
	#endregion
		
	#region Property Panel

	public class PropertyEditor : DynamicView
	{
	}

	#endregion

	#region Analysis Panel

	public class EntityAnalysisPanel : DynamicView
	{
	}

	#endregion

	#region Viewport Panel

	/// <summary>
	/// A WPF element that hosts a Windows Forms control, registered as an IView; it adds no members
	/// of its own.
	/// </summary>
	public class ViewportPanel : System.Windows.Forms.Integration.WindowsFormsHost, IView
	{
	}

	#endregion
}
