/*
 * Wraps the given firmware definition in a UiFirmwareModel that the window binds to. The user
 * picks a partition layout and an image file for each row, and OK asks the model to write the
 * compressed package. A false result from the save keeps the dialog open with a warning, and an
 * exception also keeps it open and shows its message.
 */
using IotPackages.Models;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;

namespace IotPackage.Dialogs
{
    /// <summary>
    /// Edits a firmware definition: title, version, description, the five images and their
    /// layout. Save writes the package zip and closes with true.
    /// </summary>
    public partial class CreateFirmwarePackage : MetroWindow
    {
        private readonly UiFirmwareModel model;

        public CreateFirmwarePackage(FirmwareDefinition definition)
        {
            InitializeComponent();
            model = new UiFirmwareModel(definition);
            DataContext = model;
            // Fills the combo with every value of the layout enum, and each pick is passed to the
            // model through Layout_SelectionChanged.
            comboLayout.ItemsSource = Enum.GetValues<UiFirmwareModel.PartitionLayouts>();
            // Closing removes the staging folder; the saved zip stays.
            Closed += (s, e) => model.Dispose();
        }

        private void Layout_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The pattern check skips a cleared selection, whose SelectedItem is null.
            if (comboLayout.SelectedItem is UiFirmwareModel.PartitionLayouts layout)
                model.AssignPartitionLayout(layout);
        }

        private void BrowseFile_Click(object sender, RoutedEventArgs e)
        {
            // Each browse button sits in a row bound to one UiFirmwareFile, so the row's
            // DataContext says which image gets the chosen path; any other sender is ignored.
            if ((sender as FrameworkElement)?.DataContext is not UiFirmwareFile file) return;
            var dlg = new OpenFileDialog { Filter = "Binary images (*.bin)|*.bin|All files (*.*)|*.*" };
            if (dlg.ShowDialog(this) == true)
                file.Filename = dlg.FileName;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (model.SaveCompressed())
                {
                    // Setting DialogResult closes the window and makes ShowDialog return true.
                    DialogResult = true;
                    return;
                }
                MessageBox.Show(this, "Title and version are required.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to save the firmware package: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
