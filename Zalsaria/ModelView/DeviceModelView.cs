/*
 * View-model that pairs one device's connection data with a fast-settings view-model. Each
 * constructor builds a DeviceDataModel for one kind of link and stores the IFastSettingsModelView
 * it is given. Both properties raise a change notification when assigned, so bindings follow when
 * either object is replaced.
 */
using Zalsaria.Model;
using System;
using System.Numerics;
using System.Windows;
using Transport;
using static Zalsaria.ModelView.ZalsariaModelView;

namespace Zalsaria.ModelView
{
    public class DeviceModelView : Notifier
    {
        private DeviceDataModel selectedDevicesData_;
        private IFastSettingsModelView FastSettings_;

        /// <summary>
        /// Serial-port form that also takes an object name and the three fault bits. The empty
        /// string fills the DeviceDataModel argument after the baud rate. IsCanConnect is assigned
        /// after construction rather than passed to the model.
        /// </summary>
        public DeviceModelView(string name, string objectName, uint id, int addrMb, string portName, int baudrate, 
            int serialNum, IFastSettingsModelView FSet, bool bitOverheating, bool bitFailure, bool bitWarning, int stopBit = 1, int parity = 0, bool _isCanConnect = false)
        {
            DeviceData = new DeviceDataModel(name, objectName, id, addrMb, portName, baudrate, "", serialNum, bitOverheating, bitFailure, bitWarning, stopBit, parity);
            FastSettings = FSet;
            DeviceData.IsCanConnect = _isCanConnect;
        }
        /// <summary>
        /// Serial-port form without object name or fault bits. Stop bit and parity default to 1 and
        /// 0, as in the first constructor.
        /// </summary>
        public DeviceModelView(string name, uint id, int addrMb, string portName, int baudrate, int serialNum, IFastSettingsModelView FSet, int stopBit = 1, int parity = 0)
        {
            DeviceData = new DeviceDataModel(name, id, addrMb, portName, baudrate, "", serialNum, stopBit, parity);
            FastSettings = FSet;
        }

        /// <summary>
        /// Form that takes a mac value and bleName in place of a port name and baud rate.
        /// </summary>
        public DeviceModelView(string name, uint id, int addrMb, int serialNum, Int64 mac, string bleName, IFastSettingsModelView FSet)
        {
            DeviceData = new DeviceDataModel(name, id, addrMb, serialNum, mac, bleName);
            FastSettings = FSet;
        }

        /// <summary>
        /// Replacing the whole DeviceDataModel raises DeviceData. Changes made inside the existing
        /// model are not announced here.
        /// </summary>
        public DeviceDataModel DeviceData
        {
            get => selectedDevicesData_;
            set
            {
                selectedDevicesData_ = value;
                NotifyPropertyChanged(nameof(DeviceData));
            }
        }

        public IFastSettingsModelView FastSettings
        {
            get => FastSettings_;
            set
            {
                FastSettings_ = value;
                NotifyPropertyChanged(nameof(FastSettings));
            }
        }
    }

}
