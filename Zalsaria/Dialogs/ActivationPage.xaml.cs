/*
 * Shows a password prompt and blocks the caller until a password is accepted or the prompt is
 * cancelled. GetResult runs a nested dispatcher frame, and the Ok, Enter, Escape and Close
 * handlers end that frame. Numeric input is checked against the shared Modbus memory map, and the
 * prompt repeats until it passes or the user cancels.
 */
using Modbus;
using ModbusClient = Modbus.ModbusClient;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Zalsaria.Dialogs
{
    /// <summary>
    /// Логика взаимодействия для ActivationPage.xaml
    /// </summary>
    public partial class ActivationPage : Page
    {
        /// <summary>
        /// Shared by GetResult and the handlers: setting Continue to false ends the nested loop
        /// pushed in GetResult.
        /// </summary>
        DispatcherFrame frame = new DispatcherFrame();
        /// <summary>
        /// Tells GetResult how the last nested loop ended: true for Ok or Enter, false for Close or
        /// Escape.
        /// </summary>
        bool isOk = false;
        public ActivationPage()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            isOk = false;
            frame.Continue = false;
        }

        /// <summary>
        /// Any key hides the error hint, so an earlier failure stops showing as soon as the user
        /// types again.
        /// </summary>
        private void Password_KeyDown(object sender, KeyEventArgs e)
        {
            //скрыть подсказки
            IsErr.Visibility = Visibility.Hidden;
            if (e.Key == Key.Return)
            {
                isOk = true;
                frame.Continue = false; // stops the frame
            }
            if (e.Key == Key.Escape)
            {
                isOk = false;
                frame.Continue = false; // stops the frame
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            isOk = true;
            frame.Continue = false; // stops the frame
        }
        /// <summary>
        /// Returns the accepted password, or "Cancel" when the user closes or escapes. A password
        /// that passes is always numeric, so it can never equal "Cancel".
        /// </summary>
        public string GetResult()
        {
            IsErr.Visibility = Visibility.Hidden;
            bool flag = false;
            string userpassword = "";
            while (flag == false)
            {
                Password.Focus();
                // этот код остановится здесь, пока frame.Continue не станет false
                Dispatcher.PushFrame(frame);
                // PushFrame returns with Continue false, so it is set back to true here; otherwise
                // the next PushFrame would return at once and the loop would spin.
                frame.Continue = true; // reuse the frame!

                userpassword = Password.Password;
                // Cancelling leaves at once, without checking or clearing the entered text.
                if(!isOk) return "Cancel";

                ushort res=0;
                // Text that does not parse as a ushort (for example "abc" or "70000") skips the
                // check, shows no error and just repeats the prompt.
                if (ushort.TryParse(userpassword, out res))
                {
                    //проверку проходят только уставки. 
                    if (!Global.modbusClient.GetMemMap(unchecked((ModbusClient.DeviceId)(-1))).SetAccess(res))
                    {
                        // A rejected code keeps flag false, so the loop pushes the frame again
                        // with the error hint visible.
                        IsErr.Visibility = Visibility.Visible;
                        //не верно
                    }
                    else
                    {
                        flag = true;
                    }
                }
                // The field is cleared after every attempt, including the one that passes; the
                // accepted text is already held in userpassword.
                Password.Password = "";
            }
            // Cancel always returns earlier, so isOk is true whenever this line is reached.
            if (isOk == true) return userpassword;
            else return "Cancel";
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
        }
    }
}
