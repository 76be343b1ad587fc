using MahApps.Metro.Controls;
using System.Windows;

namespace IotPackage.Dialogs
{
    /// <summary>
    /// Asks for the user name and password of the package server.
    /// </summary>
    public partial class UserLoginDialog : MetroWindow
    {
        public UserLoginDialog()
        {
            InitializeComponent();
            Loaded += (s, e) => txtUsername.Focus();
        }

        public string Username => txtUsername.Text;
        public string Password => txtPassword.Password;

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
