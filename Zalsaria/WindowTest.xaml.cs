/*
 * A test window that, each time it becomes visible, opens COM6 at 115200 baud and hands that
 * transport to the shared Modbus client under the ID_VEPRJ memory map. Its view model exposes one
 * bindable integer.
 */
using Modbus.ModbusClient;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.IO.Ports;
using Transport;
using Zalsaria.Dialogs;

namespace Zalsaria
{
    /// <summary>
    /// Логика взаимодействия для WindowTest.xaml
    /// </summary>
    public partial class WindowTest : Window
    {
        WindowTestVM testVM;
        ITransport trasport;
        public WindowTest()
        {
            InitializeComponent();
            testVM = (WindowTestVM)DataContext;
            this.IsVisibleChanged += (s, e) =>
            {
                if ((bool)e.NewValue == true)
                {
                    trasport = ModbusClient.GetTrasport("COM6", baudrate : 115200, parity : 0);
                    bool stat = false;
                    // Tries Connect up to 20 times and stops at the first success; if every
                    // attempt fails, the transport is still handed over.
                    for (int i = 0; i < 20 && !stat; i++)
                        stat = trasport.Connect();
                    ModbusClient modbusClient = Global.modbusClient;
                    modbusClient.SelectMemMap(DeviceId.ID_VEPRJ);

                    modbusClient.SetHandlePort(1, ref trasport);
                }
            };
        }

        private void DownloadSound_Click(object sender, RoutedEventArgs e)
        {
            var dotCnt = FindResource("DotContextMenu") as ContextMenu;
            if (dotCnt != null)
            {
                // Anchoring the menu to the clicked button makes it open next to that button.
                dotCnt.PlacementTarget = sender as Button;
                dotCnt.IsOpen = true;
            }
        }

        private void DotPosition0_Click(object sender, RoutedEventArgs e)
        {
            Console.WriteLine(sender);

        }
    }

    public class WindowTestVM : Zalsaria.Model.Notifier
    {
        private int _signPosTemp;

        public int SignPosTemp
        {
            get { return _signPosTemp; }
            set { SetProperty(ref _signPosTemp, value); }
        }

    }



}
