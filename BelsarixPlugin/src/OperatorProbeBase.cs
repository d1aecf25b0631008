/*
 * Abstract base for operator and procedure entries in the Bond tree. It holds names and a
 * description read from a binary stream, plus optional metadata whose flags drive the decorated
 * description and the appearance, and it splits the functional name into a dotted hierarchy for
 * display. After being added to the tree it finds its nearest OperatorInspection, through which
 * remote commands are forwarded. The protected Change and Override methods let subclasses adjust
 * display text but refuse OperatorProbe instances.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vice.Core;
using Vice.Core.Common;


namespace Belsarix.Plugin
{
	[DragSourceDisplayTemplateAttribute("DragSourceTemplate_Operator")]
	public abstract class OperatorProbeBase : Bond, ISelectable, IHighlightable, IRemoteCommandTarget
	{
		#region Data section captured on ASM
		private int m_OperatorTypeID;
		private string m_DisplayName; // As it appears on the drag/drop palette, e.g. "Expression"
		private string m_Description;
		private string m_Category; // As it appears on the drag/drop palette, e.g. "Maths.Logic", "Syntax", etc.
		private string m_FunctionalName; // The name you type to use it as a function, e.g. "Integer.Absolute" 
		#endregion


		private OperatorInspection m_Directory;

		private OperatorMetadata m_Metadata;

		private bool m_IsHighlighted = false;
		private bool m_IsSelected = false;

		public abstract DataValue GetDefaultInputValue(int input_id);
		
		/// <summary>
		/// Unique identifier for the operator
		/// </summary>
		public int OperatorTypeID { get { return m_OperatorTypeID; } }

		/// <summary>
		/// The category part of a full functional name - an operator's full
		/// functional name is Category.FunctionalName
		/// </summary>
		public string Category { get { return m_Category; } }

		/// <summary>
		/// The unique functional part of the operator's functional name,
		/// such as "Absolute" or "Expression"
		/// </summary>
		public string FunctionalName { get { return m_FunctionalName; } }

		/// <summary>
		/// The name displayed in the palette or the synthesis job. Used for sorting
		/// </summary>
		public string DisplayName { get { return m_DisplayName; } }


		public string DescriptionRaw
		{
			get
			{
				return m_Description;
			}
		}

		public string Description
		{
			get
			{
				// Appends set flags in the fixed order HIDDEN, OBSOLETE, EXPERIMENTAL, e.g. "Adds
				// two integers" that is hidden and experimental becomes "Adds two integers
				// (HIDDEN, EXPERIMENTAL)".
				string desc = DescriptionRaw;
				List<string> flags = new List<string>();
				if (IsHidden)
				{
					flags.Add("HIDDEN");
				}
				if (IsObsolete)
				{
					flags.Add("OBSOLETE");
				}
				if (IsExperimental)
				{
					flags.Add("EXPERIMENTAL");
				}
				if(flags.Count > 0)
				{
					desc += " (" + string.Join(", ", flags) + ")";
				}
				return desc;
			}
		}

		public string FullName { get { return m_Category + "." + m_FunctionalName; } }

		public int HierarchyIndent { get; private set; }
		public string HierarchyPrefix { get; private set; }
		public string HierarchyName { get; private set; }

		public bool IsActuallyOperator => this is OperatorProbe;
		public bool IsActuallyProcedure => this is ProcedureProbe;

		/// <summary>
		/// These read the backing field directly, so checking a flag never creates a metadata
		/// object, and a probe without metadata reports all three as false.
		/// </summary>
		public bool IsObsolete { get { return m_Metadata != null && m_Metadata.GetBool("Obsolete"); } }
		public bool IsHidden { get { return m_Metadata != null && m_Metadata.GetBool("Hidden"); } }
		public bool IsExperimental { get { return m_Metadata != null && m_Metadata.GetBool("Experimental"); } }

		public OperatorProbeAppearance Appearance
		{
			get
			{
				// Obsolete takes precedence over Hidden, and Hidden over Experimental, when more
				// than one flag is set.
				if(IsObsolete)
				{
					return OperatorProbeAppearance.Obsolete;
				}
				if (IsHidden)
				{
					return OperatorProbeAppearance.Hidden;
				}
				if (IsExperimental)
				{
					return OperatorProbeAppearance.Experimental;
				}
				return OperatorProbeAppearance.Normal;
			}
		}

		public override string ToString()
		{
			return DisplayName + " (" +FullName+ ") - " + Description;
		}

		public OperatorInspection Directory => m_Directory;

		public OperatorMetadata Metadata
		{
			get
			{
				// Created on first access; because the writer emits a metadata block whenever this
				// field is non-null, even a read through this getter makes later writes include a
				// block.
				if(m_Metadata == null)
				{
					m_Metadata = new OperatorMetadata();
				}
				return m_Metadata;
			}
		}

		public int BodiesWithRestoreIssuesCount { get; protected set; }


		public MLibraryStatistics LoadingStats
		{
			get
			{
				// Searches the ancestors on every call and returns null when no OperatorInspection
				// lies above this probe.
				OperatorInspection inspection = FindAncestor<OperatorInspection>();
				if(inspection != null)
				{
					return inspection.LoadedStats;
				}
				return null;
			}
		}



		#region Construction/Destruction
		public OperatorProbeBase()
		{
			// String fields start empty rather than null so FullName, Description and
			// UpdateHierarchyInfo work before any Stream call.
			m_Category = "";
			m_FunctionalName = "";
			m_DisplayName = "";
			m_Description = "";
			HierarchyName = "";
			HierarchyPrefix = "";
		}

		public OperatorProbeBase(int type_id)
		{
			m_OperatorTypeID = type_id;
			m_Category = "";
			m_FunctionalName = "";
			m_DisplayName = "";
			m_Description = "";
			HierarchyName = "";
			HierarchyPrefix = "";
		}

		public override bool Stream(BinaryReader reader)
		{
			// Field order must match Stream(BinaryWriter); a metadata flag follows, then the
			// metadata block when the flag is set.
			m_OperatorTypeID = reader.ReadInt32();
			m_Category = reader.ReadString();
			m_FunctionalName = reader.ReadString();
			m_DisplayName = reader.ReadString();
			m_Description = reader.ReadString();
			// Hierarchy fields are rebuilt from the freshly read functional name before the
			// metadata is read.
			UpdateHierarchyInfo();

			if(reader.ReadBoolean())
			{
				// Goes through the Metadata getter, which creates the object if needed before it
				// reads its block.
				Metadata.Stream(reader);
			}

			return true;
		}


		/// <summary>
		/// Post-construction change to allow the display here. It doesn't change the telemeteried data from the ASM, so no notifications require
		/// </summary>
		protected void OverrideDisplayText(string category, string display_name, string description)
		{
			if (IsActuallyOperator)
			{
				throw new System.InvalidOperationException("Can't change display text of an operator.");
			}

			// Functional and display names both take display_name, so FullName and the hierarchy
			// follow it.
			m_Category = category;
			m_FunctionalName = display_name;
			m_DisplayName = display_name;
			m_Description = description;
			UpdateHierarchyInfo();
		}


		public override bool Stream(BinaryWriter writer)
		{
			writer.Write(m_OperatorTypeID);
			writer.Write(m_Category);
			writer.Write(m_FunctionalName);
			writer.Write(m_DisplayName);
			writer.Write(m_Description);
			writer.Write(m_Metadata != null);
			if (m_Metadata != null)
			{
				m_Metadata.Stream(writer);
			}
			return true;
		}

		protected void SetDisplayDetails(string display_name, string desc)
		{
			// Null or empty arguments leave the current value in place, so either part can be
			// updated alone.
			if (!string.IsNullOrEmpty(display_name))
			{
				m_DisplayName = display_name;
				NPC("DisplayName");
				UpdateHierarchyInfo();
			}

			if (!string.IsNullOrEmpty(desc))
			{
				m_Description = desc;
				NPC("Description");
			}
		}

		protected override void OnAdded()
		{
			base.OnAdded();
			// Walks up to the nearest OperatorInspection; if there is none, the directory is left
			// null.
			Bond bond = this;
			while(bond.Parent != null)
			{
				bond = bond.Parent;
				if(bond is OperatorInspection)
				{
					break;
				}
			}
			m_Directory = bond as OperatorInspection;
		}
		#endregion

		#region IO
		/// <summary>
		/// These defaults describe a probe with no inputs or outputs; subclasses override them.
		/// </summary>
		public virtual int InputCount => 0;
		public virtual int OutputCount => 0;
		public virtual int GetInputID(int index) => 0;
		public virtual int GetOutputID(int index) => 0;
		public virtual IIODescriptor GetInputDescriptor(int id) => null;
		public virtual IIODescriptor GetOutputDescriptor(int id) => null;
		#endregion

		#region Cosmetic changes
		protected void ChangeCategory(string category)
		{
			if(IsActuallyOperator)
			{
				throw new System.InvalidOperationException("Can't change display text of an operator.");
			}
			m_Category = category;
			NPC("Category");
			NPC("FullName");
		}
		protected void ChangeDisplayName(string display_name)
		{
			if (IsActuallyOperator)
			{
				throw new System.InvalidOperationException("Can't change display text of an operator.");
			}
			m_DisplayName = display_name;
			NPC("DisplayName");
			//We want to change the local name but not the remote
			m_FunctionalName = display_name;
			NPC("FunctionalName");
			NPC("FullName");
			// OnNameChanged runs after the names are set and notified but before the hierarchy
			// fields are rebuilt, so overrides still see the old HierarchyName.
			OnNameChanged();
			UpdateHierarchyInfo();
		}

		protected virtual void OnNameChanged()
		{
		}
		private void UpdateHierarchyInfo()
		{
			// Strips one dotted segment per loop, e.g. "Maths.Logic.And" gives indent 2, prefix
			// "Maths.Logic." and name "And"; a name without dots gives indent 0, an empty prefix
			// and the whole name.
			HierarchyIndent = 0;
			HierarchyPrefix = "";
			string functional = FunctionalName;
			while (functional.Contains('.'))
			{
				int dot = functional.IndexOf('.');
				HierarchyPrefix += functional.Substring(0, dot + 1);
				functional = functional.Substring(dot + 1);
				++HierarchyIndent;
			}
			HierarchyName = functional;
			NPC("HierarchyIndent");
			NPC("HierarchyPrefix");
			NPC("HierarchyName");
		}



		protected void ChangeDescription(string desc)
		{
			if (IsActuallyOperator)
			{
				throw new System.InvalidOperationException("Can't change display text of an operator.");
			}
			m_Description = desc;
			NPC("Description");
		}
		#endregion

		#region IRemoteCommandTarget Implementation
		public bool SendCommand(MRemoteCommand command_message)
		{
			// Addresses the command to this probe's ID before handing it on.
			command_message.SetRecipient(ID);
			return ForwardCommand(command_message);
		}

		public bool ForwardCommand(MRemoteCommand command_message)
		{
			// Relies on OnAdded having found an OperatorInspection; Directory is null until then.
			return Directory.ForwardCommand(command_message);
		}
		#endregion


		#region Extra Properties
		public bool IsHighlighted
		{
			get
			{
				return m_IsHighlighted;
			}
			set
			{
				if (value != m_IsHighlighted)
				{
					m_IsHighlighted = value;
					NPC("IsHighlighted");
					// AppearanceSelector is re-announced so templates chosen by subclass overrides
					// can react to highlight and selection changes.
					NPC("AppearanceSelector");
				}
			}
		}


		public bool IsSelected
		{
			get
			{
				return m_IsSelected;
			}
			set
			{
				if(value != m_IsSelected)
				{
					m_IsSelected = value;
					// The subclass hook runs before notifications go out, so state it updates is
					// in place when bound views re-read IsSelected.
					OnSelectionChanged(value);
					NPC("IsSelected");
					NPC("AppearanceSelector");
				}
			}
		}

		protected virtual void OnSelectionChanged(bool is_selection)
		{
			//Only for inheritors
		}

		#endregion

		public virtual string AppearanceSelector => "OperatorAppearance_Default";
	}
}
