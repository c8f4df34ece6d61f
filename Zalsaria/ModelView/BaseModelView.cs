using System;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

using Zalsaria.ModelView;

namespace Zalsaria.ModelView
{
    /// <summary>
    /// Базовый класс для моделей представления, реализующий обновление данных, связь с интерфейсом и проверку подключения.
    /// </summary>
    public class BaseModelView : Model.Notifier
    {

        /// <summary>
        /// Текущий контрол пользователя, к которому привязана модель представления.
        /// </summary>
        public System.Windows.Controls.UserControl userControl { get; set; }
        /// <summary>
        /// Задержка между запросами на обновление данных с устройства (в миллисекундах).
        /// </summary>
        public int TimeDelaRequesDelay = 1000;

        protected virtual bool UpdateSettings(CancellationToken cancellationToken)
        {
            return true;
        }
        /// <summary>
        /// Обновляет данные устройства, включая проверку и коррекцию времени устройства при необходимости.
        /// </summary>
        /// <param name="cancellationToken">Токен отмены операции обновления.</param>
        /// <returns>true, если обновление успешно или не требуется повтор; false, если требуется повторная попытка из‑за отсутствия связи или ошибки времени.</returns>
        protected virtual bool UpdateData(System.Threading.CancellationToken cancellationToken)
        {
            if (Global.isOfflineMode)
                return true;

            // The device clock is read on every pass; the time zone offset is passed by ref, so
            // the call can update the shared Global.TimeZoneOffset.
            DateTime timeDevice = Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.None).GetDateTime(ref Global.TimeZoneOffset);


            // A year below 2000 is taken as an unreadable clock, and false sends the caller into
            // the connection check and disconnect dialog.
            if (timeDevice.Year >= 2000)
            {
                Global.SetTimeDevice(timeDevice);
            }
            else
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Циклически обновляет модель представления данными из Device,
        /// проверяет связь с прибором и при необходимости отображает диалог о потере соединения.
        /// Метод выполняется до отмены задачи через <see cref="System.Threading.CancellationToken"/>.
        /// </summary>
        /// <param name="cancellationToken">Токен отмены операции обновления данных.</param>
        public virtual void UpdateCurrentModelZalsaria(CancellationToken cancellationToken)
        {
            // The connection is checked only when settings fail; if settings succeed the loop
            // starts without a check, and if the check then fails the method returns without
            // polling at all.
            if (!UpdateSettings(cancellationToken) && !CheckConnectAndMessage())
            {
                return;
            }
            while (!cancellationToken.IsCancellationRequested)

            {
                // A failed data read is forgiven while the link check passes, so the loop keeps
                // polling every TimeDelaRequesDelay milliseconds; it stops only when both fail.
                if (UpdateData(cancellationToken) || CheckConnectAndMessage())
                {
                    Thread.Sleep(TimeDelaRequesDelay);
                    
                }
                else
                {
                    return;
                }

            }
        }

        /// <summary>
        /// Проверяет соединение с прибором и в случае его отсутствия показывает
        /// сообщение о потере связи, предлагая вернуться на главную страницу
        /// или подождать.
        /// </summary>
        /// <returns>
        /// <c>true</c>, если связь с прибором есть и можно продолжать работу;
        /// <c>false</c>, если приложение закрывается, окно прибора не открыто
        /// или пользователь ответил на сообщение о потере связи.
        /// </returns>
        public bool CheckConnectAndMessage()
        {
            bool isExit = false;
            // Repeats the link check until either the link comes back or the user answers the
            // dialog; with no answer the loop keeps probing the device.
            while (!isExit)
            {
                // Any of these states means the device page is gone or the app is ending, so no
                // dialog may be raised from this background thread.
                if (Global.IsAppClosing || Global.IsUnloaded || !Global.IsDeviceWindow)
                    return false;

                if (Application.Current == null || Application.Current.Dispatcher.HasShutdownStarted)
                    return false;

                if (!CheckConnect())
                {
                    // Shutdown state is checked again because CheckConnect may take time, and
                    // Dispatcher.Invoke during shutdown would fail or block.
                    if (Global.IsAppClosing || Application.Current == null || Application.Current.Dispatcher.HasShutdownStarted)
                        return false;

                    // With the dialog suppressed the loop exits with isExit still false, so the
                    // caller sees the link as usable and keeps polling.
                    if (Global.ShouldSuppressDisconnectDialog)
                        break;

                    // Invoke is synchronous, so this background thread waits until the user closes
                    // the dialog before reading isExit.
                    Application.Current.Dispatcher.Invoke(new ThreadStart(delegate
                        {
                            if (Global.IsAppClosing || Global.ShouldSuppressDisconnectDialog)
                                return;

                            // Guards against a second dialog when another view model's loop is
                            // already showing one for the same disconnect.
                            if (!Global.IsDisconnectDialogVisible
                                && Global.IsDeviceWindow)
                            {
                                // true means the user chose to return to the main page: exchange
                                // stops and the device window is marked closed, so other loops
                                // exit on their next check.
                                if (Controls.DisconnectWindow.ShowDialogDisconnect() == true)
                                {
                                    ((MainWindow)Application.Current.MainWindow).GoToMainPage(true);
                                    isExit = true;
                                    Global.IsDeviceWindow = false;
                                    Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.None).modbusTransport.IsExchange = false;
                                    Global.IsDisconnectDialogVisible = false;
                                }
                                else
                                {
                                    // Waiting also sets isExit, so this call still returns false
                                    // and the polling loop ends even though the exchange is
                                    // re-enabled.
                                    isExit = true;
                                    Global.IsDeviceWindow = true;
                                    Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.None).modbusTransport.IsExchange = true;
                                    Global.IsDisconnectDialogVisible = false;
                                }
                            }
                        }));
                }
                else
                {
                    // Restores the flags in case an earlier dialog answer had cleared them.
                    Global.IsDeviceWindow = true;
                    Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.None).modbusTransport.IsExchange = true;
                    break;
                }
            }
            // True only when the link is present or the dialog was suppressed.
            return !isExit;
        }

        private bool CheckConnect()
        {
            // While the dialog is suppressed the link is reported as present without sending any
            // request.
            if (Global.ShouldSuppressDisconnectDialog)
            {
                return true;
            }

            // Number of firmware probes before declaring the link lost; with 1 a single failed
            // probe is enough.
            int countRequesInFirmware = 1;
            for (int reqInFirmware = 0; reqInFirmware < countRequesInFirmware; reqInFirmware++)
            {
                // While device polling is paused, the link is reported as present so a pause is
                // not mistaken for a disconnect.
                if (Global.IsPauseDeviceThreadUpdate)
                {
                    return true;
                }
                if (Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.None).checkIsFirmware())
                {
                    return true;
                }
            }
            return false;
        }
    }
}
