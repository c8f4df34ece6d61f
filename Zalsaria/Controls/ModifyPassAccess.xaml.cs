/*
 * Modal window for changing the access password. The old password is sent to the device to gain
 * access, and the access level read back is applied globally. Only after that is the new password
 * written. The keys and buttons lead into the parameterless Ok_Click and Close_Click helpers, and
 * ShowDialogAuthorization wraps the modal call.
 */
using Zalsaria;
using Modbus;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Zalsaria.Controls
{
    /// <summary>
    /// Interaction logic for ModifyPassAccess.xaml
    /// </summary>
    public partial class ModifyPassAccess : Window
    {
        public ModifyPassAccess()
        {
            InitializeComponent();
            OldPassword.Focus();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close_Click();
        }

        private void Password_KeyDown(object sender, KeyEventArgs e)
        {
            // Any keystroke collapses the error message, so it stops taking up layout space while
            // the user types.
            IsErr.Visibility = Visibility.Collapsed;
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

            // Both passwords must parse as ushort values from 0 to 65535. A non-numeric old
            // password only shows the error.
            if (ushort.TryParse(OldPassword.Password, out res))
            {
                if (Global.modbusClient.GetMemMap().SetAccess(res) == false)
                {
                    IsErr.Visibility = Visibility.Visible;
                    // A rejected old password drops the applied access level to 0.
                    Global.ApplyAccessLevel(0);
                }
                else
                {
                    System.Threading.Thread.Sleep(10);
                    byte? result = Global.modbusClient.GetMemMap().GetAccess();
                    if (result.HasValue)
                    {
                        Global.ApplyAccessLevel(result.Value);

                        // The window closes with true only if the access level was read back and
                        // the new password both parsed and was accepted. In any other case it
                        // stays open and shows no error.
                        if (ushort.TryParse(NewPassword.Password, out res) && Global.modbusClient.GetMemMap().SetNewPassAccess(res))
                        {
                            DialogResult = true;
                            Close();
                        }
                    }
                }
            }
            else
            {
                IsErr.Visibility = Visibility.Visible;
            }
        }

        public static string ShowDialogAuthorization()
        {
            bool? result = false;

            ModifyPassAccess par = new ModifyPassAccess();
            par.Owner = Application.Current.MainWindow;
            result = par.ShowDialog();

            if (result == null) result = false;

            if (result == false) return "Cancel";

            // Returns the old password, not the new one.
            if (result == true) return par.OldPassword.Password;

            return "";
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
        }
    }
}
