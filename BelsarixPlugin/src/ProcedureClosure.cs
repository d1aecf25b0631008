using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using Vice.Core;
using Vice.Core.Common;
using Vice.Core.Maths;

namespace Belsarix.Plugin
{
	/// <summary>
	/// One procedure captured for a synthesis job, with its analysis state and input values.
	/// </summary>
	[PropertyDataTemplateAttribute("ProcedureClosureDataTemplate")]
	public class ProcedureClosure : INotifyPropertyChanged, IHighlightable, ISelectable, IPropertyViewModel
	{
		#region Visual Management
		private bool m_IsHighlighted = false;
		private bool m_IsSelected = false;
		#endregion

		public enum CaptureAnalysis
		{
			/// <summary>
			/// These values are written as ints in Stream, so reordering them changes the wire
			/// format.
			/// </summary>
			Ok,                 //Good to go!
			Captured,           //Ok - Procedure is fully captured in Livelink
			CapturedBad,        //Procedure was captured but the process failed, e.g. arm failed to find an input bar. Uses precomputed results
			NotAnalysed,        //Procedure hasn't been analysed yet
			NoFrame,            //Procedure's result is not a frame so cannot be used inside a procedure
			NoOutput,           //Procedure has no results so cannot be used inside a procedure
			EvalFail,           //Procedure aborted during eval, e.g. recursion limit or similar
			TooBig,             //Procedure result contained more bodies than are allowed for a procedure
			NeedsGeometry,      //Procdure doesn't contain a frame or sizer in opPIPE history or survived results
		};

		public int Index { get; private set; }
		public ProcedureProbe Procedure { get; private set; }

		public string InputsSummary { get; private set; }
		/// <summary>
		/// Unique ID of the procedure (within a single process) so can be recaptured if required.
		/// </summary>
		internal int TypeID { get; private set; }
		/// <summary>
		/// Proc's analysis state determines whether capturing it can be completed without further ASM calls.
		/// </summary>
		public ProcedureClosure.CaptureAnalysis State { get; private set; }

		public bool IsValid => State == CaptureAnalysis.Ok;
		public bool IsInvalid => !IsValid;

		public ObservableCollection<CapturedInput> Inputs { get; private set; }

		private SynthesisJob m_Job;
		#region Public API

		public SynthesisJob GetSynthesisJob()
		{
			return m_Job;
		}
		#endregion

		#region Construction/IO/Setup

		public ProcedureClosure()
		{
			Inputs = new ObservableCollection<CapturedInput>();
		}

		/// <summary>
		/// This shares the procedure's DefaultInputs collection rather than copying it.
		/// </summary>
		public ProcedureClosure(ProcedureProbe proc)
		{

			int proc_id = proc.OperatorTypeID;
			TypeID = proc_id;
			//This now comes from the operator, as inputs may have defaults, e.g. "Centre = XY(0=;0=;0=)"
			Inputs = proc.DefaultInputs;
		}
		
		/// <summary>
		/// Send analysis results to a compiler
		/// </summary>
		/// <param name="writer"></param>
		/// <returns></returns>
		public bool Stream(BinaryWriter writer)
		{
			writer.Write(TypeID);
			writer.Write((int)State);
			// Each input is written in list order with its typed writer; the receiver relies on
			// that order.
			Belsarix.Net.ParameterCollection col = Belsarix.Net.ParameterCollection.CreateEmpty();

			col.BeginWrite();

			if (Inputs != null)
			{
				foreach (CapturedInput input in Inputs)
				{
					switch (input.DataValue.DataType)
					{
						case Vice.Core.DataType.Integer:
							col.WriteInteger((int)input.DataValue.Value);
							break;
						case Vice.Core.DataType.Float:
							col.WriteFloat((float)input.DataValue.Value);
							break;
						case Vice.Core.DataType.Boolean:
							col.WriteBool((bool)input.DataValue.Value);
							break;
						case Vice.Core.DataType.String:
							col.WriteString((string)input.DataValue.Value);
							break;
						case Vice.Core.DataType.Frame:
							col.WriteFrame(AFfromCF((Vice.Core.Frame)input.DataValue.Value));
							break;
						default:
							// Any input type not listed here makes the whole stream fail.
							throw new NotImplementedException("Need to finish this properly");
					}
				}
			}

			col.EndWrite();

			byte[] buffer = null;
			col.GetData(ref buffer);

			// The data is prefixed with its length so the reader knows how many bytes belong to
			// it.
			writer.Write(buffer.Length);
			writer.Write(buffer, 0, buffer.Length);
			return true;
		}

