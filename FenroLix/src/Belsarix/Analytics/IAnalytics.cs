/*
 * Defines a telemetry sink that is started with application identity and stopped, and receives
 * exception, open and timing events.
 */
using System;

namespace Belsarix.Analytics
{
    public interface IAnalytics
    {
        void Start(string application_name, string application_id, string version, string source);
        void Stop();

        void Exception(string name, bool fatal);
        void Open(string name, string mode);
        void Timing(string category, string name, int value);
    }
}
