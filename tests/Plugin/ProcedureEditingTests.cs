using System.IO;
using System.Linq;
using Belsarix.Plugin;
using Vice.Core;
using Xunit;

namespace FenroLix.Tests
{
	public class ProcedureEditingTests
	{
		static readonly string[] Crate = { "crate.proc", "type 5001", "category Shapes", "name Crate", "resource F",
			"input 1 Vector3 Size Edge_lengths 2 2 2", "output 1 ModelSegment Model The_crate 1 1",
			"operator 1 1002", "constant 2 FColour 1 0 0 1", "link 1 1 0 1", "link 1 2 2 0" };
		static readonly string[] Twice = { "twice.proc", "type 5002", "category Maths", "name Twice", "resource F",
			"input 1 Float X A_number 0", "output 1 Float Result X_plus_X 1 1", "operator 1 1001", "link 1 1 0 1", "link 1 2 0 1" };
		static readonly string[] Fork = { "fork.proc", "type 5003", "category Maths", "name Fork", "resource F",
			"input 1 Float X A_number 0", "output 1 Float Result X_plus_X 1 1", "output 2 Float Again X_plus_X 1 1", "operator 1 1001", "link 1 1 0 1", "link 1 2 0 1" };

		[Fact]
		public void TheLibraryAndItsProceduresArriveFromTheFiles()
		{
			using (var session = new EngineSession(Crate, Twice))
			{
				var crate = session.Directory.FindProcedure(5001);
				Assert.Equal("Crate", crate.ProcedureName);
				Assert.Equal("Shapes", crate.ProcedureCategory);
				Assert.Equal(Path.Combine(session.Folder, "crate.proc"), crate.ProcedureFilePath);
				Assert.Same(crate, session.Directory.FindProcedure("Shapes", "Crate"));
				Assert.Equal("Add", session.Directory.FindOperator(1001).DisplayName);
				Assert.Equal("Maths", session.Directory.FindOperator(1001).Category);
			}
		}

		[Fact]
		public void ANewProcedureIsCreatedInTheLibrary()
		{
			using (var session = new EngineSession(Crate))
			{
				session.Issue(session.Library, new CreateNewProcedureCommand(ObjectMarshal.MarshalObject(session.Library), "Shapes", "new procedure"));
				session.PumpUntil(() => session.Directory.Procedures.Count == 2);
				Assert.NotNull(session.Directory.FindProcedure("Shapes", "new procedure"));
			}
		}

		/// <summary>
		/// Delete, undo, redo, undo: the files go to the undo store each time and come back, and
		/// the engine loads the procedure again.
		/// </summary>
		[Fact]
		public void ADeletedProcedureComesBackOnUndoAfterARedo()
		{
			using (var session = new EngineSession(Crate, Twice))
			{
				string file = session.Directory.FindProcedure(5002).ProcedureFilePath;
				session.Issue(session.Library, new DeleteProcedureCommand(ObjectMarshal.MarshalObject(session.Library), 5002));
				session.PumpUntil(() => session.Directory.FindProcedure(5002) == null);
				Assert.False(File.Exists(file));

				for (int round = 0; round < 2; ++round)
				{
					session.Undo();
					session.PumpUntil(() => session.Directory.FindProcedure(5002) != null);
					Assert.True(File.Exists(file));
					if (round == 0)
					{
						session.Redo();
						session.PumpUntil(() => session.Directory.FindProcedure(5002) == null);
						Assert.False(File.Exists(file));
					}
				}
				Assert.Equal("Twice", session.Directory.FindProcedure(5002).ProcedureName);
			}
		}
	
		/// <summary>
		/// Opening a procedure for editing brings its inputs, outputs, operators, constants and
		/// connections, and counts them in the loading statistics.
		/// </summary>
		[Fact]
		public void AnOpenedProcedureHoldsItsElementsAndConnections()
		{
			using (var session = new EngineSession(Crate))
			{
				var crate = session.Directory.FindProcedure(5001);
				crate.Ensure(ProcedureIs.Editable);
				Assert.Equal("Size", crate.Inputs.Cast<ProcedureInputProbe>().Single().Name);
				Assert.Equal("Model", crate.Outputs.Cast<ProcedureOutputProbe>().Single().Name);
				var box = crate.Operators.Cast<ProcedureOperatorProbe>().Single();
				Assert.Equal(1002, box.OperatorTypeID);
				Assert.True(box.Inputs[0].IsConnectedToInput);
				Assert.Equal(1, box.Inputs[0].SourceID);
				Assert.True(box.Inputs[1].IsConnectedToConstant);
				Assert.Equal(2, crate.Constants.Cast<ProcedureConstantProbe>().Single().ConstantID);
				var stats = session.Directory.LoadedStats;
				// The last container's end of population may follow its elements by a pump.
				session.PumpUntil(() => stats.ProcedureConstantCount > 0);
				Assert.Equal(new[] { 1, 1, 1, 1 }, new[] { stats.ProcedureInputCount, stats.ProcedureOutputCount, stats.ProcedureOperatorCount, stats.ProcedureConstantCount });
			}
		}
	
