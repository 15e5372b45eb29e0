/*
 * Answers a plain HTTP request from the local listener. A POST with a body is read as text, split
 * into a crypto value and a request type, and handled by a dialog on the UI thread, whose result
 * is written back as JSON. A POST without a body gets 400, and any other method gets a short HTML
 * page saying the server runs. Each POST also shows a connection popup and logs the body.
 */
using Avalonia.Threading;
using Esigner.Library;
using Esigner.Model;
using Esigner.Services.Library;
using Esigner.Services.Notification;
using System;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Esigner.Services.Server
{
    public class HttpDataReceiver
    {
        public static async Task HandleHttpRequst(HttpListenerContext httpListenerContext)
        {
            string cryptoValue = "";
            string requestType="";
            ExecutionResult processedData= null;
            // 200 is set up front so that the JSON reply goes out with it. The branches below
            // change it only for a missing body or a failure.
            httpListenerContext.Response.StatusCode = 200;



            var incomingRequest = httpListenerContext.Request;

           
            try
            {
                if (incomingRequest.HttpMethod == "POST")
                {
                    try
                    {
                        Dispatcher.UIThread.Post(() =>
                        {
                            NotificationService.ShowNotificationPopup("Client Connected successfully");
                        });
                        LogService.LogData("Client Connected successfully for data transaction.", "Server/HttpDataReceiver.cs");
                        if (incomingRequest.HasEntityBody)
                        {
                            System.IO.Stream body = incomingRequest.InputStream;
                            System.Text.Encoding encoding = incomingRequest.ContentEncoding;
                            System.IO.StreamReader reader = new System.IO.StreamReader(body, encoding);
                            if (incomingRequest.ContentType != null)
                            {
                                Console.WriteLine("Client data content type {0}", incomingRequest.ContentType);
                                LogService.LogData("Client data content type:"+ incomingRequest.ContentType, "Server/HttpDataReceiver.cs");
                            }
                            Console.WriteLine("Client data content length {0}", incomingRequest.ContentLength64);
                            LogService.LogData("Client data content length {0}:" + incomingRequest.ContentLength64, "Server/HttpDataReceiver.cs");
                            Console.WriteLine("Start of data:");
                            LogService.LogData("Start of data:", "Server/HttpDataReceiver.cs");
                            // The whole body is read at once and logged in full before it is
                            // parsed.
                            string receivedData = reader.ReadToEnd();
                            LogService.LogData("data:" + receivedData, "Server/HttpDataReceiver.cs");
                            (cryptoValue, requestType) = DataReceiverHelper.ExtractCryptoValueAndRequestType(receivedData);

                            await Dispatcher.UIThread.InvokeAsync(async () =>
                            {
                                // A request type that is not a whole number makes Convert.ToInt32
                                // throw, which reaches the catch below and is answered 500.
                                processedData = await DataReceiverHelper.ShowMainWindowAndHandleDialog(cryptoValue,Convert.ToInt32(requestType));

                               var jsonString = JsonSerializer.Serialize(processedData);

                                byte[] buffer = Encoding.UTF8.GetBytes(jsonString);

                                // Write the JSON response to the output stream
                                await httpListenerContext.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
                                // Closing the output stream ends the response. The reader and the
                                // request body are closed only after the write succeeds.
                                httpListenerContext.Response.OutputStream.Close();
                                Console.WriteLine("End of data:");
                                reader.Close();
                                body.Close();
                          
                            });
                        }
                        else
                        {
                            // A POST with no body is answered 400 with no content.
                            httpListenerContext.Response.StatusCode = 400;
                            httpListenerContext.Response.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        LogService.LogException(ex, "Server/HttpDataReceiver.cs");
                        // Any failure while handling the POST is logged and answered 500 with an
                        // empty body.
                        httpListenerContext.Response.StatusCode = 500;
                        httpListenerContext.Response.Close();
                    }
                }
                else
                {
                    // Sending a simple "Hello" response for GET requests
                    string responseString = "<html><body>Hello, Server is running!</body></html>";
                    // Any method other than POST, including OPTIONS, gets this page with status
                    // 200.
                    byte[] buffer = System.Text.Encoding.UTF8.GetBytes(responseString);
                    httpListenerContext.Response.ContentLength64 = buffer.Length;
                    httpListenerContext.Response.ContentType = "text/html";
                    httpListenerContext.Response.StatusCode = 200;
                    await httpListenerContext.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
                    httpListenerContext.Response.OutputStream.Close();
                }
            }
            catch (Exception ex)
            {
                // Errors outside the POST handling, such as a failed write of the HTML page, reach
                // only the console.
                Console.WriteLine(ex.Message);
            }
        }


    }
}
