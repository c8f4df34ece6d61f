/*
 * Page that asks for a password and keeps asking until the device accepts it as an access
 * password. While it waits, its caller is blocked in a nested dispatcher loop. The click and key
 * handlers record in isOk whether the user confirmed, then end the loop by clearing
 * frame.Continue. GetResult then checks the password.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Zalsaria.Dialogs
{
    /// <summary>
    /// Interaction logic for AuthorizationPage.xaml
    /// </summary>
    public partial class AuthorizationPage : Page
    {
        /// <summary>
        /// The same frame is reused for every attempt, which is why GetResult sets Continue back to
        /// true after each pass.
        /// </summary>
        private DispatcherFrame frame = new DispatcherFrame();

        private bool isOk = false;

        public AuthorizationPage()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            isOk = false;
            frame.Continue = false;
        }

        private void Password_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            IsErr.Visibility = Visibility.Hidden;
            if (e.Key == Key.Return)
            {
                isOk = true;
                frame.Continue = false;
            }
            if (e.Key == Key.Escape)
            {
                isOk = false;
                frame.Continue = false;
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            isOk = true;
            frame.Continue = false;
        }

        public string GetResult()
        {
            IsErr.Visibility = Visibility.Hidden;
            bool accLvl = false;
            string result = "";
            // Each pass waits for input and returns "Cancel" if the user backed out; otherwise it
            // tries the password. A non-numeric entry is cleared without a message and the page
            // asks again, while a rejected entry shows the error.
            while (accLvl == false)
            {
                Password.Focus();
                Dispatcher.PushFrame(frame);
                frame.Continue = true;
                result = Password.Password;
                if (isOk == false) return "Cancel";
                ushort passw = 0;
                if (ushort.TryParse(result, out passw))
                {
                    if (Global.modbusClient.GetMemMap().SetAccess(passw) == false)
                    {
                        IsErr.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        accLvl = true;
                    }
                }
                // The box is cleared on every pass, but result already holds the text that was
                // entered.
                Password.Password = "";
            }

            if (isOk) return result;
            return "Cancel";
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e) { }
    }
}
