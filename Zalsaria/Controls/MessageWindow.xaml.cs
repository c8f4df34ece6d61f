/*
 * A message dialog with a header and text, plus a disconnect variant. In the plain form, OK gives
 * DialogResult true, and the close button or Escape gives false. ShowDialogMessage reports false
 * or null as "Cancel" and OK as an empty string. In the disconnect form, the OK button is
 * relabeled as abort and a repeat-connect button appears. ShowDialogMessageDisconnect returns true
 * only for abort, after which it clears Global.IsDeviceWindow and stops exchange on the selected
 * device.
 */
using System.Windows;
using System.Windows.Input;
using Modbus;
using ModbusClient = Modbus.ModbusClient;

namespace Zalsaria.Controls
{
    /// <summary>
    /// Логика взаимодействия для MessageWindow.xaml
    /// </summary>
    public partial class MessageWindow : Window
    {
        public MessageWindow(string message, string Header = "Предупреждение", bool IsDisconnect = false)
        {
            InitializeComponent();

            // Only the disconnect variant shows the repeat button and renames OK, so both static
            // methods share one layout.
            if (IsDisconnect)
            {
                RepeatConnect.Visibility = Visibility.Visible;
                BT_Ok.Content = "Прервать";
            }
            TB_Message.Text = message;
            HeaderWindow.Text = Header;   
        }

    

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close_Click();
        }
        private void clickKeyDown(object sender, KeyEventArgs e)
        {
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
            DialogResult = true;
            Close();
        }
        public static string ShowDialogMessage(string message, string header = "Предупреждение")
        {
            bool? result = false;
            MessageWindow aw = new MessageWindow(message, header);
            aw.Owner = System.Windows.Application.Current.MainWindow;

            result = aw.ShowDialog();
            if (result == null) result = false;
            if (result == false) return "Cancel";  
            return "";
        }

        public static bool ShowDialogMessageDisconnect(string message, string header = "Предупреждение")
        {
            Global.IsDisconnectDialogVisible = true;
            bool? result = false;
            MessageWindow aw = new MessageWindow(message, header, true);
            aw.Owner = System.Windows.Application.Current.MainWindow;

            result = aw.ShowDialog();
            // The visibility flag is cleared before each return, on the cancel paths and on the
            // abort path alike.
            if (result == null) { Global.IsDisconnectDialogVisible = false; return false; }
            if (result == false) { Global.IsDisconnectDialogVisible = false; return false; }

            Global.IsDisconnectDialogVisible = false;
            Global.IsDeviceWindow = false;
            Global.modbusClient.GetMemMap(ModbusClient.DeviceId.Selected).modbusTransport.IsExchange = false;
            Global.modbusClient.GetMemMap(ModbusClient.DeviceId.Selected).modbusTransport.IsExchange = false;
            return true;
        }

        /// <summary>
        /// Repeat reuses the cancel path, so the caller sees false, exactly as for Escape or the
        /// close button.
        /// </summary>
        private void RepeeatConnect_Click(object sender, RoutedEventArgs e)
        {
            Close_Click();
        }
    }
}
