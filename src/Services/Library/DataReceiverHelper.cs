/*
 * Splits an incoming request at its last '~' into a payload and a request-type text, in a string
 * form and a byte form, and shows a modal dialog that handles a payload and returns its result.
 * Both split methods log what they find and never throw: a missing separator or any exception
 * gives empty values. The dialog method turns the main window into a 1x1 borderless owner, shows
 * the dialog over it, awaits the result and hides the owner again.
 */
using Esigner.Library;
using Esigner.Model;
using Esigner.Views;

namespace Esigner.Services.Library
{
    public static class DataReceiverHelper
    {
        /// <summary>
        /// LastIndexOf keeps any '~' inside the payload, so "ab~cd~2" gives ("ab~cd", "2") and
        /// "ab~" gives ("ab", ""). A null input throws inside the try and ends as an empty pair.
        /// </summary>
        public static (string CryptoValue, string RequestType) ExtractCryptoValueAndRequestType(string receivedData)
        {
            try
            {
                // Find the index of the separator ("~")
                var separatorIndex = receivedData.LastIndexOf('~');
                LogService.LogData("SeparatorIndex:" + separatorIndex, "DataReceiverHelper.cs");
                if (separatorIndex >= 0)
                {
                    var message = receivedData.Substring(0, separatorIndex);  // Everything before "~"
                    var number = receivedData.Substring(separatorIndex + 1);  // Everything after "~"
                    Console.WriteLine("Received message: " + message);
                    LogService.LogData("Received message and RequestType:" + $"{message},{number}", "DataReceiverHelper.cs");
                    return (message, number);
                }
                else
                {
                    Console.WriteLine("No ~ found in the string.");
                    LogService.LogData("No ~ found in the string", "DataReceiverHelper.cs");
                    return (string.Empty, string.Empty);
                }
            }
            catch (Exception ex)
            {
                LogService.LogException(ex, "DataReceiverHelper/ExtractCryptoValueAndRequestType.cs");
                return (string.Empty, string.Empty);
            }
        }

        /// <summary>
        /// Works like the string overload on the UTF-8 text, then re-encodes the payload as UTF-8,
        /// so input bytes that are not valid UTF-8 come back as replacement-character bytes rather
        /// than the original bytes.
        /// </summary>
        public static (byte[] CryptoValue, string RequestType) ExtractCryptoValueAndRequestType(byte[] byteData)
        {
            try
            {
                // Decode the byte array into a string using UTF-8
                var receivedData = System.Text.Encoding.UTF8.GetString(byteData);

                // Find the index of the separator ("~")
                var separatorIndex = receivedData.LastIndexOf('~');

                if (separatorIndex >= 0)
                {
                    // Extract "CryptoValue" (part before "~") and convert to byte[]
                    var cryptoValueString = receivedData.Substring(0, separatorIndex);

                    // Extract "RequestType" (part after "~")
                    var requestType = receivedData.Substring(separatorIndex + 1);

                    // Log the received message
                    Console.WriteLine("Received message: " + cryptoValueString);
                    LogService.LogData("Encrypted data received with ~.", "DataReceiverHelper/ExtractCryptoValueAndRequestType.cs");

                    // Convert cryptoValueString to byte[] using UTF-8 encoding
                    var cryptoValueBytes = System.Text.Encoding.UTF8.GetBytes(cryptoValueString);

                    // Return as a tuple of byte[] and string
                    return (cryptoValueBytes, requestType);
                }
                else
                {
                    // No "~" found, return empty values
                    Console.WriteLine("No ~ found in the string.");
                    LogService.LogData("No ~ found in the string.", "DataReceiverHelper/ExtractCryptoValueAndRequestType.cs");
                    return (Array.Empty<byte>(), string.Empty);
                }
            }
            catch (Exception ex)
            {
                LogService.LogException(ex, "DataReceiverHelper/ExtractCryptoValueAndRequestType.cs");
                return (Array.Empty<byte>(), string.Empty);
            }
        }

        /// <summary>
        /// Returns null when App.MainWindow is null; otherwise it waits until the dialog has closed
        /// and its result has been read.
        /// </summary>
        public static async Task<ExecutionResult?> ShowMainWindowAndHandleDialog(string cryptoValue, int requestType)
        {
            if (App.MainWindow != null)
            {
                // A hidden main window is shown as a 1x1, undecorated, centred window so that it
                // can own the modal dialog while staying almost invisible.
                if (!App.MainWindow.IsVisible)
                {
                    App.MainWindow.Width = 1;
                    App.MainWindow.Height = 1;
                    App.MainWindow.WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen;
                    App.MainWindow.SystemDecorations = Avalonia.Controls.SystemDecorations.None;
                    App.MainWindow.ExtendClientAreaToDecorationsHint = true;
                    App.MainWindow.Show();
                    App.MainWindow.ShowInTaskbar = false;
                }

                var dialogWindow = new MainWindow(1, cryptoValue, requestType)
                {
                    ShowInTaskbar = false,
                    CanResize = false,
                    SystemDecorations = Avalonia.Controls.SystemDecorations.None
                };

                // ShowDialog completes when the dialog closes. The result is read after that, and
                // the main window is then hidden whether or not it was visible before the call.
                await dialogWindow.ShowDialog(App.MainWindow);
                var result = await dialogWindow.GetResultAsync(App.MainWindow);
                App.MainWindow.Hide();
                return result;
            }
            return default;
        }
    }


}
