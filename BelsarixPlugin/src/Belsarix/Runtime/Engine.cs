using System.IO;
using System.Runtime.InteropServices;

namespace Belsarix.Runtime
{
	/// <summary>
	/// Thin wrapper that forwards every IBelsarixRuntime call to the native engine DLL through
	/// P/Invoke.
	/// </summary>
	internal class Engine : IBelsarixRuntime
	{
		public static bool IsAvailable
		{
			get
			{
				// The DLL is looked for in the directory of this assembly, not the process working
				// directory, so it has to be deployed alongside it.
				string path = Path.GetDirectoryName(typeof(Engine).Assembly.Location);
				return File.Exists(Path.Combine(path, "BelsarixEngine.dll"));
			}
		}

		/// <summary>
		///  Implementation of IBelsarixRuntime
		/// </summary>
		public int Initialise(string proc_storage_path, int num_synths, int buffer_size_mb, int live_editing)
		{
			// The path is marshalled as a narrow ANSI string, so characters outside the current
			// code page can be altered on the way to native code.
			return EngineInterop.Initialise(proc_storage_path, num_synths, buffer_size_mb, live_editing);
		}

		/// <summary>
		///  Implementation of IBelsarixRuntime
		/// </summary>
		public void Shutdown()
		{
			EngineInterop.Shutdown();
		}

		/// <summary>
		///  Implementation of IBelsarixRuntime
		/// </summary>
		/// <param name="dt"></param>
		public void Update(float dt)
		{
			EngineInterop.Update(dt);
		}
		public void LogMessage(string category, string message)
		{
			EngineInterop.LogMessage(category, message);
		}
		public void LogStartMessageBlock()
		{
			EngineInterop.LogStartMessageBlock();
		}
		public void LogStopMessageBlock()
		{
			EngineInterop.LogStopMessageBlock();
		}
		public void LogEnableCategory(string category, bool enable)
		{
			EngineInterop.LogEnableCategory(category, enable);
		}

		/// <summary>
		/// Every entry point binds to BelsarixEngine.dll by name, so the DLL is resolved and loaded
		/// on the first call, not when the class is constructed.
		/// </summary>
		private static class EngineInterop
		{
			[DllImport("BelsarixEngine.dll")]
			public static extern int Initialise([MarshalAs(UnmanagedType.LPStr)]string proc_storage_path, int num_synths, int buffer_size_mb, int live_editing);

			[DllImport("BelsarixEngine.dll")]
			public static extern void Shutdown();

			[DllImport("BelsarixEngine.dll")]
			public static extern void Update(float dt);

			[DllImport("BelsarixEngine.dll")]
			public static extern void LogMessage(
				[MarshalAs(UnmanagedType.LPStr)]string category,
				[MarshalAs(UnmanagedType.LPStr)]string message);

			[DllImport("BelsarixEngine.dll")]
			public static extern void LogStartMessageBlock();

			[DllImport("BelsarixEngine.dll")]
			public static extern void LogStopMessageBlock();

			/// <summary>
			/// The bool goes through default interop marshalling, which passes a 4-byte Win32 BOOL,
			/// so the native side has to take an int-sized flag.
			/// </summary>
			[DllImport("BelsarixEngine.dll")]
			public static extern void LogEnableCategory(
				[MarshalAs(UnmanagedType.LPStr)]string category,
				bool enable);
		}
	}
}
