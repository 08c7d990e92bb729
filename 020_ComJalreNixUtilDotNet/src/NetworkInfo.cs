using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Com.JalreNix.Util.DotNet
{
    /// <summary>
    /// Network facts of this machine: its full name, ping, free TCP ports.
    /// </summary>
    public static class NetworkInfo
    {
        /// <summary>
        /// Ping status codes: those of Win32_PingStatus.StatusCode, which are the IPStatus values.
        /// </summary>
        public static class ErrorStatus
        {
            public const int Ok = (int)IPStatus.Success;
            public const int TimedOut = (int)IPStatus.TimedOut;
            /// <summary>The ping could not be sent, e.g. an unknown host name.</summary>
            public const int Unknown = (int)IPStatus.Unknown;
        }

        public class PingResult
        {
            public int Status { get; private set; }
            public string Message { get; private set; }

            public PingResult(int status, string message)
            {
                Status = status;
                Message = message;
            }
        }

        /// <summary>
        /// Host name with its DNS domain, e.g. "srv1.example.com"; the plain host name when no
        /// domain is known.
        /// </summary>
        public static string GetMachineNameFQDN()
        {
            string host = Dns.GetHostName();
            try
            {
                string canonical = Dns.GetHostEntry(host).HostName;
                if (!string.IsNullOrEmpty(canonical) && canonical.Contains('.')) return canonical;
            }
            catch (Exception)
            {
                // no resolver entry for the own name: fall back to the domain of the machine
            }
            string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            if (string.IsNullOrEmpty(domain) || domain == "(none)" || host.Contains('.')) return host;
            return host + "." + domain;
        }

        /// <summary>
        /// Pings address once, waiting up to timeoutMS; Status is ErrorStatus.Ok when it answers.
        /// </summary>
        public static PingResult DoPing(string address, int timeoutMS)
        {
            try
            {
                using (var ping = new Ping())
                {
                    PingReply reply = ping.Send(address, timeoutMS);
                    if (reply.Status == IPStatus.Success)
                        return new PingResult(ErrorStatus.Ok, string.Format("Reply from {0} ({1}): time={2}ms", address, reply.Address, reply.RoundtripTime));
                    return new PingResult((int)reply.Status, string.Format("No reply from {0}: {1} ({2})", address, reply.Status, (int)reply.Status));
                }
            }
            catch (Exception e)
            {
                Exception inner = e.InnerException ?? e;
                return new PingResult(ErrorStatus.Unknown, string.Format("Ping {0} failed: {1}", address, inner.Message));
            }
        }

        /// <summary>
        /// True when no TCP listener of this machine uses port.
        /// </summary>
        public static bool IsTcpPortAvailable(int port)
        {
            return !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(ep => ep.Port == port);
        }

        /// <summary>
        /// First port from startPort on that no TCP listener uses; 0 when there is none.
        /// </summary>
        public static int GetAvailableTcpPort(int startPort)
        {
            var used = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(ep => ep.Port).ToHashSet();
            for (int port = Math.Max(startPort, 1); port <= IPEndPoint.MaxPort; port++)
            {
                if (!used.Contains(port)) return port;
            }
            return 0;
        }
    }
}
