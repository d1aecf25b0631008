using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Belsarix.EngineStandIn;
using Belsarix.Plugin;
using Commands2;
using Vice.Core;
using Vice.Core.Tools;

namespace FenroLix.Tests
{
	/// <summary>
	/// The engine stand-in run in-process on a free loopback port over a temp procedures folder,
	/// and the editor's BelsarixRoot started as MainWindow starts it, pumped until the library and
	/// its procedures have arrived. Commands are issued and undone as the tools do.
	/// </summary>
	sealed class EngineSession : IDisposable
	{
		static EngineSession()
		{
			// Under Mono, registering the plug-in's types (the first BelsarixRoot) before
			// ProcedureProbe has loaded marks it as failed, and the library could never be built.
			new ProcedureProbe();
		}

		/// <summary>
		/// Every test root is made here, so the type load above runs before the first one.
		/// </summary>
		public static BelsarixRoot NewRoot()
		{
			return new BelsarixRoot(null, 0, 0, true);
		}

		public readonly string Folder = Path.Combine(Path.GetTempPath(), "FenroLixTests", Path.GetRandomFileName());
		public readonly EngineStandIn Engine;
		public readonly BelsarixRoot Root = NewRoot();
		public Library Library { get { return Root.GetLibrary(); } }
		public OperatorInspection Directory { get { return Library.Directory; } }

		/// <summary>
		/// Files are name => lines after the format line.
		/// </summary>
		public EngineSession(params string[][] procedures)
		{
			System.IO.Directory.CreateDirectory(Folder);
			foreach (string[] lines in procedures)
				File.WriteAllLines(Path.Combine(Folder, lines[0]), new[] { "format\tBelsarixEngineStandIn\t1" }.Concat(lines.Skip(1).Select(l => l.Replace(' ', '\t').Replace('_', ' '))));
			// xunit runs a shadow copy of the assemblies, without the catalogue beside them.
			Engine = new EngineStandIn(0, Folder) { OperatorsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "operators.txt") };
			Engine.Start();
			Root.Start(BondRole.Server, "127.0.0.1", Engine.Port);
			PumpUntil(() => Library != null && Directory != null && Directory.Operators.Count > 0 && Directory.Procedures.Count == procedures.Length);
		}

		/// <summary>
		/// Stands for the tool that issues an edit's commands: Tool.IssueCommand opens, closes and
		/// executes them, as the toolbox's tools do with the history it hands them.
		/// </summary>
		class Issuer : Augmenter
		{
			public Issuer()
			{
				typeof(Tool).GetMethod("SetHistory", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, new object[] { new CommandHistory() });
			}

			public bool Issue(CommandSequence commands)
			{
				return IssueCommand(commands);
			}

			public void Edit(PropertyEditingCommand command, object value)
			{
				BeginCommand(command);
				command.ApplyEdit(value);
				EndCommand(command);
			}
		}

		/// <summary>
		/// A property edited as TextBoxEditing does it: the command begins on focus, the converted
		/// text is applied and the command ends when focus leaves.
		/// </summary>
		public void Edit(object target, string property, object value)
		{
			new Issuer().Edit(new PropertyEditingCommand(ObjectMarshal.MarshalObject(target), new[] { property }), value);
		}

		ICommandExecution m_Last;

		/// <summary>
		/// Issues the commands as one transaction of the given library ward, as the tools do, and
		/// pumps until the engine has answered.
		/// </summary>
		public void Issue(Bond ward, params Command[] commands)
		{
			Issue(ward, sequence => { foreach (Command command in commands) sequence.Add(command); });
		}

		public void Issue(Bond ward, Action<CommandSequence> add_commands)
		{
			var sequence = new CommandSequence();
			sequence.Add(new BeginLibraryTransaction(ward));
			add_commands(sequence);
			sequence.Add(new EndLibraryTransaction(ward));
			if (!new Issuer().Issue(sequence))
				throw new InvalidOperationException("not issued");
			m_Last = sequence;
			Settle();
		}

		/// <summary>
		/// The last issue undone or redone as CommandHistory.Undo and Redo do it, less their
		/// TidyEditorState, which clears WPF keyboard focus and selections (no WPF under Mono).
		/// </summary>
		public void Undo()
		{
			Run(m_Last.EnumerateUndoCommands(), DirtyFlag.Operation.Undo);
		}

		public void Redo()
		{
			Run(m_Last.EnumerateDoCommands(), DirtyFlag.Operation.Redo);
		}

		void Run(IEnumerable<Command> commands, DirtyFlag.Operation operation)
		{
			var execute = typeof(Command).GetMethod("Execute", BindingFlags.NonPublic | BindingFlags.Instance);
			foreach (Command command in commands)
			{
				command.ReleaseTargets();
				execute.Invoke(command, null);
			}
			foreach (Command command in commands)
				command.Dirty(operation);
			Settle();
		}

		/// <summary>
		/// Pumps until the engine has echoed the end of the library's edit transaction.
		/// </summary>
		void Settle()
		{
			bool ended = false;
			PropertyChangedEventHandler on_change = (sender, e) => ended |= e.PropertyName == "IsEditInProgress" && !Library.IsEditInProgress;
			((INotifyPropertyChanged)Library).PropertyChanged += on_change;
			PumpUntil(() => ended);
			((INotifyPropertyChanged)Library).PropertyChanged -= on_change;
		}

		/// <summary>
		/// Library.Save as the save tool starts it, pumped until every procedure is written.
		/// </summary>
		public void Save()
		{
			Library.Save();
			PumpUntil(() => !Library.IsSaving);
		}

		public void PumpUntil(Func<bool> condition)
		{
			Wire.PumpUntil(condition, Root.Process);
		}

		public void Dispose()
		{
			Root.Stop();
			Engine.Stop();
			System.IO.Directory.Delete(Folder, true);
		}
	}
}
