/*
 * A modal retry-or-abort dialog. Return maps to Repeat and Escape to Abort, and DialogResult true
 * means abort. ShowDialogDisconnect holds Global.IsDisconnectDialogVisible up while the dialog is
 * open. On abort, it clears Global.IsDeviceWindow and stops the exchange on the selected device's
 * transport.
 */
using System.Windows;
using System.Windows.Input;
using Modbus;
using ModbusClient = Modbus.ModbusClient;

namespace Zalsaria.Controls
{
    /// <summary>
    /// Логика взаимодействия для DisconnectWindow.xaml
    /// </summary>
    public partial class DisconnectWindow : Window
    {
        public DisconnectWindow()
        {
            InitializeComponent(); 
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Repeat_Click(sender, e);
            }
            if (e.Key == Key.Escape)
            {
                Abort_Click(sender, e);
            }
        }        
        private void Repeat_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        private void Abort_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
        public static bool ShowDialogDisconnect()
        {
            Global.IsDisconnectDialogVisible = true;
            try
            {
                DisconnectWindow aw = new DisconnectWindow();
                aw.Owner = System.Windows.Application.Current.MainWindow;
                bool isAbort = aw.ShowDialog() ?? false;
                if (isAbort)
                {
                    Global.IsDeviceWindow = false;
                    Global.modbusClient.GetMemMap(ModbusClient.DeviceId.Selected).modbusTransport.IsExchange = false;
                }
                return isAbort;
            }
            finally
            {
                // The finally clears the flag even if creating or showing the dialog throws.
                Global.IsDisconnectDialogVisible = false;
            }
        }
    }
}
