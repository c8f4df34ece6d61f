/*
 * Window whose close button hides it instead of closing it, so the same instance can be shown
 * again.
 */
using System.Windows;

namespace Zalsaria.Dialogs
{
    public partial class JournalMessageModalDialog : Window
    {
        public JournalMessageModalDialog()
        {
            InitializeComponent();
        }

        private void Close_Btn(object sender, RoutedEventArgs e)
        {
            this.Hide();
        }
    }
}