		/// <summary>
		/// An operator added from the catalogue, connected to another's output, then the other
		/// deleted as BulkDelete does it: the model follows each step and the saved file holds
		/// the result.
		/// </summary>
		[Fact]
		public void OperatorsAreAddedConnectedAndDeleted()
		{
			using (var session = new EngineSession(Crate))
			{
				var crate = session.Directory.FindProcedure(5001);
				crate.Ensure(ProcedureIs.Editable);
				var box = crate.Operators.Cast<ProcedureOperatorProbe>().Single();
				var add = new AddOperatorToProcedureCommand(crate, session.Directory.FindOperator(1003), false);
				session.Issue(crate, add);
				var translate = crate.Operators.Cast<ProcedureOperatorProbe>().Single(op => op.OperatorID == add.OperatorID);
				Assert.Equal(1003, translate.OperatorTypeID);

				session.Issue(crate, new EditConnectionCommand(translate.Inputs[0], box.Outputs[0]));
				Assert.True(translate.Inputs[0].IsConnectedToOperator);
				Assert.Equal(box.OperatorID, translate.Inputs[0].OperatorID);

				session.Issue(crate, sequence => new FenroLix.Tools.BulkInventory(crate, new[] { box }).AddDeleteAction(sequence));
				Assert.Equal(new[] { add.OperatorID }, crate.Operators.Cast<ProcedureOperatorProbe>().Select(op => op.OperatorID));
				// The input it fed is given a default constant in its place.
				Assert.True(translate.Inputs[0].IsConnectedToConstant);

				session.Save();
				string[] lines = File.ReadAllLines(crate.ProcedureFilePath);
				Assert.Contains("operator\t" + add.OperatorID + "\t1003", lines);
				Assert.DoesNotContain(lines, line => line.StartsWith("operator\t1\t"));
			}
		}

		[Fact]
		public void DeletingAnOperatorThatFeedsTwoOutputsGroundsBoth()
		{
			using (var session = new EngineSession(Fork))
			{
				var fork = session.Directory.FindProcedure(5003);
				fork.Ensure(ProcedureIs.Editable);
				var add = fork.Operators.Cast<ProcedureOperatorProbe>().Single();
				session.Issue(fork, sequence => new FenroLix.Tools.BulkInventory(fork, new[] { add }).AddDeleteAction(sequence));
				Assert.All(fork.Outputs.Cast<ProcedureOutputProbe>(), output => Assert.True(output.IsConnectedToConstant));
			}
		}

		/// <summary>
		/// An instance of Fork feeds each of its outputs to its own procedure output. Deleted with
		/// its connections, each output gets one constant; undone, each goes back to its own pin.
		/// </summary>
		[Fact]
		public void DeletingAnOperatorWithTwoOutputsGroundsEachSinkOnceAndUndoRestoresEach()
		{
			string[] split = { "split.proc", "type 5004", "category Maths", "name Split", "resource F", "input 1 Float X A_number 0",
				"output 1 Float First First 1 1", "output 2 Float Second Second 1 2", "operator 1 5003", "link 1 1 0 1" };
			using (var session = new EngineSession(Fork, split))
			{
				var procedure = session.Directory.FindProcedure(5004);
				procedure.Ensure(ProcedureIs.Editable);
				var outputs = procedure.Outputs.Cast<ProcedureOutputProbe>().ToList();
				session.Issue(procedure, new DeleteOperatorFromProcedureCommand(procedure, procedure.Operators.Cast<ProcedureOperatorProbe>().Single()));
				Assert.Equal(2, procedure.Constants.Count);
				Assert.All(outputs, output => Assert.True(output.IsConnectedToConstant));

				session.Undo();
				session.PumpUntil(() => procedure.Operators.Count == 1);
				Assert.Equal(new[] { 1, 2 }, outputs.Select(output => output.OperatorOutput));
			}
		}

		/// <summary>
		/// A removed input's sinks are given constants holding their operator inputs' defaults.
		/// </summary>
		[Fact]
		public void ARemovedInputLeavesItsSinksOnTheirDefaults()
		{
			using (var session = new EngineSession(Twice))
			{
				var twice = session.Directory.FindProcedure(5002);
				twice.Ensure(ProcedureIs.Editable);
				var add = twice.Operators.Cast<ProcedureOperatorProbe>().Single();
				session.Issue(twice, new RemoveProcedureInputCommand(twice, twice.Inputs.Cast<ProcedureInputProbe>().Single()));
				Assert.Empty(twice.Inputs);
				Assert.Equal(new object[] { 0f, 1f }, add.Inputs.Select(input => input.ConstantInstance.Constant.Value));
			}
		}

