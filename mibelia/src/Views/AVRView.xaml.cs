/*
 * Code-behind for a user control that shows a log: text goes into textBoxLog, each text change
 * scrolls it to the end so the newest lines stay visible, and a button empties it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace mibelia.Views
{
    /// <summary>
    /// Interaction logic for AVRView.xaml
    /// </summary>
    public partial class AVRView : UserControl
    {
        public AVRView()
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

            // Any exception from the append is swallowed, so a log call never throws back to its
            // caller.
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
                textBoxLog.Text = String.Empty;
            }
            catch { }
        }

        private void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The sender must be a TextBox, or the cast throws.
            var tb = (System.Windows.Controls.TextBox)sender;
            tb.ScrollToEnd();
        }

    }
}
