using Avalonia.Threading;
using Esigner.Library;
using Esigner.Services.Notification;
using Esigner.Services.Server;
using ESign.Config.Server;
using System;
using System.Linq;
using System.Net;
using System.Net.WebSockets;

namespace Esigner.Server
{
    /// <summary>
    /// Owns the single listener. Each handled request calls Receive once more, which keeps one
    /// accept pending; a path that returns without it stops the server taking requests.
    /// </summary>
    public static class HttpConfiguration
    {
        internal static HttpServer _server;
        // The web page origins that may call the signer, comma separated; "*", the default, lets any page call it.
        private static string _allowedOrigins;

        public static void InitiateServer()
        {

            // The port here must match the port in the messages shown and logged in StartServer.
            _server = new HttpServer(5050, "https://localhost.signer.example");
            // Read once at start; a change to the variable takes effect only after a restart.
            _allowedOrigins = Environment.GetEnvironmentVariable("ESIGNER_ALLOWED_ORIGINS") ?? "*";
            StartServer();
        }

        public static void StartServer()
        {
            _server._listener.Start();

            NotificationService.ShowNotificationPopup("Csign Started in port:5050");

            LogService.LogData("Csign Started in port:5050", "Server/HttpConfiguration.cs");

            Receive();
        }

        // Beginning of ongoing listening to receive client requests
        private static void Receive()
        {
            // Accepts exactly one request per call, so ListenerCallback must call Receive again to
            // go on accepting.
            _server._listener.BeginGetContext(new AsyncCallback(ListenerCallback),_server._listener);
        }
        //Response To Client Request 
        private static async void ListenerCallback(IAsyncResult result)
        {
            // Once the listener has stopped, the callback returns without accepting or re-arming.
            if (_server._listener.IsListening)
            {
                HttpListenerContext context = null;
                try
                {
                    // Get Client Request..
                    context = _server._listener.EndGetContext(result);
                    // A page of an origin outside the setting is refused before it can ask for a signature.
                    var origin = context.Request.Headers["Origin"];
                    // A request without an Origin header passes this check. Entries are compared
                    // untrimmed: with "a,b" the origin b matches, but with "a, b" it does not.
                    if (_allowedOrigins != "*" && origin != null && !_allowedOrigins.Split(',').Contains(origin))
                    {
                        context.Response.StatusCode = 403;
                        context.Response.Close();
                        Receive();
                        return;
                    }

                    // Now we want the client to be able to call us from other domains...(CORS issue)
                    context.Response.Headers.Add("Access-Control-Allow-Origin", _allowedOrigins == "*" ? "*" : origin);
                    context.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                    context.Response.Headers.Add("Access-Control-Allow-Headers", "Content-Type");

                    // Check if it's a WebSocket request
                    if (context.Request.IsWebSocketRequest)
                    {
                        // A null sub-protocol accepts the upgrade without negotiating one.
                        var wsContext = await context.AcceptWebSocketAsync(subProtocol: null);

                        Dispatcher.UIThread.Post(() =>
                        {
                            NotificationService.ShowNotificationPopup("Client Connected successfully");
                        });
                        LogService.LogData("Client Connected successfully", "Server/HttpConfiguration.cs");

                        // Handle WebSocket communication
                        SocketDataReciever.HandleWebSocket(wsContext.WebSocket);
                        // HandleWebSocket is not awaited, so the socket keeps running while the
                        // next request is accepted.
                        Receive();
                    }
                    else
                    {

                        // For non-WebSocket requests, handle HTTP GET and POST
                        HttpDataReceiver.HandleHttpRequst(context);
                        // HandleHttpRequst is not awaited either. Its own catches handle its
                        // failures, and the next accept starts at once.
                        Receive();
                    }
                }
                catch (Exception ex)
                {
                    // A request that fails here, such as a WebSocket upgrade of another version, is
                    // answered 400, and the server listens on.
                    LogService.LogException(ex, "Server/HttpConfiguration.cs");
                    // If the listener stopped in the meantime, neither the reply nor the next
                    // accept is attempted.
                    if (_server._listener.IsListening)
                    {
                        // context is null when EndGetContext itself threw, so there is no response
                        // to close.
                        if (context != null)
                        {
                            context.Response.StatusCode = 400;
                            context.Response.Close();
                        }
                        Receive();
                    }
                }
            }
        }
    }
}
