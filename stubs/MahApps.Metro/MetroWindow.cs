// Stand-in for the MahApps.Metro UI package: only what this program's XAML and code use. The
// windows are plain WPF windows, the text box hints are kept but not drawn, and messages are
// shown with MessageBox.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }

    public static class TextBoxHelper
    {
        public static readonly DependencyProperty WatermarkProperty =
            DependencyProperty.RegisterAttached("Watermark", typeof(string), typeof(TextBoxHelper), new PropertyMetadata(null));

        public static readonly DependencyProperty ClearTextButtonProperty =
            DependencyProperty.RegisterAttached("ClearTextButton", typeof(bool), typeof(TextBoxHelper), new PropertyMetadata(false));

        public static string? GetWatermark(DependencyObject element) => (string?)element.GetValue(WatermarkProperty);
        public static void SetWatermark(DependencyObject element, string? value) => element.SetValue(WatermarkProperty, value);
        public static bool GetClearTextButton(DependencyObject element) => (bool)element.GetValue(ClearTextButtonProperty);
        public static void SetClearTextButton(DependencyObject element, bool value) => element.SetValue(ClearTextButtonProperty, value);
    }
}

namespace MahApps.Metro.Controls.Dialogs
{
    public static class MetroWindowMessages
    {
        public static Task ShowMessageAsync(this MetroWindow window, string title, string message)
        {
            MessageBox.Show(window, message, title);
            return Task.CompletedTask;
        }
    }
}
