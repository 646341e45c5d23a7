using System;
using System.Windows;

namespace VivaLauncher
{
    /// <summary>
    /// Shows the message of an exception to the user.
    /// </summary>
    public partial class ErrorWindow : Window
    {
        public ErrorWindow(Exception exception)
        {
            InitializeComponent();
            MessageTextBox.Text = exception.Message;
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
