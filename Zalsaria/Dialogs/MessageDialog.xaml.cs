/*
 * Page that shows a warning message with a header and blocks its caller in a nested dispatcher
 * loop until one of its buttons ends the loop. GetResult reports true for the device-selection
 * button and false for the repeat button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Zalsaria.Dialogs
{
    /// <summary>
    /// Interaction logic for MessageDialog.xaml
    /// </summary>
    public partial class MessageDialog : Page
    {
        public string Text { get; private set; }

        private DispatcherFrame frame = new DispatcherFrame();

        public MessageDialog(string message, bool isBtRepeat = false, string headerText = "Предупреждение")
        {
            InitializeComponent();
            if (isBtRepeat)
            {
                BT_Repeat.Visibility = Visibility.Visible;
            }
            else
            {
                // The button is hidden rather than collapsed, so it keeps its layout space when it
                // is not offered.
                BT_Repeat.Visibility = Visibility.Hidden;
            }

            Text = message;
            TextMes.Text = Text;
            HeaderText.Text = headerText;
        }

        private void SelectDevice_Click(object sender, RoutedEventArgs e)
        {
            res = true;
            frame.Continue = false;
        }

        public bool GetResult()
        {
            // Returns only after a button handler clears frame.Continue.
            Dispatcher.PushFrame(frame);

            return res;
        }

        private bool res = false;

        private void BT_Repeat_Click(object sender, RoutedEventArgs e)
        {
            res = false;
            frame.Continue = false;
        }
    }
}
