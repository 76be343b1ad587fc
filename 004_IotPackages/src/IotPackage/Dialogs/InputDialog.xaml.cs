/*
 * Shows a prompt with one text box, which gets focus once loaded; Value can preset the text before
 * ShowDialog and read it afterwards, and OK closes with true.
 */
using MahApps.Metro.Controls;
using System.Windows;

namespace IotPackage.Dialogs
{
    /// <summary>
    /// Asks for one line of text.
    /// </summary>
    public partial class InputDialog : MetroWindow
    {
        public InputDialog(string prompt)
        {
            InitializeComponent();
            txtPrompt.Text = prompt;
            Loaded += (s, e) => txtValue.Focus();
        }

        public string? Value
        {
            get => txtValue.Text;
            set => txtValue.Text = value;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
