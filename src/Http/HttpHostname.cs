/*
 * Wraps the host name string that HttpRequestWriter sends as the Host header, and gives a
 * bracketed debug form.
 */
namespace Shared.Http
{
    public class HttpHostname
    {
        public HttpHostname(string hostname)
        {
            HostName = hostname;
        }

        public string HostName { get; private set; }

        public override string ToString()
        {
            return $"[Hostname: {HostName}]";
        }
    }
}
