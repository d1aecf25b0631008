/*
 * Sends HTTP POST requests whose payload is encoded as a query string on a fixed address. All
 * state is static, so every HttpConnection instance shares one client, address and ID counter.
 * Post starts the request and, when asked to wait, polls a shared list of finished IDs that
 * PostAsync fills in, pumping Windows Forms messages between checks. Without a client, for example
 * after Close, requests are skipped but waiting still ends.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows.Forms;
namespace Web
{
    public class HttpConnection
    {
        static HttpClient m_Client;
        static string m_Address;
        static int m_PostID = 1;
        static List<int> m_WaitIDs = new List<int>();

        public void Open(string host_address)
        {
            try
            {
                m_Client = new System.Net.Http.HttpClient();
            }
            catch (Exception)
            {
                // If the client cannot be created it stays null, and PostAsync then sends nothing.
                m_Client = null;
            }
            m_Address = host_address;
        }

        public void Close()
        {
            if (m_Client != null)
            {
                m_Client.Dispose();
                m_Client = null;
            }
        }

        private HttpPost NewPost()
        {
            return new HttpPost(this);
        }

        internal void Post(List<KeyValuePair<string, string>> payload, bool wait = false)
        {
            // Read before calling PostAsync because the async method runs synchronously up to its
            // first await, taking this same ID and incrementing the counter before Post continues.
            int my_post_id = m_PostID;
            PostAsync(payload, wait);
            if (wait)
            {
                for (; ; )
                {
                    System.Threading.Monitor.Enter(m_WaitIDs);
                    if(m_WaitIDs.Contains(my_post_id))
                    {
                        m_WaitIDs.Remove(my_post_id);
                        System.Threading.Monitor.Exit(m_WaitIDs);
                        break;
                    }
                    System.Threading.Monitor.Exit(m_WaitIDs);
                    // DoEvents keeps the UI thread's messages flowing while this loop blocks.
                    Application.DoEvents();
                    Thread.Sleep(100);
                }
            }
        }

        static async private void PostAsync(List<KeyValuePair<string, string>> payload, bool want_notification)
        {
            int post_id = m_PostID++;
            StringBuilder request_builder = new StringBuilder();
            // For address A, the payload (a,1),(b,x) gives A?a=1&b=x; an empty payload leaves only
            // the trailing '?'.
            request_builder.Append(m_Address);
            request_builder.Append('?');
            bool first = true;
            foreach (var pair in payload)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    request_builder.Append('&');
                }
                request_builder.Append(pair.Key);
                request_builder.Append('=');
                request_builder.Append(pair.Value);
            }
            try
            {
                if (m_Client != null)
                {
                    Uri uri = new Uri(request_builder.ToString());
                    await m_Client.PostAsync(uri, null);
                }

            }
            catch (Exception)
            {
            }
            // Because errors above are swallowed, the ID is recorded even for a failed or skipped
            // request, so a waiting Post can return.
            if(want_notification)
            {
                // The lock guards the list that the polling loop in Post shares.
                System.Threading.Monitor.Enter(m_WaitIDs);
                m_WaitIDs.Add(post_id);
                System.Threading.Monitor.Exit(m_WaitIDs);
            }
        }
    }
}
