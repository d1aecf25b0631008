/*
 * Declares the runtime contract: start it with a storage path, a synth count, a buffer size in
 * megabytes and a live-editing flag (returning an int), advance it by a float time step, shut it
 * down, and log messages by category.
 */
namespace Belsarix.Runtime
{
    public interface IBelsarixRuntime
    {
        int Initialise(string proc_storage_path, int num_synths, int buffer_size_mb, int live_editing);
        void Shutdown();
        void Update( float dt );

        void LogMessage(string category, string message);
        void LogStartMessageBlock();
        void LogStopMessageBlock();
        void LogEnableCategory(string category, bool enable);
    }
}
