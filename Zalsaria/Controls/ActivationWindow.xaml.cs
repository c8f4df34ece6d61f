/*
 * Modal window that takes a numeric activation code and sends it to the device memory map through
 * the Modbus client. If the device accepts it, the window reads back the activation status, stores
 * it globally and closes with a true result. The button handlers and the Return and Escape keys
 * all lead into the two parameterless Ok_Click and Close_Click helpers. ShowDialogActivation
 * creates and owns the window, then turns its dialog result into a string.
 */
using Zalsaria;
using Modbus;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Zalsaria.Controls
{
    /// <summary>
    /// Interaction logic for ActivationWindow.xaml
    /// </summary>
    public partial class ActivationWindow : Window
    {
        public ActivationWindow()
        {
            InitializeComponent();
            Password.Focus();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close_Click();
        }

        private void Password_KeyDown(object sender, KeyEventArgs e)
        {
            // Any keystroke hides an earlier error message, so the message goes away as soon as
            // the user edits the code.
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
            ushort res = 0;

            // The code must fit a ushort, 0 to 65535. Text such as "70000" or "abc" fails the
            // parse, and the only effect is that the error is shown.
            if (ushort.TryParse(Password.Password, out res))
            {
                // In offline mode, or when no device window is active, the method returns without
                // any feedback and the window stays open.
                if (Global.isOfflineMode)
                {
                    return;
                }

                if (!Global.IsDeviceWindow)
                {
                    return;
                }

                if (Global.modbusClient.GetMemMap().SetActivation(res) == false)
                {
                    IsErr.Visibility = Visibility.Visible;
                    Global.UD = 0;
                }
                else
                {
                    System.Threading.Thread.Sleep(10);
                    // The offline and device-window checks are repeated after the pause, before
                    // the status is read back.
                    if (Global.isOfflineMode)
                    {
                        return;
                    }

                    if (!Global.IsDeviceWindow)
                    {
                        return;
                    }

                    byte? result = Global.modbusClient.GetMemMap().GetActivationStatus();
                    if (result.HasValue)
                    {
                        // When the status read returns no value, the stored status is left
                        // unchanged but the window still closes with true.
                        Global.ActivationStatus = result.Value;
                    }

                    DialogResult = true;
                    Close();
                }
            }
            else
            {
                IsErr.Visibility = Visibility.Visible;
            }
        }

        public static string ShowDialogActivation()
        {
            bool? result = false;

            ActivationWindow par = new ActivationWindow();
            par.Owner = Application.Current.MainWindow;
            result = par.ShowDialog();

            // If the window closes without DialogResult being set, the result is null, which is
            // treated as Cancel.
            if (result == null) result = false;

            if (result == false) return "Cancel";

            // Returns the code as the user typed it, not the activation status read from the
            // device.
            if (result == true) return par.Password.Password;

            return "";
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
        }
    }
}
