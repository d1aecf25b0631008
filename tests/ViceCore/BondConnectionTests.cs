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

	public class BondConnectionTests
	{
		[Fact]
		public void PeerAddsAndRemovesBondsEditorReplicatesItsOwnAndSendsHeartbeats()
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

				byte[] add = Wire.Frame(1, 1, "MAddChildBond", w => { w.Write(0); w.Write(3); Wire.WriteString(w, "TestBond"); w.Write(42); });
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
				var body = Wire.Expect(peer, "MAddChildBond", root.Process, out recipient);
				Assert.Equal(1, recipient);
				Assert.Equal(1, body.ReadInt32());
				Assert.Equal(-2, body.ReadInt32());
				Assert.Equal("TestBond", Wire.ReadString(body));
				Assert.Equal(7, body.ReadInt32());

				byte[] remove = Wire.Frame(1, 1, "MRemoveChildBond", w => w.Write(3));
				peer.Write(remove, 0, remove.Length);
				Wire.PumpUntil(() => root.Children.Count == 1, root.Process);
				Assert.Equal(-2, root.Children.Single().ID);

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
	}
}
