/*
 * Checks plugin-side rules that need no running engine. It covers how a procedure closure packs
 * its captured default inputs into a binary stream, and how MDescriptionChanged escapes and joins
 * its description, default and metadata. It also covers which source an OperatorConnection reports
 * after each setter, that GraphVis stops or disposes without blocking when its graph cannot be
 * drawn, and which names FilenameValidationRule accepts. Only the GraphVis test touches the disk,
 * in a temporary folder it removes afterwards.
 */
using System;
using System.IO;
using System.Text;
using Belsarix.Plugin;
using Vice.Core;
using Vice.Core.Maths;
using Xunit;

namespace FenroLix.Tests
{
	public class PluginRulesTests
	{
		[Fact]
		public void ClosurePacksEachSupportedDefaultInputKind()
		{
			var closure = new ProcedureClosure();
			closure.Inputs.Add(new CapturedInput(1, new DataValue(-4)));
			closure.Inputs.Add(new CapturedInput(2, new DataValue(1.5f)));
			closure.Inputs.Add(new CapturedInput(3, new DataValue(true)));
			closure.Inputs.Add(new CapturedInput(4, new DataValue("grid")));
			closure.Inputs.Add(new CapturedInput(5, new DataValue(new Frame { Origin = new Vector3(7, 8, 9) })));

			var memory = new MemoryStream();
			Assert.True(closure.Stream(new BinaryWriter(memory)));
			memory.Position = 0;
			var reader = new BinaryReader(memory);
			// The first int of the stream is skipped without being checked.
			reader.ReadInt32();
			Assert.Equal((int)ProcedureClosure.CaptureAnalysis.Ok, reader.ReadInt32());
			// The length field counts the bytes after the three leading ints, so it equals the
			// stream length minus 12 (three 4-byte ints).
			Assert.Equal(memory.Length - 12, reader.ReadInt32());
			// The count of captured inputs comes next. The input IDs 1 to 5 never appear in the
			// stream: each entry is a tag byte followed directly by its value.
			Assert.Equal(5, reader.ReadInt32());
			Assert.Equal('i', (char)reader.ReadByte());
			Assert.Equal(-4, reader.ReadInt32());
			Assert.Equal('f', (char)reader.ReadByte());
			Assert.Equal(1.5f, reader.ReadSingle());
			Assert.Equal('b', (char)reader.ReadByte());
			// A bool is packed as a single byte, with true stored as 1.
			Assert.Equal(1, reader.ReadByte());
			Assert.Equal('$', (char)reader.ReadByte());
			// A string is packed as an int byte count followed by its UTF-8 bytes, so "grid" is
			// the count 4 followed by four bytes.
			Assert.Equal("grid", Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())));
			Assert.Equal('F', (char)reader.ReadByte());
			var frame = new float[15];
			for (int i = 0; i < 15; i++)
			{
				frame[i] = reader.ReadSingle();
			}
			// A Frame is packed as 15 floats: an identity 3×3 block, then the origin 7, 8, 9, then
			// three ones.
			Assert.Equal(new float[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 7, 8, 9, 1, 1, 1 }, frame);
			// The reader ends exactly at the end of the stream, so no entry leaves trailing bytes.
			Assert.Equal(memory.Length, memory.Position);

