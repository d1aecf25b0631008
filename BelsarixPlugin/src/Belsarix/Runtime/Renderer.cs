using System.IO;
using System.Runtime.InteropServices;

namespace Belsarix.Runtime
{
	/// <summary>
	/// Mirror of Engine that binds to BelsarixRenderer.dll instead. Both classes expose the same
	/// runtime contract, so a change made to one must also be made to the other.
	/// </summary>
	internal class Renderer : IBelsarixRuntime
	{
		public static bool IsAvailable
		{
			get
			{
				// Only the directory of this assembly is probed, so the renderer DLL has to be
				// deployed next to it.
				string path = Path.GetDirectoryName(typeof(Renderer).Assembly.Location);
				return File.Exists(Path.Combine(path, "BelsarixRenderer.dll"));
			}
		}

		/// <summary>
		///  Implementation of IBelsarixRuntime
		/// </summary>
		public int Initialise(string proc_storage_path, int num_synths, int buffer_size_mb, int live_editing)
		{
			// The storage path is marshalled as an ANSI LPStr, so non-ASCII paths depend on the
			// system code page.
			return RendererInterop.Initialise(proc_storage_path, num_synths, buffer_size_mb, live_editing);
		}

		/// <summary>
		///  Implementation of IBelsarixRuntime
		/// </summary>
		public void Shutdown()
		{
			RendererInterop.Shutdown();
		}

		/// <summary>
		///  Implementation of IBelsarixRuntime
		/// </summary>
		/// <param name="dt"></param>
		public void Update(float dt)
		{
			RendererInterop.Update(dt);
		}
		public void LogMessage(string category, string message)
		{
			RendererInterop.LogMessage(category, message);
		}
		public void LogStartMessageBlock()
		{
			RendererInterop.LogStartMessageBlock();
		}
		public void LogStopMessageBlock()
		{
			RendererInterop.LogStopMessageBlock();
		}
		public void LogEnableCategory(string category, bool enable)
		{
			RendererInterop.LogEnableCategory(category, enable);
		}

		/// <summary>
		/// The DLL is bound by name and loaded lazily on the first call, which means a missing
		/// export fails only at that call.
		/// </summary>
		private static class RendererInterop
		{
			[DllImport("BelsarixRenderer.dll")]
			public static extern int Initialise([MarshalAs(UnmanagedType.LPStr)]string proc_storage_path, int num_synths, int buffer_size_mb, int live_editing);

			[DllImport("BelsarixRenderer.dll")]
			public static extern void Shutdown();

			[DllImport("BelsarixRenderer.dll")]
			public static extern void Update(float dt);

			[DllImport("BelsarixRenderer.dll")]
			public static extern void LogMessage(
				[MarshalAs(UnmanagedType.LPStr)]string category,
				[MarshalAs(UnmanagedType.LPStr)]string message);

			[DllImport("BelsarixRenderer.dll")]
			public static extern void LogStartMessageBlock();

			[DllImport("BelsarixRenderer.dll")]
			public static extern void LogStopMessageBlock();

			/// <summary>
			/// The default bool marshalling here is a 4-byte BOOL, so the native signature must
			/// match that size.
			/// </summary>
			[DllImport("BelsarixRenderer.dll")]
			public static extern void LogEnableCategory(
				[MarshalAs(UnmanagedType.LPStr)]string category,
				bool enable);
		}
	}
}
