using Vice.Core;

namespace FenroLix.Tests
{
	static class Messages
	{
		/// <summary>
		/// Packs a message as the sender does and unpacks the same bytes into a new one, as the
		/// receiver does.
		/// </summary>
		public static T RoundTrip<T>(T message) where T : BondMessage, new()
		{
			message.StartPacking();
			message.Pack();
			message.EndPacking();
			var copy = new T();
			for (int i = 0; i < message.Buffer.BlockCount; i++)
			{
				message.Buffer.GetBlock(i).CopyTo(copy.ReserveBlock(message.Buffer.GetBlockSize(i)), 0);
			}
			copy.OnReceived();
			copy.UnPack();
			return copy;
		}
	}
}
