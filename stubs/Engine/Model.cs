using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Belsarix.EngineStandIn
{
	/// <summary>
	/// One bond of the tree shared with the editor, created by either side. Model is the procedure
	/// of a ProcedureProbe or element container, or the element of an element bond; Payload the
	/// initial state of an editor-created bond, kept as it came; Properties the bonded property
	/// values once asked for; Closures the last MClosureSet body, kept opaque.
	/// </summary>
	public sealed class Node
	{
		public readonly int Id;
		public readonly string Type;
		public readonly Node Parent;
		public readonly List<Node> Children = new List<Node>();
		public object Model;
		public byte[] Payload;
		public Value[] Properties;
		public byte[] Closures;

		public Node(int id, string type, Node parent, object model)
		{
			Id = id;
			Type = type;
			Parent = parent;
			Model = model;
		}

		/// <summary>
		/// The boundary stamp of messages to this bond: its own ID for the root and the boundaries
		/// (Renderer, GraphicsSynthesizer), else its parent's.
		/// </summary>
		public int Boundary
		{
			get { return Parent == null || Type == "Renderer" || Type == "GraphicsSynthesizer" ? Id : Parent.Boundary; }
		}

		public override string ToString()
		{
			return Type + " " + Id;
		}
	}

	/// <summary>
	/// A procedure element; Node is its bond while the editor holds the element's container.
	/// </summary>
	public abstract class Element
	{
		public int Id;
		public Node Node;

		public abstract string BondType { get; }

		/// <summary>
		/// The bond's initial-state payload.
		/// </summary>
		public abstract void Write(BinaryWriter writer);
	}

	/// <summary>
	/// An input or output of an operator type or a procedure. DataType is the DataType enum number;
	/// a procedure output's source is (operator, output), (constant, 0) or (0, procedure input).
	/// Metadata holds the editor's {key, value} pairs, values in DataValue's text form.
	/// </summary>
	public sealed class Pin : Element
	{
		public int DataType;
		public string Name = "";
		public string Description = "";
		public bool IsOutput;
		public int SourceA;
		public int SourceB;
		public Value Default;
		public readonly List<string[]> Metadata = new List<string[]>();

		public override string BondType { get { return IsOutput ? "ProcedureOutputProbe" : "ProcedureInputProbe"; } }

		public string TypeName { get { return Value.KindOfDataType(DataType)?.Name ?? DataType.ToString(); } }

		public override void Write(BinaryWriter writer)
		{
			writer.Write(Id);
			writer.Write((uint)DataType);
			writer.Write(Name);
			writer.Write(Description);
			if (IsOutput)
			{
				writer.Write(SourceA);
				writer.Write(SourceB);
			}
		}

		/// <summary>
		/// Reads "id DataType name description"; DataType by name or number.
		/// </summary>
		public static Pin Parse(TextFields text, bool is_output)
		{
			var pin = new Pin { Id = text.Int(), IsOutput = is_output };
			string type = text.Next();
			pin.DataType = int.TryParse(type, out int number) ? number : Value.KindNamed(type).DataType;
			pin.Name = text.Str();
			pin.Description = text.Str();
			return pin;
		}

		/// <summary>
		/// Takes MDescriptionChanged's string apart as the editor's reader does: the description,
		/// then "|Default=value" (absent for the type's default) and "|key=value" pairs; a bar in
		/// the text or a value is escaped as "\|".
		/// </summary>
		public void Describe(string description_ex)
		{
			string[] parts = Regex.Split(description_ex, @"(?<!\\)\|").Select(p => p.Replace("\\|", "|")).ToArray();
			Description = parts[0];
			Default = null;
			Metadata.Clear();
			foreach (string pair in parts.Skip(1))
			{
				int equals = pair.IndexOf('=');
				if (pair.Substring(0, equals) == "Default")
					Default = Value.Parse(Value.KindOfDataType(DataType), pair.Substring(equals + 1));
				else
					Metadata.Add(new[] { pair.Substring(0, equals), pair.Substring(equals + 1) });
			}
		}
	}

	/// <summary>
	/// An operator (or sub-procedure) instance; each link is {sink input, source A, source B}.
	/// </summary>
	public sealed class Instance : Element
	{
		public int TypeId;
		public readonly List<int[]> Links = new List<int[]>();

		public override string BondType { get { return "ProcedureOperatorProbe"; } }

		public override void Write(BinaryWriter writer)
		{
			writer.Write(Id);
			writer.Write(TypeId);
			writer.Write(Links.Count);
			Links.ForEach(link => Array.ForEach(link, writer.Write));
		}
	}

	public sealed class Constant : Element
	{
		public Value Value;

		public override string BondType { get { return "ProcedureConstantProbe"; } }

		public override void Write(BinaryWriter writer)
		{
			writer.Write(Id);
			writer.Write(0);
			Value.Write(writer);
		}
	}

	/// <summary>
	/// A type of the operator catalogue (operators.txt describes its format).
	/// </summary>
	public sealed class OperatorType
	{
		public int TypeId;
		public string Category;
		public string Name;
		public string Description;
		public readonly List<Pin> Inputs = new List<Pin>();
		public readonly List<Pin> Outputs = new List<Pin>();

		public static List<OperatorType> LoadCatalogue(string path)
		{
			var types = new List<OperatorType>();
			foreach (string line in File.ReadAllLines(path).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
			{
				var text = new TextFields(line);
				string what = text.Next();
				if (what == "operator")
				{
					types.Add(new OperatorType { TypeId = text.Int(), Category = text.Str(), Name = text.Str(), Description = text.Str() });
				}
				else if (what == "input" || what == "output")
				{
					Pin pin = Pin.Parse(text, what == "output");
					if (text.More)
						pin.Default = Value.FromText(Value.KindOfDataType(pin.DataType), text);
					(pin.IsOutput ? types.Last().Outputs : types.Last().Inputs).Add(pin);
				}
				else
				{
					throw new InvalidDataException(path + ": unknown line " + line);
				}
			}
			return types;
		}

		/// <summary>
		/// OperatorProbe payload: the common header, then inputs and outputs with their DataType as
		/// int32 and a "Default" metadata entry where there is one.
		/// </summary>
		public void Write(BinaryWriter writer)
		{
			writer.Write(TypeId);
			writer.Write(Category);
			writer.Write(Name);
			writer.Write(Name);
			writer.Write(Description);
			writer.Write(false);
			foreach (List<Pin> pins in new[] { Inputs, Outputs })
			{
				writer.Write(pins.Count);
				foreach (Pin pin in pins)
				{
					writer.Write(pin.Id);
					writer.Write(pin.DataType);
					writer.Write(pin.Name);
					writer.Write(pin.Description);
					writer.Write(pin.Default != null);
					if (pin.Default == null)
						continue;
					writer.Write(1);
					writer.Write("Default");
					pin.Default.Write(writer);
				}
			}
		}
	}

	/// <summary>
	/// The stand-in's model of one procedure, and its .proc text file: a first line
	/// "format BelsarixEngineStandIn 1", then tab-separated lines
	///   type typeId | category text | name text | resource T/F
	///   input id DataType name description [default value fields]
	///   output id DataType name description sourceA sourceB
	///   meta input|output id key value
	///   operator id typeId | link operatorId inputId sourceA sourceB
	///   constant id kind fields...
	/// (DataType and kind by name, e.g. Float; value fields as Value.ToText writes them).
	/// </summary>
	public sealed class Procedure
	{
		/// <summary>
		/// Engine version announced for a procedure read from a file; 0 (new) makes the editor mark
		/// it dirty.
		/// </summary>
		public const int FileVersion = 2;

		const string Format = "format\tBelsarixEngineStandIn\t1";

		public int TypeId;
		public int Version;
		public string Path;
		public string Category = "";
		public string Name = "";
		public bool IsResource;
		public readonly List<Pin> Inputs = new List<Pin>();
		public readonly List<Pin> Outputs = new List<Pin>();
		public readonly List<Instance> Operators = new List<Instance>();
		public readonly List<Constant> Constants = new List<Constant>();

		/// <summary>
		/// The ProcedureProbe bond, and the editor's element containers by type name.
		/// </summary>
		public Node Node;
		public readonly Dictionary<string, Node> Containers = new Dictionary<string, Node>();

		/// <summary>
		/// The elements an editor container of that type holds, or null for another type.
		/// </summary>
		public IEnumerable<Element> ElementsOf(string container_type)
		{
			switch (container_type)
			{
				case "ProcedureInputsProbe": return Inputs;
				case "ProcedureOutputsProbe": return Outputs;
				case "ProcedureOperatorsProbe": return Operators;
				case "ProcedureConstantsProbe": return Constants;
				default: return null;
			}
		}

		/// <summary>
		/// ProcedureProbe payload: the common header, then path, version, the four counts, the
		/// resource flag and each operator's type ID.
		/// </summary>
		public void Write(BinaryWriter writer)
		{
			writer.Write(TypeId);
			foreach (string text in new[] { Category, Name, Name, "" })
				writer.Write(text);
			writer.Write(false);
			writer.Write(Path);
			foreach (int number in new[] { Version, Inputs.Count, Outputs.Count, Operators.Count, Constants.Count })
				writer.Write(number);
			writer.Write(IsResource);
			Operators.ForEach(op => writer.Write(op.TypeId));
		}

		public static Procedure Load(string path)
		{
			string[] lines = File.ReadAllLines(path);
			if (lines.Length == 0 || lines[0] != Format)
				throw new InvalidDataException(path + " is not a stand-in procedure file");
			var proc = new Procedure { Path = path, Version = FileVersion };
			foreach (string line in lines.Skip(1).Where(l => l.Length > 0 && !l.StartsWith("#")))
			{
				var text = new TextFields(line);
				switch (text.Next())
				{
					case "type": proc.TypeId = text.Int(); break;
					case "category": proc.Category = text.Str(); break;
					case "name": proc.Name = text.Str(); break;
					case "resource": proc.IsResource = text.Next() == "T"; break;
					case "input":
						Pin input = Pin.Parse(text, false);
						if (text.More)
							input.Default = Value.FromText(Value.KindOfDataType(input.DataType), text);
						proc.Inputs.Add(input);
						break;
					case "output":
						Pin output = Pin.Parse(text, true);
						output.SourceA = text.Int();
						output.SourceB = text.Int();
						proc.Outputs.Add(output);
						break;
					case "operator": proc.Operators.Add(new Instance { Id = text.Int(), TypeId = text.Int() }); break;
					case "link":
						int op_id = text.Int();
						proc.Operators.First(op => op.Id == op_id).Links.Add(new[] { text.Int(), text.Int(), text.Int() });
						break;
					case "meta":
						List<Pin> pins = text.Next() == "output" ? proc.Outputs : proc.Inputs;
						int pin_id = text.Int();
						pins.First(p => p.Id == pin_id).Metadata.Add(new[] { text.Str(), text.Str() });
						break;
					case "constant": proc.Constants.Add(new Constant { Id = text.Int(), Value = Value.FromText(text) }); break;
					default: throw new InvalidDataException(path + ": unknown line " + line);
				}
			}
			return proc;
		}

		public void Save(string path)
		{
			var lines = new List<string> { Format, TextFields.Line("type", TypeId), TextFields.Line("category", Category), TextFields.Line("name", Name), TextFields.Line("resource", IsResource) };
			foreach (Pin pin in Inputs)
			{
				var tokens = new List<string> { TextFields.Line("input", pin.Id, pin.TypeName, pin.Name, pin.Description) };
				pin.Default?.ToText(tokens, false);
				lines.Add(string.Join("\t", tokens));
			}
			Outputs.ForEach(pin => lines.Add(TextFields.Line("output", pin.Id, pin.TypeName, pin.Name, pin.Description, pin.SourceA, pin.SourceB)));
			foreach (Pin pin in Inputs.Concat(Outputs))
				pin.Metadata.ForEach(pair => lines.Add(TextFields.Line("meta", pin.IsOutput ? "output" : "input", pin.Id, pair[0], pair[1])));
			Operators.ForEach(op => lines.Add(TextFields.Line("operator", op.Id, op.TypeId)));
			Operators.ForEach(op => op.Links.ForEach(link => lines.Add(TextFields.Line("link", op.Id, link[0], link[1], link[2]))));
			foreach (Constant constant in Constants)
			{
				var tokens = new List<string> { "constant", TextFields.Token(constant.Id) };
				constant.Value.ToText(tokens);
				lines.Add(string.Join("\t", tokens));
			}
			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
			File.WriteAllLines(path, lines, new UTF8Encoding(false));
		}
	}
}
