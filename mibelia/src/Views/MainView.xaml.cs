/*
 * Code-behind for a WPF user control holding a log text box: text can be appended to it, a button
 * empties it, and each text change scrolls the changed box to its end so the newest text stays
 * visible.
 */
using System.Windows;
using System.Windows.Controls;

namespace mibelia.Views
{
    /// <summary>
    /// MainView.xaml の相互作用ロジック
    /// </summary>
    public partial class MainView : UserControl
    {
        public MainView()
        {
            InitializeComponent();
        }

        private void _appendLogText(string text)
        {
            // Appending is skipped while the box or its text is null, and any exception from the
            // append is swallowed.
            if (textBoxLog == null) return;

            if (textBoxLog.Text == null) return;

            try
            {
                textBoxLog.Text += text;
            }
            catch
            {
            }
        }

        private void buttonTextBoxLogClear_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                textBoxLog.Text = string.Empty;
            }
            catch
            {
            }
        }

        private void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The cast assumes this handler is attached only to TextBox controls.
            var textBox = (TextBox)sender;

            textBox.ScrollToEnd();
        }
    }
}
