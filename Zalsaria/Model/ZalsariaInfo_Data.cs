/*
 * Holds bindable device information: version strings, an update flag, two dates and a serial
 * number. The dates start at Ticks 0, which the string getters show as empty. The string setters
 * parse "yyyy-MM-dd HH:mm" in the invariant culture, while the getters show day, month and year.
 * mVersionPo and VersionPo share one field. The Set* methods assign through SetProperty under the
 * string property's name.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Windows.Ink;
using static System.Net.Mime.MediaTypeNames;

namespace Zalsaria.Model
{
    public class ZalsariaInfo_Data : Notifier
    {
        private string versionPoRev_ = "";
        private string mversionPoNew_ = "0.0.0.0";

        /// <summary>
        /// Ticks 0 marks a date as not set for the string getters.
        /// </summary>
        private DateTime dTProductionDevice_ = new DateTime(0);//дата производства ПУ
        private DateTime dTProductionPO_ = new DateTime(0);//дата производства ПО
        private string mversionPo_ = "0.0.0.0";

        public string mVersionPo
        {
            get { return this.mversionPo_; }

            set
            {
                SetProperty(ref mversionPo_, value);
                // Also raised because VersionPo reads the same field.
                NotifyPropertyChanged("VersionPo");
            }
        }

        public string VersionPoRev
        {
            get { return this.versionPoRev_; }

            set
            {
                SetProperty(ref versionPoRev_, value);
                NotifyPropertyChanged("VersionPoRev");
            }
        }

        public string mVersionPoNew
        {
            get { return this.mversionPoNew_; }

            set
            {
                SetProperty(ref mversionPoNew_, value);
                NotifyPropertyChanged("VersionPoNew");
            }
        }
        private bool mupdateVersionPo_ = false;
        public bool mUpdateVersionPO
        {
            get { return this.mupdateVersionPo_; }

            set
            {
                SetProperty(ref mupdateVersionPo_, value);
                NotifyPropertyChanged("UpdateVersionPO");
                NotifyPropertyChanged("TestBoolVar");
            }
        }

        public DateTime DTProductionDevice_DT
        {
            get => dTProductionDevice_;
            set => SetProperty(ref dTProductionDevice_, value);
        }

        public string DTProductionDevice
        {
            get
            {
                return dTProductionDevice_.Ticks == 0 ? "" : dTProductionDevice_.ToString("dd.MM.yyyy");
            }
            set
            {
                // If parsing fails, TryParseExact still writes DateTime.MinValue (Ticks 0) into
                // the field, so the getter then returns empty, and no notification is raised.
                // Notification happens only when parsing succeeds.
                bool res = DateTime.TryParseExact(value, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out dTProductionDevice_);
                if (res)
                {
                    NotifyPropertyChanged("DTProductionDevice");
                }
            }
        }
        /// <summary>
        /// Uses the string property's name, so views bound to DTProductionDevice refresh.
        /// </summary>
        public void SetDTProductionDevice(DateTime dt)
        {
            SetProperty(ref dTProductionDevice_, dt, "DTProductionDevice");
        }

        public void SetVersionPo(string po)
        {
            SetProperty(ref mversionPo_, po, "VersionPo");
        }

        public string DTProductionPO
        {
            get
            {
                // This format has spaces around the dots, unlike the device date.
                return dTProductionPO_.Ticks == 0 ? "" : dTProductionPO_.ToString("dd . MM . yyyy");
            }
            set
            {
                bool res = DateTime.TryParseExact(value, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out dTProductionPO_);
                if (res)
                {
                    NotifyPropertyChanged("DTProductionPO");
                }
            }
        }

        public void SetDTProductionPO(DateTime dt)
        {
            SetProperty(ref dTProductionPO_, dt, "DTProductionPO");
        }


        public string OrderFormula { get => "Кактус"; set { } }

        private string _serialNumber;
        public string SerialNumber
        {
            get => _serialNumber;
            set => SetProperty(ref _serialNumber, value);
        }

        /// <summary>
        /// Shares mversionPo_ with mVersionPo, assigning without comparison and notifying each
        /// time.
        /// </summary>
        public string VersionPo { get => this.mversionPo_;
            set
            {
                this.mversionPo_ = value;
                NotifyPropertyChanged("VersionPo");
                                
            }
        }
    }

}
