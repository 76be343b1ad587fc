using System.Windows.Controls;

namespace IotPackage.Controls
{
    /// <summary>
    /// Status line at the bottom of the Packages window.
    /// </summary>
    public partial class StatusControl : UserControl
    {
        public StatusControl()
        {
            InitializeComponent();
        }

        public void ShowStatus(string text)
        {
            txtStatus.Text = text;
            txtStatus.ToolTip = text;
        }
    }
}
