/*
 * Wraps a native Belsarix runtime: the engine-creating constructor loads the renderer build or
 * falls back to the engine build, initialises it, and routes all Logging calls into it. Process
 * advances the runtime by the real time elapsed since the previous call, then warns the remote
 * editor while disconnected. As child bonds are added, OnAddedChild keeps the Library, Renderer,
 * Multiverse and EditorAccess children and raises the matching ready events. The remote editor
 * reaches EditorAccess whichever of the two is set first. Dispose clears the log handlers before
 * shutting the runtime down.
 */
using Belsarix;
using System;
using System.IO;
using Vice.Core;


namespace Belsarix.Plugin
{
	// Proxy to root belsarix content provider
    public class BelsarixRoot : MachineBond
    {
        /// <summary>
        /// Set by the engine-creating constructor and cleared in Dispose; the parameterless
        /// constructor leaves it untouched.
        /// </summary>
        static public BelsarixRoot Instance						{ get; private set; }
		static public bool IsEngineAvailable						{ get { return Runtime.Loader.IsEngineAvailable; } }

		/// <summary>
		/// If EditorAccess has not been added yet, OnAddedChild passes the stored editor on when it
		/// arrives, so the two may be set in either order.
		/// </summary>
		public IRemoteEditor RemoteEditor
		{
			get { return m_RemoteEditor; }
			set
			{
				m_RemoteEditor = value;
				if (m_EditorAccess != null)
					m_EditorAccess.SetRemoteEditor(value);
			}
		}

		private Renderer m_Renderer;
		private Library m_Library;
		private Multiverse m_Multiverse;
		private Engine.EditorAccess m_EditorAccess;
		private Runtime.IBelsarixRuntime m_Runtime;
		private IRemoteEditor m_RemoteEditor;
		/// <summary>
		/// Environment.TickCount in milliseconds at the previous Process call, used to work out the
		/// update delta.
		/// </summary>
		private int m_LastTick;

        // construct without creating the engine
        public BelsarixRoot() { }

        // create the engine with default parameters
        public BelsarixRoot(string procedure_storage_path, int num_synths, int buffer_size_mb, bool live_editing)
        {
            Instance = this;

            // initialise modules
            RegisterAssembly(typeof(BelsarixRoot));

			// Renderer mode preferred
			m_Runtime = Runtime.Loader.LoadRenderer();
			// Only reached when no renderer build could be loaded; if both loads return null the
			// root runs without a runtime, and Update and Shutdown are skipped.
			if (m_Runtime == null)
				m_Runtime = Runtime.Loader.LoadEngine();
			if (m_Runtime != null)
			{
				// Initialise reports failure by returning 0, and the live-editing flag crosses as
				// 1 or 0.
				if (m_Runtime.Initialise(procedure_storage_path, num_synths, buffer_size_mb, live_editing ? 1 : 0) == 0)
					throw new ApplicationException(@"Belsarix Engine failed to initialise");
				// These handlers capture m_Runtime, so they are installed only once a runtime has
				// loaded and initialised.
				Logging.SetLogMessageHandler((c, m) => { m_Runtime.LogMessage(c, m); });
				Logging.SetLogStartMessageBlockHandler(() => { m_Runtime.LogStartMessageBlock(); });
				Logging.SetLogStopMessageBlockHandler(() => { m_Runtime.LogStopMessageBlock(); });
				Logging.SetLogEnableCategoryHandler((c, e) => { m_Runtime.LogEnableCategory(c, e); });
			}
			// Seeds the tick so that the first Process measures its delta from construction.
			m_LastTick = Environment.TickCount;
        }

		// Shut down the engine
		public override void Dispose()
		{
			base.Dispose();

			// Cleared before Shutdown so that no later log call is routed into a runtime that is
			// shutting down.
			Logging.ClearLogMessageHandlers();

			if (m_Runtime != null)
				m_Runtime.Shutdown();

			Instance = null;
		}

		// Getters

		public Renderer GetRenderer() { return m_Renderer; }
        public Library GetLibrary() { return m_Library; }
        public Multiverse GetMultiverse() { return m_Multiverse; }


		// Call for somewhere to store transient files
		private static string m_TempPath;
		/// <summary>
		/// The shared parent under the system temp folder is created once and cached in a static.
		/// The purpose folder is checked on every call, so GetTempPath("x") returns the temp
		/// folder's Belsarix\x and recreates it if it was deleted.
		/// </summary>
		public static string GetTempPath(string purpose_dir_name)
		{
			if (m_TempPath == null)
			{
				// Shared location
				var parent = Path.Combine(Path.GetTempPath(), "Belsarix");
				if (!Directory.Exists(parent))
					Directory.CreateDirectory(parent);
				m_TempPath = parent;
			}
			var purpose_dir = Path.Combine(m_TempPath, purpose_dir_name);
			if (!Directory.Exists(purpose_dir))
				Directory.CreateDirectory(purpose_dir);
			return purpose_dir;
		}


        // Notifications
        public event Action LibraryReady;
        public event Action RendererReady;
        public event Action MultiverseReady;
        public override void Process()
        {
			var timenow = Environment.TickCount;
			// For example, ticks of 5000 and then 5250 give a delta of 0.25 seconds.
			float delta = (float)(timenow - m_LastTick) * 0.001f; // ms to seconds conversion
			m_LastTick = timenow;
			if (m_Runtime != null)
				m_Runtime.Update(delta);
			// Repeats on every Process call for as long as the connection is down.
			if (!IsConnected && RemoteEditor != null)
				RemoteEditor.NotifyConnectionDisruption();
			base.Process();
        }

        /// <summary>
        /// The base handling runs first, then the child is matched by type; a child of any other
        /// type is only handled by the base.
        /// </summary>
        protected override void OnAddedChild(Bond child, int index)
        {
            base.OnAddedChild(child, index);

            // trap child messages
            if (child is Library)
            {
                m_Library = (Library)child;
                if (LibraryReady != null)
                    LibraryReady();
            }
            else if (child is Renderer)
            {
                m_Renderer = (Renderer)child;
                // The renderer's readiness is signalled by its own Ready event, unlike Library and
                // Multiverse, whose events fire as soon as they are added.
                m_Renderer.Ready += () =>
                {
                    if (RendererReady != null)
                        RendererReady();
                };
            }
            else if (child is Multiverse)
            {
                m_Multiverse = (Multiverse)child;
                if (MultiverseReady != null)
                    MultiverseReady();
            }
			else if (child is Engine.EditorAccess)
			{
				m_EditorAccess = (Engine.EditorAccess)child;
				if (m_RemoteEditor != null)
					m_EditorAccess.SetRemoteEditor(m_RemoteEditor);
			}
        }

		/// <summary>
		/// Does nothing until an EditorAccess child has been added.
		/// </summary>
		public void NotifySaveStatus(bool saving, bool unsaved)
		{
			if (m_EditorAccess != null)
				m_EditorAccess.NotifySaveStatus(saving, unsaved);
		}
    }
}
