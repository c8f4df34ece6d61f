/*
 * Moves a calibration file between the device and disk through the broadcast memory map. One
 * button saves what GetFileCalib reads into a new file, the other streams a chosen file to
 * SetFileCalib, and each shows a message when the call reports failure.
 */
using Zalsaria.Views;
using Microsoft.Win32;
using Modbus;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Zalsaria.Views
{
    /// <summary>
    /// Логика взаимодействия для Calib_View.xaml
    /// </summary>
    public partial class Calib_View : UserControl
    {
        public Calib_View()
        {
            InitializeComponent();
        }

        private void GetButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.FileName = "calib";
            dlg.Filter = "calib file (calib)|calib";
            if (dlg.ShowDialog() == true)
            {
                // FileMode.Create truncates any existing file of the same name, so a failed
                // download followed by the delete below leaves no file at all.
                FileStream fileStream = new FileStream(dlg.FileName, FileMode.Create, FileAccess.Write);
                bool result = Global.modbusClient.GetMemMap(MemoryMapNetwork.broadcastID).GetFileCalib(ref fileStream);
                fileStream.Close();
                // The stream is closed first because File.Delete cannot remove a file this process
                // still holds open; deleting drops the partial output.
                if (result == false)
                {
                    File.Delete(dlg.FileName);
                    MessageBox.Show("Получение файла калибровки не удалось");
                }
            }
        }

        private void SetButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "calib file (calib)|calib";
            if (dlg.ShowDialog() == true)
            {
                FileStream fileStream = new FileStream(dlg.FileName, FileMode.Open, FileAccess.Read);
                bool result = Global.modbusClient.GetMemMap(MemoryMapNetwork.broadcastID).SetFileCalib(fileStream);
                fileStream.Close();
                if (result == false)
                {
                    MessageBox.Show("Отправка файла калибровки не удалась");
                }
            }
        }
    }
}
