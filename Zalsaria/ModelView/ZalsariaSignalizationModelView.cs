/*
 * Polls the device once per second for its settings, the times alarms and warnings were set and
 * reset, and the current alarm and warning outputs, and exposes them as bindable properties. The
 * polling loop hands the transport a stop callback tied to the cancellation token and clears it
 * when the loop ends. A time equal to DateTime(0) from the device is taken as empty and the
 * previously shown time is kept. The sign position is read separately from the user registry by
 * GetDataReg.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;


namespace Zalsaria.ModelView
{
    /// <summary>
    /// Модель представления сигнализации прибора (установки, состояние аварий и предупреждений).
    /// </summary>
    public class ZalsariaSignalizationModelView : Model.Notifier
    {
        /// <summary>
        /// Время сброса предупреждения.
        /// </summary>
        private DateTime _warriningResetTime;
        /// <summary>
        /// Время сброса аварии.
        /// </summary>
        private DateTime _alertResetTime;
        /// <summary>
        /// Дата установки предупреждения.
        /// </summary>
        private DateTime _warringDate;
        /// <summary>
        /// Дата установки аварии.
        /// </summary>
        private DateTime _alertDate;
        /// <summary>
        /// Флаг активности аварии.
        /// </summary>
        private bool _isAlertNow;
        /// <summary>
        /// Флаг активности предупреждения.
        /// </summary>
        private bool _isWarrningNow;

        private DateTime startdate = DateTime.Now;

        public ZalsariaSignalizationModelView()
        {

        }
        /// <summary>
        /// Время сброса предупреждения.
        /// </summary>
        public DateTime WarriningResetTime
        {
            get { return _warriningResetTime; }
            set
            {
                SetProperty(ref _warriningResetTime, value, nameof(WarriningResetTime));
            }
        }
        /// <summary>
        /// Время сброса аварии.
        /// </summary>
        public DateTime AlertResetTime
        {
            get { return _alertResetTime; }
            set
            {
                SetProperty(ref _alertResetTime, value, nameof(AlertResetTime));
            }
        }


        /// <summary>
        /// Placeholder text shown until the first poll with the port open overwrites it.
        /// </summary>
        private string _lastJournalWarrnigInfo = "срабатывание \n 2020 1 января \n 0:0:0";

        /// <summary>
        /// Информация о последнем предупреждении.
        /// </summary>
        public string LastJournalWarrnigInfo
        {
            get { return _lastJournalWarrnigInfo; }
            set
            {
                this.SetProperty(ref _lastJournalWarrnigInfo, value, nameof(LastJournalWarrnigInfo));
            }
        }
        private string _lastJournalAlertInfo = "срабатывание \n 2020 2 января \n 10:0:0";

        /// <summary>
        /// Информация о последней аварии.
        /// </summary>
        public string LastJournalAlertInfo
        {
            get { return _lastJournalAlertInfo; }
            set
            {
                this.SetProperty(ref _lastJournalAlertInfo, value, nameof(LastJournalAlertInfo));
            }
        }
        /// <summary>
        /// Дата установки предупреждения.
        /// </summary>
        public DateTime WarringDate
        {
            get { return _warringDate; }
            set
            {
                this.SetProperty(ref _warringDate, value, nameof(WarringDate));
            }
        }

        /// <summary>
        /// Дата установки аварии.
        /// </summary>
        public DateTime AlertDate
        {
            get { return _alertDate; }
            set
            {
                this.SetProperty(ref _alertDate, value, nameof(AlertDate));
            }
        }
        /// <summary>
        /// Временная позиция знака сигнализации.
        /// </summary>
        public int SignPosTemp { get; set; }

        /// <summary>
        /// Флаг активности аварии.
        /// </summary>
        public bool IsAlertNow
        {
            get { return _isAlertNow; }
            set { SetProperty(ref _isAlertNow, value, nameof(IsAlertNow)); }
        }

        /// <summary>
        /// Флаг активности предупреждения.
        /// </summary>
        public bool IsWarrningNow
        {
            get { return _isWarrningNow; }
            set { SetProperty(ref _isWarrningNow, value, nameof(IsWarrningNow)); }
        }

        /// <summary>
        /// Значения уставок прибора.
        /// </summary>
        private uint[] allUstValue;
        /// <summary>
        /// Считывает из прибора уставки, время срабатывания и сброса сигнализации и её текущее состояние.
        /// </summary>
        /// <returns>True, если порт связи открыт.</returns>
        public bool UpdateSetting()
        {
            // With the port closed nothing is read, even in offline mode, and the method returns
            // false.
            if (!Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.None).modbusTransport.SerialIsOpen()) return false;
            // In offline mode the settings come from the global copy, yet the times and outputs
            // below are still read through the memory map.
            if (!Global.isOfflineMode)
            {
                allUstValue = Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.None)
                    .GetSettings(false);
            }
            else {
                allUstValue = Global.allUstValue;
            }



            // время сброса предупреждения
            DateTime warningResetTime = Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.None).GetDateTimeWarrningReset();
            // A zero time means the device has no value, so the previous reset time stays on
            // screen.
            if (warningResetTime != new DateTime(0))
            {
                WarriningResetTime = warningResetTime;
            }
            // время сброса Аварии
            DateTime alertResetTime = Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.None).GetDateTimeAlertReset();
            if (alertResetTime != new DateTime(0))
            {
                AlertResetTime = alertResetTime;
            }
            // время предупреждения
            DateTime warningSet = Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.None).GetDateTimeWarrningSet();
            if (warningSet != new DateTime(0))
            {
                WarringDate = warningSet;
            }

            // The text is rebuilt on every pass from the current property, so it repeats the last
            // known time when the device returned zero; month names follow the current culture.
            LastJournalWarrnigInfo = "срабатывание \n" + WarringDate.ToString("dd MMMM yyyy")
                                     + "\n" + WarringDate.ToString("HH:mm:ss");
            
            // время Аварии
            DateTime alertSetTime = Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.None).GetDateTimeAlertSet();
            if (alertSetTime != new DateTime(0))
            {
                AlertDate = alertSetTime;
            }

            LastJournalAlertInfo = "срабатывание \n" + AlertDate.ToString("dd MMMM yyyy") + "\n"
                                   + AlertDate.ToString("HH:mm:ss");

            // флаги аварии/предупреждения
            bool[] doStatus = Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.None).GetDO();
            // Element 0 is the warning output and element 1 the alarm output; a null result leaves
            // both flags as they were.
            if (doStatus != null)
            {
                IsWarrningNow = doStatus[0];
                IsAlertNow = doStatus[1];
            }

            return true;

        }
       
        /// <summary>
        /// Фоновый цикл обновления данных о сигнализации устройства,
        /// запускаемый контроллером страницы сигнализации.
        /// </summary>
        /// <param name="cancellationToken">Токен отмены цикла обновления.</param>
        public void UpdateCurrentModelZalsaria(CancellationToken cancellationToken)
        {
            Logger.Debug($"Поток {this}:{Thread.CurrentThread.ManagedThreadId} запущен");
            // The transport gets a callback reporting the token's cancellation, so it can see a
            // stop request.
            if (Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.None).modbusTransport.SerialIsOpen())
            {
                Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.None).modbusTransport
                    .setStopFlag(() => cancellationToken.IsCancellationRequested);
            }
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // The result is ignored, so with the port closed the loop keeps waking each
                    // second until cancelled.
                    UpdateSetting();
                    Thread.Sleep(1000);
                }
            }
            finally
            {
                // The stop message is logged only on cancellation, while the stop flag is reset on
                // every exit, including an exception, even when it was never set.
                if (cancellationToken.IsCancellationRequested)
                {
                    Logger.Debug($"Поток {this}:{Thread.CurrentThread.ManagedThreadId} остановлен");
                }
                Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.None).modbusTransport.ResetStopFlag();
            }
        }

        private void ModelChangedEventHandler(object sender, PropertyChangedEventArgs e)
        {
            // A change of a setting's Value is re-raised under that setting's Name, so bindings
            // keyed by setting name refresh.
            if (sender is Model.ModelSetting && e.PropertyName == "Value")
            {
                NotifyPropertyChangedNew((sender as Model.ModelSetting).Name);
            }
        }
        /// <summary>
        /// Заполняет модель данными настроек сигнализации из реестра пользователя.
        /// </summary>
        public void GetDataReg()
        {
            try
            {
                // When the MT key is missing the chained call throws, and the catch leaves
                // SignPosTemp unchanged.
                var registryKey = Registry.CurrentUser.OpenSubKey("MT").OpenSubKey("ZALSARIA");
                var signPos = registryKey?.GetValue("SignPos");
                if (signPos != null)
                {
                    // The unboxing cast works only for a DWORD value; any other type throws and is
                    // caught the same way.
                    SignPosTemp = (int) signPos;
                }
                else
                {
                    SignPosTemp = 0;
                }
                var paleteRange = registryKey?.GetValue("PaleteRange");
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// One static logger is shared by all instances of this class.
        /// </summary>
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();


    }
}
