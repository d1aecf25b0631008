/*
 * Declares a target that accepts remote commands and reports success as a bool, and an editor that
 * reacts to remote requests.
 */
namespace Belsarix.Plugin
{
    public interface IRemoteCommandTarget
    {
        bool SendCommand(MRemoteCommand remote_command);
    }
    
    public interface IRemoteEditor
    {
        void EnableSidekick(bool enable);
        void ShowProcedure(int proc_id);
        void RemoteSaveRequested();
        void NotifyConnectionDisruption();
    }
}
