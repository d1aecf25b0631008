/*
 * Checks storage helpers. Configuration values survive a save and a reload under the same key.
 * DirtyFlag tracks edits, undo, redo, save and load against the save point. XMLWriteStream and
 * XMLReadStream round-trip nested blocks, attributes and data fields, which must be read back in
 * the order they were written.
 */
using System;
using System.IO;
using Commands2;
using Vice.Core;
using Xunit;

namespace FenroLix.Tests
{
	public class PersistenceTests
	{
		[Fact]
		public void ConfigurationSavesAndLoadsValues()
		{
			// A unique key keeps these values apart from any other run or test.
			string key = "test-" + Guid.NewGuid();
			Configuration.Load("Editor.cfg", key);
			Configuration.SetValue("LeftPanelWidth", 321);
			Configuration.SetValue("WatchDirectory", "/some where");
			Configuration.Save();

			// Loading a different key first means the values checked afterwards come from
			// reloading the saved key.
			Configuration.Load("Editor.cfg", "other-" + Guid.NewGuid());
			Configuration.Load("Editor.cfg", key);
			Assert.Equal(321, Configuration.GetValue("LeftPanelWidth", 0));
			Assert.Equal("/some where", Configuration.GetValue<string>("WatchDirectory"));
			// A name that was never set returns the default that is passed in.
			Assert.Equal(7, Configuration.GetValue("Missing", 7));
		}

		[Fact]
		public void DirtyFlagCountsEditsUndoRedoAndSave()
		{
			var flag = new DirtyFlag();
			Assert.True(flag.IsClean);
			flag.Modify(DirtyFlag.Operation.Edit);
			Assert.True(flag.IsDirty);
			flag.Modify(DirtyFlag.Operation.Undo);
			Assert.True(flag.IsClean);
			flag.Modify(DirtyFlag.Operation.Redo);
			Assert.True(flag.IsDirty);
			flag.Modify(DirtyFlag.Operation.Save);
			Assert.True(flag.IsClean);

			// An edit after undoing past the save point can never count back to clean.
			flag.Modify(DirtyFlag.Operation.Undo);
			flag.Modify(DirtyFlag.Operation.Edit);
			flag.Modify(DirtyFlag.Operation.Undo);
			Assert.True(flag.IsDirty);
			// Load resets the flag to clean, whatever edits were counted before it.
			flag.Modify(DirtyFlag.Operation.Load);
			Assert.True(flag.IsClean);
		}

		[Fact]
		public void XmlStreamsRoundTripBlocksAttributesAndData()
		{
			string path = Path.GetTempFileName();
			var writer = new XMLWriteStream();
			string name = "proc", text = "hello";
			int count = 3;
			bool flag = true;
			float scale = 0.1f;
			// Each StartBlock is closed by a matching EndBlock, so Inner is nested inside Root.
			writer.StartBlock("Root");
			writer.Attribute("name", ref name);
			writer.Data("Count", ref count);
			writer.StartBlock("Inner");
			writer.Data("Flag", ref flag);
			writer.Data("Scale", ref scale);
			writer.Data("Text", ref text);
			writer.EndBlock();
			writer.EndBlock();
			Assert.True(writer.Write(path));

			var reader = new XMLReadStream();
			Assert.True(reader.Read(path));
			string name_in = null, text_in = null;
			int count_in = 0;
			bool flag_in = false;
			float scale_in = 0;
			// The reader fills the ref arguments in the same order the writer emitted them.
			Assert.True(reader.StartBlock("Root"));
			reader.Attribute("name", ref name_in);
			reader.Data("Count", ref count_in);
			Assert.True(reader.StartBlock("Inner"));
			reader.Data("Flag", ref flag_in);
			reader.Data("Scale", ref scale_in);
			reader.Data("Text", ref text_in);
			reader.EndBlock();
			// Asking for a block that does not exist returns false.
			Assert.False(reader.StartBlock("Missing"));
			reader.EndBlock();

			Assert.Equal("proc", name_in);
			Assert.Equal(3, count_in);
			Assert.True(flag_in);
			// 0.1f comes back exactly, so the float survives the text form without loss.
			Assert.Equal(0.1f, scale_in);
			Assert.Equal("hello", text_in);
			File.Delete(path);
		}
	}
}
