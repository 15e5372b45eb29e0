using System;
using System.Net;

namespace ESign.Config.Server
{
    public class HttpServer
    {
        public readonly HttpListener _listener;

        public HttpServer(int port, string url)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://localhost:{port}/");
            // The managed listener on Linux and macOS refuses to start with an https prefix.
            if (OperatingSystem.IsWindows())
            {
                _listener.Prefixes.Add($"{url}:{port}/");
            }
        }
    }
}