		/// <summary>
		/// Receive analysis results
		/// </summary>
		/// <param name="reader"></param>
		/// <returns></returns>
		public bool Stream(BinaryReader reader)
		{
			// This reads a count followed by self-describing CapturedInputs, which is not the
			// layout Stream(BinaryWriter) produces.
			TypeID = reader.ReadInt32();
			State = (CaptureAnalysis)reader.ReadInt32();
			

			int count = reader.ReadInt32();
			for(int i=0; i<count; ++i)
			{
				CapturedInput input = new CapturedInput(reader);
				// Items are appended, so the collection must already exist, as the parameterless
				// constructor ensures.
				Inputs.Add(input);
			}
			return true;
		}

		/// <summary>
		/// To be called once all procdures in the open job have been created. Tells this procedure how the
		/// library stores its inputs
		/// </summary>
		/// <param name="index"></param>
		/// <param name="library"></param>
		public void Setup(int index, Library library, SynthesisJob job)
		{
			m_Job = job;

			Index = index;
			// The procedure is resolved from TypeID, so TypeID must already be set by the
			// constructor or by Stream.
			Procedure = library.Directory.FindProcedure(TypeID);
			
			int input_number = 0;
			InputsSummary = "";
			// Inputs are numbered in collection order, and the summary is rebuilt as "a=1, b=2".
			foreach(CapturedInput input in Inputs)
			{
				input.Setup(input_number++, Procedure);
				if(InputsSummary.Length > 0)
				{
					InputsSummary += ", ";
				}
				InputsSummary += input.Summary;
			}
		}

		private static Belsarix.Net.Vector3 AVfromCV(Vice.Core.Maths.Vector3 vi)
		{
			return new Belsarix.Net.Vector3(vi.X, vi.Y, vi.Z);
		}

		private static Belsarix.Net.Frame AFfromCF(Vice.Core.Frame fi)
		{
			return new Belsarix.Net.Frame()
			{
				AxisX = AVfromCV(fi.XAxis),
				AxisY = AVfromCV(fi.YAxis),
				AxisZ = AVfromCV(fi.ZAxis),
				Origin = AVfromCV(fi.Origin),
				Size = AVfromCV(fi.Size)
			};
		}


		#endregion

		#region Standard implementation

		public event PropertyChangedEventHandler PropertyChanged;
		protected void NPC(string name) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name)); }
		#endregion

		#region Additionaal implementation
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
				if (value != m_IsSelected)
				{
					m_IsSelected = value;
					NPC("IsSelected");
				}
			}
		}
		#endregion

		#region IPropertyViewModel

		string IPropertyViewModel.Name { get { return Procedure.ProcedureName + "." + Procedure.ProcedureName; } set { throw new NotImplementedException(); } }
		public string Description { get { return Procedure.Description; } set { throw new NotImplementedException(); } }
		public Type DataType => throw new NotImplementedException();
		public object Value { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		public bool IsInherited => throw new NotImplementedException();
		public bool IsOverridden { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		public bool IsDirty => throw new NotImplementedException();
		public bool IsAvailable => throw new NotImplementedException();
		public bool IsEditable => throw new NotImplementedException();
		public bool IsReadOnly => throw new NotImplementedException();
		public bool IsNameEditable => throw new NotImplementedException();
		public bool IsDescriptionEditable => throw new NotImplementedException();
		public bool IsContainer => throw new NotImplementedException();
		public bool IsEnumeration => throw new NotImplementedException();
		public bool IsRanged => throw new NotImplementedException();
		public bool IsOpen { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		public string[] EnumNames => throw new NotImplementedException();
		public int EnumIndex { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		public bool EnumAsRadioButtons => throw new NotImplementedException();
		public bool EnumAsFlags => throw new NotImplementedException();
		public List<EnumerationViewModel> Enumerations => throw new NotImplementedException();
		public object MinimumValue { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		public object MaximumValue { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		public object MinimumLimit => throw new NotImplementedException();
		public object MaximumLimit => throw new NotImplementedException();
		public object LargeStep => throw new NotImplementedException();
		public object SmallStep => throw new NotImplementedException();
		public object Model => throw new NotImplementedException();

		public bool IsWorldSpace => throw new NotImplementedException();

		public bool IsFrame => throw new NotSupportedException();

		public FrameOrigin FrameOrigin => throw new NotSupportedException();

		public void Dispose()
		{
			//Nothing to do here
		}
		#endregion
	}

}