			closure.Inputs.Add(new CapturedInput(6, new DataValue(new Vector3())));
			// A Vector3 default has no packing, so adding one makes Stream throw rather than
			// return false.
			Assert.Throws<NotImplementedException>(() => closure.Stream(new BinaryWriter(new MemoryStream())));
		}

		[Fact]
		public void DescriptionTravelsWithDefaultAndMetadataAndEscapedBars()
		{
			var metadata = new OperatorMetadata();
			metadata.Add("Min", new DataValue(0));
			metadata.Add("Label", new DataValue("a|b"));
			var sent = new MDescriptionChanged("width | height", metadata, new DataValue(5));
			// Bars inside the description and inside metadata values are escaped as backslash-bar,
			// while unescaped bars separate the fields. Default comes first, then the metadata in
			// the order it was added (Min before Label).
			Assert.Equal("width \\| height|Default=5|Min=0|Label=a\\|b", sent.DescriptionEx);

			var received = Messages.RoundTrip(sent);
			Assert.Equal(sent.DescriptionEx, received.DescriptionEx);
			// After the round trip, Description holds only the first field, with its escapes
			// removed.
			Assert.Equal("width | height", received.Description);

			// A default equal to its type's default is not listed.
			Assert.Equal("plain", new MDescriptionChanged("plain", null, new DataValue(0)).DescriptionEx);
		}

		[Fact]
		public void ConnectionDecodesOperatorConstantAndProcedureInputSources()
		{
			var connection = new OperatorConnection(3);
			// A connection made with only an ID reports no source until one of the setters runs.
			Assert.False(connection.IsValid);

			connection.SetOperatorConnection(5, 2);
			Assert.True(connection.IsOperatorConnection);
			Assert.Equal(5, connection.Operator);
			Assert.Equal(2, connection.Output);
			// Setting an operator source clears the constant to 0, and each later setter likewise
			// zeroes the fields the other kinds use.
			Assert.Equal(0, connection.Constant);

			connection.SetConstantConnection(-7);
			Assert.True(connection.IsConstantConnection);
			Assert.Equal(-7, connection.Constant);
			Assert.Equal(0, connection.Operator);

			connection.SetProcedureInputConnection(4);
			Assert.True(connection.IsProcedureInputconnection);
			Assert.Equal(4, connection.ProcedureInput);
			Assert.Equal(0, connection.Output);

			// An operator output id of 0 reads as a constant.
			connection.SetOperatorConnection(5, 0);
			Assert.True(connection.IsConstantConnection);
		}

		/// <summary>
		/// Stopping while the graph file is awaited, and disposing after the drawing program
		/// failed to start, both return.
		/// </summary>
		[Fact]
		public void AGraphThatCannotBeDrawnStopsWithoutHanging()
		{
			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(folder);
			try
			{
				// The graph file does not exist, so this instance is still waiting for it when
				// Stop is called.
				var waiting = new GraphVis(Path.Combine(folder, "missing.dot"));
				waiting.Start();
				// The pause lets the work begun by Start get under way before Stop or Dispose is
				// called.
				System.Threading.Thread.Sleep(300);
				// Stop runs on a task with a 5-second limit, so a hang fails the assertion instead
				// of blocking the test run.
				Assert.True(System.Threading.Tasks.Task.Run(() => waiting.Stop()).Wait(5000));

				string graph = Path.Combine(folder, "graph.dot");
				File.WriteAllText(graph, "digraph { a -> b }");
				var failed = new GraphVis(graph);
				failed.Start();
				System.Threading.Thread.Sleep(300);
				Assert.True(System.Threading.Tasks.Task.Run(() => failed.Dispose()).Wait(5000));
			}
			finally
			{
				// The recursive delete also removes the graph file written during the test.
				Directory.Delete(folder, true);
			}
		}

		/// <summary>
		/// An interior space is accepted ("Grid 2"). Empty or blank names, path separators, colons,
		/// question marks, control characters and a trailing dot or space are all rejected.
		/// </summary>
		[Theory]
		[InlineData("Environment", true)]
		[InlineData("Grid 2", true)]
		[InlineData("", false)]
		[InlineData("   ", false)]
		[InlineData("a/b", false)]
		[InlineData("a\\b", false)]
		[InlineData("a:b", false)]
		[InlineData("what?", false)]
		[InlineData("tab\tname", false)]
		[InlineData("trailing.", false)]
		[InlineData("trailing ", false)]
		public void FilenameRuleAcceptsOnlyNamesUsableAsFiles(string name, bool usable)
		{
			Assert.Equal(usable, FilenameValidationRule.Check(name));
		}
	}
}
