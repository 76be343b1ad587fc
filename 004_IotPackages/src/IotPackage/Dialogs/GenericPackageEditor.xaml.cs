/*
 * Collects a title, version, description and file for one package type and category, then hands
 * them to LocalPackageManager, which uploads the file and then resynchronizes. The manager is
 * taken from the service provider at construction, so it must be registered there. Success closes
 * the dialog with true, and a failure leaves it open with a message so the user can retry.
 */
using IotPackage.Services;
using IotPackagesCommon.Models;
using MahApps.Metro.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System;
using System.Windows;

namespace IotPackage.Dialogs
{
    /// <summary>
    /// Uploads one file as a new version of an application or files package; closes with true
    /// once the server took it.
    /// </summary>
    public partial class GenericPackageEditor : MetroWindow
    {
        private readonly LocalPackageManager localManager;
        private readonly PackageType packageType;
        private readonly long categoryId;

        public GenericPackageEditor(IServiceProvider services, PackageType packageType, long categoryId)
        {
            InitializeComponent();
            localManager = services.GetRequiredService<LocalPackageManager>();
            this.packageType = packageType;
            this.categoryId = categoryId;
            Title = $"New {packageType} Package";
        }

        private void BrowseFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog();
            if (dlg.ShowDialog(this) == true)
                txtFile.Text = dlg.FileName;
        }

        private async void Upload_Click(object sender, RoutedEventArgs e)
        {
            // Only title and version are checked here; an empty or missing file path makes the
            // upload return false instead.
            if (string.IsNullOrWhiteSpace(txtTitle.Text) || string.IsNullOrWhiteSpace(txtVersion.Text))
            {
                txtStatus.Text = "Title and version are required.";
                return;
            }

            // The button stays disabled while the upload and the synchronization after it run, so
            // a second click can't start another upload.
            btnUpload.IsEnabled = false;
            txtStatus.Text = string.Empty;
            bool success = await localManager.UploadPackageVersionAsync(txtFile.Text, new ApiUploadInfo
            {
                Title = txtTitle.Text.Trim(),
                Version = txtVersion.Text.Trim(),
                Description = txtDescription.Text,
                CategoryId = categoryId,
                PackageType = packageType
            });
            btnUpload.IsEnabled = true;

            if (success)
                DialogResult = true;
            else
                txtStatus.Text = "Upload failed. Check the file, your sign-in and the logs.";
        }
    }
}
