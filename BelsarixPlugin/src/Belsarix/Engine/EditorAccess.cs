/*
 * Bond that links a remote side to the local editor. When added it announces that the editor is
 * visible, and NotifySaveStatus sends save flags out. Show-procedure, sidekick and save requests
 * are passed on to whatever editor SetRemoteEditor last stored.
 */
using Vice.Core;
using Belsarix.Plugin;

namespace Belsarix.Engine
{
	/// <summary>
	/// Remote bond giving access to the editor
	/// </summary>
	public class EditorAccess : Bond
	{
		private IRemoteEditor m_RemoteEditor;

		public EditorAccess()
		{
		}

		public void SetRemoteEditor(IRemoteEditor remote_editor)
		{
			m_RemoteEditor = remote_editor;
		}

		public void NotifySaveStatus(bool saving, bool unsaved)
		{
			Send(new MEditorSaveStatus(saving, unsaved));
		}

		/// <summary>
		/// Send remote editor visibility
		/// </summary>
		protected override void OnAdded()
		{
			base.OnAdded();
			Send(new MEditorVisibility(true));
		}
		#region -- Handlers --
		private bool HandleEditorShowProcedure(MEditorShowProcedure show_proc)
		{
			// A request that arrives while no editor is set is dropped without any reply.
			if (m_RemoteEditor != null)
			{
				m_RemoteEditor.ShowProcedure(show_proc.ProcedureID);
			}
			return false;
		}

		private bool HandleEditorSidekickMode(MEditorSidekickMode mode)
		{
			if (m_RemoteEditor != null)
			{
				m_RemoteEditor.EnableSidekick(mode.Enable);
			}
			return false;
		}

		private bool HandleEditorSaveRequest(MEditorSaveRequest save)
		{
			if (m_RemoteEditor != null)
			{
				m_RemoteEditor.RemoteSaveRequested();
			}
			return false;
		}
		#endregion
	}
}
