using Avalonia.Threading;
using Esigner.Library;
using Esigner.Services.Notification;
using Esigner.Services.Server;
using ESign.Config.Server;
using System;
using System.Net.WebSockets;

namespace Esigner.Server
{
    public static class HttpConfiguration
    {
        internal static HttpServer _server;

        public static void InitiateServer()
        {

            _server = new HttpServer(5050, "https://localhost.signer.example");
            StartServerAsync();
        }

        public static void StartServerAsync()
        {
            _server._listener.Start();

            NotificationService.ShowNotificationPopup("Csign Started in port:5050");

            LogService.LogData("Csign Started in port:5050", "Server/HttpConfiguration.cs");

            Receive();
        }

        // Beginning of ongoing listening to receive client requests
        private static void Receive()
        {
            _server._listener.BeginGetContext(new AsyncCallback(ListenerCallback),_server._listener);
        }
        //Response To Client Request 
        private static async void ListenerCallback(IAsyncResult result)
        {
            if (_server._listener.IsListening)
            {
                // Get Client Request..
                var context = _server._listener.EndGetContext(result);

                // Now we want the client to be able to call us from other domains...(CORS issue)
                context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                context.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                context.Response.Headers.Add("Access-Control-Allow-Headers", "Content-Type");

                // Check if it's a WebSocket request
                if (context.Request.IsWebSocketRequest)
                {
                    var wsContext = await context.AcceptWebSocketAsync(subProtocol: null);

                    Dispatcher.UIThread.Post(() =>
                    {
                        NotificationService.ShowNotificationPopup("Client Connected successfully");
                    });
                    LogService.LogData("Client Connected successfully", "Server/HttpConfiguration.cs");

                    // Handle WebSocket communication
                    SocketDataReciever.HandleWebSocket(wsContext.WebSocket);
                    Receive();
                }
                else
                {

                    // For non-WebSocket requests, handle HTTP GET and POST
                    HttpDataReceiver.HandleHttpRequst(context);
                    Receive();
                }
            }
        }
    }
}
