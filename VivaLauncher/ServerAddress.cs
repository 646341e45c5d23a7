/*
 * The one setting for the launcher's fixed server addresses: when the VIVALAUNCHER_SERVER
 * environment variable holds a base address (for example http://localhost:5080), each address is
 * sent there with its path kept; otherwise the address is used as written.
 */
using System;

namespace VivaLauncher
{
    public static class ServerAddress
    {
        public static string Resolve(string address)
        {
            string server = Environment.GetEnvironmentVariable("VIVALAUNCHER_SERVER");
            if (string.IsNullOrEmpty(server))
            {
                return address;
            }

            return server.TrimEnd('/') + new Uri(address).PathAndQuery;
        }
    }
}
