/*
 * Shows and changes the edition of this installation. The window reads every licence detail from
 * the entitlement service and repaints all text, colours and the feature list in RefreshUI.
 * RefreshUI runs at construction and again after every import or removal, so the view follows the
 * service's current state. Import lets the user pick a file, passes its path to the service and
 * reports the validation result, while removal asks for confirmation first. The window keeps no
 * licence state of its own.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using TimetableApp.Services.Licensing;

namespace TimetableApp.Views;

public partial class LicenseManagementWindow : Window
{
    private readonly IEntitlementService _entitlementService;

    public LicenseManagementWindow()
    {
        InitializeComponent();
        // Taken from the static Instance rather than constructed, so this window reads and changes
        // whatever entitlement state that instance holds.
        _entitlementService = EntitlementService.Instance;
        
        RefreshUI();
    }

    /// <summary>
    /// Reads all values first, then sets every visual property in both branches, so switching
    /// edition leaves no styling behind from the previous state.
    /// </summary>
    private void RefreshUI()
    {
        bool isPro = _entitlementService.IsPro;
        string customer = _entitlementService.LicensedCustomerName;
        string id = _entitlementService.LicenseId;
        string type = _entitlementService.LicenseType;
        DateTime? expiry = _entitlementService.ExpirationDate;
        LicenseVerificationStatus status = _entitlementService.Status;

        // Blank or whitespace values fall back to fixed placeholder text; for example, an id of
        // "A1" is shown as "License ID: A1".
        TxtCustomerName.Text = string.IsNullOrWhiteSpace(customer) ? "Freeware Community Edition" : customer;
        TxtLicenseId.Text = string.IsNullOrWhiteSpace(id) ? "No License Key Installed" : $"License ID: {id}";

        if (isPro)
        {
            // A Pro licence with an expiry shows its type and the date in yyyy-MM-dd form; without
            // an expiry it is shown as perpetual, whatever its type.
            TxtValidityDetails.Text = expiry.HasValue 
                ? $"Type: {type} • Expires: {expiry.Value:yyyy-MM-dd}"
                : $"Type: Perpetual License • Maintenance: Active";

            TxtEditionBadge.Text = "★ PRO EDITION";
            TxtEditionBadge.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D97706"));
            BadgeEdition.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEF3C7"));
            BadgeEdition.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FDE68A"));

            BorderStatusBox.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ECFDF5"));
            BorderStatusBox.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A7F3D0"));
            TxtStatusIcon.Text = "✓";
            TxtStatusIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#065F46"));
            TxtStatusMessage.Text = _entitlementService.StatusMessage;
            TxtStatusMessage.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#065F46"));
            
            // Removal is offered only while Pro is active; the free layout collapses this button.
            BtnRemoveLicense.Visibility = Visibility.Visible;
            SetProFeatureStyles(true);
        }
        else
        {
            TxtValidityDetails.Text = "Type: Commercial Freeware • Permitted for Educational Deployment";

            TxtEditionBadge.Text = "FREE EDITION";
            TxtEditionBadge.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));
            BadgeEdition.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F1F5F9"));
            BadgeEdition.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CBD5E1"));

            BorderStatusBox.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F8FAFC"));
            BorderStatusBox.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E2E8F0"));
            TxtStatusIcon.Text = "ℹ";
            TxtStatusIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0284C7"));
            TxtStatusMessage.Text = _entitlementService.StatusMessage;
            TxtStatusMessage.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
            
            BtnRemoveLicense.Visibility = Visibility.Collapsed;
            SetProFeatureStyles(false);
        }
    }

    /// <summary>
    /// Applies one brush and one prefix to all four feature lines, so they always appear all
    /// unlocked or all locked, and locked lines carry a "[Pro]" marker.
    /// </summary>
    private void SetProFeatureStyles(bool isProUnlocked)
    {
        var unlockedBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0284C7"));
        var lockedBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));

        var brush = isProUnlocked ? unlockedBrush : lockedBrush;
        var prefix = isProUnlocked ? "✓ " : "★ [Pro] ";

        EntPdfExport.Text = $"{prefix}High-Resolution Master PDF Posters";
        EntPdfExport.Foreground = brush;

        EntOptimization.Text = $"{prefix}Advanced Split-Shift Optimization";
        EntOptimization.Foreground = brush;

        EntSubstitution.Text = $"{prefix}Automated Teacher Substitution";
        EntSubstitution.Foreground = brush;

        EntHistory.Text = $"{prefix}Timetable Version Snapshots in SQLite";
        EntHistory.Foreground = brush;
    }

    private async void BtnImportLicense_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog openFileDialog = new OpenFileDialog
        {
            Title = "Select TimetableApp License File",
            Filter = "Timetable License (*.lic;*.json)|*.lic;*.json|All Files (*.*)|*.*"
        };

        // ShowDialog returns a nullable bool, so both a cancel (false) and no result (null) skip
        // the import.
        if (openFileDialog.ShowDialog() == true)
        {
            var result = await _entitlementService.ImportLicenseFromFileAsync(openFileDialog.FileName);
            
            // On success the customer name is read back from the service after the import, so the
            // message names the newly activated licensee.
            if (result.IsValid)
            {
                MessageBox.Show(
                    $"Congratulations! Pro Edition successfully activated for:\n\n{_entitlementService.LicensedCustomerName}\n\nAll commercial features have been unlocked.",
                    "License Activated",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(
                    $"License verification failed: {result.Message}\n\nStatus: {result.Status}",
                    "License Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            // Refreshes whatever the result, so the window shows the service's state after the
            // attempt.
            RefreshUI();
        }
    }

    private async void BtnRemoveLicense_Click(object sender, RoutedEventArgs e)
    {
        var res = MessageBox.Show(
            "Are you sure you want to remove the current Pro license and revert this installation to the Free Commercial Edition?",
            "Remove License",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (res == MessageBoxResult.Yes)
        {
            // Awaited before the message and the refresh so that RefreshUI reads the state after
            // removal; a No answer leaves everything unchanged.
            await _entitlementService.RemoveLicenseAsync();
            MessageBox.Show("License removed. Application is now running as Free Commercial Edition.", "License Removed", MessageBoxButton.OK, MessageBoxImage.Information);
            RefreshUI();
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }
}
