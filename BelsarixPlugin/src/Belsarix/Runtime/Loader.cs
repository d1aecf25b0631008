namespace Belsarix.Runtime
{
	/// <summary>
	///  Public-facing static class for loading specific runtime instances
	///  Use IsEngineAvailable to check status.
	/// </summary>
	public static class Loader
	{
		/// <summary>
		/// See if the engine is available
		/// </summary>
		public static bool IsEngineAvailable { get { return Engine.IsAvailable; } }

		/// <summary>
		///  Attempt to load the renderer runtime instance.
		///  Returns null if the DLL is not available.
		/// </summary>
		public static IBelsarixRuntime LoadRenderer()
		{
			// Only the file's presence next to this assembly is checked, so a DLL that exists but
			// fails to load still surfaces later, on the first native call.
			return Renderer.IsAvailable ? new Renderer() : null;
		}

		/// <summary>
		///  Attempt to load the engine runtime instance.
		///  Returns null if the DLL is not available.
		/// </summary>
		public static IBelsarixRuntime LoadEngine()
		{
			// Callers must handle null, because no instance is made unless the engine DLL sits
			// beside this assembly.
			return Engine.IsAvailable ? new Engine() : null;
		}
	}
}
