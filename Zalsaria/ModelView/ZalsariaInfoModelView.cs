/*
 * Polls the device in a background loop for its serial number, firmware version and revision,
 * production date codes and work hours, and exposes them for binding through an inner data model
 * whose change events are forwarded under the same names. Each poll also scans a firmware folder
 * next to the executable for .enc files matching the device's expected prefix, stores the best
 * match in global fields and flags an update when its revision exceeds the device's. A globally
 * cached version can fill the display before the first poll. The constructor subscribes to a
 * static event, which keeps this instance referenced until DetachVersionCache is called.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Timers;
using System.Windows.Automation;
using System.IO;
using Zalsaria.Controls;
using Zalsaria.ModelView;
using System.Windows.Threading;
using Application = System.Windows.Application;


namespace Zalsaria.ModelView
{
    /// <summary>
    /// Модель представления информации о приборе (заводские номера, версия ПО, версия аппаратного исполнения).
    /// </summary>
    public class ZalsariaInfoModelView : BaseModelView
    {
        /// <summary>
        /// Данные прибора для отображения в окне свойств прибора.
        /// </summary>
        private Model.ZalsariaInfo_Data model = new Model.ZalsariaInfo_Data();

        /// <summary>
        /// Инициализирует новый экземпляр класса ZalsariaInfoModelView.
        /// </summary>
        public ZalsariaInfoModelView()
        {
            // Every property change of the inner model is re-raised with the same name, so
            // bindings on this wrapper's properties refresh when the model's own setters fire.
            model.PropertyChanged += (s, e) =>
            {
                NotifyPropertyChanged(e.PropertyName);
                // The device-image flags depend on the version, so a version change must also
                // re-raise them, or the image would keep showing the previous model.
                if (e.PropertyName == "VersionPo")
                {
                    NotifyDeviceImage();
                }
            };

            // The static event holds a reference to this instance, so the subscription lasts until
            // DetachVersionCache removes it.
            Model.NotifierStatic.PropertyChanged += OnGlobalPropertyChanged;
            // A version cached by an earlier poll is shown at once instead of waiting for this
            // view's first read.
            ApplyCachedVersion();
        }

        /// <summary>
        /// Отключает подписку на обновление версии ПО в настройках подключения.
        /// </summary>
        public void DetachVersionCache()
        {
            Model.NotifierStatic.PropertyChanged -= OnGlobalPropertyChanged;
        }

        /// <summary>
        /// Обрабатывает обновление кэша версии ПО из настроек подключения.
        /// </summary>
        private void OnGlobalPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Global.DeviceVersionPo))
            {
                ApplyCachedVersion();
            }
        }

        /// <summary>
        /// Prefers the version read by this view and falls back to the global cache while the major
        /// number parsed from VersionPo is not positive.
        /// </summary>
        private string KnownVersion => Global.GetDeviceMajorVersion(VersionPo) > 0
            ? VersionPo
            : Global.DeviceVersionPo;

        /// <summary>
        /// Показывает, что модель соответствует прибору с суффиксом версии 1.
        /// </summary>
        public bool IsV1Device => Global.GetDeviceMajorVersion(KnownVersion) == 1;

        /// <summary>
        /// Показывает, что модель соответствует прибору с суффиксом версии 2.
        /// </summary>
        public bool IsV2Device
        {
            get
            {
                int major = Global.GetDeviceMajorVersion(KnownVersion);
                // Example: major 1 gives IsV1Device true and IsV2Device false; major 3 gives
                // IsV2Device true; a major of 0 or less gives IsV2Device true only in offline
                // mode, and both flags false online.
                return major >= 2 || (major <= 0 && Global.isOfflineMode);
            }
        }

        /// <summary>
        /// Применяет кэшированную версию ПО из настроек подключения, если окно открылось после опроса прибора.
        /// </summary>
        public void ApplyCachedVersion()
        {
            string version = Global.DeviceVersionPo;
            // A cache without a positive major version has nothing useful to show.
            if (Global.GetDeviceMajorVersion(version) <= 0)
            {
                return;
            }

            // A version already read from the device is never overwritten by the cached one.
            if (Global.GetDeviceMajorVersion(VersionPo) > 0)
            {
                return;
            }

            ApplyDeviceVersionOnUi(version);
        }

        private void NotifyDeviceImage()
        {
            // Both flags are derived from KnownVersion, so they are raised together.
            NotifyPropertyChanged(nameof(IsV1Device));
            NotifyPropertyChanged(nameof(IsV2Device));
        }

        private void ApplyDeviceVersionOnUi(string versionPo)
        {
            // The version is remembered globally first, so a later ApplyCachedVersion in another
            // view finds it.
            Global.RememberDeviceVersion(versionPo);
            Action apply = () =>
            {
                model.SetVersionPo(versionPo);
                NotifyDeviceImage();
            };

            Dispatcher dispatcher = Application.Current?.Dispatcher;
            // From the polling thread the update is marshalled to the UI thread; it runs inline
            // when already on that thread, when there is no application, or when the dispatcher is
            // shutting down, so Invoke is never called on a dispatcher that is stopping.
            if (dispatcher != null && !dispatcher.CheckAccess() && !dispatcher.HasShutdownStarted)
            {
                dispatcher.Invoke(apply);
            }
            else
            {
                apply();
            }
        }

        /// <summary>
        /// Заводской номер прибора.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                return model.SerialNumber;
            }
            set
            {
                model.SerialNumber = value;
            }
        }

        /// <summary>
        /// Код даты производства прибора.
        /// </summary>
        public string DTProductionDevice
        {
            get
            {
                return model.DTProductionDevice;
            }
            set
            {
                model.DTProductionDevice = value;
            }
        }
        /// <summary>
        /// Код даты производства ПО.
        /// </summary>
        public string DTProductionPO
        {
            get
            {
                return model.DTProductionPO;
            }
            set
            {
                model.DTProductionPO = value;
            }
        }

        /// <summary>
        /// Версия ПО прибора.
        /// </summary>
        public string VersionPo
        {
            get
            {
                return model.mVersionPo;
            }
            set
            {
                // The field is written directly, so the model raises nothing here and this setter
                // raises the change itself.
                model.mVersionPo = value;
                NotifyPropertyChanged("VersionPo");
            }
        }

        /// <summary>
        /// Признак того, что на приборе отличается версия ПО относительно сервера.
        /// </summary>
        public bool UpdateVersionPo
        {
            get
            {
                return model.mUpdateVersionPO;
            }
            set
            {
                model.mUpdateVersionPO = value;
                NotifyPropertyChanged("UpdateVersionPo");
                // The change is raised through both notification paths of the base notifier.
                NotifyPropertyChangedNew("UpdateVersionPo");
            }
        }

        /// <summary>
        /// Новая версия ПО на сервере (заполнится только если UpdateVersionPO = true).
        /// </summary>
        public string VersionPoNew
        {
            get
            {
                return model.mVersionPoNew;
            }
            set
            {
                model.mVersionPoNew = value;
                NotifyPropertyChanged("VersionPoNew");
            }
        }

        /// <summary>
        /// Тестовый флаг.
        /// </summary>
        private bool testBoolVar;

        public bool TestBoolVar
        {
            get
            {
                return model.mUpdateVersionPO;
            }
            set
            {
                this.SetProperty(ref testBoolVar, value);
                NotifyPropertyChanged(nameof(TestBoolVar));
                NotifyPropertyChangedNew(nameof(TestBoolVar));
            }
        }
        /// <summary>
        /// Число моточасов
        /// </summary>
        private uint? _deviceWorkHours;
        public uint? DeviceWorkHours
        {
            get
            {
                return _deviceWorkHours;
            }
            set
            {
                this.SetProperty(ref _deviceWorkHours, value);
                // The formatted text depends on the raw hours, so it is raised as well.
                NotifyPropertyChanged(nameof(DeviceWorkHoursString));
            }
        }

        public string DeviceWorkHoursString
        {
            get
            {
                if (_deviceWorkHours != null)
                {
                    // Example: 21 gives "21 час", 3 gives "3 часа", 11 gives "11 часов"; null
                    // gives "-".
                    return _deviceWorkHours.ToString() + " " + DeclensionGenerator.Generate((int)_deviceWorkHours, "час", "часа", "часов");
                }
                else
                {
                    return "-";
                }
            }
        }

        private ZalsariaModelView AgaveModelView;
        /// <summary>
        /// Сохраняет исходную модель для дальнейшей работы с ней.
        /// </summary>
        /// <param name="agaveModelView">Модель, к которой будет привязано свойство.</param>
        public void SetMvCommon(ZalsariaModelView agaveModelView)
        {
            AgaveModelView = agaveModelView;
        }

        public void NotifierRes()
        {
        }

        /// <summary>
        /// Фоновый цикл обновления данных о приборе (серийные номера, версия ПО, даты производства),
        /// запускаемый на время открытого окна свойств прибора.
        /// </summary>
        /// <param name="cancellationToken">
        /// Токен отмены операции обновления. При отмене цикл прерывается.
        /// </param>
        public override void UpdateCurrentModelZalsaria(System.Threading.CancellationToken cancellationToken)
        {
            // Unlike the base loop, each pass re-reads the device data through UpdateSettings and
            // never calls UpdateData.
            while (!cancellationToken.IsCancellationRequested)
            {
                if (Global.isOfflineMode)
                {
                    return;
                }

                // The connection check runs only when UpdateSettings reports failure; the loop
                // ends when that check returns false, that is, when the user answered the
                // disconnect dialog or the device window is gone.
                if (!UpdateSettings(cancellationToken) && !CheckConnectAndMessage())
                {
                    return;
                }

                Thread.Sleep(1000);
            }
        }
        /// <summary>
        /// Переопределяем логику обновления данных с устройства.
        /// </summary>
        /// <param name="cancellationToken">Токен отмены операции обновления данных.</param>
        /// <returns>true, если обновление выполнено и не требуется повтор; false, если требуется повторить через диалог потери связи.</returns>
        protected override bool UpdateSettings(CancellationToken cancellationToken)
        {
            if (Global.isOfflineMode)
                return true;
            // Returning false while updates are paused sends the loop into CheckConnectAndMessage,
            // whose CheckConnect reports success during a pause, so the loop just sleeps and tries
            // again.
            if (Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.None).modbusTransport.SerialIsOpen() && Global.IsPauseDeviceThreadUpdate)
            {
                return false;
            }

            string rawVersion = Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.None).GetVersionPO();
            Global.NoteFirmwareRevision(rawVersion);
            // This stores the raw version globally and on the UI thread before the firmware prefix
            // is derived from model.mVersionPo below.
            ApplyDeviceVersionOnUi(rawVersion);
            model.SetDTProductionDevice(Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.None).GetDateTimeProductionDevice());
            model.SetDTProductionPO(Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.None).GetDateTimeProductionPO());

            // The revision is read separately because it is compared numerically with the
            // revisions found in firmware file names.
            model.VersionPoRev = Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.None).GetVersionPORev();

            // базовая версия без ревизии для поиска в папке firmware
            string artVersion = Global.GetExpectedFirmwarePrefix(model.mVersionPo);

            // With no global device data the serial number becomes null.
            model.SerialNumber = Global.DeviceData?.SerialNum.ToString();

            DeviceWorkHours = Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.None).GetDeviceWorkHours();


            // Код определения нового файла с прошивкой

            string dirPathFirmware = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\firmware";
            // Starting at "0" means only a file whose revision parses above zero can be chosen.
            string maxVersionNumber = "0";

            // The global file fields are cleared on every pass, so a file removed since the last
            // pass is no longer offered, and an empty result skips the comparison below.
            Global.maxVersionPostfixFileName = "";
            Global.maxVersionPrefixFileName = "";
            Global.maxVersionFilePath = "";
            Global.maxVersionVerFileName = "";

            int maxFileVersion = 0;
            int currentVersionNumber = 0;

            if (Directory.Exists(dirPathFirmware))
            {
                foreach (var filePath in Directory.GetFiles(dirPathFirmware))
                {
                    string fileName = Path.GetFileNameWithoutExtension(filePath);
                    string fullFileName = Path.GetFileName(filePath);
                    // Only file names containing ".enc" somewhere after the first character are
                    // considered.
                    if (fullFileName.IndexOf(".enc") > 0)
                    {
                        int differenceIndex = fileName.IndexOf("_v");
                        // The name must have a digit just before "_v", and the part before that
                        // digit must equal the expected prefix, ignoring case. Example: "X1_v12"
                        // has "_v" at index 2, '1' before it, prefix "X" and revision "12".
                        if (differenceIndex > 0
                            && char.IsDigit(fileName[differenceIndex - 1])
                            && string.Equals(fileName.Substring(0, differenceIndex - 1), artVersion, StringComparison.OrdinalIgnoreCase))
                        {
                            string versionFileNumber = fileName.Substring(differenceIndex + 2, fileName.Length - differenceIndex - 2);
                        
                            // A revision that fails to parse becomes 0 and never wins; only a
                            // strictly greater revision replaces the current best, so on a tie the
                            // first file found stays.
                            int.TryParse(versionFileNumber, out currentVersionNumber);
                            int.TryParse(maxVersionNumber, out maxFileVersion);
                            if (currentVersionNumber > maxFileVersion)
                            {
                                maxVersionNumber = versionFileNumber;
                                Global.maxVersionFilePath = System.IO.Path.GetDirectoryName(filePath);
                                Global.maxVersionVerFileName = fileName.Substring(differenceIndex + 2, fileName.Length - differenceIndex - 2);
                                Global.maxVersionPrefixFileName = fileName.Substring(0, differenceIndex - 1);
                                // The postfix is whatever follows the revision in the full name.
                                // Example: "X1_v12.enc" starts at 2 + 2 + 2 = 6 with length 10 − 2
                                // − 2 − 2 = 4, giving ".enc".
                                Global.maxVersionPostfixFileName = fullFileName.Substring(differenceIndex + 2
                                    + Global.maxVersionVerFileName.Length, fullFileName.Length - differenceIndex - 2
                                    - Global.maxVersionVerFileName.Length);
                                // The update flag is cleared while scanning; the final decision is
                                // made after all files are seen.
                                model.mUpdateVersionPO = false;
                                UpdateVersionPo = model.mUpdateVersionPO;
                            }
                        }
                    }
                }
            
                        
                if (Global.maxVersionVerFileName != "")
                {
                    int.TryParse(maxVersionNumber, out maxFileVersion);
                    int.TryParse(model.VersionPoRev, out currentVersionNumber);

                    // An update is flagged only when the best file revision is greater and the
                    // device revision parsed as positive. Example: file 12, device 10 gives true;
                    // an unparseable device revision gives 0 and false.
                    if (maxFileVersion > currentVersionNumber & currentVersionNumber > 0)
                    {
                        model.mUpdateVersionPO = true;
                    }
                    else
                    {
                        model.mUpdateVersionPO = false;
                    }

                    UpdateVersionPo = model.mUpdateVersionPO;
                    // The offered version joins the device version with the best file revision.
                    VersionPoNew = Global.BuildVersionPoWithRevision(model.mVersionPo, maxVersionNumber);
                }
            }
            return true;
        }

        public class DeclensionGenerator
        {
            /// <summary>
            /// Генератор выбора склонения по числу.
            /// </summary>
            /// <param name="number">Число.</param>
            /// <param name="nominativ">Именительный падеж.</param>
            /// <param name="genetiv">Родительный падеж.</param>
            /// <param name="plural">Множественное число.</param>
            public static string Generate(int number, string nominativ, string genetiv, string plural)
            {
                string[] titles = { nominativ, genetiv, plural };
                int[] cases = { 2, 0, 1, 1, 1, 2 };
                // Numbers ending in 5 to 19 take the plural; otherwise the last digit picks the
                // form: 1 gives the first form, 2 to 4 the second, 0 and 5 to 9 the third.
                // Example: 21 has 21 % 100 = 21, outside 5..19, and 21 % 10 = 1, so cases[1] = 0
                // picks the first form.
                return titles[(number % 100 > 4 && number % 100 < 20) ? 2 : cases[(number % 10 < 5) ? number % 10 : 5]];
            }
        }


    }
}
