/*
 * Routes log output to handler delegates set by the host. Each Set method stores one delegate in a
 * static field, and each Log method forwards its arguments to the matching delegate. While that
 * field is null, the Log method does nothing. ClearLogMessageHandlers resets all four fields at
 * once.
 */
namespace Vice.Core
{
	public static class Logging
	{
		private static LogMessageHandlerFn LogMessageHandler = null;
		private static LogStartMessageBlockHandlerFn LogStartMessageBlockHandler = null;
		private static LogStopMessageBlockHandlerFn LogStopMessageBlockHandler = null;
		private static LogEnableCategoryHandlerFn LogEnableCategoryHandler = null;


		/// <summary>
		/// Assigning replaces the earlier handler rather than adding to it, so only one handler of
		/// each kind is active; passing null drops it.
		/// </summary>
		public static void SetLogMessageHandler( LogMessageHandlerFn handler )
		{
			LogMessageHandler = handler;
		}
		public static void SetLogStartMessageBlockHandler( LogStartMessageBlockHandlerFn blockhandler )
		{
			LogStartMessageBlockHandler = blockhandler;
		}
		public static void SetLogStopMessageBlockHandler( LogStopMessageBlockHandlerFn blockhandler )
		{
			LogStopMessageBlockHandler = blockhandler;
		}
		public static void SetLogEnableCategoryHandler( LogEnableCategoryHandlerFn handler )
		{
			LogEnableCategoryHandler = handler;
		}


		public static void ClearLogMessageHandlers()
		{
			LogMessageHandler = null;
			LogStartMessageBlockHandler = null;
			LogStopMessageBlockHandler = null;
			LogEnableCategoryHandler = null;
		}


		public delegate void LogMessageHandlerFn( string category, string message );
		public delegate void LogStartMessageBlockHandlerFn();
		public delegate void LogStopMessageBlockHandlerFn();
		public delegate void LogEnableCategoryHandlerFn( string category, bool enable );


		/// <summary>
		/// The message always goes through string.Format, even when no args are given, so literal
		/// braces must be written as {{ and }}. With no handler set, the formatting is skipped
		/// entirely.
		/// </summary>
		public static void LogMessage( string category, string message, params object[] args )
		{
			if ( LogMessageHandler != null )
			{
				// Apply some simple formatting to the message before pushing it up to the log handler function.
				string actual_message = string.Format( message, args );
				LogMessageHandler( category, actual_message );
			}
		}
		public static void LogStartMessageBlock()
		{
			if ( LogStartMessageBlockHandler != null )
			{
				LogStartMessageBlockHandler();
			}
		}
		public static void LogStopMessageBlock()
		{
			if ( LogStopMessageBlockHandler != null )
			{
				LogStopMessageBlockHandler();
			}
		}
		public static void LogEnableCategory( string category, bool enable )
		{
			if ( LogEnableCategoryHandler != null )
			{
				LogEnableCategoryHandler( category, enable );
			}
		}
	}
}
