using System.IO;
using System.Linq;
using Belsarix.Plugin;
using Vice.Core;
using Xunit;

namespace FenroLix.Tests
{
	public class ProcedureJobsTests
	{
		static readonly string[] Crate = { "crate.proc", "type 5001", "category Shapes", "name Crate", "resource F",
			"input 1 Vector3 Size Edge_lengths 2 2 2", "output 1 ModelSegment Model The_crate 1 1",
			"operator 1 1002", "constant 2 FColour 1 0 0 1", "link 1 1 0 1", "link 1 2 2 0" };
		static readonly string[] Twice = { "twice.proc", "type 5002", "category Maths", "name Twice", "resource F",
			"input 1 Float X A_number 0", "output 1 Float Result X_plus_X 1 1", "operator 1 1001", "link 1 1 0 1", "link 1 2 0 1" };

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
	}
}
