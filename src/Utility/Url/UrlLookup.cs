using System;
using System.Net;
using System.Net.Sockets;

namespace Shared.Utility.Url
{
    public static class UrlLookup
    {
        /// <summary>
        /// The URL with its host replaced by the first address it resolves to (an address is kept
        /// as it is); null when it does not resolve.
        /// </summary>
        public static Uri Lookup(Uri url)
        {
            try
            {
                var addresses = Dns.GetHostAddresses(url.Host);
                if (addresses.Length == 0)
                {
                    return null;
                }

                return new UriBuilder(url) { Host = addresses[0].ToString() }.Uri;
            }
            catch (SocketException)
            {
                return null;
            }
        }
    }
}
