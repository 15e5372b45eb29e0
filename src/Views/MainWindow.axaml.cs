/*
 * Shows a certificate picker and runs one operation with the chosen certificate, selected by the
 * request type: a registration export for 1, and for 2 to 5 a decryption or a data, XML or PDF
 * signing. The constructor sets which action button is visible and subscribes to the static
 * LoaderService progress events, removing them when the window closes. Each click handler disables
 * selection, runs the work on a background thread inside LoaderService.StartTaskAsync, stores the
 * outcome in processedData, sets Result and closes the window. After the window closes, the caller
 * reads the outcome through GetResultAsync.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using Esigner.Decorator;
using Esigner.Library;
using Esigner.Model;
using Esigner.Services;
using Esigner.Services.EncryptDecrypt.PDFSign;
using Esigner.Services.Loader;
using Esigner.ViewModels;
using System;
using System.Text.Json;
using System.Threading.Tasks;


namespace Esigner.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Checked only when the window has loaded: 0 hides the window and any other value leaves
        /// it visible.
        /// </summary>
        private int _status;
        /// <summary>
        /// Picks the branch in the click handlers: 1 shows the register button, and every other
        /// value shows the sign button.
        /// </summary>
        private int _requestType;
        private MainWindowViewModel _mainWindowViewModel;
        /// <summary>
        /// Kept as passed in, but request types 4 and 5 overwrite it with the text after their
        /// separator.
        /// </summary>
        private string _encryptedDataBase64;
        /// <summary>
        /// Null until a click handler or cancel sets it; GetResultAsync substitutes an empty
        /// ExecutionResult for null.
        /// </summary>
        private ExecutionResult processedData;
        /// <summary>
        /// Copied again from the view model inside the background task on each run.
        /// </summary>
        public System.Security.Cryptography.X509Certificates.X509Certificate2 selectedCertificate;
        /// <summary>
        /// Null until a task finishes, so a cancelled or closed window leaves it null.
        /// </summary>
        public bool? Result { get; private set; }
        private readonly WindowHelper _windowHelper;

        /// <summary>
        /// Delegates with status 0 and request type 0, so a window built this way hides itself once
        /// loaded and shows the sign button.
        /// </summary>
        public MainWindow() : this(0, "", 0)
        {
        }

        public MainWindow(int status = 0, string encryptedDataBase64 = "", int requestType=0)
        {
            InitializeComponent();

            _status = status;
            _requestType = requestType;
            _mainWindowViewModel = new MainWindowViewModel();
            if (requestType == 1)
            {
                _mainWindowViewModel.IsRegisterButtonVisible = true;
                _mainWindowViewModel.IsSignButtonVisible = false;
            }
            else
            {
                _mainWindowViewModel.IsRegisterButtonVisible = false;
                _mainWindowViewModel.IsSignButtonVisible = true;
                if(requestType==2)
                {
                    // This lookup runs after InitializeComponent so the named control exists; if
                    // it is not found, the button keeps its XAML label.
                    var signButton = this.FindControl<Button>("SignButton");
                    if(signButton!=null)
                    {
                        signButton.Content = "Login";
                    }
                }
            }

            _encryptedDataBase64 = encryptedDataBase64;
            DataContext = _mainWindowViewModel;
            // These are static events, so progress raised by LoaderService drives this window's
            // bar and percentage text until the window closes.
            LoaderService.ProgressUpdated += OnProgressUpdated;
            LoaderService.Completed += OnTaskCompleted;
            // Unsubscribes the same two handlers, since the static events would otherwise keep
            // updating this closed window's controls.
            Closed += (sender, e) => { LoaderService.ProgressUpdated -= OnProgressUpdated; LoaderService.Completed -= OnTaskCompleted; };

            // Hiding waits for Loaded rather than running in the constructor.
            Loaded += MainWindow_Loaded;


        }
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The hidden window stays alive and subscribed to the loader events.
                if(_status==0)
                {
                    HideMainWindow();
                }
            }
            catch (Exception ex)
            {

            }
        }
        private void HideMainWindow()
        {
            this.Hide();
        }

        private async void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // When nothing has run yet, a fresh result is created so that GetResultAsync still
            // returns the "Cancelled" message.
            if (processedData == null)
            {
                processedData = new ExecutionResult();
                processedData.Message = "Cancelled";
                LogService.LogData("Process Cancelled", "MainWindow.axam.cs");
            }
            else
            {
                // Only the message is overwritten, so other fields from the finished operation are
                // kept, and Result stays null.
                await Task.Run(() => { processedData.Message = "Cancelled"; });
            }
                

            // Always close the window on the UI thread
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Close();
            });

        }

        //Register Button in First Time Register Code
        private async void OnRegisterClick(object sender, RoutedEventArgs e)
        {
            // Selection is locked before any work starts, so the certificate read on the
            // background thread cannot change mid-run.
            foreach (var certificate in _mainWindowViewModel.Certificates)
            {
                certificate.DisableSelectButtons(); // Disable 'Select' buttons
            }

            // The finally block only hides the loader; buttons stay disabled because the window
            // closes on success.
            _mainWindowViewModel.IsButtonEnabled = false;
            _mainWindowViewModel.IsloaderVisible = true;

            try
            {
                TaskProgressBar.Value = 0;
                UpdatePercentageText(0);
                await LoaderService.StartTaskAsync(async (progress) =>
                {
                    await Task.Run(() =>
                    {
                        // The view model property is read here on the thread-pool thread, not on
                        // the UI thread.
                        selectedCertificate = _mainWindowViewModel.SelectedCertificate;
                        if (selectedCertificate != null)
                        {
                            DateTime startTime = DateTime.Now;

                            processedData = EncryptDecryptRegisterService.ExportToPEM(selectedCertificate);
                            // A false result returns from the background lambda only, so the outer
                            // code still reports 100 and closes the window.
                            if (!TaskProgressHelper.ValidateAndReportProgress(processedData.Message, progress))
                            {
                                UpdatePercentageText(10);
                                return;
                            }
                            // Receives the start time taken before the export, with bounds 1 and
                            // 100.
                            TaskProgressHelper.ReportProgressToCompletion(startTime, progress, 1, 100);

                        }
                        else
                        {
                            Console.WriteLine("No certificate selected for Refistration.");
                        }
                    });
                    // Runs after every path of the background work, including a missing
                    // certificate or an early return.
                    progress.Report(100); // Ensure progress reaches 100%
                    UpdatePercentageText(100);

                });
                // Set whenever StartTaskAsync finishes without throwing, even with no certificate
                // or a failed check, so callers must inspect the message in processedData.
                Result = true;
                this.Close();
            }
            finally
            {

                // Runs on exceptions too; the exception then leaves this async void handler.
                _mainWindowViewModel.IsloaderVisible = false;
            }
        }
        //Sign button in MainWindow Code
        private async void OnStartTaskForSignClick(object sender, RoutedEventArgs e)
        {
            foreach (var certificate in _mainWindowViewModel.Certificates)
            {
                certificate.DisableSelectButtons(); // Disable 'Select' buttons
            }

            _mainWindowViewModel.IsButtonEnabled = false;
            _mainWindowViewModel.IsloaderVisible = true;

            try
            {
                TaskProgressBar.Value = 0;
                UpdatePercentageText(0);
                await LoaderService.StartTaskAsync(async (progress) =>
                {
                    await Task.Run(() =>
                    {
                        // Bounds 0 and 10 are reported before the certificate is read, then 11 and
                        // 15 once one is found.
                        TaskProgressHelper.ReportProgressToCompletion(DateTime.Now, progress, 0, 10);
                        selectedCertificate = _mainWindowViewModel.SelectedCertificate;
                        if (selectedCertificate!=null)
                        {
                            TaskProgressHelper.ReportProgressToCompletion(DateTime.Now, progress, 11, 15);
                            // Values 2 to 5 each call a different service; any other value leaves
                            // processedData as it was before this run.
                            if (_requestType==2)
                            {
                                LogService.LogData("Requesttype:" + _requestType.ToString(), "MainWindow.axaml.cs");
                                processedData = EncryptDecryptLoginService.Decrypt(_encryptedDataBase64, selectedCertificate);
                            }
                            else if (_requestType == 3)
                            {
                                processedData = EncryptDecryptDatasignService.SignFileWithCertificate(_encryptedDataBase64, selectedCertificate);
                            }
                            else if (_requestType==4)
                            {
                                LogService.LogData("Requesttype:" + _requestType.ToString(), "MainWindow.axaml.cs");
                                string signType = "";
                                // The payload is "signType|xml". Splitting at the first '|'
                                // only keeps any later pipes inside the document. With no '|',
                                // signType stays empty and the whole string is signed.
                                string[] parts = _encryptedDataBase64.Split('|', 2);
                                if (parts.Length == 2)
                                {
                                    signType = parts[0];  // Signature algorithm prefix
                                    _encryptedDataBase64 = parts[1];
                                }
                                // The XML signer is passed the progress reporter directly, along
                                // with the prefix taken from the payload.
                                processedData = Esigner.Services.EncryptDecrypt.XMLSign.SignXML.GetSignedXMLDocument(_encryptedDataBase64, selectedCertificate, signType,progress);
                            }
                            else if (_requestType == 5)
                            {
                                LogService.LogData("Requesttype:" + _requestType.ToString(), "MainWindow.axaml.cs");

                                PDFSignCodinateModel pdfSignCodinate = null;
                                // The payload is "json/data", split at the first '/' only, so
                                // later slashes stay in the data: "{…}/Ab/c" gives "{…}" and
                                // "Ab/c". With no '/', pdfSignCodinate stays null and the whole
                                // string is signed.
                                string[] parts = _encryptedDataBase64.Split('/', 2);
                                
                                if (parts.Length == 2)
                                {
                                    // Deserialize JSON part into PDFSignCodinateModel
                                    pdfSignCodinate = JsonSerializer.Deserialize<PDFSignCodinateModel>(parts[0]);

                                    // Update _encryptedDataBase64 to the remaining part
                                    _encryptedDataBase64 = parts[1];
                                }

                                processedData = SignPDF.SignPdfMemoryStream(_encryptedDataBase64, selectedCertificate, pdfSignCodinate, progress);

                            }
                            // Uses the same check as registration: a failing message ends the
                            // background work at this point, with no progress above 15 reported
                            // from this lambda.
                            if (!TaskProgressHelper.ValidateAndReportProgress(processedData.Message, progress))
                            {
                                UpdatePercentageText(10);
                                return;
                            }
                            // Bounds 41 and 100 are passed after the operation returns.
                            TaskProgressHelper.ReportProgressToCompletion(DateTime.Now, progress, 41, 100);


                        }
                        else
                        {
                            Console.WriteLine("No certificate selected for decryption.");
                            
                        }
                    });
                    progress.Report(100); // Ensure progress reaches 100%
                    UpdatePercentageText(100);

                });
                Result = true;
                this.Close();
            }
            finally
            {

                _mainWindowViewModel.IsloaderVisible = false;
            }
        }
        // Update loader UI
        private void OnProgressUpdated(int progressValue)
        {
            TaskProgressBar.Value = progressValue;
            UpdatePercentageText(progressValue);
        }
        /// <summary>
        /// Sets only the text, not the bar's value.
        /// </summary>
        private void OnTaskCompleted()
        {
            UpdatePercentageText(100);
        }

        /// <summary>
        /// The update is posted and not awaited, so this can be called from the background lambdas;
        /// the text may change after the caller has moved on.
        /// </summary>
        private void UpdatePercentageText(int progressValue)
        {
            // Ensure UI updates happen on the main thread
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Update PercentageTextBlock value
                PercentageTextBlock.Text = $"{progressValue}%";
            });
        }

        /// <summary>
        /// Wraps the current state in a completed task; call it after the window has closed to see
        /// the final result or the "Cancelled" message.
        /// </summary>
        public async Task<ExecutionResult> GetResultAsync(Window parentWindow)
        {
            return await System.Threading.Tasks.Task.FromResult(processedData ?? new ExecutionResult());  // Return result asynchronously
        }
    }
}
