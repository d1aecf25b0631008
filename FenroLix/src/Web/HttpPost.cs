/*
 * Collects name/value pairs for one request and hands them to its HttpConnection when Go is
 * called; each Append returns the same object so calls can be chained.
 */
using System.Collections.Generic;
namespace Web
{
    public class HttpPost
    {
        private HttpConnection m_Connection;
        private List<KeyValuePair<string, string>> m_Payload = new List<KeyValuePair<string, string>>();

        public HttpPost(HttpConnection connection)
        {
            m_Connection = connection;
        }

        public HttpPost Append(string name, int value)
        {
            // Integers are stored as their ToString text.
            m_Payload.Add(new KeyValuePair<string, string>(name, value.ToString()));
            return this;
        }

        public HttpPost Append(string name, string value)
        {
            m_Payload.Add(new KeyValuePair<string, string>(name, value));
            return this;
        }

        public virtual void Go(bool wait = false)
        {
            // A post built without a connection sends nothing.
            if (m_Connection != null)
            {
                m_Connection.Post(m_Payload, wait);
            }
        }
    }
}
