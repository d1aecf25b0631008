/*
 * A local HttpListener records each request's method and raw URL on a background thread while
 * HttpAnalytics is driven through start, open, timing, exception and stop on a separate thread.
 * The test then waits for five requests and checks that each is a POST with a query string. It
 * unescapes each request's pairs, keys them by their first value, and compares them in order
 * against the expected ones, including the current user's id. The listener is stopped in finally,
 * and the caught exceptions let the server loop end quietly once that happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Belsarix.Analytics;
using Xunit;

namespace FenroLix.Tests
{
	public class AnalyticsTests
	{
		/// <summary>
		/// The pairs of a request's query string, unescaped, in their order.
		/// </summary>
		static List<KeyValuePair<string, string>> Pairs(string raw_url)
		{
			// Everything after the first '?' is split on '&', then each part at its first '=', so
			// a value with an escaped "&" or "=" stays whole: "a=x%26y" gives ("a", "x&y").
			int query = raw_url.IndexOf('?');
			Assert.True(query >= 0, raw_url);
			var pairs = new List<KeyValuePair<string, string>>();
			foreach (string part in raw_url.Substring(query + 1).Split('&'))
			{
				int equals = part.IndexOf('=');
				// Requiring equals > 0 rejects a part with an empty key or no '='.
				Assert.True(equals > 0, raw_url);
				pairs.Add(new KeyValuePair<string, string>(Uri.UnescapeDataString(part.Substring(0, equals)), Uri.UnescapeDataString(part.Substring(equals + 1))));
			}
			return pairs;
		}

		static KeyValuePair<string, string> P(string key, string value)
		{
			return new KeyValuePair<string, string>(key, value);
		}

		[Fact]
		public void EachCallArrivesAsOnePostCarryingItsPairsAndTheUserId()
		{
			int port = Wire.FreePort();
			string address = "http://127.0.0.1:" + port + "/";
			var listener = new HttpListener();
			listener.Prefixes.Add(address);
			listener.Start();
			var requests = new List<string>();
			var server = new Thread(() =>
			{
				try
				{
					for (; ; )
					{
						// GetContext blocks until a request arrives; once the listener stops, it
						// throws one of the exceptions caught below.
						HttpListenerContext context = listener.GetContext();
						lock (requests)
						{
							requests.Add(context.Request.HttpMethod + " " + context.Request.RawUrl);
						}
						context.Response.StatusCode = 200;
						context.Response.Close();
					}
				}
				catch (HttpListenerException)
				{
				}
				catch (ObjectDisposedException)
				{
				}
				catch (InvalidOperationException)
				{
				}
			});
			server.IsBackground = true;
			server.Start();
			try
			{
				// The calls run on a thread of their own, without the test's synchronisation
				// context, so the connection's awaits continue on the pool and Stop's wait can end.
				Exception failure = null;
				var calls = new Thread(() =>
				{
					try
					{
						IAnalytics analytics = new HttpAnalytics(address);
						analytics.Start("FenroLix", "FenroLix.Debug", "1.2.4", "");
						analytics.Open("Project\\Category.Proc & Co", "Edit");
						analytics.Timing("Application", "Startup", 1234);
						analytics.Exception("InvalidOperationException:Bad state = 1 & more", true);
						analytics.Stop();
					}
					catch (Exception e)
					{
						failure = e;
					}
				});
				calls.IsBackground = true;
				calls.Start();
				Assert.True(calls.Join(TimeSpan.FromSeconds(30)), "Stop did not return");
				Assert.Null(failure);

				// This polls for up to ten seconds, reading the count under the same lock the
				// server thread adds under.
				DateTime limit = DateTime.Now.AddSeconds(10);
				while (DateTime.Now < limit)
				{
					lock (requests)
					{
						if (requests.Count >= 5)
						{
							break;
						}
					}
					Thread.Sleep(10);
				}
				List<string> received;
				lock (requests)
				{
					received = requests.ToList();
				}
				Assert.Equal(5, received.Count);
				Assert.All(received, r => Assert.StartsWith("POST /?", r));

				string user = UserContext.Me.ID;
				// Keying on the first pair's value means "event" must lead every request, and a
				// repeated event makes ToDictionary throw.
				var by_event = received.Select(r => Pairs(r.Substring("POST ".Length))).ToDictionary(p => p[0].Value);
				// Assert.Equal compares the sequences element by element, so the pairs' order is
				// checked as well as their values.
				Assert.Equal(new[] { P("event", "start"), P("user_id", user), P("application_name", "FenroLix"), P("application_id", "FenroLix.Debug"), P("version", "1.2.4"), P("source", "") }, by_event["start"]);
				Assert.Equal(new[] { P("event", "open"), P("user_id", user), P("name", "Project\\Category.Proc & Co"), P("mode", "Edit") }, by_event["open"]);
				Assert.Equal(new[] { P("event", "timing"), P("user_id", user), P("category", "Application"), P("name", "Startup"), P("value", "1234") }, by_event["timing"]);
				// A fatal exception arrives as "1", not "true".
				Assert.Equal(new[] { P("event", "exception"), P("user_id", user), P("name", "InvalidOperationException:Bad state = 1 & more"), P("fatal", "1") }, by_event["exception"]);
				Assert.Equal(new[] { P("event", "stop"), P("user_id", user) }, by_event["stop"]);
			}
			finally
			{
				listener.Stop();
				listener.Close();
			}
		}
	}
}