		/// <summary>
		/// An input and an output added as ProcedureIOAddInput and ProcedureIOAddOutput add them;
		/// the input's description and default reach the file in their own places.
		/// </summary>
		[Fact]
		public void InputsAndOutputsAreAdded()
		{
			using (var session = new EngineSession(Twice))
			{
				var twice = session.Directory.FindProcedure(5002);
				twice.Ensure(ProcedureIs.Editable);
				int input_id = twice.Inputs.GenerateNewID();
				int output_id = twice.Outputs.GenerateNewID();
				session.Issue(twice, new AddProcedureInputCommand(twice, input_id, "new input", DataType.Vector3, -1));
				var constant = new AddConstantCommand(twice, new DataValue(DataType.Float));
				session.Issue(twice, new AddProcedureOutputCommand(twice, output_id, "new output", DataType.Float, -1), constant,
					new EditConnectionCommand(twice, 0, output_id, constant.NewConstantID));
				Assert.Equal(new[] { "X", "new input" }, twice.Inputs.Cast<ProcedureInputProbe>().Select(i => i.Name));
				var output = twice.Outputs.Cast<ProcedureOutputProbe>().Single(o => o.ConnectionID == output_id);
				Assert.True(output.IsConnectedToConstant);

				twice.SetDefaultValue(input_id, new Vice.Core.Maths.Vector3(2, 3, 4));
				twice.Inputs.Cast<ProcedureInputProbe>().Last().Description = "Edge | lengths";
				session.Save();
				Assert.Contains("input\t" + input_id + "\tVector3\tnew input\tEdge | lengths\t2\t3\t4", File.ReadAllLines(twice.ProcedureFilePath));
			}
		}
	
		/// <summary>
		/// A renamed procedure is saved under its new name: the file in the folder holds it, the
		/// editing file lies beside it and no temporary file is left.
		/// </summary>
		[Fact]
		public void ARenamedProcedureIsSavedToItsFile()
		{
			using (var session = new EngineSession(Crate))
			{
				var crate = session.Directory.FindProcedure(5001);
				crate.Ensure(ProcedureIs.Editable);
				session.Edit(crate, "ProcedureName", "Big crate");
				session.Save();
				Assert.Contains("name\tBig crate", File.ReadAllLines(crate.ProcedureFilePath));
				Assert.Equal(Path.GetDirectoryName(crate.ProcedureFilePath), Path.GetDirectoryName(crate.ProcedureEditingFilePath));
				Assert.True(File.Exists(crate.ProcedureEditingFilePath));
				Assert.Empty(Directory.GetFiles(session.Folder, "*.tmp", SearchOption.AllDirectories));
			}
		}

		/// <summary>
		/// An edit whose path starts at a public field finds no property to write: it fails and
		/// is not recorded, rather than throwing out of the edit.
		/// </summary>
		[Fact]
		public void AnEditOfAFieldAtThePathsStartFailsWithoutThrowing()
		{
			var edit = new PropertyEditingCommand(ObjectMarshal.MarshalObject(new Frame()), new[] { "Origin" });
			edit.ApplyEdit(new Vice.Core.Maths.Vector3(1, 2, 3));
			Assert.False(edit.CheckEffect());
		}

		/// <summary>
		/// A saved "keyword:names" filter of the procedure browser applies once the library has
		/// arrived.
		/// </summary>
		[Fact]
		public void ASavedProcedureFilterAppliesWhenTheLibraryArrives()
		{
			Configuration.SetValue("ProcedureNameFilter", "usedby+:Shapes.Crate");
			try
			{
				var procedures = new FenroLix.OperatorCollection(FenroLix.OperatorCollection.OperatorCollectionType.Procedures);
				using (var session = new EngineSession(Crate, Twice))
				{
					procedures.SetSource(session.Directory);
					Assert.Equal(new[] { 5001 }, procedures.FilteredOperators.Select(procedure => procedure.OperatorTypeID));
				}
			}
			finally
			{
				Configuration.SetValue("ProcedureNameFilter", "");
			}
		}

		[Fact]
		public void AnUnknownProcedureIdLeavesTheConnectionWorking()
		{
			using (var session = new EngineSession(Crate))
			{
				session.Library.SendCommand(new MRemoveProcedure(9999));
				session.Issue(session.Library, new CreateNewProcedureCommand(ObjectMarshal.MarshalObject(session.Library), "Shapes", "after"));
				session.PumpUntil(() => session.Directory.Procedures.Count == 2);
				Assert.True(session.Root.IsConnected);
			}
		}
	}
}
