/*
 * One row of the certificate list, holding display text and a Select command. Selecting a row
 * looks the certificate up again in the store by serial number. It then sets that certificate and
 * the row's text on the main view model the row points back to, and calls OnItemSelected there.
 * MainViewModel must be set before the command runs, as the list loader does.
 */
using CommunityToolkit.Mvvm.Input;
using Esigner.Library;
using ReactiveUI;
using System.Linq;

namespace Esigner.ViewModels
{
    public class CertificateDetailsModel: ReactiveObject
    {
        public int SlNo { get; set; }
        public string CommonName { get; set; }
        public string IssuerName { get; set; }
        public string SerialNo { get; set; }
        public string ExpiryDate { get; set; }

        /// <summary>
        /// The command takes the row to select as its parameter, and that row may differ from this
        /// instance.
        /// </summary>
        public RelayCommand<CertificateDetailsModel> SelectCommand { get; }
        public MainWindowViewModel MainViewModel { get; set; }

        private bool _isSelectButtonsEnabled = true;
        public bool IsSelectButtonsEnabled
        {
            get => _isSelectButtonsEnabled;
            set => this.RaiseAndSetIfChanged(ref _isSelectButtonsEnabled, value);
        }
        public CertificateDetailsModel()
        {
            SelectCommand = new RelayCommand<CertificateDetailsModel>(OnSelect);
        }
        private void OnSelect(CertificateDetailsModel selectedItem)
        {
            try
            {
                if (selectedItem == null)
                {
                    System.Console.WriteLine("Selected item is null. Selection aborted.");
                    LogService.LogData("Selected item is null. Selection aborted.","CertificateDetailsModel.cs");
                    return;
                }

                if (MainViewModel == null)
                {
                    System.Console.WriteLine("MainViewModel is null. Selection aborted.");
                    LogService.LogData("MainViewModel is null. Selection aborted.", "CertificateDetailsModel.cs");

                    return;
                }

                // The store is read again with the same default filter the grid used, so a
                // certificate that has left the store since loading finds no match.
                var allCertificates = CertificateHelper.GetCertificates();

                if (allCertificates == null)
                {
                    System.Console.WriteLine("Certificate collection is null or empty.");
                    LogService.LogData("Certificate collection is null or empty.", "CertificateDetailsModel.cs");
                    return;
                }
                // Serial numbers are compared as text, ignoring case, and the first match wins.
                MainViewModel.SelectedCertificate = allCertificates
                                    .OfType<System.Security.Cryptography.X509Certificates.X509Certificate2>()
                                    .FirstOrDefault(cert => cert.SerialNumber.Equals(selectedItem.SerialNo, System.StringComparison.OrdinalIgnoreCase));
                
                // When nothing matches, SelectedCertificate stays null, but the text fields are
                // still set and OnItemSelected still runs.
                if (MainViewModel.SelectedCertificate == null)
                {
                    System.Console.WriteLine("Matching certificate not found.");
                    LogService.LogData("Matching certificate not found.", "CertificateDetailsModel.cs");
                }

                MainViewModel.SelectedCommonName = selectedItem.CommonName;
                MainViewModel.SelectedIssuerName = selectedItem.IssuerName;
                MainViewModel.SelectedSerialNo = selectedItem.SerialNo;
                MainViewModel.SelectedExpiryDate = selectedItem.ExpiryDate;

                MainViewModel.OnItemSelected();
                
            }
            catch(System.Exception ex)
            {
                System.Console.WriteLine("An error occurred during selection: " + ex.Message);
                LogService.LogException(ex, "CertificateDetailsModel.cs/OnSelect");
                // Errors are logged and rethrown to the command's caller.
                throw;
            }
        }
        /// <summary>
        /// Turns off this row's select button through the bound IsSelectButtonsEnabled.
        /// </summary>
        public void DisableSelectButtons()
        {
            IsSelectButtonsEnabled = false;
        }
    }
}
