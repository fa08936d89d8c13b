/*
 * Shows a growing log in a text box: callers append text, a clear button empties it, and each text
 * change scrolls the box to its end so the newest text stays visible.
 */
using System.Windows;
using System.Windows.Controls;

namespace LogControl
{
    /// <summary>
    /// LogControl.xaml の相互作用ロジック
    /// </summary>
    public partial class CLogControl : UserControl
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public CLogControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// ログを追加する
        /// </summary>
        public void _appendLogText(string text)
        {
            // Appending is silently skipped when the text box or its text is null.
            if ( null == textBoxLog )
            {
                return;
            }

            if (null == textBoxLog.Text)
            {
                return;
            }

            try
            {
                // Any exception from appending is discarded, so callers never see a failure.
                textBoxLog.Text += text;
            }
            catch
            {
            }
        }

        /// <summary>
        /// クリアボタンが押された
        /// </summary>
        private void buttonTextBoxLogClear_Click(object sender, RoutedEventArgs e)
        {
            if (null == textBoxLog.Text)
            {
                return;
            }

            // This assignment also raises TextChanged, which scrolls the box.
            textBoxLog.Text = string.Empty;
        }

        /// <summary>
        /// ログが更新された
        /// </summary>
        private void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The cast throws if the handler is wired to anything other than a TextBox.
            TextBox textBox = (TextBox)sender;
            textBox.ScrollToEnd();
        }
    }
}
