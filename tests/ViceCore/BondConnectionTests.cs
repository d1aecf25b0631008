/*
 * Gives the bond tests a minimal bond and message. TestBond carries one int as its streamed state,
 * and TestSignal is a message with no body. The tests register TestBond so MachineBond can create
 * it from its name, then act as the remote peer on a loopback socket. They send raw frames through
 * Wire and call root.Process until the expected change appears.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Vice.Core;
using Xunit;

namespace FenroLix.Tests
{
	/// <summary>
	/// A bond that carries one int as its streamed state.
	/// </summary>
	public class TestBond : Bond
	{
		public int Payload;
		/// <summary>
		/// Counts how many TestSignal messages have reached this bond.
		/// </summary>
		public int Signals;

		public bool HandleSignal(TestSignal message)
		{
			Signals++;
			return false;
		}

		/// <summary>
		/// This read and the write below must handle the same fields in the same order, because the
		/// payload int is the bond's whole streamed state.
		/// </summary>
		public override bool Stream(BinaryReader reader)
		{
			Payload = reader.ReadInt32();
			return true;
		}

		public override bool Stream(BinaryWriter writer)
		{
			writer.Write(Payload);
			return true;
		}
	}

	/// <summary>
	/// A message with no body.
	/// </summary>
	public class TestSignal : BondMessage
	{
	}

	public class BondConnectionTests
	{
		[Fact]
		public void PeerAddsAndRemovesBondsEditorReplicatesItsOwnAndSendsHeartbeats()
		{
			// Registering the assembly lets the type name "TestBond" in an MAddChildBond body
			// resolve to this class.
			MachineBond.RegisterAssembly(typeof(TestBond));
			int port = Wire.FreePort();
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			var root = new MachineBond();
			try
			{
				Assert.True(root.Start(BondRole.Server, "127.0.0.1", port));
				var peer = listener.AcceptTcpClient().GetStream();

				byte[] add = Wire.Frame(1, 1, "MAddChildBond", w => { w.Write(0); w.Write(3); Wire.WriteString(w, "TestBond"); w.Write(42); });
				// An unknown message type is sent first to show that it does not block the
				// MAddChildBond frame queued behind it.
				byte[] unknown = Wire.Frame(1, 1, "MNoSuchMessage", w => w.Write(7));
				peer.Write(unknown, 0, unknown.Length);
				peer.Write(add, 0, add.Length);
				Wire.PumpUntil(() => root.Children.Count == 1, root.Process);
				var received = (TestBond)root.Children[0];
				Assert.Equal(3, received.ID);
				Assert.Equal(42, received.Payload);
				Assert.Same(root, received.Parent);

				root.AddBond(new TestBond { Payload = 7 });
				int recipient;
				// A bond added locally is announced to the peer with recipient 1. Its body is an
				// int 1, the new ID (-2 in this run), the type name, then the streamed payload 7.
				var body = Wire.Expect(peer, "MAddChildBond", root.Process, out recipient);
				Assert.Equal(1, recipient);
				Assert.Equal(1, body.ReadInt32());
				Assert.Equal(-2, body.ReadInt32());
				Assert.Equal("TestBond", Wire.ReadString(body));
				Assert.Equal(7, body.ReadInt32());

				byte[] remove = Wire.Frame(1, 1, "MRemoveChildBond", w => w.Write(3));
				peer.Write(remove, 0, remove.Length);
				// Before removal there are two children (3 and -2), so the wait ends once bond 3
				// is gone.
				Wire.PumpUntil(() => root.Children.Count == 1, root.Process);
				Assert.Equal(-2, root.Children.Single().ID);

				// After the first int, the heartbeat body carries a byte equal to 'T'.
				var heartbeat = Wire.Expect(peer, "MHeartbeat", root.Process, out recipient);
				Assert.Equal(1, recipient);
				heartbeat.ReadInt32();
				Assert.Equal((byte)'T', heartbeat.ReadByte());
			}
			finally
			{
				root.Stop();
				listener.Stop();
			}
		}

		/// <summary>
		/// A reorder that names fewer children than there are puts the others after the named
		/// ones, and a bodyless message that ends what arrived is handled without more data.
		/// </summary>
		[Fact]
		public void AShortReorderKeepsTheOtherChildrenAndABodylessMessageIsHandledAtOnce()
		{
			MachineBond.RegisterAssembly(typeof(TestBond));
			int port = Wire.FreePort();
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			var root = new MachineBond();
			try
			{
				Assert.True(root.Start(BondRole.Server, "127.0.0.1", port));
				var peer = listener.AcceptTcpClient().GetStream();
				foreach (int id in new[] { 3, 5 })
				{
					byte[] add = Wire.Frame(1, 1, "MAddChildBond", w => { w.Write(0); w.Write(id); Wire.WriteString(w, "TestBond"); w.Write(0); });
					peer.Write(add, 0, add.Length);
				}
				// The reorder body is a count of 1 followed by ID 5, so it names only one of the
				// two children.
				byte[] reorder = Wire.Frame(1, 1, "MReorderChildBonds", w => { w.Write(1); w.Write(5); });
				peer.Write(reorder, 0, reorder.Length);
				byte[] add_last = Wire.Frame(1, 1, "MAddChildBond", w => { w.Write(0); w.Write(7); Wire.WriteString(w, "TestBond"); w.Write(0); });
				peer.Write(add_last, 0, add_last.Length);
				Wire.PumpUntil(() => root.Children.Count == 3, root.Process);
				// Bond 5 moves to the front, bond 3 keeps its place after it, and bond 7, added
				// later, is appended.
				Assert.Equal(new[] { 5, 3, 7 }, root.Children.Select(child => child.ID));

				// A frame for bond 7 with no body, sent last, so nothing follows it on the socket.
				byte[] signal = Wire.Frame(7, 1, "TestSignal", null);
				peer.Write(signal, 0, signal.Length);
				Wire.PumpUntil(() => ((TestBond)root.Children[2]).Signals == 1, root.Process);
			}
			finally
			{
				root.Stop();
				listener.Stop();
			}
		}
	}
}
