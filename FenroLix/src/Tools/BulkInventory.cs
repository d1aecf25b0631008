namespace FenroLix.Tools 
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Globalization;
	using System.Linq;
	using System.IO;
	using System.Xml;
	using FenroLix;
	using Commands2;
	using Vice.Core;
	using Belsarix.Plugin;

	/// \brief Helper class to create bulk procedure manipulation actions
	public class BulkInventory
	{
		/// \brief The procedure we are working from
		private ProcedureProbe Procedure;

		/// \brief The target command transaction to which actions are to be added
		private CommandSequence Transaction { get; set; } 

		/// \brief The list of operators, within the bulk selection
		private List<BulkOperator> Operators = new List<BulkOperator>();
		/// \brief The list of constants, within the bulk selection
		private List<BulkConstant> Constants = new List<BulkConstant>();
		/// \brief The list of connections, within the bulk selection
		private List<BulkConnection> Connections = new List<BulkConnection>();

		/// \brief A map of inclusion for each operator
		private Dictionary<ProcedureOperatorProbe, BulkOperator> OpMap = new Dictionary<ProcedureOperatorProbe, BulkOperator>();

		/// \brief A map of procedure outputs already used
		private List<int> UsedProcOutputs = new List<int>();

		#region Constructors

		/// \brief Constructor for an empty bulk inventory
		public BulkInventory(ProcedureProbe procedure)
		{
			Procedure = procedure;
		}

		/// \brief Constructor for a bulk inventory from a selection
		/// \param procedure The procedure in which the selection lives
		/// \param selection A list of operator instances selected within the procedure
		public BulkInventory(ProcedureProbe procedure, IEnumerable<ProcedureOperatorProbe> selection)
		{
			Procedure = procedure;

			// Copy operators
			foreach (ProcedureOperatorProbe op in selection)
			{
				// Index is taken before Operators.Add, so the first selected operator gets 0, the
				// second 1, and so on.
				BulkOperator bulk_op = new BulkOperator
				{
					Source = op,
					Index = this.NextOperatorIndex,
					Type = op.OperatorTypeID,
					Comment = op.Comment,
					Location = op.Location
				};
				Operators.Add(bulk_op);
				// A repeated operator in the selection is added to Operators twice, but OpMap
				// keeps only the last entry for it.
				OpMap[op] = bulk_op;
			}

			// Copy connections
			foreach (BulkOperator bulk_op in Operators)
			{
				// Stash each input
				foreach (ProcedureOperatorInputViewModel input in bulk_op.Source.Inputs)
				{
					// Every input must be bound to a constant, an operator or a procedure input;
					// any other state aborts the whole inventory with an exception.
					if (input.IsConnectedToConstant)
					{
						// Copy embedded constant
						BulkConstant bulk_const = new BulkConstant
						{
							Index = this.NextConstIndex,
							Value = input.ConstantInstance.Constant, // Only a copy of the value
							Source = input.ConstantInstance // Ref to the actual procedure element
						};
						Constants.Add(bulk_const);
						// Encode constant connection
						Connections.Add(
							BulkConnection.MakeSinkToConst(
								bulk_op.Index,
								input.ConnectionID,
								bulk_const.Index
							)
						);
					}
					else if (input.IsConnectedToOperator)
					{
						// Encode operator connection
						BulkOperator target_op = this.FindInternalOp(input.Connection.Operator);
						// Links between two selected operators are kept as inventory indices so a
						// paste rewires them to the new copies; links leaving the selection keep
						// the original element id and procedure type id.
						if (target_op != null)
						{
							// Connection to an internal operator
							Connections.Add(
								BulkConnection.MakeSinkToInternalOp(
									bulk_op.Index,
									input.ConnectionID,
									target_op.Index,
									input.Connection.Output
								)
							);
						}
						else
						{
							// Connection to an external operator
							Connections.Add(
								BulkConnection.MakeSinkToExternalOp(
									bulk_op.Index,
									input.ConnectionID,
									Procedure.OperatorTypeID,
									input.Connection.Operator,
									input.Connection.Output
								)
							);
						}
					}
					else if (input.IsConnectedToInput)
					{
						// Encode procedure input connection
						IIODescriptor desc = Procedure.GetInputDescriptor(input.Connection.ProcedureInput);
						Connections.Add(
							BulkConnection.MakeSinkToProcInput(
								bulk_op.Index,
								input.ConnectionID,
								Procedure.OperatorTypeID,
								desc.ConnectionID,
								desc.DataType,
								desc.Name
							)
						);
					}
					else
					{
						// Only reached when the input is bound to none of the three source kinds.
						throw new System.ApplicationException(
							string.Format("Unconnected input found. Input {0} of operator instance {1} of type {2} in procedure {3}",
								input.ConnectionID,
								bulk_op.Source.ProcedureElementID,
								bulk_op.Source.OperatorTypeID,
								Procedure.Name
							)
						);
					}
				}

				// Stash each output
				foreach (OperatorOutputViewModel output in bulk_op.Source.Outputs)
				{
					// Outputs record only what leaves the selection; links to selected operators
					// were already encoded from the sink side above.
					int output_pin_id = output.ConnectionID;

					// External operator source locations
					IEnumerable<ProcedureOperatorInputViewModel> ext_op_connections = FindConnectedOperatorInputs(output);
					foreach (ProcedureOperatorInputViewModel input in ext_op_connections)
					{
						// Encode operator connection
						BulkOperator target = this.FindInternalOp(input.ElementID);
						// Sinks inside the selection are skipped so each internal link is encoded
						// once.
						if (target == null)
						{
							// Connection to an external operator
							Connections.Add(
								BulkConnection.MakeSourceToExternalOp(
									bulk_op.Index,
									output_pin_id,
									Procedure.OperatorTypeID,
									input.ElementID,
									input.ConnectionID
								)
							);
						}
					}

					// Output sink source locations
					IEnumerable<ProcedureOutputProbe> proc_conn = FindConnectedProcOutputs(output);
					// One output may feed several procedure outputs; each becomes its own
					// connection record.
					foreach (ProcedureOutputProbe proc_output in proc_conn)
					{
						// Encode procedure output connection
						IIODescriptor desc = Procedure.GetOutputDescriptor(proc_output.ProcedureElementID);
						Connections.Add(
							BulkConnection.MakeSourceToProcOutput(
								bulk_op.Index,
								output_pin_id,
								Procedure.OperatorTypeID,
								desc.ConnectionID,
								desc.DataType,
								desc.Name
							)
						);
					}
				}
			}
		}
		#endregion

		#region Internal: Utility

		/// \brief Calculate the next operator index
		private int NextOperatorIndex
		{
			get
			{
				// The count before the add is the new element's index, so operator indices run
				// 0,1,2… in list order; MakeConnection and BreakConnection index Operators and
				// Constants by these values, so elements must never be removed or reordered.
				return Operators.Count;
			}
		}

		/// \brief Calculate the next constant index
		private int NextConstIndex
		{
			get
			{
				return Constants.Count;
			}
		}

		/// \brief Returns true if the external id is internal to the local inventory
		private bool IsInternalOp(int external_id)
		{
			// FirstOrDefault on an empty sequence yields false, so this returns true only when
			// some operator matches.
			return Operators.Where(o => o.Source.ProcedureElementID == external_id).Select(o => true).FirstOrDefault();
		}

		/// \brief Finds the instance of the internal operator for the given external id
		private BulkOperator FindInternalOp(int external_id)
		{
			return Operators.Where(o => o.Source.ProcedureElementID == external_id).FirstOrDefault();
		}

		/// \brief Find all operator input sinks connected to a particular operator source
		private IEnumerable<ProcedureOperatorInputViewModel> FindConnectedOperatorInputs(OperatorOutputViewModel op_output)
		{
			int connection_op = op_output.OperatorInstance.OperatorID;
			int connection_pin = op_output.ConnectionID;

			// Scans every operator input in the procedure, so the cost grows with the whole
			// procedure, not with the selection.
			foreach (ProcedureOperatorProbe op in Procedure.Operators.Cast<ProcedureOperatorProbe>())
			{
				foreach (ProcedureOperatorInputViewModel input in op.Inputs)
				{
					if (input.IsConnectedToOperator && input.Connection.Operator == connection_op && input.Connection.Output == connection_pin)
						yield return input;
				}
			}
		}

		/// \brief Find all procedure output sinks connected to a particular operator source
		private IEnumerable<ProcedureOutputProbe> FindConnectedProcOutputs(OperatorOutputViewModel op_output)
		{
			int connection_op = op_output.OperatorInstance.OperatorID;
			int connection_pin = op_output.ConnectionID;

			foreach (ProcedureOutputProbe proc_output in Procedure.Outputs.Cast<ProcedureOutputProbe>())
			{
				if (proc_output.IsConnectedToOperator && proc_output.OperatorID == connection_op && proc_output.OperatorOutput == connection_pin)
					yield return proc_output;
			}
		}

		/// \brief Find an operator or procedure of the given type id
		private OperatorProbeBase LookUpOperatorType(int id)
		{
			// Operator types are searched first; a procedure type id is tried only when no
			// operator matches. Null means neither exists.
			OperatorProbeBase op = BelsarixRoot.Instance.GetLibrary().Directory.FindOperator(id);
			if (null == op)
				op = BelsarixRoot.Instance.GetLibrary().Directory.FindProcedure(id);
			return op;
		}
		#endregion

		#region Encoding and Decoding

		/// \brief Get a list of all the operator instance ids
		public List<int> GetOperatorIDs()
		{
			return (from o in Operators select o.InstanceID).ToList();
		}
			
		/// \brief Get a list of all the operator types
		public List<int> GetOperatorTypes()
		{
			return (from o in Operators select o.Type).ToList();
		}
		
		/// \brief Get a list of all the operator instance locations
		public IEnumerable<PointF> GetOperatorLocations()
		{
			return from o in Operators select o.Location;
		}

		/// \brief Get the type id of the procedure that generated the data
		public int GetProcedureTypeID()
		{
			return Procedure.OperatorTypeID;
		}

		/// \brief Convert a PointF into a simple serialisable format
		private string StringFromPointF(PointF p)
		{
			// The invariant culture keeps the dot decimal separator so PointFFromString can split
			// on the first comma, e.g. (1.5, 2) becomes "1.5, 2".
			return string.Format(CultureInfo.InvariantCulture, "{0}, {1}", p.X, p.Y);
		}

		/// \brief Convert a PointF from a simple serialisable format
		private PointF PointFFromString(string s)
		{
			// Splits on the first comma; the float parse accepts the leading space left after it.
			int i = s.IndexOf(',');
			if(i != -1)
			{
				float x = float.Parse(s.Substring(0, i), CultureInfo.InvariantCulture);
				float y = float.Parse(s.Substring(i+1), CultureInfo.InvariantCulture);
				return new PointF(x,y);
			}
			// A string with no comma cannot be a point.
			throw new System.FormatException("Failed to parse Pointf '"+s+"'");
		}

		/// \brief Encode the inventory to a serialisable XML format
		public string Encode()
		{
			MemoryStream stream = new MemoryStream();
			XmlWriterSettings settings = new XmlWriterSettings();
			// No byte-order mark is written, so the decoded string starts with "<?xml", which
			// Decode requires.
			System.Text.Encoding encoding = new System.Text.UTF8Encoding(false);
			settings.Indent = true;
			settings.Encoding = encoding;
			XmlWriter writer = XmlWriter.Create(stream, settings);

			writer.WriteStartDocument();
			writer.WriteStartElement("BelsarixOperatorGraph");
			writer.WriteStartElement("Operators");
			foreach (BulkOperator op in Operators)
			{
				writer.WriteStartElement("Operator");
				writer.WriteAttributeString("index", op.Index.ToString());
				// Type ids are written as eight hex digits and read back with HexNumber; procedure
				// ids use the same format.
				writer.WriteAttributeString("type", op.Type.ToString("X08"));
				writer.WriteAttributeString("location", StringFromPointF(op.Location));
				// Blank comments are left out; Decode maps a missing comment to an empty string.
				if (!string.IsNullOrWhiteSpace(op.Comment))
					writer.WriteAttributeString("comment", op.Comment);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
			writer.WriteStartElement("Constants");
			foreach (BulkConstant con in Constants)
			{
				writer.WriteStartElement("Constant");
				writer.WriteAttributeString("index", con.Index.ToString());
				writer.WriteAttributeString("type", con.Value.DataType.ToString());
				// The value text is read back by DataValue.Parse using the type attribute written
				// just above.
				writer.WriteString(con.Value.ToString());
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
			writer.WriteStartElement("Connections");
			foreach (BulkConnection con in Connections)
			{
				string con_type;
				// Element names here must match the names in the Decode switch.
				switch (con.Type)
				{
					case ConnectionType.Sink: con_type = "SinkToConst"; break;
					case ConnectionType.Operator: con_type = "SinkToInternalOp"; break;
					case ConnectionType.SinkToExternalOp: con_type = "SinkToExternalOp"; break;
					case ConnectionType.SinkToProcInput: con_type = "SinkToProcInput"; break;
					case ConnectionType.SourceToExternalOp: con_type = "SourceToExternalOp"; break;
					case ConnectionType.SourceToProcOutput: con_type = "SourceToProcOutput"; break;
					default:
						throw new System.ApplicationException(string.Format("Unexpected connection type {0} during bulk action encoding", con.Type));
				}
				writer.WriteStartElement(con_type);
				writer.WriteAttributeString("operator", con.Index.ToString());
				// The pin attribute is named from IsFromInput; Decode accepts either name for the
				// pin.
				writer.WriteAttributeString(con.IsFromInput ? "input" : "output", con.PinID.ToString());
				switch (con.Type)
				{
					case ConnectionType.Sink:
						writer.WriteAttributeString("constant", con.TargetID.ToString());
						break;
					case ConnectionType.Operator:
						writer.WriteAttributeString("source_operator", con.TargetID.ToString());
						writer.WriteAttributeString("source_output", con.TargetPinID.ToString());
						break;
					case ConnectionType.SinkToExternalOp:
						writer.WriteAttributeString("procedure", con.ProcedureID.ToString("X08"));
						writer.WriteAttributeString("source_operator", con.TargetID.ToString());
						writer.WriteAttributeString("source_output", con.TargetPinID.ToString());
						break;
					case ConnectionType.SinkToProcInput:
						writer.WriteAttributeString("procedure", con.ProcedureID.ToString("X08"));
						writer.WriteAttributeString("proc_input", con.TargetPinID.ToString());
						writer.WriteAttributeString("type", con.TargetPinType.ToString());
						if (!string.IsNullOrWhiteSpace(con.TargetPinName))
							writer.WriteAttributeString("name", con.TargetPinName);
						break;
					case ConnectionType.SourceToExternalOp:
						writer.WriteAttributeString("procedure", con.ProcedureID.ToString("X08"));
						writer.WriteAttributeString("sink_operator", con.TargetID.ToString());
						writer.WriteAttributeString("sink_input", con.TargetPinID.ToString());
						break;
					case ConnectionType.SourceToProcOutput:
						writer.WriteAttributeString("procedure", con.ProcedureID.ToString("X08"));
						writer.WriteAttributeString("proc_output", con.TargetPinID.ToString());
						writer.WriteAttributeString("type", con.TargetPinType.ToString());
						if (!string.IsNullOrWhiteSpace(con.TargetPinName))
							writer.WriteAttributeString("name", con.TargetPinName);
						break;
				}
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteEndDocument();
			writer.Close();
			// Uses the same BOM-less encoding that wrote the stream, so the result has no leading
			// byte-order mark.
			return encoding.GetString(stream.ToArray());
		}

		/// \brief Decode an XML encoded inventory
		public bool Decode(string xml)
		{
			// Detect XML formatting
			if (!xml.StartsWith(@"<?xml"))
				return false;

			// Create input stream
			MemoryStream stream = new MemoryStream(new System.Text.UTF8Encoding(false).GetBytes(xml));
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.IgnoreComments = true;
			settings.IgnoreWhitespace = true;

			// Catch any parse errors, and report the problem
			try
			{
				// Read XML
				XmlReader reader = XmlReader.Create(stream, settings);
				reader.ReadStartElement("BelsarixOperatorGraph");

				// Decode operator instances
				reader.ReadStartElement("Operators");
				// The empty-element check avoids calling ReadEndElement on an empty Operators
				// element.
				if (reader.IsStartElement("Operator"))
				{
					while (reader.IsStartElement("Operator"))
					{
						// The index read here is stored but not checked; MakeConnection indexes
						// Operators by it, so elements must arrive in index order starting at 0.
						int index = int.Parse(reader.GetAttribute("index"));
						int type = int.Parse(reader.GetAttribute("type"), System.Globalization.NumberStyles.HexNumber);
						PointF loc = PointFFromString(reader.GetAttribute("location"));
						String comment = reader.GetAttribute("comment") ?? "";
						BulkOperator bulk_op = new BulkOperator
						{
							Index = index,
							Type = type,
							Location = loc,
							Comment = comment ?? ""
						};
						Operators.Add(bulk_op);
						// Skip moves past the empty Operator element to the next sibling.
						reader.Skip();
					}
					reader.ReadEndElement();
				}

				// Decode constant instances
				reader.ReadStartElement("Constants");
				if (reader.IsStartElement("Constant"))
				{
					while (reader.IsStartElement("Constant"))
					{
						int index = int.Parse(reader.GetAttribute("index"));
						// ReadElementContentAsString also advances the reader past the element, so
						// no Skip is needed in this loop.
						Vice.Core.DataValue value = Vice.Core.DataValue.Parse(Vice.Core.DataValue.DataTypeToTypeID((Vice.Core.DataType)Enum.Parse(typeof(DataType), reader.GetAttribute("type"))), reader.ReadElementContentAsString());
						BulkConstant bulk_const = new BulkConstant { Index = index, Source = null, Value = value};
						Constants.Add(bulk_const);
					}
					reader.ReadEndElement();
				}

				// Decode connections
				reader.ReadStartElement("Connections");
				// Only the first child name is checked; after that every start element is parsed
				// and unknown names leave the Type unset.
				if (reader.Name == "SinkToConst"
					|| reader.Name == "SinkToInternalOp"
					|| reader.Name == "SinkToExternalOp"
					|| reader.Name == "SinkToProcInput"
					|| reader.Name == "SourceToExternalOp"
					|| reader.Name == "SourceToProcOutput")
				{
					while (reader.IsStartElement())
					{
						BulkConnection bulk_conn = BulkConnection.MakeEmpty();
						bulk_conn.Index = int.Parse(reader.GetAttribute("operator"));
						// Sink records carry "input" and source records "output"; whichever exists
						// is the pin.
						bulk_conn.PinID = int.Parse(reader.GetAttribute("input") ?? reader.GetAttribute("output"));
						switch (reader.Name)
						{
							case "SinkToConst":
								bulk_conn.Type = ConnectionType.Sink;
								bulk_conn.TargetID = int.Parse(reader.GetAttribute("constant"));
								break;
							case "SinkToInternalOp":
								bulk_conn.Type = ConnectionType.Operator;
								bulk_conn.TargetID = int.Parse(reader.GetAttribute("source_operator"));
								bulk_conn.TargetPinID = int.Parse(reader.GetAttribute("source_output"));
								break;
							case "SinkToExternalOp":
								bulk_conn.Type = ConnectionType.SinkToExternalOp;
								bulk_conn.ProcedureID = int.Parse(reader.GetAttribute("procedure"), System.Globalization.NumberStyles.HexNumber);
								bulk_conn.TargetID = int.Parse(reader.GetAttribute("source_operator"));
								bulk_conn.TargetPinID = int.Parse(reader.GetAttribute("source_output"));
								break;
							case "SinkToProcInput":
								bulk_conn.Type = ConnectionType.SinkToProcInput;
								bulk_conn.ProcedureID = int.Parse(reader.GetAttribute("procedure"), System.Globalization.NumberStyles.HexNumber);
								bulk_conn.TargetPinID = int.Parse(reader.GetAttribute("proc_input"));
								bulk_conn.TargetPinType = (DataType)Enum.Parse(typeof(DataType), reader.GetAttribute("type"));
								bulk_conn.TargetPinName = reader.GetAttribute("name") ?? "";
								break;
							case "SourceToExternalOp":
								bulk_conn.Type = ConnectionType.SourceToExternalOp;
								bulk_conn.ProcedureID = int.Parse(reader.GetAttribute("procedure"), System.Globalization.NumberStyles.HexNumber);
								bulk_conn.TargetID = int.Parse(reader.GetAttribute("sink_operator"));
								bulk_conn.TargetPinID = int.Parse(reader.GetAttribute("sink_input"));
								break;
							case "SourceToProcOutput":
								bulk_conn.Type = ConnectionType.SourceToProcOutput;
								bulk_conn.ProcedureID = int.Parse(reader.GetAttribute("procedure"), System.Globalization.NumberStyles.HexNumber);
								bulk_conn.TargetPinID = int.Parse(reader.GetAttribute("proc_output"));
								bulk_conn.TargetPinType = (DataType)Enum.Parse(typeof(DataType), reader.GetAttribute("type"));
								bulk_conn.TargetPinName = reader.GetAttribute("name") ?? "";
								break;
						}
						Connections.Add(bulk_conn);
						reader.Skip();
					}
					reader.ReadEndElement();
				}

				// Close XML reader
				reader.ReadEndElement();
				reader.Dispose();
				stream.Dispose();
			}
			catch (Exception e)
			{
				// Any parse failure reports the clipboard as invalid and returns false.
				Vice.Core.Logging.LogMessage("Error", "Clipboard not valid XML or procedure data: {0}", e.Message);
				return false;
			}

			// Decode success
			return true;
		}
		#endregion

		#region Delete

		/// \brief Automatically add delete actions to a transaction
		public void AddDeleteAction(CommandSequence transaction)
		{
			// Later steps add commands to this sequence; nothing is executed here.
			Transaction = transaction;

			// Before deleting anything, deselect the items to be deleted
			this.Deselect();

			// Delete
			this.Delete();
		}

		/// \brief Delete the selectect operators from the procedure
		private void Delete()
		{
			// Break internal and external connections
			foreach (BulkConnection con in Connections)
				this.BreakConnection(con);

			// Delete constants
			foreach (BulkConstant bulk_const in Constants)
				this.DeleteConstant(bulk_const);

			// Delete operators
			foreach (BulkOperator bulk_op in Operators)
				this.DeleteOperator(bulk_op);
		}
		#endregion

		#region Paste

		/// \brief Automatically add paste actions to a transaction
		public void AddPasteAction(CommandSequence transaction)
		{
			// Paste needs a filled inventory from Decode or the selection constructor.
			Transaction = transaction;
			this.Paste();
		}

		/// \brief Paste the operators into the procedure
		private void Paste()
		{
			// Create constants
			foreach (BulkConstant bulk_const in Constants)
				this.CreateConstant(bulk_const);

			// Create operators
			foreach (BulkOperator bulk_op in Operators)
				this.CreateOperator(bulk_op);

			// Create connections
			foreach (BulkConnection con in Connections)
				this.MakeConnection(con);
		}
		#endregion

		#region Connections

		/// \brief Make the given connection in the procedure
		private void MakeConnection(BulkConnection c)
		{
			ICommandExecution conn_cons = null;
			ICommandExecution conn_action = null;

			// c.Index is the position in Operators given by NextOperatorIndex or by the decoded
			// index attribute.
			BulkOperator local_op = Operators[c.Index];
			int local_op_id = local_op.InstanceID;
			int local_op_pin = c.PinID;
			OperatorProbeBase local_op_base = this.LookUpOperatorType(local_op.Type);
			// An operator type missing from the library gets no connections.
			if (local_op_base == null)
				return;

			if (c.IsFromSink)
			{
				// Input pin on the local operator
				IIODescriptor local_input_desc = local_op_base.GetInputDescriptor(local_op_pin);
				if (local_input_desc == null)
					return;
				DataType local_input_type = local_input_desc.DataType;

				if (c.IsToInternal)
				{
					if (c.IsToConst)
					{
						// Connect to constant source
						int const_id = c.TargetID;
						// TargetID is a constant index; InstanceID was set by CreateConstant
						// earlier in Paste.
						int const_ref_id = Constants[const_id].InstanceID;
						conn_action = new EditConnectionCommand(Procedure, local_op_id, local_op_pin, const_ref_id, EditConnectionCommand.ConnectFrom.Constant, 0, 0);
					}
					else if (c.IsToOperator)
					{
						// Connect to operator source
						int other_op_id = c.TargetID;
						int other_local_op_id = Operators[other_op_id].InstanceID;
						int other_op_output = c.TargetPinID;
						conn_action = new EditConnectionCommand(Procedure, local_op_id, local_op_pin, other_local_op_id, EditConnectionCommand.ConnectFrom.Operator, other_op_output, 0);
					}
					else
					{
						// We currently only support making connections from original
						// internal sources.  All other cases are generally invalid
						// since procedure inputs cannot be constant, and also inverted
						// external to internal references.
						return;
					}
				}
				else
				{
					// Set only when a matching external source still exists in this procedure;
					// otherwise the input gets a default constant.
					bool external_op_available = false;
					if (c.IsToOperator)
					{
						// Connect to external operator output
						int orig_proc_type = c.ProcedureID;
						int orig_op_id = c.TargetID;
						int orig_op_output = c.TargetPinID;
						// Only succeeds when pasting into the same procedure type, the operator
						// still exists and its output type matches the input.
						if (CheckOperatorOutputAvailable(orig_proc_type, orig_op_id, orig_op_output, local_input_type))
						{
							conn_action = new EditConnectionCommand(Procedure, local_op_id, local_op_pin, orig_op_id, EditConnectionCommand.ConnectFrom.Operator, orig_op_output, 0);
							external_op_available = true;
						}

					}
					else if (c.IsToProcedure)
					{
						// Connect to procedure input
						int orig_proc_type = c.ProcedureID;
						int orig_proc_input_id = c.TargetPinID;
						DataType orig_proc_input_type = c.TargetPinType;
						string orig_proc_input_name = c.TargetPinName;
						int proc_input_id = orig_proc_input_id;
						// proc_input_id may be replaced by an input matched by name or by type.
						if (CheckProcedureInputAvailable(orig_proc_type, ref proc_input_id, orig_proc_input_type, orig_proc_input_name, local_input_type))
						{
							conn_action = new EditConnectionCommand(Procedure, local_op_id, local_op_pin, proc_input_id, EditConnectionCommand.ConnectFrom.ProcedureInput, 0, 0);
							external_op_available = true;
						}
					}
					else
					{
						// Error: something has gone horribly wrong
						return;
					}

					// An input cannot be left unbound, so a new default constant from the input
					// descriptor is added and connected.
					if (!external_op_available)
					{
						// No connected operator available, so we fall back
						// to the only other option, generating a new constant
						DataValue const_value = local_input_desc.CreateDefaultValue();
						AddConstantCommand add_const = new AddConstantCommand(Procedure, const_value);
						int const_ref_id = add_const.NewConstantID;
						conn_cons = add_const;
						conn_action = new EditConnectionCommand(Procedure, local_op_id, local_op_pin, const_ref_id, EditConnectionCommand.ConnectFrom.Constant, 0, 0);
					}
				}
			}
			else if (c.IsFromSource)
			{
				// Output pin on the local operator
				IIODescriptor local_output_desc = local_op_base.GetOutputDescriptor(local_op_pin);
				if (local_output_desc == null)
					return;
				DataType local_output_type = local_output_desc.DataType;

				if (c.IsToOperator)
				{
					// Connect to external sink target
					int orig_proc_type = c.ProcedureID;
					int orig_op_id = c.TargetID;
					int orig_op_input = c.TargetPinID;
					int connected_const_id;
					if (CheckOperatorInputAvailable(orig_proc_type, orig_op_id, orig_op_input, local_output_type, out connected_const_id))
					{
						// An id of 0 means no constant was bound; otherwise the constant now on
						// that sink is queued for deletion before it is reconnected.
						if (connected_const_id != 0)
						{
							ProcedureConstantProbe const_probe = Procedure.EnumerateConstants().Where(cn => cn.ProcedureElementID == connected_const_id).FirstOrDefault();
							if (const_probe != null)
							{
								// Remove the existing constant matching the operator target (if any)
								conn_cons = new DeleteConstantCommand(const_probe);
							}
						}

						conn_action = new EditConnectionCommand(Procedure, orig_op_id, orig_op_input, local_op_id, EditConnectionCommand.ConnectFrom.Operator, local_op_pin, 0);
					}
				}
				else if (c.IsToProcedure)
				{
					// Connect to procedure output
					int orig_proc_type = c.ProcedureID;
					int orig_proc_output_id = c.TargetPinID;
					DataType orig_proc_output_type = c.TargetPinType;
					string orig_proc_output_name = c.TargetPinName;
					int proc_output_id = orig_proc_output_id;
					int connected_const_id;
					if (CheckProcedureOutputAvailable(orig_proc_type, ref proc_output_id, orig_proc_output_type, orig_proc_output_name, local_output_type, out connected_const_id))
					{
						if (connected_const_id != 0)
						{
							ProcedureConstantProbe const_probe = Procedure.EnumerateConstants().Where(cn => cn.ProcedureElementID == connected_const_id).FirstOrDefault();
							if (const_probe != null)
							{
								// Remove the existing constant matching the procedure output (if any)
								conn_cons = new DeleteConstantCommand(const_probe);
							}
						}
						// Operator id 0 marks a procedure output as the sink; the replaced
						// constant id is passed through.
						conn_action = new EditConnectionCommand(Procedure, 0, proc_output_id, local_op_id, EditConnectionCommand.ConnectFrom.Operator, local_op_pin, connected_const_id);
					}
				}
				else
				{
					// We currently only support making connections from original
					// internal sources.  All other cases are generally invalid.
					return;
				}
			}
			else
				return;

			if (conn_action != null)
			{
				// The constant command is added before the connection command that depends on it.
				if (conn_cons != null)
					Transaction.Add(conn_cons);

				Transaction.Add(conn_action);
			}
		}

		/// \brief Break the given connection in the procedure
		private void BreakConnection(BulkConnection c)
		{
			BulkOperator op = Operators[c.Index];
			
			ICommandExecution conn_action;
			if (c.IsFromInput)
			{
				// Disconnect an input
				var input = op.Source.Inputs.Where(i => i.ConnectionID == c.PinID).FirstOrDefault();
				conn_action = new EditConnectionCommand(input, (SourceViewModel)null);
			}
			else
			{
				// We need to generate a default constant value for an output,
				// because constant value sinks are only sinks that can never have a null connection
				DataValue default_value = new DataValue(op.Source.Outputs.Where(o => o.ConnectionID == c.PinID).FirstOrDefault().DataType);
				AddConstantCommand add_const = new AddConstantCommand(Procedure, default_value);
				// The constant is added before the edit that binds the sink to its NewConstantID.
				Transaction.Add(add_const);
				// Disconnect an output
				SinkViewModel sink;
				if (c.IsToProcedure)
					sink = Procedure.Outputs.Cast<ProcedureOutputProbe>().Where(o => o.OperatorID == op.Source.OperatorID && o.OperatorOutput == c.PinID && o.ConnectionID == c.TargetPinID).FirstOrDefault().Sink;
				else
					sink =	Procedure.Operators.Cast<ProcedureOperatorProbe>().Where(o => o.OperatorID == c.TargetID).FirstOrDefault().Inputs.Where(i => i.ConnectionID == c.TargetPinID).FirstOrDefault();
				conn_action = new EditConnectionCommand(sink, add_const.NewConstantID, EditConnectionCommand.ConnectFrom.Constant);
			}
			Transaction.Add(conn_action);
		}
		#endregion

		#region Constants

		/// \brief Create the given constant in the procedure
		private void CreateConstant(BulkConstant c)
		{
			AddConstantCommand add_const = new AddConstantCommand(Procedure, c.Value);
			// The new id is stored so MakeConnection can bind inputs to this copy.
			c.InstanceID = add_const.NewConstantID;
			Transaction.Add(add_const);
		}

		/// \brief Delete the given constant from the procedure
		private void DeleteConstant(BulkConstant c)
		{
			DeleteConstantCommand del_const = new DeleteConstantCommand(c.Source);
			Transaction.Add(del_const);
		}
		#endregion

		#region Operators

		/// \brief Create new operator instance from the given bulk description
		private void CreateOperator(BulkOperator op)
		{
			OperatorProbeBase op_base = this.LookUpOperatorType(op.Type);
			if (op_base != null)
			{
				AddOperatorToProcedureCommand add_op = new AddOperatorToProcedureCommand(Procedure, op_base, true);
				// The new id is used by MakeConnection, Select and AddOperatorMetadata.
				op.InstanceID = add_op.OperatorID;
				Transaction.Add(add_op);
			}
		}

		/// \brief Delete given operator instance from the procedure, by reference
		private void DeleteOperator(BulkOperator op)
		{
			DeleteOperatorFromProcedureCommand del_op = new DeleteOperatorFromProcedureCommand(Procedure, op.Source, true);
			Transaction.Add(del_op);
		}
		#endregion

		#region Connection Availablity

		/// \brief Check if a given external operator output is in the procedure
		private bool CheckOperatorOutputAvailable(int original_proc_type_id, int operator_id, int operator_output_pin_id, DataType expected_pin_type)
		{
			if (original_proc_type_id == Procedure.OperatorTypeID)
			{
				ProcedureOperatorProbe op = (ProcedureOperatorProbe)Procedure.Operators.Where(o => o.ProcedureElementID == operator_id).FirstOrDefault();
				if (op != null)
				{
					OperatorOutputViewModel output = op.Outputs.Where(o => o.SourceID == operator_output_pin_id).FirstOrDefault();
					if (output != null && output.DataType == expected_pin_type)
						return true;
				}
			}
			return false;
		}

		/// \brief Check if a given external operator input is in the procedure
		private bool CheckOperatorInputAvailable(int original_proc_type_id, int operator_id, int operator_input_pin_id, DataType expected_pin_type, out int connected_constant_id)
		{
			if (original_proc_type_id == Procedure.OperatorTypeID)
			{
				ProcedureOperatorProbe op = (ProcedureOperatorProbe)Procedure.Operators.Where(o => o.ProcedureElementID == operator_id).FirstOrDefault();
				if (op != null)
				{
					SinkViewModel input = op.Inputs.Where(o => o.SourceID == operator_input_pin_id).FirstOrDefault();
					if (input != null && input.IsConnectedToConstant && input.DataType == expected_pin_type)
					{
						connected_constant_id = input.ConstantInstance.ProcedureElementID;
						return true;
					}
				}
			}
			connected_constant_id = 0;
			return false;
		}

		/// \brief Check if a given procedure output is in the procedure
		private bool CheckProcedureOutputAvailable(
			int original_proc_type_id,
			ref int proc_output_id,	//< Returns the found procedure output ID
			DataType original_proc_output_type,
			string original_proc_output_name,
			DataType op_pin_type,
			out int connected_constant_id)
		{
			int elem_id = proc_output_id;
			// Tries the original id with the local pin type, then the name with the original type,
			// then any output of the original type; each output is taken once per paste through
			// UsedProcOutputs.
			ProcedureOutputProbe output = Procedure.Outputs.Cast<ProcedureOutputProbe>().Where(o => o.ProcedureElementID == elem_id && o.DataType == op_pin_type).FirstOrDefault();
			if (output != null && !UsedProcOutputs.Contains(output.ProcedureElementID))
			{
				connected_constant_id = output.ConstantID;
				// Only an output bound to a constant can be taken; one already driven by an
				// operator is refused.
				if (output.IsConnectedToConstant)
				{
					UsedProcOutputs.Add(output.ProcedureElementID);
					return true;
				}
				else
					return false;
			}
			else if (!string.IsNullOrWhiteSpace(original_proc_output_name))
			{
				output = Procedure.Outputs.Cast<ProcedureOutputProbe>().Where(o => o.Name == original_proc_output_name && o.DataType == original_proc_output_type).FirstOrDefault();
				if (output != null && !UsedProcOutputs.Contains(output.ProcedureElementID))
				{
					proc_output_id = output.ElementID;
					connected_constant_id = output.ConstantID;
					if (output.IsConnectedToConstant)
					{
						UsedProcOutputs.Add(output.ProcedureElementID);
						return true;
					}
					else
						return false;
				}
			}
			// Reached when the name is blank or unmatched; the first output of the original type
			// is the final choice.
			output = Procedure.Outputs.Cast<ProcedureOutputProbe>().Where(o => o.DataType == original_proc_output_type).FirstOrDefault();
			if (output != null && !UsedProcOutputs.Contains(output.ProcedureElementID))
			{
				proc_output_id = output.ElementID;
				connected_constant_id = output.ConstantID;
				if (output.IsConnectedToConstant)
				{
					UsedProcOutputs.Add(output.ProcedureElementID);
					return true;
				}
				else
					return false;
			}
			connected_constant_id = 0;
			return false;
		}

		/// \brief Check if a given procedure input is in the procedure
		private bool CheckProcedureInputAvailable(
			int original_proc_type_id,
			ref int proc_input_id,	//< Returns the found procedure input ID
			DataType original_proc_input_type,
			string original_proc_input_name,
			DataType op_pin_type)
		{
			int elem_id = proc_input_id;
			// Matching is by the original id and local pin type, then by name and original type,
			// then by any input of the original type.
			ProcedureInputProbe input = Procedure.Inputs.Cast<ProcedureInputProbe>().Where(o => o.ConnectionID == elem_id && o.DataType == op_pin_type).FirstOrDefault();
			if (input != null)
				return true;
			else if (!string.IsNullOrWhiteSpace(original_proc_input_name))
			{
				input = Procedure.Inputs.Cast<ProcedureInputProbe>().Where(o => o.Name == original_proc_input_name && o.DataType == original_proc_input_type).FirstOrDefault();
				if (input != null)
				{
					proc_input_id = input.ElementID;
					return true;
				}
			}
			input = Procedure.Inputs.Cast<ProcedureInputProbe>().Where(o => o.DataType == original_proc_input_type).FirstOrDefault();
			if (input != null)
			{
				proc_input_id = input.ElementID;
				return true;
			}
			return false;
		}
		#endregion

		#region Post-action treatments

		/// \brief Deselect the selected operator elements
		private void Deselect()
		{
			foreach (ProcedureOperatorProbe op in Operators.Select(o => o.Source))
				Procedure.Selection.RemoveObject(op);
		}

		/// \brief Select the given operator elements
		public void Select()
		{
			// Deselect existing selection
			foreach (ProcedureOperatorProbe op in Procedure.Selection.GetObjects<Belsarix.Plugin.ProcedureOperatorProbe>())
			{
				Vice.Core.Common.ISelectable selectable = op;
				if (selectable != null)
					selectable.IsSelected = false;
				Vice.Core.Common.IHighlightable highlightable = op;
				if (highlightable != null)
					highlightable.IsHighlighted = false;
			}
			// Selection flags are cleared on each object before the selection list itself is
			// emptied.
			Procedure.Selection.Clear();

			foreach (BulkOperator op in Operators)
				Procedure.PendSelection(op.InstanceID);
		}

		/// \brief Apply operator metadata to the given data
		public void AddOperatorMetadata(bool incremental_positioning)
		{
			// Calculate new placement offset, this is used to ensure location collisions never occur
			BulkPlacement placement = new BulkPlacement(this);
			// The offset moves the whole group at once, keeping the relative positions of the
			// pasted operators.
			SizeF offset = BulkPlacement.CalculateNewPlacementOffset(placement, incremental_positioning);

			// Create new operator states
			foreach (BulkOperator op in Operators)
			{
				op.Location = op.Location + offset;
				ProcedureOperatorState s = Procedure.EnsureOperatorState(op.InstanceID);
				// Coordinates are truncated toward zero, e.g. 12.9 becomes 12.
				s.Location = new Point((int)op.Location.X, (int)op.Location.Y);
				s.Comment = op.Comment;
				s.NoteID = 0;
			}
		}
		#endregion
	}
}
