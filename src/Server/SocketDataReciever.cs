/*
 * Serves one WebSocket connection. Each complete text message is parsed into a crypto value and a
 * request type, handed to a dialog on the UI thread, and the serialized result is sent back on the
 * same socket. Binary messages are only counted and logged. The loop runs while the socket stays
 * in the Open state; after it ends, a popup and a log line report the disconnect, and the socket
 * is closed and disposed.
 */
using Avalonia.Threading;
using Esigner.Library;
using Esigner.Model;
using Esigner.Services.Library;
using Esigner.Services.Notification;
using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Esigner.Server
{
    public class SocketDataReciever
    {
        public static async Task HandleWebSocket(WebSocket webSocket)
        {
            string cryptoValue = "";
            string requestType = "";
            ExecutionResult processedData= null;
            // A 4 KB chunk buffer reused for every read, so a message longer than 4096 bytes
            // arrives in several reads.
            var buffer = new byte[1024 * 4];

            while (webSocket.State == WebSocketState.Open)
            {
                // Listen for incoming messages
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                // Reads until EndOfMessage, appending each chunk to the message. For example, a
                // 10,000-byte message could come as reads of 4096, 4096 and 1808 bytes.
                do
                {
                    result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), System.Threading.CancellationToken.None);
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                var messageBytes = message.ToArray();

                Console.WriteLine($"Received {messageBytes.Length} bytes");

                // A Close frame matches neither branch; the socket then leaves the Open state and
                // the loop ends.
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    (cryptoValue, requestType) = DataReceiverHelper.ExtractCryptoValueAndRequestType(Encoding.UTF8.GetString(messageBytes, 0, messageBytes.Length));

                    try
                    {
                        // The dialog and the reply both run on the UI thread. The await holds the
                        // loop until the reply is sent, so messages on one socket are handled one
                        // at a time.
                        await Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            // Convert.ToInt32 throws on non-numeric request types, which sends the
                            // request to the catch below.
                            processedData = await DataReceiverHelper.ShowMainWindowAndHandleDialog(cryptoValue,Convert.ToInt32(requestType));

                            var jsonString = JsonSerializer.Serialize(processedData);
                            var jsonBytes = Encoding.UTF8.GetBytes(jsonString);
                            await webSocket.SendAsync(new ArraySegment<byte>(jsonBytes), WebSocketMessageType.Text, true, System.Threading.CancellationToken.None);
                        });
                    }
                    catch (Exception ex)
                    {
                        // A request that fails, such as one with no request type, closes the socket
                        // with an error status; the close below then completes.
                        LogService.LogException(ex, "Server/SocketDataReciever.cs");
                        await webSocket.CloseOutputAsync(WebSocketCloseStatus.InternalServerError, "Request failed", System.Threading.CancellationToken.None);
                    }
                }
                else if (result.MessageType == WebSocketMessageType.Binary)
                {
                    Console.WriteLine("Received binary data.");
                    await ProcessBinaryData(messageBytes, messageBytes.Length);
                }

            }
            Dispatcher.UIThread.Post(() =>
            {
                NotificationService.ShowNotificationPopup("Client disconnected successfully");
            });
            LogService.LogData("Client disconnected successfully.", "Server/SocketDataReciever.cs");

            // Completes the closing handshake and then releases the socket, whichever side started
            // the close.
            await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", System.Threading.CancellationToken.None);
            webSocket.Dispose();
        }

        private static async Task ProcessBinaryData(byte[] buffer, int count)
        {
            Console.WriteLine($"Processing {count} bytes of binary data.");
            LogService.LogData("Processing"+count.ToString()+" bytes of binary data.", "Server/SocketDataReciever.cs");
        }
    }
}
