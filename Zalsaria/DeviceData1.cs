using Zalsaria.Model;

namespace Zalsaria
{ 
    public class DeviceData1: Notifier
    {
        public DeviceData1(string name, uint id, int addrMb, string portName, int baudrate,string imagename, int serialNum, int stopBit = 1, int parity = 0)
        {
            Name = name;
            Id = id;

            AddrMb1 = addrMb.ToString();

            PortName = portName;
            Baudrate = baudrate;
            ImageName = imagename;
            SerialNum = serialNum;
            Parity = parity;
            StopBit = stopBit;
        }
        public DeviceData1()
        {
        }
        /// <summary>
        /// id прибора
        /// </summary>
        public uint Id { get; set; }
        public string ImageName {get; set;}
        /// <summary>
        /// текст отображаемый в списке 
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// адрес по протоколу модбас
        /// </summary>
        public string AddrMb1 { get; set; }
        /// <summary>
        /// имя порта прибора
        /// </summary>
        public string PortName { get; set; }
        /// <summary>
        /// скорость обмена
        /// </summary>
        public int Baudrate { get; set; }
        /// <summary>
        /// серийный номер прибора
        /// </summary>
        public int SerialNum { get; set; }
        /// <summary>
        /// четность обмена
        /// </summary>
        public int Parity { get; set; }
        /// <summary>
        /// стоп биты
        /// </summary>
        public int StopBit { get; set; }                
    }
}
