/*
 * Shows a modal password prompt that sends a numeric access code to the selected device's memory
 * map and, if the device accepts it, reads back the granted access level and applies it through
 * Global.ApplyAccessLevel. The buttons and the Return and Escape keys all go to the same two
 * parameterless handlers, so DialogResult is set before the window closes. ShowDialogAuthorization
 * wraps the dialog and turns its result into a string for the caller.
 */
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Modbus;
using ModbusClient = Modbus.ModbusClient;

namespace Zalsaria.Controls
{
    /// <summary>
    /// Логика взаимодействия для AuthorizationWindow.xaml
    /// </summary>
    public partial class AuthorizationWindow : Window
    {
        public AuthorizationWindow()
        {
            InitializeComponent();
            Password.Focus();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {  
            Close_Click();
        }
        private void Password_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {    
            IsErr.Visibility = Visibility.Hidden;

            if (e.Key == Key.Return)
            {
                Ok_Click();
            }

            if (e.Key == Key.Escape)
            {
                Close_Click();
            }

        }
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Ok_Click();      
        }
        private void Close_Click()
        {
            DialogResult = false;
            Close();
        }
        private void Ok_Click()
        {
            // The code must parse as an unsigned 16-bit number, 0 to 65535. Text such as "abc" or
            // "70000" only shows the error and leaves the dialog open.
            ushort num = 0;
            if (ushort.TryParse(Password.Password, out num))
            {
                // In offline mode, or without a device window, the method returns silently and the
                // dialog stays open with no error shown.
                if (Global.isOfflineMode) return;
                if (!Global.IsDeviceWindow) return;
                 
                if (!Global.modbusClient.GetMemMap(ModbusClient.DeviceId.Selected).SetAccess(num))
                {
                    IsErr.Visibility = Visibility.Visible;
                    return;
                }

                Thread.Sleep(10);

                if (Global.isOfflineMode) return;
                if (!Global.IsDeviceWindow) return;

                var accr = Global.modbusClient.GetMemMap(ModbusClient.DeviceId.Selected).GetAccess();
                // A null read-back skips applying a level, but the dialog still closes as
                // accepted.
                if (accr!=null)
                {
                    Global.ApplyAccessLevel(accr.Value);
                }

                DialogResult = true;
                Close();
            }
            else
            {
                IsErr.Visibility = Visibility.Visible;
            }
        }
        public static string ShowDialogAuthorization()
        {
            bool? result = false;
            AuthorizationWindow aw = new AuthorizationWindow();
            aw.Owner = System.Windows.Application.Current.MainWindow;

            result = aw.ShowDialog();
            if (result == null) result = false;
            if (result == false) return "Cancel";
            // Accepted text has already passed the ushort parse, so it can never equal "Cancel".
            if (result == true) return aw.Password.Password;
            return "";
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {

        }
    }
}
