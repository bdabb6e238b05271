using System;
using System.Net;
using System.Net.Sockets;

namespace GardaDor.Tests
{
    /// <summary>
    /// Starts the OpenAI stand-in once on a free port of 127.0.0.1 and points OPENAI_BASE_URL at it
    /// </summary>
    public static class StandInServer
    {
        private static HttpListener _listener;

        public static void Start()
        {
            if (_listener == null)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int iPort = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                _listener = OpenAIStandIn.Program.Start(iPort);
                Environment.SetEnvironmentVariable("OPENAI_BASE_URL", "http://127.0.0.1:" + iPort + "/v1/");
            }
        }
    }
}
