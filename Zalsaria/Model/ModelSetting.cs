/*
 * ModelSetting wraps one device setting from the v9 memory map as a raw uint Value, with Divider,
 * min_, max_ and step_ to scale and bound it. Several view properties show that same raw number as
 * text, bool, double, uint, short, bit mask, Fahrenheit or time, and most of their setters follow
 * one path. The input is turned into raw units and checked against oldValue_. Access is checked
 * and authorization is asked for through autorizationModelView. The value is then range-checked
 * and snapped to step_, written with SetUst, and applied with ApplyUst when IsForceSave is set,
 * after which Value and oldValue_ are updated and the view models are notified. UIntActualValue
 * and UIntActualValueTSrab hand their work to background tasks through the newValue and
 * pendingTSrabValue fields, and RS-485 connection settings are serialized by a static lock and
 * followed by a serial reconnect.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Media3D;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using NLog;
using Modbus.MemoryMap;
using Zalsaria.ModelView;

namespace Zalsaria.Model
{
    /// <summary>
    /// Setting 
    /// </summary>
    public class ModelSetting : Notifier
    {
        /// <summary>
        /// Set after construction through SetMv. Every use is null-conditional, so an instance
        /// without it still writes settings but sends no NotifierRes to that view model.
        /// </summary>
        private ISettingsModelView settingsModelView;
        public void SetMv(ISettingsModelView _settingsModelView) => settingsModelView = _settingsModelView;

        /// <summary>
        /// Static, so one lock is shared by all instances. UIntActualValueThread takes it only for
        /// ids that Global.IsRs485ConnectionSetting reports, so two such writes and their
        /// reconnects run one after another while other settings write without waiting.
        /// </summary>
        private static readonly object Rs485SettingsSync = new object();

        /// <summary>
        /// <paramref name="MV"/> Общего окна
        /// </summary>
        private IAutorizationModelView autorizationModelView = MainPage.Instance.MainPageModelView;
        /// <summary>
        /// The field initializer reads MainPage.Instance when each object is created, so that
        /// instance must already exist. SetMvCommon replaces the view model afterwards.
        /// </summary>
        public void SetMvCommon(IAutorizationModelView _autorizationModelView) => autorizationModelView = _autorizationModelView;

        /// <summary>
        /// Перед записью уставки: если на v9 ещё не подтянут <see cref="Modbus.MemoryMap.MMBaseDevice.GetAccess"/> к опросу,
        /// подтягиваем с соединения; иначе до первого ответа доступ оставался 0 и сохранение уставок не пускало (при том, что иное с прибора приходит).
        /// </summary>
        private static bool EnsureSettingWriteAccess(IAutorizationModelView auth)
        {
            // access stays null when the client or the v9 map is absent, or when GetAccess throws,
            // because the empty catch turns any failure into an unknown level.
            byte? access = null;
            try
            {
                if (Global.modbusClient != null &&
                    Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9) != null)
                    access = Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).GetAccess();
            }
            catch { }
            // A level that was read is applied globally even when it is zero, and an unknown level
            // applies 0. Only a positive level returns true at once, without prompting.
            if (access.HasValue)
            {
                Global.ApplyAccessLevel(access.Value);
                if (access > 0)
                    return true;
            }
            else
                Global.ApplyAccessLevel(0);

            // Otherwise this falls back to interactive authorization. It returns true only when
            // auth is present, startAuthorization returns true and Global.UD is above zero
            // afterwards, and a null auth gives false.
            return auth != null && auth.startAuthorization() && Global.UD > 0;
        }
        /// <summary>
        /// Краткие названия режимов ДО для отображения в ячейке таблицы
        /// </summary>
        private string[] modeArrayShort = { "ПС", "Неиспр.", "АС" };

        #region "PROPERTY"

        /// <summary>
        /// Every constructor sets this to true.
        /// </summary>
        public bool IsSelect
        {
            get;
            set;
        }
        /// <summary>
        /// Индентификатор параметра уставки. Это номер параметра с включенными признаками[бит0 - Чтение ,бит1 - Запись]
        /// </summary>
        public int Id
        {
            get;
            set;
        }

        /// <summary>
        /// Имя параметра.
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// When true, each setter calls ApplyUst after a successful SetUst. A true result restores
        /// Value to oldValue_, NotImplementedException is ignored, and any other exception returns
        /// before Value is updated.
        /// </summary>
        public bool IsForceSave
        {
            get;
            set;
        }

        /// <summary>
        /// Значение параметра
        /// </summary>
        public uint Value
        {
            // Raw device units, the single stored number that every view property below reads.
            get => value_;
            // The callback copies value_ into oldValue_ and raises notifications for the derived
            // views, so their bindings refresh together with Value.
            set => SetProperty(ref value_, value, nameof(Value), () =>
            {
                oldValue_ = value_;
                NotifyPropertyChanged("ActualValue");
                NotifyPropertyChanged("BoolActualValue");
                NotifyPropertyChanged("DoubleActualValue");
                NotifyPropertyChanged("MaskValue");
                NotifyPropertyChanged("IntActualValue");
                NotifyPropertyChanged("UIntActualValue");
                NotifyPropertyChanged("UIntActualValueTSrab");
                NotifyPropertyChanged("UIntActualValueTempF");
            });
        }

        /// <summary>
        /// Raises only the ActualValue notification without touching Value, so a caller can refresh
        /// the text view on demand.
        /// </summary>
        public void Update()
        {
            NotifyPropertyChanged("ActualValue");
        }

        /// <summary>
        /// Индексатор. Возвращает значение параметра в формате отображения Actual value уставки.
        /// </summary>
        public string ActualValue
        {
            // The raw value is divided as float, so Value 125 with Divider 10 reads "12.5".
            // Divider 0 reads "0" instead of dividing.
            get => Divider == 0 ? "0" : (Value / (float)Divider).ToString();
            set
            {
                // Input is ignored while a device window is open and the device is not
                // initialised. The same guard opens every setter except MaskValue.
                if (!Global.IsInitDevice && Global.IsDeviceWindow) return;

                uint newVal = 0;

                // Dots become commas before parsing with the current culture. Text that fails to
                // parse is dropped without a notification, so the box keeps what was typed.
                if (double.TryParse(value.Replace('.', ','), out double value_double))
                {
                    // Text is scaled back to raw units, so "12.5" with Divider 10 gives 125. The
                    // product is rounded to the nearest raw unit.
                    newVal = (uint)Math.Round(value_double * Divider);
                }
                else
                    return;

                // oldValue_ is the last known raw value, so re-entering the same number neither
                // prompts nor writes.
                if (newVal == oldValue_)
                {
                    return;
                }

                // The level is read straight from the map, and a missing or zero level asks for
                // authorization.
                byte? permis = Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).GetAccess();

                if (!permis.HasValue || permis <= 0)
                {
                    // The write stops only when startAuthorization returns false. The refresh then
                    // puts the stored value back into the box.
                    if (autorizationModelView?.startAuthorization() == false)
                    {
                        NotifyPropertyChanged("ActualValue");
                        return;
                    }
                }


                // The check is in raw units. With min_ 0, max_ 1000 and Divider 10, "150" gives
                // 1500 and is dropped with no write and no notification.
                if (newVal >= min_ && newVal <= max_)
                {
                    // Snaps to the nearest multiple of step_. With step_ 5, 123 gives 24.6, then
                    // 25, then 125. Math.Round rounds halves to even, so with step_ 2 an input of
                    // 5 gives 2.5, then 2, then 4.
                    if (step_ != 1)
                    {
                        double d = (double)newVal / step_;
                        newVal = (uint)(Math.Round(d) * step_);
                    }

                    // After snapping the value may equal the stored one, so the write is skipped.
                    if (Value == newVal)
                        return;

                    // A rejected write rolls Value back to oldValue_ and re-notifies, so the box
                    // shows the stored value again.
                    if (!Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).SetUst((Modbus.MemoryMap.MemoryMapDevice.KakIdUst)Id, newVal))
                    {
                        Value = oldValue_;
                        NotifyPropertyChanged("ActualValue");
                        return;
                    }

                    if (IsForceSave)
                    {
                        try
                        {
                            if (Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).ApplyUst())
                            {
                                Value = oldValue_;
                                NotifyPropertyChanged("ActualValue");
                                return;
                            }
                        }
                        catch (NotImplementedException) { }
                        catch (Exception err)
                        {
                            return;
                        }
                    }
                    // The previous raw value is kept before the new one is stored. The
                    // notifications that follow refresh the text, InRes and the NotifierRes of
                    // both view models.
                    oldValue_ = Value;

                    Value = newVal;
                    NotifyPropertyChanged("ActualValue");
                    settingsModelView?.NotifierRes();
                    NotifyPropertyChanged("InRes");
                    autorizationModelView?.NotifierRes();
                }
            }
        }

        /// <summary>
        /// Индексатор. Возвращает или устанавливает значение bool в режиме IN_UST_BOOL параметра
        /// </summary>
        public bool BoolActualValue
        {
            // Any non-zero raw value reads as true.
            get => Value != 0;
            set
            {
                if (!Global.IsInitDevice && Global.IsDeviceWindow) return;

                // There is no oldValue_ comparison or range check here, so every toggle goes
                // through the access check and writes 1 or 0.
                byte? permis = Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).GetAccess();

                if (!permis.HasValue || permis <= 0)
                {
                    if (autorizationModelView?.startAuthorization() == false)
                    {
                        NotifyPropertyChanged("BoolActualValue");
                        return;
                    }
                }

                if (!Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).SetUst((Modbus.MemoryMap.MemoryMapDevice.KakIdUst)Id, value == true ? (uint)1 : (uint)0))
                {
                    Value = oldValue_;
                    NotifyPropertyChanged("BoolActualValue");
                    return;
                }

                if (IsForceSave)
                {
                    try
                    {
                        // On a true ApplyUst result, Value is restored but the setter does not
                        // return, so the lines below still store the new 0 or 1.
                        if (Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).ApplyUst())
                        {
                            Value = oldValue_;
                        }
                    }
                    catch (NotImplementedException) { }
                    catch (Exception err)
                    {
                        return;
                    }
                }


                oldValue_ = Value;
                if (value == true)
                    Value = 1;
                else
                    Value = 0;
                NotifyPropertyChanged("BoolActualValue");
            }
        }

        /// <summary>
        /// Индексатор. Возвращает или устанавливает значение в режиме FLOAT параметра
        /// </summary>
        public double DoubleActualValue
        {
            // Value 125 with Divider 100 reads 1.25, and Divider 0 reads 0.
            get => Divider == 0 ? 0 : Value / (double)Divider;
            set
            {
                if (!Global.IsInitDevice && Global.IsDeviceWindow) return;

                uint newVal = 0;

                // Rounded to the nearest raw unit; 1.25 with Divider 100 gives raw 125.
                newVal = (uint)Math.Round(value * Divider);

                if (newVal == oldValue_)
                {
                    return;
                }

                // Access, range, step and rollback follow the same rules as ActualValue, with
                // DoubleActualValue as the refreshed name.
                byte? permis = Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).GetAccess();

                if (!permis.HasValue || permis <= 0)
                {
                    if (autorizationModelView?.startAuthorization() == false)
                    {
                        NotifyPropertyChanged("DoubleActualValue");
                        return;
                    }
                }


                if (newVal >= min_ && newVal <= max_)
                {
                    if (step_ != 1)
                    {
                        // With step_ 10, 125 gives 12.5, which rounds to even 12, then 120.
                        newVal = (uint)((Math.Round((double)newVal / step_)) * (step_));
                    }

                    if (Value == newVal)
                        return;

                    if (!Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).SetUst((Modbus.MemoryMap.MemoryMapDevice.KakIdUst)Id, newVal))
                    {
                        Value = oldValue_;
                        NotifyPropertyChanged("DoubleActualValue");
                        return;
                    }

                    if (IsForceSave)
                    {
                        try
                        {
                            if (Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).ApplyUst())
                            {
                                Value = oldValue_;
                                NotifyPropertyChanged("DoubleActualValue");
                                return;
                            }
                        }
                        catch (NotImplementedException) { }
                        catch (Exception err)
                        {
                            return;
                        }
                    }


                    oldValue_ = Value;

                    Value = newVal;
                    NotifyPropertyChanged("DoubleActualValue");
                    settingsModelView?.NotifierRes();
                    NotifyPropertyChanged("InRes");
                    autorizationModelView?.NotifierRes();
                }
            }
        }

        #region Int
        public uint UIntActualValueTempF
        {
            // Returns the raw Value unscaled. Divider is only tested for zero.
            get => Divider == 0 ? 0 : Value;
            set
            {
                if (!Global.IsInitDevice && Global.IsDeviceWindow) return;

                uint newVal = 0;

                newVal = value;

                // This comparison with oldValue_ happens before any conversion, on the number as
                // entered.
                if (newVal == oldValue_)
                {
                    return;
                }

                byte? permis = Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).GetAccess();

                if (!permis.HasValue || permis <= 0)
                {
                    if (autorizationModelView?.startAuthorization() == false)
                    {
                        NotifyPropertyChanged("UIntActualValue");
                        NotifyPropertyChanged("UIntActualValueTSrab");
                        return;
                    }
                }

                // Range and step are checked on the entered number, before the conversion below.
                if (newVal >= min_ && newVal <= max_)
                {
                    if (step_ != 1)
                    {
                        newVal = (uint)((Math.Round((double)newVal / step_)) * (step_));
                    }

                    if (Value == newVal)
                        return;

                    // Converts the value after the step adjustment with (v − 32) / 1.8 before
                    // writing; 212 gives 100.
                    newVal = (uint)((newVal - 32.0)/1.8);

                    // SetUst receives the converted number, not the entered one.
                    if (!Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).SetUst((Modbus.MemoryMap.MemoryMapDevice.KakIdUst)Id, newVal))
                    {
                        Value = oldValue_;
                        NotifyPropertyChanged("UIntActualValue");
                        NotifyPropertyChanged("UIntActualValueTSrab");
                        return;
                    }

                    if (IsForceSave)
                    {
                        try
                        {
                            if (Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).ApplyUst())
                            {
                                Value = oldValue_;
                                NotifyPropertyChanged("UIntActualValue");
                                NotifyPropertyChanged("UIntActualValueTSrab");
                                return;
                            }
                        }
                        catch (NotImplementedException) { }
                        catch (Exception err)
                        {
                            return;
                        }
                    }


                    oldValue_ = Value;

                    // The written number is converted back for Value. The cast truncates, so
                    // entering 100 writes (100−32)/1.8 = 37.7, which becomes 37, and Value becomes
                    // 37×1.8+32 = 98.6, which becomes 98.
                    Value = (uint)(newVal * 1.8 + 32);
                    NotifyPropertyChanged("UIntActualValue");
                    NotifyPropertyChanged("UIntActualValueTempF");
                    settingsModelView?.NotifierRes();
                    autorizationModelView?.NotifierRes();
                }
            }
        }

        public uint UIntActualValueTSrab
        {
            // Integer division truncates, so Value 125 with Divider 10 reads 12.
            get => Divider == 0 ? 0 : Value/Divider;
            set
            {
                if (!Global.IsInitDevice && Global.IsDeviceWindow) return;

                // The scaled input is parked in pendingTSrabValue for the background task. A
                // second set before the task reads the field replaces the pending value.
                pendingTSrabValue = value * Divider;

                if (pendingTSrabValue == oldValue_)
                    return;

                // Runs off the calling thread, so authorization and the Modbus write do not block
                // the binding. The notifications are then raised from that worker thread.
                Task.Run(UIntActualValueTSrabThread);
            }
        }

        private uint pendingTSrabValue;

        private void UIntActualValueTSrabThread()
        {
            // The shared field is read once at the start, and later steps use only this local
            // copy.
            uint newVal = pendingTSrabValue;

            // Unlike the synchronous setters, this uses EnsureSettingWriteAccess, which refreshes
            // the global access level from the connection first.
            if (!EnsureSettingWriteAccess(autorizationModelView))
            {
                NotifyPropertyChanged(nameof(UIntActualValue));
                NotifyPropertyChanged(nameof(UIntActualValueTSrab));
                return;
            }

            if (newVal >= min_ && newVal <= max_)
            {
                    if (step_ != 1)
                    {
                        newVal = (uint)(Math.Round((double)newVal / step_) * step_);
                    }

                    if (Value == newVal)
                        return;

                    // The ×60 applies only to the write. A raw 15 is sent as 900, and on success
                    // Value gets 900/60 = 15, so Value keeps the unmultiplied units. This path
                    // takes no RS-485 lock.
                    newVal *= 60;

                    if (!Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).SetUst((Modbus.MemoryMap.MemoryMapDevice.KakIdUst)Id, newVal))
                    {
                        Value = oldValue_;
                        NotifyPropertyChanged("UIntActualValue");
                        NotifyPropertyChanged("UIntActualValueTSrab");
                        return;
                    }

                    if (IsForceSave)
                    {
                        try
                        {
                            if (Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).ApplyUst())
                            {
                                Value = oldValue_;
                                NotifyPropertyChanged("UIntActualValue");
                                NotifyPropertyChanged("UIntActualValueTSrab");
                                return;
                            }
                        }
                        catch (NotImplementedException) { }
                        catch (Exception err)
                        {
                            return;
                        }
                    }

                    oldValue_ = Value;
                    Value = newVal/60;
                    NotifyPropertyChanged("UIntActualValue");
                    NotifyPropertyChanged("UIntActualValueTSrab");
                    settingsModelView?.NotifierRes();
                    NotifyPropertyChanged("InRes");
                    autorizationModelView?.NotifierRes();
                }
            }


            /// <summary>
            /// Joins the short names for set bits 0 to 2 of UIntActualValue, so 5 (0b101) gives
            /// "ПС, АС". Higher bits are ignored, and 0 gives an empty string.
            /// </summary>
            public string StringModeDO
            {
                get
                {
                    uint val = UIntActualValue;
                    string res = "";
                    if (val != 0)
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            if ((val & (1 << i)) > 0)
                            {
                                if (res != "")
                                    res += ", ";
                                res += modeArrayShort[i];
                            }
                        }
                        return res;
                    }
                    return "";
                }
            }
            /// <summary>
            /// Индексатор. Возвращает или устанавливает значение uint в режиме IN_UST_INT параметра
            /// </summary>
            public uint UIntActualValue
        {
            // Integer division truncates, and Divider 0 reads 0.
            get => Divider == 0 ? 0 : Value / Divider;
            set
            {
                if (!Global.IsInitDevice && Global.IsDeviceWindow) return;

                // newValue is an instance field shared with UIntActualValueThread. The task reads
                // it when it runs and also writes the snapped value back into it.
                newValue = value * Divider;

                if (newValue == oldValue_)
                {
                    return;
                }

                // The background task lets the setter return before authorization and the write
                // finish.
                Task UIntTask = new Task(UIntActualValueThread);
                UIntTask.Start();

            }
        }

        /// <summary>
        /// Устанавливает значение <see cref="newValue"/>, если новое значение укладывается в границы [<see cref="min_"/>, <see cref="max_"/>],
        /// записывает новое значение в регистр на приборе и устанавливает <see cref="oldValue_"/>.
        /// </summary>
        public void UIntActualValueThread()
        {
            // Whether Id is an RS-485 connection setting is decided once. Only then is the lock
            // taken, and the finally block releases it on every path, including the early returns.
            bool isRs485 = Global.IsRs485ConnectionSetting((Modbus.MemoryMap.MemoryMapDevice.KakIdUst)Id);
            if (isRs485)
                Monitor.Enter(Rs485SettingsSync);
            try
            {
                // When access is refused, both UIntActualValue and StringModeDO are re-notified so
                // the cell and its text show the stored value.
                if (!EnsureSettingWriteAccess(autorizationModelView))
            {
                NotifyPropertyChanged("UIntActualValue");
                NotifyPropertyChanged("StringModeDO");
                return;
            }

            if (newValue >= min_ && newValue <= max_)
            {
                if (step_ != 1)
                {
                    // With step_ 5, 123 gives 24.6, then 25, then 125, and the snapped value
                    // replaces newValue.
                    double d = (double)newValue / step_;
                    newValue = (uint)(Math.Round(d) * step_);
                }

                if (Value == newValue)
                    return;

                if (!Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).SetUst((Modbus.MemoryMap.MemoryMapDevice.KakIdUst)Id, newValue))
                {
                    Value = oldValue_;
                    NotifyPropertyChanged("UIntActualValue");
                    return;
                }

                if (IsForceSave)
                {
                    try
                    {
                        if (Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).ApplyUst())
                        {
                            Value = oldValue_;
                            NotifyPropertyChanged("UIntActualValue");
                            return;
                        }
                    }
                    catch (NotImplementedException) { }
                    catch (Exception err)
                    {
                        return;
                    }
                }

                oldValue_ = Value;
                Value = newValue;

                // Once an RS-485 setting is stored, the serial link is reconnected while the lock
                // is still held. For IVA_ID_SET_address the new value is passed as the address to
                // use, and other settings pass null.
                if (isRs485)
                {
                    int? addressOverride = Id == (int)Modbus.MemoryMap.MemoryMapDevice.KakIdUst.IVA_ID_SET_address
                        ? (int)newValue
                        : (int?)null;
                    Global.TryReconnectSerialAfterRs485SettingsChange(addressOverride);
                }

                // These notifications come after the reconnect, so bindings refresh only once it
                // returns.
                NotifyPropertyChanged("UIntActualValue");
                settingsModelView?.NotifierRes();
                NotifyPropertyChanged("InRes");
                autorizationModelView?.NotifierRes();
            }
            }
            finally
            {
                if (isRs485)
                    Monitor.Exit(Rs485SettingsSync);
            }
        }

        /// <summary>
        /// Индексатор. Возвращает или устанавливает значение short в режиме IN_UST_INT параметра
        /// </summary>
        public short Int16ActualValue
        {
            // Division truncates before the narrowing cast to short, and Divider 0 reads 0.
            get => Divider == 0 ? (short)0 : (short)(Value / Divider);
            set
            {
                if (!Global.IsInitDevice && Global.IsDeviceWindow) return;

                short newVal = 0;

                newVal = (short)(value * Divider);

                if (newVal == oldValue_)
                {
                    return;
                }

                byte? permis = Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).GetAccess();

                if (!permis.HasValue || permis <= 0)
                {
                    if (autorizationModelView?.startAuthorization() == false)
                    {
                        NotifyPropertyChanged("Int16ActualValue");
                        return;
                    }
                }


                // The short is widened for comparison with the unsigned limits, so a negative
                // value is always below min_ and is dropped.
                if (newVal >= min_ && newVal <= max_)
                {
                    if (step_ != 1)
                    {
                    newVal = (short)(Math.Round((double)newVal / step_) * (step_));
                    }

                    if (Value == newVal)
                        return;

                    // The short is cast to uint for SetUst, and on success the same cast sets
                    // Value.
                    if (!Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).SetUst((Modbus.MemoryMap.MemoryMapDevice.KakIdUst)Id, (uint)newVal))
                    {
                        Value = oldValue_;
                        NotifyPropertyChanged("Int16ActualValue");
                        return;
                    }

                    if (IsForceSave)
                    {
                        try
                        {
                            if (Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).ApplyUst())
                            {
                                Value = oldValue_;
                                NotifyPropertyChanged("UIntActualValue");
                                return;
                            }
                        }
                        catch (NotImplementedException) { }
                        catch (Exception err)
                        {
                            return;
                        }
                    }
                    oldValue_ = Value;

                    Value = (uint)newVal;
                    NotifyPropertyChanged("UIntActualValue");
                    settingsModelView?.NotifierRes();
                    NotifyPropertyChanged("InRes");
                    autorizationModelView?.NotifierRes();
                }
        }
        }
        #endregion

        /// <summary>
        /// Индексатор. Возвращает или устанавливает значение uint в режиме IN_UST_MASK параметра
        /// </summary>
        public uint MaskValue
        {
            // Reads the raw word. The setter takes the bits to toggle rather than a new value, and
            // it has no IsInitDevice guard.
            get => Value;
            set
            {
                // Access is checked as in the other setters before any write.
                byte? permis = Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).GetAccess();

                if (!permis.HasValue || permis <= 0)
                {
                    if (autorizationModelView?.startAuthorization() == false)
                    {
                        NotifyPropertyChanged("MaskValue");
                        return;
                    }
                }

                // Toggles the given bits. If any of them is already set in Value, they are all
                // cleared; otherwise they are set. For example, Value 0b0101 with bits 0b0100
                // becomes 0b0001. Value itself changes only after a successful write.
                if (!Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).SetUst((Modbus.MemoryMap.MemoryMapDevice.KakIdUst)Id, (value & Value) != 0 ? Value & ~value : Value | value))
                {
                    Value = oldValue_;
                    NotifyPropertyChanged("DoubleActualValue");
                    return;
                }

                if (IsForceSave)
                {
                    try
                    {
                        if (Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).ApplyUst())
                        {
                            Value = oldValue_;
                            NotifyPropertyChanged("DoubleActualValue");
                            return;
                        }
                    }
                    catch (NotImplementedException) { }
                    catch (Exception err)
                    {
                        return;
                    }
                }
                // Value is updated with the same test used for the written word, so it ends equal
                // to what SetUst received.
                oldValue_ = Value;
                if ((value & Value) == 0)
                    Value |= value;
                else
                    Value &= ~value;
                NotifyPropertyChanged("MaskValue");
            }
        }

        public string ToolTip
        {
            get
            {
                string str = "";
                // A missing resource makes str null, which concatenates as empty. The text then
                // starts with a space, for example " 0 - 100" for min_ 0, max_ 1000 and Divider
                // 10.
                str = Application.Current.TryFindResource("mStrDiap") as string;
                return str + " " + Min.ToString() + " - " + Max.ToString();
            }
            set { }
        }

        public double Max
        {
            // Max, Min and Step are computed in double from the raw fields, and their setters
            // ignore input. Divider 0 yields Infinity, or NaN for 0/0, rather than an exception.
            get => 1.0 * max_ / Divider;
            set { }
        }

        public double Min
        {
            get => 1.0 * min_ / Divider;
            set { }
        }

        public double Step
        {
            get => 1.0 * step_ / Divider;

            set { }
        }

        /// <summary>
        /// Множитель
        /// </summary>
        public uint Divider
        {
            // Display value × Divider = raw value. Getters treat 0 as reading zero, while Max, Min
            // and Step divide by it.
            get;
            set;
        }

        /// <summary>
        /// Минимальное значение параметра
        /// </summary>
        public uint min_
        {
            // min_, max_ and step_ are in raw units, and step_ 1 turns off snapping in every
            // setter.
            get;
            set;
        }

        /// <summary>
        /// Максимальное значение параметра
        /// </summary>
        public uint max_
        {
            get;
            set;
        }

        /// <summary>
        /// Шаг изменения параметра
        /// </summary>
        public uint step_
        {
            get;
            set;
        }

        /// <summary>
        /// Единица измерения параметра
        /// </summary>
        public uint Unit
        {
            get;
            set;
        }

        /// <summary>
        /// Старое значение параметра.
        /// </summary>
        private uint oldValue_
        {
            // Holds the last known raw value, which setters use to skip unchanged input and to
            // roll back after a failed write.
            get;
            set;
        }

        /// <summary>
        /// Hand-off from the UIntActualValue setter to UIntActualValueThread.
        /// </summary>
        private uint newValue;

        /// <summary>
        /// Constructors assign this backing field directly, so building an object raises no
        /// notifications and leaves oldValue_ at 0.
        /// </summary>
        private uint value_;

        #endregion

        /// <summary>
        /// Конструктор класса ModelSetting c заданием id, имени и значения
        /// </summary>
        public ModelSetting(int id, string name = "", uint value = 0)
        {
            // Reads from the v9 map, so Global.modbusClient must be set before construction.
            Id = id;

            // Divider, limits and step are read from the device setting table for this id, so the
            // memory map must already be available. An id with no table entry keeps the defaults.
            Modbus.MemoryMap.MemoryMapDevice.Settings setting = Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).IvaUst.GetSetting(id);

            Name = name;
            value_ = value;
            IsSelect = true;
            // Without a table entry, Divider, min_, max_ and step_ stay 0, so ActualValue reads
            // "0" and only a raw 0 passes the range check.
            Divider = setting?.Divider ?? Divider;
            min_ = setting?.Min ?? min_;
            max_ = setting?.Max ?? max_;
            step_ = setting?.Step ?? step_;
            Unit = 0;
        }

        /// <summary>
        /// Конструктор класса ModelSetting c заданием id, границ, имени и значения
        /// </summary>
        public ModelSetting(int id, uint min, uint max, string name = "", uint value = 0)
        {
            Id = id;
            // Divider and step come from the device table, while the given min and max replace the
            // table limits.
            Modbus.MemoryMap.MemoryMapDevice.Settings setting = Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.v9).IvaUst.GetSetting(id);
            Name = name;
            value_ = value;
            IsSelect = true;
            Divider = setting?.Divider ?? Divider;
            min_ = min;
            max_ = max;
            step_ = setting?.Step ?? step_;
            Unit = 0;
        }

        /// <summary>
        /// Конструктор класса ModelSetting c заданием всех параметров
        /// </summary>
        public ModelSetting(int id, uint min, uint max, uint step, uint div = 1, string name = "", uint value = 0)
        {
            // Nothing is read from the memory map, so this constructor works without a client, and
            // Divider defaults to 1.
            Id = id;
            Name = name;
            value_ = value;
            IsSelect = true;
            Divider = div;
            min_ = min;
            max_ = max;
            step_ = step;
            Unit = 0;
        }
    }
}
