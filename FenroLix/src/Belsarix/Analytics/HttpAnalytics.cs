using System;
using System.Configuration;
using Web;

namespace Belsarix.Analytics
{
    /// <summary>
    /// Analytics sink that sends each call as one HTTP post to an address from the program's
    /// settings. Every post carries the pair event (start, stop, exception, open or timing) and
    /// the anonymous user_id of UserContext.Me, followed by the call's own values:
    /// application_name, application_id, version and source for start; name and fatal (1 or 0)
    /// for exception; name and mode for open; category, name and value for timing. Values are
    /// escaped here, since the connection puts them into the query string as they are.
    /// </summary>
    public class HttpAnalytics : IAnalytics
    {
        /// <summary>
        /// The appSettings key of the program's configuration file holding the address posted to.
        /// </summary>
        public const string AddressSetting = "AnalyticsAddress";

        private HttpConnection m_Connection;
        private string m_UserID;

        /// <summary>
        /// Reads the user id (created and stored on first use) and opens a connection to the
        /// address; nothing is sent until the first call.
        /// </summary>
        public HttpAnalytics(string address)
        {
            m_UserID = UserContext.Me.ID;
            m_Connection = new HttpConnection();
            m_Connection.Open(address);
        }

        /// <summary>
        /// Creates the sink for the address in the AnalyticsAddress setting; null, so that nothing
        /// is posted, when the setting is missing or blank.
        /// </summary>
        public static IAnalytics FromSettings()
        {
            string address = ConfigurationManager.AppSettings[AddressSetting];
            return String.IsNullOrWhiteSpace(address) ? null : new HttpAnalytics(address.Trim());
        }

        public void Start(string application_name, string application_id, string version, string source)
        {
            NewPost("start")
                .Append("application_name", Escape(application_name))
                .Append("application_id", Escape(application_id))
                .Append("version", Escape(version))
                .Append("source", Escape(source))
                .Go();
        }

        /// <summary>
        /// Waits until the stop post is done, then closes the connection; later calls send
        /// nothing.
        /// </summary>
        public void Stop()
        {
            NewPost("stop").Go(true);
            if (m_Connection != null)
            {
                m_Connection.Close();
                m_Connection = null;
            }
        }

        public void Exception(string name, bool fatal)
        {
            NewPost("exception")
                .Append("name", Escape(name))
                .Append("fatal", fatal ? 1 : 0)
                .Go();
        }

        public void Open(string name, string mode)
        {
            NewPost("open")
                .Append("name", Escape(name))
                .Append("mode", Escape(mode))
                .Go();
        }

        public void Timing(string category, string name, int value)
        {
            NewPost("timing")
                .Append("category", Escape(category))
                .Append("name", Escape(name))
                .Append("value", value)
                .Go();
        }

        /// <summary>
        /// A post with the event and user id pairs; after Stop it has no connection and Go does
        /// nothing.
        /// </summary>
        private HttpPost NewPost(string event_name)
        {
            return new HttpPost(m_Connection)
                .Append("event", event_name)
                .Append("user_id", Escape(m_UserID));
        }

        private static string Escape(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }
    }
}
