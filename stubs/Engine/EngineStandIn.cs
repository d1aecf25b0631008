// BelsarixEngineStandIn stands in for the native Belsarix engine so that the FenroLix editor can run
// and be tested without it. It renders and synthesises nothing: it listens on 127.0.0.1, accepts
// the editor, speaks the bond protocol, builds the engine's side of the bond
// tree, keeps a model of every procedure and answers each edit as the engine does.
//
// Usage:   BelsarixEngineStandIn.exe [port] [proceduresFolder]
//    or:   BelsarixEngineStandIn.exe -port=N -dir=PATH
// Defaults: port 1942, folder ./Procedures (created if missing). It runs until killed, serving one
// editor connection at a time and starting each afresh from the folder. Standard input takes the
// engine's own requests to the editor, one a line: show <procedure type ID>, sidekick on|off, save.
// The operator catalogue is operators.txt beside the program. Procedures are the *.proc files
// under the folder (<Category>/<Category>.<Name>.proc) in the stand-in's text format (Model.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Belsarix.EngineStandIn
{
	/// <summary>
	/// The stand-in engine. Tests can run it in-process: Start, the engine-initiated requests
	/// (ShowProcedure, SetSidekickMode, RequestSave), DropConnection, Stop.
	/// </summary>
	public sealed class EngineStandIn
	{
		/// <summary>
		/// Messages whose header names the Library but whose body starts with the real recipient
		/// bond and boundary.
		/// </summary>
		static readonly HashSet<string> s_RemoteCommands = new HashSet<string>
		{
			"MCreateNewProcedure", "MRemoveProcedure", "MLoadProcedure", "MSaveProcedure", "MEditPropertyCommand",
			"MAddProcedureOperator", "MDeleteProcedureOperator", "MAddProcedureConstant", "MDeleteProcedureConstant",
			"MEditProcedureConnection", "MProcedureIOManagement", "MProcedureIORearrangement", "MRemoveConnectionBinding",
		};

		/// <summary>
		/// The bonded properties of each bond type; handles are positions from 1.
		/// </summary>
		static readonly Dictionary<string, Property[]> s_Properties = new Dictionary<string, Property[]>
		{
			["Renderer"] = new[]
			{
				new Property { Name = "VSync", Description = "Wait for the vertical blank", Default = Value.Of("Bool", true) },
				new Property { Name = "Frame Rate Limit", Description = "Frames per second at most", Default = Value.Of("Integer", 60), Min = Value.Of("Integer", 10), Max = Value.Of("Integer", 240) },
			},
			["Viewport"] = new[]
			{
				new Property { Name = "Show Statistics", Description = "Overlay rendering statistics", Default = Value.Of("Bool", false) },
				new Property { Name = "Wireframe", Description = "Draw edges only", Default = Value.Of("Bool", false) },
				new Property { Name = "Background", Description = "Clear colour", Default = Value.Of("BColour", unchecked((int)0xFF303030)) },
			},
			["SynthesisScheduler"] = new[]
			{
				new Property { Name = "Synthesiser Count", Description = "Synthesisers running", Default = Value.Of("Integer", 1), IsReadOnly = true },
				new Property { Name = "Buffer Size MB", Description = "Synthesis buffer size", Default = Value.Of("Integer", 64), Min = Value.Of("Integer", 16), Max = Value.Of("Integer", 1024) },
			},
			["UniverseLayer"] = new[]
			{
				new Property { Name = "Highlight Addressed Node", Description = "Octree node to highlight", Default = Value.Of("Integer", 0) },
				new Property { Name = "Highlight Addressed Model", Description = "Model to highlight", Default = Value.Of("Integer", 0) },
				new Property { Name = "Highlight Addressed Closure", Description = "Closure to highlight", Default = Value.Of("Integer", 0) },
			},
			["CameraControl_Physics"] = new[]
			{
				new Property { Name = "Speed", Description = "Movement speed", Default = Value.Of("Float", 1f), Min = Value.Of("Float", 0f), Max = Value.Of("Float", 10f) },
			},
		};

		readonly int m_RequestedPort;
		readonly object m_SendLock = new object();
		TcpListener m_Listener;
		Thread m_Thread;
		volatile bool m_IsRunning;
		TcpClient m_Client;
		Stream m_Stream;
		Timer m_HeartbeatTimer;
		int m_HeartbeatCount;

		// Session state, used by the connection thread only.
		readonly Dictionary<int, Node> m_Nodes = new Dictionary<int, Node>();
		int m_NextId;
		Node m_Root;
		Node m_Library;
		Node m_Inspection;
		volatile Node m_EditorAccess;
		List<OperatorType> m_Operators;
		List<Procedure> m_Procedures;

		/// <summary>
		/// Port 0 picks a free port (see Port after Start).
		/// </summary>
		public EngineStandIn(int port, string procedures_dir)
		{
			m_RequestedPort = port;
			ProceduresDirectory = Path.GetFullPath(procedures_dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			OperatorsFile = Path.Combine(Path.GetDirectoryName(typeof(EngineStandIn).Assembly.Location), "operators.txt");
		}

		public string ProceduresDirectory { get; private set; }

		/// <summary>
		/// The operator catalogue, read at each connection; operators.txt beside the assembly.
		/// </summary>
		public string OperatorsFile { get; set; }

		public int Port { get; private set; }

		/// <summary>
		/// Receives one line per message and event; null for silence.
		/// </summary>
		public TextWriter Log { get; set; }

		public bool IsConnected
		{
			get { lock (m_SendLock) { return m_Stream != null; } }
		}

		/// <summary>
		/// Listens, then accepts and serves the editor on a background thread.
		/// </summary>
		public void Start()
		{
			Directory.CreateDirectory(ProceduresDirectory);
			m_Listener = new TcpListener(IPAddress.Loopback, m_RequestedPort);
			m_Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			m_Listener.Start();
			Port = ((IPEndPoint)m_Listener.LocalEndpoint).Port;
			m_IsRunning = true;
			m_Thread = new Thread(Run) { IsBackground = true, Name = "EngineStandIn" };
			m_Thread.Start();
		}

		public void Stop()
		{
			m_IsRunning = false;
			m_Listener?.Stop();
			DropConnection();
			m_Thread?.Join(5000);
		}

		/// <summary>
		/// Closes the editor's connection, as an engine crash would.
		/// </summary>
		public void DropConnection()
		{
			lock (m_SendLock)
			{
				m_Client?.Close();
				m_Client = null;
				m_Stream = null;
			}
		}

		/// <summary>
		/// MEditorShowProcedure to the EditorAccess bond; like the other requests, false while
		/// there is no EditorAccess or no connection.
		/// </summary>
		public bool ShowProcedure(int procedure_type_id)
		{
			return SendToEditor("MEditorShowProcedure", w => w.Write(procedure_type_id));
		}

		public bool SetSidekickMode(bool enable)
		{
			return SendToEditor("MEditorSidekickMode", w => w.Write(enable));
		}

		public bool RequestSave()
		{
			return SendToEditor("MEditorSaveRequest", null);
		}

		void Run()
		{
			try
			{
				while (m_IsRunning)
					Serve(m_Listener.AcceptTcpClient());
			}
			catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
			{
			}
		}

		void Serve(TcpClient client)
		{
			client.NoDelay = true;
			Stream stream = client.GetStream();
			lock (m_SendLock)
			{
				m_Client = client;
				m_Stream = stream;
			}
			Info("editor connected");
			try
			{
				BeginSession();
				for (Frame frame; (frame = Frame.Read(stream)) != null;)
					Dispatch(frame);
			}
			catch (Exception e)
			{
				if (!(e is IOException || e is ObjectDisposedException))
					Info("connection failed: {0}", e.Message);
			}
			finally
			{
				m_HeartbeatTimer?.Dispose();
				DropConnection();
				Info("editor disconnected");
			}
		}

		/// <summary>
		/// Fresh tree and model; Library (the editor then sends its OperatorInspection) and the
		/// scheduler with one synthesiser; heartbeats every 0.5 s.
		/// </summary>
		void BeginSession()
		{
			m_Nodes.Clear();
			m_NextId = 3;
			Node root = m_Root = m_Nodes[1] = new Node(1, "MachineBond", null, null);
			m_Inspection = m_EditorAccess = null;
			m_Operators = File.Exists(OperatorsFile) ? OperatorType.LoadCatalogue(OperatorsFile) : new List<OperatorType>();
			m_Procedures = LoadProcedures();
			m_HeartbeatCount = 0;
			m_HeartbeatTimer = new Timer(state => Send(root, "MHeartbeat", w => { w.Write(++m_HeartbeatCount); w.Write(true); }), null, 500, 500);
			m_Library = Add(m_Root, "Library", w => { w.Write(ProceduresDirectory); w.Write(false); });
			Add(Add(m_Library, "SynthesisScheduler"), "GraphicsSynthesizer");
		}

		List<Procedure> LoadProcedures()
		{
			var procedures = new List<Procedure>();
			var paths = Directory.GetFiles(ProceduresDirectory, "*.proc", SearchOption.AllDirectories).Where(p => Path.GetExtension(p) == ".proc");
			foreach (string path in paths.OrderBy(p => p, StringComparer.Ordinal))
			{
				try
				{
					Procedure proc = Procedure.Load(path);
					if (procedures.Any(p => p.TypeId == proc.TypeId))
						throw new InvalidDataException("duplicate type ID " + proc.TypeId);
					procedures.Add(proc);
				}
				catch (Exception e)
				{
					Info("skipped {0}: {1}", path, e.Message);
				}
			}
			return procedures;
		}

		bool SendToEditor(string type, Action<BinaryWriter> body)
		{
			Node access = m_EditorAccess;
			return access != null && Send(access, type, body);
		}

		/// <summary>
		/// Stamps the message with the bond and its boundary; false if not connected.
		/// </summary>
		bool Send(Node target, string type, Action<BinaryWriter> body = null)
		{
			byte[] bytes = new Frame { Recipient = target.Id, Boundary = target.Boundary, Type = type, Body = BodyWriter.Build(body) }.ToBytes();
			lock (m_SendLock)
			{
				if (m_Stream == null)
					return false;
				try
				{
					m_Stream.Write(bytes, 0, bytes.Length);
				}
				catch (Exception e) when (e is IOException || e is ObjectDisposedException)
				{
					return false;
				}
			}
			if (type != "MHeartbeat")
				Info("-> {0} for {1}", type, target);
			return true;
		}

		void Info(string format, params object[] args)
		{
			TextWriter log = Log;
			if (log != null)
				lock (log)
					log.WriteLine("[engine] " + string.Format(format, args));
		}

		/// <summary>
		/// Creates an engine bond (IDs 3, 5, 7, ...) under parent and announces it with its payload.
		/// </summary>
		Node Add(Node parent, string type, Action<BinaryWriter> payload = null, object model = null)
		{
			var node = new Node(m_NextId, type, parent, model);
			m_NextId += 2;
			Send(parent, "MAddChildBond", w =>
			{
				w.Write(parent.Children.Count);
				w.Write(node.Id);
				w.Write(type);
				payload?.Invoke(w);
			});
			parent.Children.Add(node);
			m_Nodes[node.Id] = node;
			return node;
		}

		void Remove(Node node)
		{
			Send(node.Parent, "MRemoveChildBond", w => w.Write(node.Id));
			node.Parent.Children.Remove(node);
			Forget(node);
		}

		/// <summary>
		/// Drops a bond's subtree from the lookup and the model's references to it.
		/// </summary>
		void Forget(Node node)
		{
			m_Nodes.Remove(node.Id);
			if (node.Model is Element element && element.Node == node)
				element.Node = null;
			if (node.Model is Procedure proc && proc.Containers.TryGetValue(node.Type, out Node container) && container == node)
				proc.Containers.Remove(node.Type);
			node.Children.ForEach(Forget);
		}

		/// <summary>
		/// Keeps a bond the editor created. Its OperatorInspection is the cue for the catalogue and
		/// the rest of the tree; a procedure's element container is filled with exactly the elements
		/// the ProcedureProbe announced, between MNotifyPopulationBegin(count) and MNotifyPopulationEnd.
		/// </summary>
		void AddedByEditor(Node parent, BodyReader reader)
		{
			reader.ReadInt32();
			int id = reader.ReadInt32();
			string type = reader.ReadString();
			var proc = parent?.Model as Procedure;
			IEnumerable<Element> elements = proc?.ElementsOf(type);
			var node = m_Nodes[id] = new Node(id, type, parent, elements != null ? proc : null) { Payload = reader.ReadRest() };
			parent?.Children.Add(node);
			if (type == "OperatorInspection")
			{
				m_Inspection = node;
				PublishCatalogue();
			}
			else if (elements != null)
			{
				proc.Containers[type] = node;
				Send(node, "MNotifyPopulationBegin", w => w.Write(elements.Count()));
				foreach (Element element in elements)
					element.Node = Add(node, element.BondType, element.Write, element);
				Send(node, "MNotifyPopulationEnd");
			}
		}

		/// <summary>
		/// Statistics, operator types, procedures, then Renderer (with its managers), Multiverse (with
		/// a Universe) and EditorAccess.
		/// </summary>
		void PublishCatalogue()
		{
			Send(m_Inspection, "MLibraryStatistics", w =>
			{
				foreach (int count in new[]
				{
					m_Operators.Count, m_Operators.Sum(t => t.Inputs.Count), m_Operators.Sum(t => t.Outputs.Count),
					m_Procedures.Count, m_Procedures.Sum(p => p.Operators.Count), m_Procedures.Sum(p => p.Inputs.Count),
					m_Procedures.Sum(p => p.Outputs.Count), m_Procedures.Sum(p => p.Constants.Count),
				})
					w.Write(count);
			});
			m_Operators.ForEach(t => Add(m_Inspection, "OperatorProbe", t.Write));
			m_Procedures.ForEach(Publish);
			Node renderer = Add(m_Root, "Renderer");
			Add(renderer, "ViewportManager");
			Add(renderer, "CameraManager");
			Add(Add(m_Root, "Multiverse"), "Universe");
			m_EditorAccess = Add(m_Root, "EditorAccess");
		}

		void Publish(Procedure proc)
		{
			proc.Node = Add(m_Inspection, "ProcedureProbe", proc.Write, proc);
		}

		void Publish(Procedure proc, string container_type, Element element)
		{
			if (proc.Containers.TryGetValue(container_type, out Node container))
				element.Node = Add(container, element.BondType, element.Write, element);
		}

		void Withdraw<T>(List<T> elements, int id) where T : Element
		{
			T element = elements.First(e => e.Id == id);
			elements.Remove(element);
			if (element.Node != null)
				Remove(element.Node);
		}

		/// <summary>
		/// MReorderChildBonds on the inputs or outputs container: every child, in model order.
		/// </summary>
		void Reorder(Procedure proc, bool inputs)
		{
			if (!proc.Containers.TryGetValue(PinsContainer(inputs), out Node container))
				return;
			List<Node> order = (inputs ? proc.Inputs : proc.Outputs).Select(p => p.Node).Where(n => n != null && n.Parent == container).ToList();
			order.AddRange(container.Children.Except(order).ToList());
			container.Children.Clear();
			container.Children.AddRange(order);
			Send(container, "MReorderChildBonds", w =>
			{
				w.Write(order.Count);
				order.ForEach(n => w.Write(n.Id));
			});
		}

		static string PinsContainer(bool inputs)
		{
			return inputs ? "ProcedureInputsProbe" : "ProcedureOutputsProbe";
		}

		static T Model<T>(Node node) where T : class
		{
			return node?.Model as T ?? throw new InvalidDataException((node?.ToString() ?? "unknown bond") + " is no " + typeof(T).Name);
		}

		void Dispatch(Frame frame)
		{
			try
			{
				var reader = new BodyReader(frame.Body);
				bool is_command = s_RemoteCommands.Contains(frame.Type);
				int recipient = is_command ? reader.ReadInt32() : frame.Recipient;
				if (is_command)
					reader.ReadInt32(); // the recipient's boundary, always 0
				m_Nodes.TryGetValue(recipient, out Node target);
				if (frame.Type != "MHeartbeat")
					Info("<- {0} for {1}", frame.Type, (object)target ?? recipient);
				Handle(frame.Type, target, reader);
			}
			catch (Exception e)
			{
				Info("failed {0}: {1}", frame.Type, e.Message);
			}
		}

		/// <summary>
		/// Messages not named here (MHeartbeat, MCameraSet, MEditorVisibility, ...) are ignored.
		/// </summary>
		void Handle(string type, Node target, BodyReader reader)
		{
			switch (type)
			{
				case "MAddChildBond": AddedByEditor(target, reader); break;
				case "MRemoveChildBond":
					if (m_Nodes.TryGetValue(reader.ReadInt32(), out Node child))
					{
						child.Parent?.Children.Remove(child);
						Forget(child);
					}
					break;
				case "MPropertyBonding":
					if (reader.ReadBoolean())
						SendProperties(target);
					break;
				case "MPropertyBondingValues": ReceiveProperties(target, reader); break;
				case "MBeginEditTransaction":
				case "MEndEditTransaction": Send(m_Library, type); break;
				case "MSchedulerRunning":
					bool is_running = reader.ReadBoolean();
					Send(target, type, w => w.Write(is_running));
					break;
				case "MClosureSet": target.Closures = reader.ReadRest(); break;
				case "MDebugDumpBondGraph": WriteBondGraph(reader.ReadString()); break;
				case "MNameChanged":
					string name = reader.ReadString();
					if (target?.Model is Pin pin)
						pin.Name = name;
					else
						Model<Procedure>(target).Name = name;
					break;
				case "MCategoryChanged": Model<Procedure>(target).Category = reader.ReadString(); break;
				case "MFilePathChanged": Model<Procedure>(target).Path = reader.ReadString(); break;
				case "MDescriptionChanged": Model<Pin>(target).Describe(reader.ReadString()); break;
				case "MDataValueSet": Model<Constant>(target).Value = Value.Read(reader); break;
				case "MCreateNewProcedure": CreateProcedure(reader.ReadInt32(), reader.ReadString(), reader.ReadString()); break;
				case "MRemoveProcedure":
					int type_id = reader.ReadInt32();
					Procedure removed = m_Procedures.First(p => p.TypeId == type_id);
					m_Procedures.Remove(removed);
					Remove(removed.Node);
					break;
				case "MLoadProcedure": LoadProcedure(reader.ReadString()); break;
				case "MSaveProcedure": SaveProcedure(Model<Procedure>(target)); break;
				case "MRemoveConnectionBinding": Connect(Model<Procedure>(target.Parent), Model<Instance>(target).Id, reader.ReadInt32(), 0, 0); break;
				default:
					if (s_RemoteCommands.Contains(type))
						Edit(type, Model<Procedure>(target), reader);
					break;
			}
		}

		void Edit(string type, Procedure proc, BinaryReader reader)
		{
			switch (type)
			{
				case "MEditPropertyCommand":
					string property = reader.ReadString();
					Value value = Value.Read(reader);
					if (property == "IsResource")
						proc.IsResource = (bool)value.Fields[0];
					break;
				case "MAddProcedureOperator":
					var op = new Instance { Id = reader.ReadInt32(), TypeId = reader.ReadInt32() };
					proc.Operators.Add(op);
					Publish(proc, "ProcedureOperatorsProbe", op);
					break;
				case "MDeleteProcedureOperator":
					int op_id = reader.ReadInt32();
					Withdraw(proc.Operators, op_id);
					Disconnect(proc, (a, b) => a == op_id && b != 0);
					break;
				case "MAddProcedureConstant":
					var constant = new Constant { Id = reader.ReadInt32(), Value = Value.Read(reader) };
					proc.Constants.Add(constant);
					Publish(proc, "ProcedureConstantsProbe", constant);
					break;
				case "MDeleteProcedureConstant":
					int constant_id = reader.ReadInt32();
					Withdraw(proc.Constants, constant_id);
					Disconnect(proc, (a, b) => a == constant_id && b == 0);
					break;
				case "MEditProcedureConnection":
					int sink_target = reader.ReadInt32();
					int sink = reader.ReadInt32();
					bool is_connecting = reader.ReadBoolean();
					int source_a = is_connecting ? reader.ReadInt32() : 0;
					int source_b = is_connecting ? reader.ReadInt32() : 0;
					Connect(proc, sink_target, sink, source_a, source_b);
					break;
				case "MProcedureIOManagement": ManageIO(proc, reader); break;
				case "MProcedureIORearrangement":
					bool inputs = reader.ReadInt32() == 1;
					List<int> order = Enumerable.Range(0, reader.ReadInt32()).Select(i => reader.ReadInt32()).ToList();
					List<Pin> pins = inputs ? proc.Inputs : proc.Outputs;
					List<Pin> sorted = pins.OrderBy(p => order.Contains(p.Id) ? order.IndexOf(p.Id) : int.MaxValue).ToList();
					pins.Clear();
					pins.AddRange(sorted);
					Reorder(proc, inputs);
					break;
			}
		}

		/// <summary>
		/// Add (at an index, -1 = end), remove or rename a procedure input or output.
		/// </summary>
		void ManageIO(Procedure proc, BinaryReader reader)
		{
			int operation = reader.ReadInt32();
			bool inputs = reader.ReadInt32() == 1;
			int id = reader.ReadInt32();
			List<Pin> pins = inputs ? proc.Inputs : proc.Outputs;
			if (operation == 0)
			{
				var pin = new Pin { Id = id, Name = reader.ReadString(), DataType = Value.KindOfTypeId(reader.ReadInt32()).DataType, IsOutput = !inputs };
				int index = reader.ReadInt32();
				bool at_end = index < 0 || index >= pins.Count;
				pins.Insert(at_end ? pins.Count : index, pin);
				Publish(proc, PinsContainer(inputs), pin);
				if (!at_end)
					Reorder(proc, inputs);
			}
			else if (operation == 1)
			{
				Withdraw(pins, id);
				if (inputs)
					Disconnect(proc, (a, b) => a == 0 && b == id);
			}
			else
			{
				pins.First(p => p.Id == id).Name = reader.ReadString();
			}
		}

		/// <summary>
		/// Sets a sink's source, (0, 0) to disconnect; sink target 0 is a procedure output, else an
		/// operator. The sink's bond is told with MConnectionChanged.
		/// </summary>
		void Connect(Procedure proc, int sink_target, int sink, int source_a, int source_b)
		{
			Element element;
			if (sink_target == 0)
			{
				Pin output = proc.Outputs.First(p => p.Id == sink);
				output.SourceA = source_a;
				output.SourceB = source_b;
				element = output;
			}
			else
			{
				Instance op = proc.Operators.First(o => o.Id == sink_target);
				op.Links.RemoveAll(link => link[0] == sink);
				if (source_a != 0 || source_b != 0)
					op.Links.Add(new[] { sink, source_a, source_b });
				element = op;
			}
			if (element.Node != null)
				Send(element.Node, "MConnectionChanged", w => Array.ForEach(new[] { sink, source_a, source_b }, w.Write));
		}

		void Disconnect(Procedure proc, Func<int, int, bool> is_source)
		{
			foreach (Instance op in proc.Operators)
				foreach (int[] link in op.Links.Where(l => is_source(l[1], l[2])).ToList())
					Connect(proc, op.Id, link[0], 0, 0);
			foreach (Pin output in proc.Outputs.Where(p => is_source(p.SourceA, p.SourceB)).ToList())
				Connect(proc, 0, output.Id, 0, 0);
		}

		void CreateProcedure(int type_id, string category, string name)
		{
			string path = Path.Combine(ProceduresDirectory, category, category + "." + name + ".proc");
			var proc = new Procedure { TypeId = type_id, Category = category, Name = name, Path = path };
			m_Procedures.Add(proc);
			Publish(proc);
		}

		/// <summary>
		/// Reads a procedure file back in (undo of a delete), replacing one of the same type ID.
		/// </summary>
		void LoadProcedure(string path)
		{
			Procedure proc = Procedure.Load(path);
			Procedure old = m_Procedures.FirstOrDefault(p => p.TypeId == proc.TypeId);
			if (old != null)
			{
				m_Procedures.Remove(old);
				Remove(old.Node);
			}
			m_Procedures.Add(proc);
			Publish(proc);
		}

		/// <summary>
		/// Writes the intermediate file "&lt;proc&gt;.tmp" beside the procedure's path; the editor
		/// moves it into place when the whole batch has been saved.
		/// </summary>
		void SaveProcedure(Procedure proc)
		{
			string temp_path = proc.Path + ".tmp";
			bool is_saved = true;
			try
			{
				proc.Save(temp_path);
			}
			catch (Exception e)
			{
				Info("save of {0} failed: {1}", proc.Path, e.Message);
				is_saved = false;
			}
			Send(proc.Node, "MSaveProcedureComplete", w =>
			{
				w.Write(is_saved);
				w.Write(is_saved ? temp_path : "");
			});
		}

		/// <summary>
		/// MPropertyBondingDescriptions and MPropertyBondingValues for the bond's property table.
		/// </summary>
		void SendProperties(Node node)
		{
			Property[] table = s_Properties.TryGetValue(node.Type, out Property[] found) ? found : new Property[0];
			if (node.Properties == null)
				node.Properties = table.Select(p => p.Default).ToArray();
			Send(node, "MPropertyBondingDescriptions", w =>
			{
				w.Write(table.Length);
				for (int i = 0; i < table.Length; i++)
				{
					Property p = table[i];
					w.Write(i + 1);
					w.Write(p.Name);
					w.Write(p.Default.Type.TypeId);
					w.Write(p.Description);
					// Config, read-only, section heading, ranged [min, max], limited, enumeration.
					Array.ForEach(new[] { false, p.IsReadOnly, false, p.Min != null }, w.Write);
					p.Min?.Write(w);
					p.Max?.Write(w);
					w.Write(false);
					w.Write(false);
				}
			});
			Send(node, "MPropertyBondingValues", w =>
			{
				w.Write(table.Length);
				for (int i = 0; i < table.Length; i++)
				{
					w.Write(i + 1);
					node.Properties[i].Write(w);
				}
			});
		}

		void ReceiveProperties(Node node, BinaryReader reader)
		{
			int count = reader.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				int handle = reader.ReadInt32();
				Value value = Value.Read(reader);
				if (node?.Properties != null && handle >= 1 && handle <= node.Properties.Length)
					node.Properties[handle - 1] = value;
			}
		}

		/// <summary>
		/// The bond tree as GraphViz DOT, for MDebugDumpBondGraph.
		/// </summary>
		void WriteBondGraph(string path)
		{
			var lines = new List<string> { "digraph bonds {" };
			foreach (Node node in m_Nodes.Values)
			{
				lines.Add(string.Format("  \"{0}\" [label=\"{1}\"];", node.Id, node));
				if (node.Parent != null)
					lines.Add(string.Format("  \"{0}\" -> \"{1}\";", node.Parent.Id, node.Id));
			}
			lines.Add("}");
			File.WriteAllLines(path, lines);
		}

		/// <summary>
		/// A bonded property; Min and Max (the intended range) are null when it has none.
		/// </summary>
		sealed class Property
		{
			public string Name, Description;
			public Value Default, Min, Max;
			public bool IsReadOnly;
		}
	}

	static class Program
	{
		static void Main(string[] args)
		{
			int port = 1942;
			string dir = "Procedures";
			foreach (string arg in args)
			{
				if (arg.StartsWith("-port="))
					port = int.Parse(arg.Substring(6));
				else if (arg.StartsWith("-dir="))
					dir = arg.Substring(5);
				else if (int.TryParse(arg, out int number))
					port = number;
				else
					dir = arg;
			}
			var engine = new EngineStandIn(port, dir) { Log = Console.Out };
			engine.Start();
			Console.WriteLine("Belsarix engine stand-in on 127.0.0.1:{0}, procedures in {1}", engine.Port, engine.ProceduresDirectory);
			for (string line; (line = Console.ReadLine()) != null;)
			{
				string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				string request = string.Join(" ", words);
				bool sent = true;
				if (words.Length == 2 && words[0] == "show" && int.TryParse(words[1], out int type_id))
					sent = engine.ShowProcedure(type_id);
				else if (request == "sidekick on" || request == "sidekick off")
					sent = engine.SetSidekickMode(request == "sidekick on");
				else if (request == "save")
					sent = engine.RequestSave();
				else if (request.Length > 0)
					Console.WriteLine("requests, one a line: show <procedure type ID> | sidekick on | sidekick off | save");
				if (!sent)
					Console.WriteLine("not sent: no editor connected");
			}
			// Input closed: serve on until killed.
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
