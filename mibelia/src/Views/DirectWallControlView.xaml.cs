/*
 * Code-behind that clears the log box on a button click and keeps text boxes wired to the change
 * handler scrolled to their end.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using mibelia.ViewModels;

namespace mibelia.Views
{
    public partial class DirectWallControlView : UserControl
    {
        public DirectWallControlView()
        {
            InitializeComponent();
        }

        private void buttonTextBoxLogClear_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                textBoxLog.Text = String.Empty;
            }
            catch (Exception) { }
            ;
        }

        /// <summary>
        /// The sender cast assumes this handler is attached only to TextBox controls.
        /// </summary>
        private void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ((TextBox)sender).ScrollToEnd();
        }
    }
}
