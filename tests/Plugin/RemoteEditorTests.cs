/*
 * Takes the engine's side of the connection over loopback TCP. The root's Start call connects to
 * the test's listener, and the test answers with raw frames. The test adds an EditorAccess bond
 * with ID 3 and waits for the visibility message the root sends to that bond. It then sends three
 * editor requests and checks that they reach the recorder in order. Finally it closes the socket
 * and waits until the disruption is reported.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Belsarix.Plugin;
using Vice.Core;
using Xunit;

namespace FenroLix.Tests
{
	/// <summary>
	/// The editor's root as FenroLix joins it (BelsarixRoot, RemoteEditor set), with the test as the
	/// engine's end of the connection, playing the engine's requests as raw frames.
	/// </summary>
	public class RemoteEditorTests
	{
		/// <summary>
		/// Records each call as a string, so the order in which requests arrive can be compared.
		/// </summary>
		class RecordingEditor : IRemoteEditor
		{
			public List<string> Calls = new List<string>();
			public void EnableSidekick(bool enable) { Calls.Add("Sidekick " + enable); }
			public void ShowProcedure(int procedure_id) { Calls.Add("Show " + procedure_id); }
			public void RemoteSaveRequested() { Calls.Add("Save"); }
			public void NotifyConnectionDisruption() { Calls.Add("Disrupted"); }
		}

		[Fact]
		public void EngineRequestsReachTheEditorAndALostConnectionIsReported()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var editor = new RecordingEditor();
			var root = EngineSession.NewRoot();
			root.RemoteEditor = editor;
			try
			{
				// Port 0 lets the operating system pick a free port, which is then read back from
				// the listener.
				Assert.True(root.Start(BondRole.Server, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
				var peer = listener.AcceptTcpClient();
				var stream = peer.GetStream();
				// The body is an int 0, the new child's ID 3 and its type name.
				Send(stream, Wire.Frame(1, 1, "MAddChildBond", w => { w.Write(0); w.Write(3); Wire.WriteString(w, "EditorAccess"); }));

				int recipient;
				var visibility = Wire.Expect(stream, "MEditorVisibility", root.Process, out recipient);
				Assert.Equal(3, recipient);
				Assert.Equal((byte)'T', visibility.ReadByte());

				Send(stream, Wire.Frame(3, 1, "MEditorSaveRequest", null));
				Send(stream, Wire.Frame(3, 1, "MEditorSidekickMode", w => w.Write((byte)'T')));
				Send(stream, Wire.Frame(3, 1, "MEditorShowProcedure", w => w.Write(42)));
				// Requests are dispatched only while root.Process runs, so the pumping continues
				// until all three calls are recorded.
				Wire.PumpUntil(() => editor.Calls.Count == 3, root.Process);
				Assert.Equal(new[] { "Save", "Sidekick True", "Show 42" }, editor.Calls);

				peer.Close();
				// Closing the peer's socket drops the connection, and processing on the root's
				// side then reports it to the editor.
				Wire.PumpUntil(() => editor.Calls.Contains("Disrupted"), root.Process);
			}
			finally
			{
				root.Stop();
				listener.Stop();
			}
		}

		static void Send(NetworkStream stream, byte[] frame)
		{
			stream.Write(frame, 0, frame.Length);
		}
	}
}
