/*
 * Code-behind for a user control with a log text box: _appendLogText adds text after null checks,
 * the clear button resets it, and every text change scrolls to the last line.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace mibelia.Views
{
    /// <summary>
    /// Interaction logic for CommandView.xaml
    /// </summary>
    public partial class CommandView : UserControl
    {
        public CommandView()
        {
            InitializeComponent();
        }

        // forward the textbox content to the textbox here
        private void _appendLogText(string text)
        {
            if (textBoxLog == null)
                return;
            if (textBoxLog.Text == null)
                return;

            try
            {
                textBoxLog.Text += text;
            }
            catch { }
        }

        private void buttonTextBoxLogClear_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Errors while clearing are discarded rather than raised from the click handler.
                textBoxLog.Text = String.Empty;
            }
            catch { }
        }
        private void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var tb = (System.Windows.Controls.TextBox)sender;
            // Runs after each append or clear, so the newest text stays in view.
            tb.ScrollToEnd();
        }
    }
}
