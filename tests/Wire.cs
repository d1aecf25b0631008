/*
 * Builds the frames the tests send and reads the frames the code under test sends back. Frame
 * writes a header of five ints, an ASCII type name and a zero byte, then the body, and patches the
 * total length in at the end. Expect parses the same layout off the socket, and both Expect and
 * PumpUntil call the caller's pump between checks, with a 10-second limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FenroLix.Tests
{
	/// <summary>
	/// The test's side of the bond wire format: builds frames and reads them off a socket.
	/// </summary>
	static class Wire
	{
		/// <summary>
		/// Binds port 0 so the operating system assigns a free loopback port, then releases it for
		/// the caller to use.
		/// </summary>
		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static byte[] Frame(int recipient, int boundary, string type_name, Action<BinaryWriter> body)
		{
			var memory = new MemoryStream();
			var writer = new BinaryWriter(memory);
			byte[] name = Encoding.ASCII.GetBytes(type_name);
			writer.Write(1437243750);
			// A placeholder for the total frame length, overwritten once the body has been
			// written.
			writer.Write(0);
			writer.Write(recipient);
			writer.Write(boundary);
			writer.Write(name.Length);
			writer.Write(name);
			writer.Write((byte)0);
			body?.Invoke(writer);
			writer.Seek(4, SeekOrigin.Begin);
			// Example: "MHeartbeat" with no body gives 5 × 4 + 10 + 1 = 31 bytes.
			writer.Write((int)memory.Length);
			return memory.ToArray();
		}

		/// <summary>
		/// Writes an int byte count followed by UTF-8 bytes, the layout ReadString expects.
		/// </summary>
		public static void WriteString(BinaryWriter writer, string text)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			writer.Write(bytes.Length);
			writer.Write(bytes);
		}

		public static string ReadString(BinaryReader reader)
		{
			return Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
		}

		/// <summary>
		/// Reads whole frames from the socket until one of the given type arrives, pumping the
		/// editor side between reads; returns its recipient and a reader over its body.
		/// </summary>
		public static BinaryReader Expect(NetworkStream stream, string type_name, Action pump, out int recipient)
		{
			DateTime until = DateTime.Now.AddSeconds(10);
			while (DateTime.Now < until)
			{
				// Pumping before each check gives the other side a chance to send its next frame.
				pump();
				if (!stream.DataAvailable)
				{
					Thread.Sleep(5);
					continue;
				}
				var reader = new BinaryReader(stream);
				reader.ReadInt32();
				int length = reader.ReadInt32();
				recipient = reader.ReadInt32();
				reader.ReadInt32();
				int name_length = reader.ReadInt32();
				string name = Encoding.ASCII.GetString(reader.ReadBytes(name_length));
				reader.ReadByte();
				// Subtracting 21 (five ints plus the zero byte) and the name length from the total
				// leaves the body length.
				byte[] body = reader.ReadBytes(length - 21 - name_length);
				// Frames of any other type are read in full and then discarded.
				if (name == type_name)
				{
					return new BinaryReader(new MemoryStream(body));
				}
			}
			throw new TimeoutException("No " + type_name + " arrived");
		}

		public static void PumpUntil(Func<bool> condition, Action pump)
		{
			DateTime until = DateTime.Now.AddSeconds(10);
			// The condition is checked before each pump, so the wait returns at once if it already
			// holds; otherwise it throws after 10 seconds.
			while (!condition())
			{
				if (DateTime.Now > until)
				{
					throw new TimeoutException();
				}
				pump();
				Thread.Sleep(5);
			}
		}
	}
}
