using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using CyteZo.Tray;
using Xunit;

namespace CyteZo.Tests
{
    // MCP OAuth deep links as the tray forwards them: dropped, spooled or posted.
    public class DeepLinkTests
    {
        /// <summary>
        /// Each case breaks one rule: unparsable text, a scheme other than cytezo, a host other
        /// than mcp-oauth, a user part before the host, or a query that lacks code or state,
        /// carries an extra key such as next, or repeats a key.
        /// </summary>
        [Theory]
        [InlineData("not a url", "malformed_url")]
        [InlineData("other://mcp-oauth?code=c&state=s", "scheme_mismatch")]
        [InlineData("cytezo://elsewhere?code=c&state=s", "host_unsupported")]
        [InlineData("cytezo://me@mcp-oauth?code=c&state=s", "userinfo_present")]
        [InlineData("cytezo://mcp-oauth?code=c", "payload_invalid")]
        [InlineData("cytezo://mcp-oauth?state=s", "payload_invalid")]
        [InlineData("cytezo://mcp-oauth?code=c&state=s&next=x", "payload_invalid")]
        [InlineData("cytezo://mcp-oauth?code=c&code=d&state=s", "payload_invalid")]
        public void ABadLinkIsDroppedWithItsReason(string url, string reason)
        {
            using (var install = new TestInstall())
            {
                install.Runtime().ForwardMcpOAuthDeepLink(url);
                // The reason must end the log, so the drop is the last line written for the link.
                Assert.EndsWith("dropped DeepLink callback (" + reason + ")\n", install.TrayLog);
                // A dropped link must not even create the spool directory.
                Assert.False(Directory.Exists(Path.Combine(install.RunDir, "deeplink-callbacks")));
            }
        }

        [Fact]
        public void ALinkIsSpooledPrivatelyWhileNoDaemonCanTakeIt()
        {
            using (var install = new TestInstall())
            {
                // The query is decoded before spooling, so + becomes a space and %21 becomes '!',
                // and the empty error_description is kept as an empty string.
                install.Runtime().ForwardMcpOAuthDeepLink("cytezo://mcp-oauth?code=a+b%21&state=s1&error_description=");
                string spool = Path.Combine(install.RunDir, "deeplink-callbacks");
                string entry = Assert.Single(Directory.GetFiles(spool));
                // Spool file names are a run of digits, a dash, a 36-character GUID, then .json.
                Assert.Matches("/[0-9]+-[0-9a-f-]{36}\\.json$", entry);
                // Payload keys appear in sorted order (code, error_description, state), and
                // createdAt is a UTC time to the second with a Z suffix.
                Assert.Matches("^\\{\"schemaVersion\":1,\"callbackHost\":\"mcp-oauth\"," +
                    "\"payload\":\\{\"code\":\"a b!\",\"error_description\":\"\",\"state\":\"s1\"\\}," +
                    "\"createdAt\":\"[0-9-]{10}T[0-9:]{8}Z\"\\}$", File.ReadAllText(entry));
                // The entry must have owner-only mode 600 and the directory 700, as read back with
                // GNU stat.
                Assert.Equal("600\n", install.Run("stat", "-c %a " + entry).Output);
                Assert.Equal("700\n", install.Run("stat", "-c %a " + spool).Output);
                Assert.Contains("for daemon pickup: no healthy daemon endpoint", install.TrayLog);
            }
        }

        [Fact]
        public void ADaemonRejectionIsNotSpooledButAFailureIs()
        {
            using (var install = new TestInstall())
            using (var daemon = new FakeDaemon(install))
            {
                // One runtime serves both links, so both calls go to the same fake daemon.
                CyteZoRuntime runtime = install.Runtime();
                // A 409 counts as a rejection: it is logged and not spooled.
                daemon.CallbackStatus = 409;
                runtime.ForwardMcpOAuthDeepLink("cytezo://mcp-oauth?code=c&state=s");
                Assert.Contains("MCP OAuth DeepLink callback rejected by daemon status=409", install.TrayLog);
                Assert.False(Directory.Exists(Path.Combine(install.RunDir, "deeplink-callbacks")));

                // A 503 counts as a failure, so the link goes to the spool even though the POST
                // reached the daemon with only code and state in its body.
                daemon.CallbackStatus = 503;
                runtime.ForwardMcpOAuthDeepLink("cytezo://mcp-oauth?code=c&state=s");
                Assert.Single(Directory.GetFiles(Path.Combine(install.RunDir, "deeplink-callbacks")));
                Assert.Equal("{\"code\":\"c\",\"state\":\"s\"}", daemon.LastBody);
            }
        }

        // A daemon that the tray recognises by its recorded instance and that answers every
        // callback with a chosen status.
        private sealed class FakeDaemon : System.IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            private readonly Thread serving;
            /// <summary>
            /// The serving thread reads this on every POST, so volatile lets the test thread change
            /// it between calls.
            /// </summary>
            public volatile int CallbackStatus;
            /// <summary>
            /// The serving thread writes this, and the test reads it after the forwarding call
            /// returns.
            /// </summary>
            public volatile string LastBody;

            public FakeDaemon(TestInstall install)
            {
                Directory.CreateDirectory(install.RunDir);
                // The instanceId here matches the one returned in every response body, which is
                // what lets the tray recognise this listener as the recorded daemon.
                File.WriteAllText(Path.Combine(install.RunDir, "daemon.info.json"),
                    "{\"port\":" + install.Port + ",\"instanceId\":\"fake\"}");
                listener.Prefixes.Add(install.ConsoleUrl + "/");
                listener.Start();
                serving = new Thread(Serve) { IsBackground = true };
                serving.Start();
            }

            private void Serve()
            {
                // Once Dispose closes the listener, GetContext throws HttpListenerException, which
                // ends the thread.
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (HttpListenerException)
                    {
                        return;
                    }
                    // Every request gets this body; only POSTs get the chosen status, and other
                    // requests keep the default 200.
                    string body = "{\"authStatus\":\"ok\",\"instanceId\":\"fake\"}";
                    if (context.Request.HttpMethod == "POST")
                    {
                        LastBody = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                        context.Response.StatusCode = CallbackStatus;
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                listener.Close();
            }
        }
    }
}
