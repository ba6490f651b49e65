using System.Net;
using System.Threading.Tasks;

namespace Shared.Utility.Url
{
    public static class DNSLookup
    {
        /// <summary>
        /// Resolves a host name, waiting at most timeout seconds; a failed lookup throws
        /// SocketException (inside an AggregateException) and a timed out one gives null.
        /// </summary>
        public static void Resolve(string host, int timeout, out IPHostEntry hostEntry)
        {
            var lookup = Dns.GetHostEntryAsync(host);
            hostEntry = Task.WaitAny(new Task[] { lookup }, timeout * 1000) == 0 ? lookup.Result : null;
        }
    }
}
