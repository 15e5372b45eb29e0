/*
 * Holds the state for the main window: the certificate grid, the certificate the user picked with
 * its display text, and flags bound to panel, button and loader visibility. The constructor fills
 * the grid from the store, and RefreshCommand fills it again. A row's selection writes into the
 * Selected properties and then calls OnItemSelected to show the top panel and enable the button.
 * Each property raises a change notice only when its value changes.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using Esigner.Library;

namespace Esigner.ViewModels;

public class MainWindowViewModel : ReactiveObject
{
    /// <summary>
    /// LoadCertificates clears and refills this same instance, so a grid bound to it sees the
    /// changes.
    /// </summary>
    public ObservableCollection<CertificateDetailsModel> Certificates { get; set; }

    private bool _isButtonEnabled;
    public bool IsButtonEnabled
    {
        get => _isButtonEnabled;
        set => this.RaiseAndSetIfChanged(ref _isButtonEnabled, value);
    }

    private System.Security.Cryptography.X509Certificates.X509Certificate2 _selectedCertificate;
    public System.Security.Cryptography.X509Certificates.X509Certificate2 SelectedCertificate
    {
        get => _selectedCertificate;
        set => this.RaiseAndSetIfChanged(ref _selectedCertificate, value);
    }
    private bool _isTopPanelVisible;
    public bool IsTopPanelVisible
    {
        get => _isTopPanelVisible;
        set => this.RaiseAndSetIfChanged(ref _isTopPanelVisible, value);
    }

    private bool _isSignButtonVisible;
    public bool IsSignButtonVisible
    {
        get => _isSignButtonVisible;
        set => this.RaiseAndSetIfChanged(ref _isSignButtonVisible, value);
    }

    private bool _isRegisterButtonVisible;
    public bool IsRegisterButtonVisible
    {
        get => _isRegisterButtonVisible;
        set => this.RaiseAndSetIfChanged(ref _isRegisterButtonVisible, value);
    }

    private bool _isloaderVisible;
    public bool IsloaderVisible
    {
        get => _isloaderVisible;
        set => this.RaiseAndSetIfChanged(ref _isloaderVisible, value);
    }

    private string _selectedCommonName;
    public string SelectedCommonName
    {
        get => _selectedCommonName;
        set => this.RaiseAndSetIfChanged(ref _selectedCommonName, value);
    }

    private string _selectedIssuerName;
    public string SelectedIssuerName
    {
        get => _selectedIssuerName;
        set => this.RaiseAndSetIfChanged(ref _selectedIssuerName, value);
    }

    private string _selectedSerialNo;
    public string SelectedSerialNo
    {
        get => _selectedSerialNo;
        set => this.RaiseAndSetIfChanged(ref _selectedSerialNo, value);
    }

    private string _selectedExpiryDate;
    public string SelectedExpiryDate
    {
        get => _selectedExpiryDate;
        set => this.RaiseAndSetIfChanged(ref _selectedExpiryDate, value);
    }

    public RelayCommand RefreshCommand { get; }

    public MainWindowViewModel()
    {
        Certificates = new ObservableCollection<CertificateDetailsModel>();
        // The grid is filled before the flags and RefreshCommand are set, and a store error here
        // propagates out of the constructor.
        LoadCertificates();
        IsButtonEnabled = false;
        IsTopPanelVisible = false;
        IsSignButtonVisible = false;

        RefreshCommand = new RelayCommand(OnRefreshGrid);
    }

    public void LoadCertificates()
    {
        try
        {
            // Rows from an earlier load are dropped first, so a refresh replaces rows rather than
            // adding to them.
            Certificates.Clear();
            
            var storeCertificates = CertificateHelper.GetCertificates(false);
            
            // Row numbers restart at 1 on each load, numbering the rows 1, 2, 3 in store order.
            int slNo = 1; 

            foreach (var cert in storeCertificates)
            {
                // Each row takes the subject's simple name (false selects subject, not issuer) and
                // gets a reference back to this view model, so its Select command can update the
                // selection.
                Certificates.Add(new CertificateDetailsModel
                {
                    SlNo = slNo++,
                    CommonName = cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName,
                        false),
                    IssuerName = cert.Issuer,
                    SerialNo = cert.SerialNumber,
                    ExpiryDate = cert.NotAfter.ToShortDateString(),
                    MainViewModel = this
                });
            }
        }
        catch (Exception)
        {
            throw;
        }
    }

    private void OnRefreshGrid()
    {
        LoadCertificates();
    }

    /// <summary>
    /// A row calls this after it sets the Selected properties. It shows the panel and enables the
    /// button, and leaves the other flags as they are.
    /// </summary>
    public void OnItemSelected()
    {
        IsTopPanelVisible=true;
        IsButtonEnabled = true;
    }
}
