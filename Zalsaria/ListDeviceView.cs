using Zalsaria.Model;
using System.Collections.ObjectModel;

namespace Zalsaria
{
    /// <summary>
    /// Keeps an observable list of found devices and a separate counter, and both raise change
    /// notifications for binding. The add methods and Clear keep the counter in step with the list.
    /// </summary>
    public class ListDeviceView : Notifier
    {
        private uint countDev_;
        private ObservableCollection<DeviceDataModel> devicesData_;
        ushort IdDevice;

        //количество найденных устройств
        public uint CountDev
        {
            get { return countDev_; }
            set 
            { 
                countDev_ = value;
                NotifyPropertyChanged("CountDev");
            }
        }
        //список найденных устройств
        public ObservableCollection<DeviceDataModel> DevicesData
        {
            get { return devicesData_; }
            set {
                // Assigning a new collection here does not touch CountDev, so the counter and the
                // list agree only through the add methods and Clear.
                devicesData_ = value;
                NotifyPropertyChanged("DevicesData");
            }
        }
        public ListDeviceView()
        {
            devicesData_ = new ObservableCollection<DeviceDataModel>();
        }
        //добавить устройство в список найденных устройств модбаса
        public void addDevicesData(string name, int addrMb, string portName, int baudrate, int serialNum, string imageName = "", int stopBit = 1, int parity = 0)
        {
            // Incrementing through the property raises CountDev's notification before the item
            // appears in DevicesData.
            CountDev++;
            var deviceData = new DeviceDataModel(name, IdDevice, addrMb, portName, baudrate, imageName, serialNum, stopBit, parity);
            DevicesData.Add(deviceData);
        }

        //добавить устройство в список найденных устройств блютуза
        public void addDevicesData(string name, int addrMb, int serialNum, int mac, string bleName)
        {
            CountDev++;
            // The int MAC widens to the model's long field.
            var deviceData = new DeviceDataModel(name, IdDevice, addrMb, serialNum, mac, bleName);
            DevicesData.Add(deviceData);
        }
        public void Clear()
        {
            DevicesData.Clear();
            CountDev = 0;
        }
    }
}
