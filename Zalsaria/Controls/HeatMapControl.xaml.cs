using Zalsaria.Model;
using Zalsaria.Utilites;
using Modbus;
using Modbus.Utility;
using NLog;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using Spectrogram;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using static InteractiveDataDisplay.WPF.MarkerGraph;
using DColor = System.Drawing.Color;
using Point = System.Drawing.Point;
using Range = InteractiveDataDisplay.WPF.Range;

namespace Zalsaria.Controls
{

    public partial class HeatMapControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Cell highlight for a loaded snapshot: it starts at column 10, row 15 and hidden; the
        /// snapshot branch of ModelRunCv sets MarkRow and MarkColumn from the file header and then
        /// Mark, whose setter is what raises the change notifications for all three.
        /// </summary>
        public MarkElement markElement;
        private static Logger Logger = LogManager.GetCurrentClassLogger();
        bool isLoading;
        public bool IsFalse = false;
        /// <summary>
        /// Set true while ModelRunCv reads a snapshot file and applies its header, and false once
        /// that is done or the file is not found; it is written from whichever thread runs
        /// ModelRunCv.
        /// </summary>
        public bool IsLoading
        {
            get { return isLoading; }
            set
            {
                isLoading = value;
                NotifyPropertyChanged("IsLoading");
            }
        }

        /// <summary>
        /// Starting with an empty handler keeps the event non-null, so NotifyPropertyChanged can
        /// raise it even when nothing is subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (a, b) => { };
        /// <summary>
        /// Worker for modes 0 to 2; each time the control becomes visible in those modes a new
        /// thread is started and this reference is replaced. Those loops end when Global.IsUnloaded
        /// is set, and mode 0 also returns when Global.IsDeviceWindow clears during a read.
        /// </summary>
        Thread thread;

        /// <summary>
        /// Releases the GDI handle created by GetHbitmap in ModelRunInterpolation;
        /// Image.FromHbitmap makes its own copy of the bitmap, so the handle can be freed right
        /// after.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Builds the board, sets the default palette and the export folder, and wires the
        /// visibility handler that starts and stops the workers; nothing is read from the device
        /// until the control is shown.
        /// </summary>
        public HeatMapControl()
        {
            this.InitializeComponent();

            /// Для работы цветового  квадрато ставим значения
            const int M = 24;
            const int N = 32;

            _board = new List<Point>();

            // Fills Global._boardExt with 24 × 32 = 768 cells row by row, so the cell at row i,
            // column j sits at index i * 32 + j, the same index TryBoardIndex computes as y * N +
            // x; each (i, j) pair adds one element whichever branch runs. The list is global, so a
            // second instance replaces the list the first one bound.
            bool onDiagonal = false;
            Global._boardExt  = new List<MatrixElement>();
            for (int i = 0; i < M; i++)
            {
                for (int j = 0; j < N; j++)
                {
                    if (j == i) onDiagonal = true;
                    else onDiagonal = false;
                    if (onDiagonal)
                    {
                        Global._boardExt.Add(new MatrixElement(i, j));

                    }
                    else Global._boardExt.Add(new MatrixElement(i, j));
                }
            }
            // The board binds to the same list that ModelRunCv later marks, so cell changes reach
            // the view through each element's own notifications.
            Board.ItemsSource = Global._boardExt;
            markElement = new MarkElement(10, 15);
            markElement.Mark = false;
            // The explicit cast yields null when DataContext is null and throws
            // InvalidCastException when it holds any other type.
            modelView = (HeatMapControl)DataContext;
            // Assigning the default runs the PaleteRangeString callback, which parses it into
            // heatmap.Palette and TermoRange; a string that fails to parse leaves Palette.Heat in
            // place and is logged.
            PaleteRangeString = paleteRangeStringDefault;

            // Folder for the CSV exports written by the register readers when saveToFile is set;
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(ModuleDirrectory);

            
            // Shown: start the worker chosen by HeatMapMode. Hidden: cancel the mode-3 task and
            // set renderComplete so a worker blocked in WaitOne can move on; the threads of modes
            // 0 to 2 are not stopped here and keep running until Global.IsUnloaded is set.
            this.IsVisibleChanged += (s, e) => 
            {
                if ((bool)e.NewValue)
                {
                    Logger.Debug($"Поток {this}:{Thread.CurrentThread.ManagedThreadId} запускается");
                    string name = "";
                    if (HeatMapMode == 0)
                    {
                        // Mode 0 plots raw register words, so a fixed five-colour palette replaces
                        // whatever PaleteRangeString held; when the value actually changes this
                        // reruns the palette callback and resets TermoRange.
                        PaleteRangeString = "Black,Blue,Yellow,Red,White";
                        thread = new Thread(ModelRunADC);
                        thread.Start();
                        name="ADC";
                    }
                    else if (HeatMapMode == 1)
                    {
                        thread = new Thread(this.ModelRun);
                        thread.Start();
                        name = "C";
                        // PlotData compares each frame's data range with TermoRange, so the
                        // palette range in effect at this moment becomes the reference for the
                        // frames that follow.
                        TermoRange = heatmap.PaletteRange;
                    }
                    else if (HeatMapMode == 2)
                    {
                        thread = new Thread(this.ModelRunInterpolation);
                        thread.Start();
                        name = "DrawInterPolation";
                        TermoRange = heatmap.PaletteRange;
                    }
                    else if (HeatMapMode == 3)
                    {

                        // A fresh token source per showing; the task runs UpdateCurrentModel,
                        // which polls about once a second until this token is cancelled or one of
                        // its Global exit conditions holds.
                        UpdateDataTask_CancelSource = new CancellationTokenSource();
                        UpdateDataTask_ = new Task(() =>
                        {
                            UpdateCurrentModel (UpdateDataTask_CancelSource.Token);
                        });
                        UpdateDataTask_.Start();

                    }
                    // name stays empty in mode 3, and the interpolation suffix is added for every
                    // mode above 1: mode 3 with Lanczos4 shows "Режим: Интерполяция:Lanczos4".
                    Title.Text = "Режим:" + name + (HeatMapMode > 1 ? (" Интерполяция:" + Enum.GetName(typeof(HeatMapControl.Interpolation), _heatMapInterpolation)) : "");
                }
                else
                {
                    Logger.Debug($"Поток {this}:{Thread.CurrentThread.ManagedThreadId} останавливается");
                    if (UpdateDataTask_ != null)
                    {

                        // Cancellation is cooperative: a ModelRunCv call already under way
                        // finishes, and the loop in UpdateCurrentModel sees the token on its next
                        // pass.
                        UpdateDataTask_CancelSource.Cancel();
                    }
                    // Releases a worker waiting for a render that will not complete while hidden;
                    // as an AutoResetEvent it stays set until one wait consumes it, and the loops
                    // call Reset before each new plot so a leftover signal is cleared.
                    renderComplete.Set();

                }
            };
           
        }
        /// <summary>
        /// -1 means live data; a value of 0 or more names the journal snapshot ModelRunCv should
        /// load, and ModelRunCv puts it back to -1 after a load, when the file is not found, or on
        /// an exception.
        /// </summary>
        private int currSnap = -1;
        /// <summary>
        /// Only requests cancellation of the mode-3 task; exceptions such as a disposed token
        /// source are swallowed, and the thread-based modes 0 to 2 are unaffected.
        /// </summary>
        public void StopUpdates()
        {
            try { if (UpdateDataTask_CancelSource != null)
                    UpdateDataTask_CancelSource.Cancel();
            }
            catch { }
        }
        /// <summary>
        /// Loop body for the mode-3 task, one ModelRunCv pass per second. Offline it ends at the
        /// first failed pass or when the device window closes. Online a failed pass while
        /// Global.IsUnloaded is set just waits and retries, and otherwise hands over to
        /// CheckConnectAndMessage, continuing only when that reports the link is back.
        /// </summary>
        private void UpdateCurrentModel(CancellationToken cancellationToken)
        {

            if (Global.isOfflineMode)
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (!Global.IsDeviceWindow) break;
                    if (!UpdateSettings(cancellationToken)) return;
                    Thread.Sleep(1000);
                }
            }
            else
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (Global.IsAppClosing || !Global.IsDeviceWindow) break;
                    // With Global.IsUnloaded set and no snapshot pending the loop ends;
                    // RequestJournalSnapRedraw sets IsUnloaded and ModelRunCv returns CurrSnap to
                    // -1, so once a snapshot load has finished and IsUnloaded is still set, the
                    // task stops here.
                    if (Global.IsUnloaded && CurrSnap<0 ) break;
                    if (Global.isOfflineMode) break;
                    if (!UpdateSettings(cancellationToken))
                    {
                        if (Global.IsUnloaded)
                        {
                            Thread.Sleep(1000);
                            continue;
                        }
                        if (!CheckConnectAndMessage()) break;
                    }
                    Thread.Sleep(1000);
                }
            }
        }
        /// <summary>
        /// true when ModelRunCv drew a frame or skipped one, false when one of its guards blocked
        /// it or a read failed; the caller decides whether to check the connection.
        /// </summary>
        protected bool UpdateSettings(CancellationToken cancellationToken)
        {
            if (!ModelRunCv(cancellationToken)) { return false; }




            return true;
        }


        /// <summary>
        /// Returns true when the device answers (CheckConnect) or the disconnect dialog is
        /// suppressed, and false on app shutdown, unload, a closed device window, dispatcher
        /// shutdown, or once the dialog has been shown. Either dialog answer stops Modbus exchange
        /// and clears IsDeviceWindow; only a true answer also navigates to the main page.
        /// </summary>
        public bool CheckConnectAndMessage()
        {

            bool isExit = false;
            while (!isExit)
            {
                if (Global.IsAppClosing) return false;
                if (Global.IsUnloaded) return false;
                if (!Global.IsDeviceWindow)  return false;
                if (Application.Current == null || Application.Current.Dispatcher.HasShutdownStarted)
                    return false;
                // One probe per pass; while a disconnect dialog is already marked visible, the
                // Invoke body below does nothing and the loop probes again with no pause in
                // between.
                if (CheckConnect()) break;
                if (Global.IsAppClosing) return false;
                if (Application.Current == null || Application.Current.Dispatcher.HasShutdownStarted)
                    return false;
                if (Global.ShouldSuppressDisconnectDialog) break;
                // Invoke is synchronous, so isExit is written on the dispatcher thread before the
                // while condition reads it again.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (Global.IsAppClosing || Global.ShouldSuppressDisconnectDialog) return;
                    // The single & evaluates both bool operands; with plain bools the result is
                    // the same as with &&.
                    if (!Global.IsDisconnectDialogVisible & Global.IsDeviceWindow)
                    {
                    if (MessageWindow.ShowDialogMessageDisconnect("Потеря связи с устройством", "Предупреждение"))
                    {
                        (Application.Current.MainWindow as MainWindow).GoToMainPage(true);
                            isExit = true;
                            Global.modbusClient.GetMemMap(Global.DeviceNum).modbusTransport.IsExchange = false;
                        Global.IsDeviceWindow = false;
                        Global.IsDisconnectDialogVisible = false;
                    }
                    else 
                        {
                            isExit = true;
                            Global.IsDeviceWindow = false;
                            Global.modbusClient.GetMemMap(Global.DeviceNum).modbusTransport.IsExchange = false;
                        Global.IsDisconnectDialogVisible = false;
                    }


                    }
                });

            }
            return !isExit;
        }

        /// <summary>
        /// count is 1, so this is a single attempt; a suppressed dialog or a paused device thread
        /// counts as connected without touching the device, otherwise the firmware check on the
        /// memory map decides.
        /// </summary>
        private bool CheckConnect()
        {
            if (Global.ShouldSuppressDisconnectDialog)
                return true;
            int count = 1;
            for (int i = 0; i < count; i++)
            {
                if (Global.IsPauseDeviceThreadUpdate) { return true; }
                if (Global.modbusClient.GetMemMap(Global.DeviceNum).checkIsFirmware())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Number read from bytes 20 to 21 of the last snapshot file; when it is 0 or more, a
        /// ModelRunCv pass that returns from neither the live nor the snapshot branch re-marks that
        /// snapshot's cell.
        /// </summary>
        public short snapshotNum = -1;

        /// <summary>
        /// Mode 1: first replays the frame saved by a previous run, then loops reading 768 floats
        /// (GetResultFloat0xX000 at address 24576, 123 registers per request), maps them onto the
        /// 32 × 24 grid and plots, waiting for each render before saving a copy for the next
        /// showing.
        /// </summary>
        private void ModelRun()
        {

        Logger.Debug($"Поток {this}:{Thread.CurrentThread.ManagedThreadId} запусщен");
            try
            {
                if(x_data_save!=null && y_data_save!=null && f_data_save!=null)
                {
                    Dispatcher.BeginInvoke(new Action(() => { PlotData(f_data_save, x_data_save, y_data_save); }));
                    // The first device read starts only after the replayed frame has rendered or
                    // the control was hidden.
                    renderComplete.WaitOne();

                }

                // 33 and 25 coordinates, one more than the 32 columns and 24 rows of f_data, which
                // is indexed [column, row].
                double[] x_data = new double[33];
                double[] y_data = new double[25];
                double[,] f_data = new double[N, M];
                for (int tl = 0; tl <= (x_data.Length - 1); tl++)
                {
                    x_data[tl] = tl;
                }
                for (int tl = 0; tl <= (y_data.Length - 1); tl++)
                {
                    y_data[tl] = tl;
                }
                while (!Global.IsUnloaded)
                {
                    try
                    {
                        float[] result = null;

                        // Normally reads the device under Locker into the shared resultFloat; when
                        // isLocked is set, the last resultFloat is copied instead. Either way the
                        // loop works on its own copy, so another thread replacing resultFloat does
                        // not change this frame.
                        if (isLocked == false)
                        {
                            lock (Locker)
                            {
                                resultFloat = GetResultFloat0xX000(123, false, 24576 );
                                result = new float[resultFloat.Length];
                                System.Array.Copy(resultFloat, result, resultFloat.Length);
                            }
                            isLocked = false;
                        }
                        else
                        {
                            lock (Locker)
                            {
                                if (resultFloat != null)
                                {
                                    result = new float[resultFloat.Length];
                                    System.Array.Copy(resultFloat, result, resultFloat.Length);
                                }
                            }
                        }
                        // No data yet: go round the loop again at once.
                        if (result == null) continue;

                        if (!Global.IsUnloaded)
                        {
                            for (int i = 0; i < M; i++)
                            {
                                for (int j = 0; j < N; j++)
                                {
                                    // result is row-major (index = row * 32 + column) and rows are
                                    // flipped into f_data: result[0] (row 0, column 0) lands at
                                    // f_data[0, 23], and result[33] (row 1, column 1) at f_data[1,
                                    // 22].
                                    f_data[j, M - i - 1] = result[i * N + j];
                                    if (Global.IsUnloaded) break;
                                }
                            }

                        }

                        if (!Global.IsUnloaded)
                        {
                            // Reset before posting, so a signal left over from an earlier Set
                            // cannot release the WaitOne before this frame is drawn.
                            renderComplete.Reset();
                            Dispatcher.BeginInvoke(new Action(() => { PlotData(f_data, x_data, y_data); }));

                            renderComplete.WaitOne();
                            x_data_save = x_data;
                            y_data_save = y_data;
                            // f_data is reused and overwritten on the next pass, so the saved
                            // frame is a fresh array; Array.Copy on two-dimensional arrays copies
                            // all 768 elements in row-major order.
                            f_data_save = new double[f_data.GetUpperBound(0) + 1, f_data.GetUpperBound(1) + 1];
                            System.Array.Copy(f_data, f_data_save, f_data.Length);
                        }
                    }
                    catch (Exception error)
                    {
                        Logger.Error(error);
                    }
                }
            }
            finally
            {
                Logger.Debug($"Поток {this}:{Thread.CurrentThread.ManagedThreadId} остановлен");
            }
        }

        /// <summary>
        /// Mode 0: the same replay-then-loop shape as ModelRun, but it reads 768 raw 16-bit
        /// registers from address 12288 directly with SendRequest and plots the unsigned words
        /// without any conversion.
        /// </summary>
        private void ModelRunADC()
        {

            Logger.Debug($"Поток {this}:{Thread.CurrentThread.ManagedThreadId} запусщен");
            try
            {
            if (x_data_save1 != null && y_data_save1 != null && f_data_save1 != null)
            {
                Dispatcher.BeginInvoke(new Action(() => { PlotData(f_data_save1, x_data_save1, y_data_save1); }));
                renderComplete.WaitOne();

            }

            double[] x_data = new double[33];
            double[] y_data = new double[25];
            double[,] f_data = new double[N, M];
            for (int tl = 0; tl <= (x_data.Length - 1); tl++)
            {
                x_data[tl] = tl;
            }
            for (int i = 0; i <= (y_data.Length - 1); i++)
            {
                y_data[i] = i;
            }
            Random Rand = new Random();
            while (!Global.IsUnloaded)
            {
                try
                {
                    for (int a = 0; a < f_data.GetUpperBound(0); a++)
                        for (int b = 0; b < f_data.GetUpperBound(1); b++)
                            f_data[a, b] = Double.NaN;
                    const int baseAddr = 12288;
                    // 768 is a word count: req_buffer holds 1536 bytes. A chunk is 246 bytes (123
                    // registers) while at least 123 bytes remain, so 1536 splits into six chunks
                    // of 246 and a last one of 60 bytes, at register addresses 12288, 12411,
                    // 12534, 12657, 12780, 12903 and 13026.
                    const int packetmax_byteCount = 1536 / 2;
                    byte[] req_buffer = new byte[packetmax_byteCount * 2];
                    int bytes_buffer = packetmax_byteCount * 2;
                    int stepCounter = 0;
                    int regAddress = baseAddr;
                    int crcCounter_good = 0;
                    if (!Global.IsUnloaded)
                    {
                        while (bytes_buffer > 0)
                        {
                            // Returning here leaves the thread, not only this frame; the finally
                            // block still logs the stop.
                            if (!Global.IsDeviceWindow) return;
                            int packet_size = (bytes_buffer >= 123) ? 246 : (bytes_buffer);
                            byte[] request = new byte[packet_size];
                            regAddress = baseAddr + stepCounter / 2;
                            if (!Global.IsUnloaded)
                            {
                                // Polls the port every 100 ms; an unload breaks this wait, but the
                                // request below is still sent once before the unload check stops
                                // the loop.
                                while (!Global.modbusClient.GetMemMap(Global.DeviceNum).modbusTransport.SerialIsOpen())
                                {
                                    System.Threading.Thread.Sleep(100);
                                    if (Global.IsUnloaded) break;
                                }
                            }
                            else break;

                            request = Global.modbusClient.SendRequest(MB_Functions.MB_FUNC_READ_HOLDING, (ushort)regAddress, packet_size / 2, null);
                            if (request != null)
                            {
                                // A null reply, or one starting 0xff 0xff 0x80, leaves stepCounter
                                // and bytes_buffer unchanged, so the same chunk is requested
                                // again, with no limit on retries.
                                if (request != null && request.Length >= 3 && request[0] == 0xff && request[1] == 0xff && request[2] == 0x80)
                                {
                                }
                                else
                                {
                                    if (Global.IsUnloaded) break;
                                    // Takes packet_size bytes from the start of the reply, so the
                                    // reply must hold at least that many data bytes.
                                    Array.Copy(request, 0, req_buffer, stepCounter, packet_size);
                                    stepCounter = stepCounter + packet_size;
                                    bytes_buffer = bytes_buffer - packet_size;
                                    crcCounter_good = crcCounter_good + 1;
                                }

                            }

                        }
                    }
                    var result = new ushort[packetmax_byteCount];
                    if (!Global.IsUnloaded)
                    {
                        for (int i = 0; i < req_buffer.Length; i += 2)
                        {
                            // Each byte pair becomes one unsigned word in the byte order
                            // Modbus.Utility.Convert.GetWord applies; the 768 words then fill
                            // f_data with the same row flip as in ModelRun.
                            result[i / 2] = Modbus.Utility.Convert.GetWord(req_buffer[i], req_buffer[i + 1]);
                            if (Global.IsUnloaded) break;
                        }
                    }

                    if (!Global.IsUnloaded)
                    {
                        for (int i = 0; i < M; i++)
                        {
                            for (int j = 0; j < N; j++)
                            {
                                f_data[j, M - i - 1] = result[i * N + j];
                                if (Global.IsUnloaded) break;
                            }
                        }
                    }

                    if (!Global.IsUnloaded)
                    {
                        renderComplete.Reset();
                        Dispatcher.BeginInvoke(new Action(() => { PlotData(f_data, x_data, y_data); }));

                        renderComplete.WaitOne();
                        x_data_save1 = x_data;
                        y_data_save1 = y_data;
                        f_data_save1 = new double[f_data.GetUpperBound(0) + 1, f_data.GetUpperBound(1) + 1];
                        System.Array.Copy(f_data, f_data_save1, f_data.Length);
                    }
                }
                catch (Exception error)
                {
                    Logger.Error(error);
                }

            }
            }
            finally
            {
                Logger.Debug($"Поток {this}:{Thread.CurrentThread.ManagedThreadId} остановлен");
            }
        }

        /// <summary>
        /// Mode 2: reads floats like ModelRun, writes each as a pixel with ConvertFloatToColor,
        /// passes the 32 × 24 bitmap through EnlargeImage at scale 1 and reads the pixels back with
        /// ConvertColorToFloat. Fractions are lost on the way: 23.7 becomes 23, is stored as blue
        /// 63 and decodes as 63 − 40 = 23.
        /// </summary>
        private void ModelRunInterpolation()
        {

            Logger.Debug($"Поток {this}:{Thread.CurrentThread.ManagedThreadId} запусщен");
            try
            {
                if (x_data_save2 != null && y_data_save2 != null && f_data_save2 != null)
                {
                    Dispatcher.BeginInvoke(new Action(() => { PlotData(f_data_save2, x_data_save2, y_data_save2); }));
                    renderComplete.WaitOne();

                }

                double[] x_data = new double[33];
                double[] y_data = new double[25];
                double[,] f_data = new double[N, M];

                for (int tl = 0; tl <= (x_data.Length - 1); tl++)
                {
                    x_data[tl] = tl;
                }
                for (int tl = 0; tl <= (y_data.Length - 1); tl++)
                {
                    y_data[tl] = tl;
                }
                int j = 0;
                int i = 0;
                Random Rand = new Random();
                while (!Global.IsUnloaded)
                {
                    try
                    {
                        for (int a = 0; a < f_data.GetUpperBound(0); a++)
                            for (int b = 0; b < f_data.GetUpperBound(1); b++)
                                f_data[a, b] = Double.NaN;


                        float[] result = null;
                        if (isLocked == false)
                        {
                            lock (Locker)
                            {
                                resultFloat = GetResultFloat0xX000(123, false, 24576);
                                result = new float[resultFloat.Length];
                                System.Array.Copy(resultFloat, result, resultFloat.Length);
                            }
                            isLocked = false;
                        }
                        else
                        {
                            lock (Locker)
                            {
                                if (resultFloat != null)
                                {
                                    result = new float[resultFloat.Length];
                                    System.Array.Copy(resultFloat, result, resultFloat.Length);
                                }
                            }
                        }
                        if (result == null) continue;


                        // Format32bppRgb carries no alpha, which ConvertColorToFloat ignores
                        // anyway; rows are flipped while writing, so reading row i goes to pixel
                        // row 23 − i.
                        Bitmap bmp = new Bitmap(N, M, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                        if (!Global.IsUnloaded)
                        {
                            i = 0;
                            for (; i < M; i++)
                            {
                                j = 0;
                                for (; j < N; j++)
                                {
                                    if (i == 0) Console.WriteLine();
                                    bmp.SetPixel(j, M - i - 1, ConvertFloatToColor(result[i * N + j]));
                                    if (Global.IsUnloaded) break;
                                }
                            }
                        }

                        // Resize
                        IntPtr hBitmap = bmp.GetHbitmap();
                        // At scale 1 EnlargeImage makes a (int)(32 + 0.5) × (int)(24 + 0.5) = 32 ×
                        // 24 image, so this step keeps the size; the HBITMAP is freed right after
                        // the copy is made.
                        bmp = new Bitmap(EnlargeImage(global::System.Drawing.Image.FromHbitmap(hBitmap), 1));
                        DeleteObject(hBitmap);

                        // Распаковка битмап в массив
                        if (!Global.IsUnloaded)
                        {
                            i = 0;
                            for (; i < M; i++)
                            {
                                j = 0;
                                for (; j < N; j++)
                                {
                                    if (i >= 235) Console.WriteLine();
                                    // No flip here: bitmap row i already holds the flipped row, so
                                    // f_data[column, i] ends up in the same layout as in ModelRun.
                                    f_data[j, i] = ConvertColorToFloat(bmp.GetPixel(j, i));
                                    if (Global.IsUnloaded) break;
                                }
                            }
                        }



                        if (!Global.IsUnloaded)
                        {
                            renderComplete.Reset();
                            Dispatcher.BeginInvoke(new Action(() => { PlotData(f_data, x_data, y_data); }));

                            renderComplete.WaitOne();
                            x_data_save2 = x_data;
                            y_data_save2 = y_data;
                            f_data_save2 = new double[f_data.GetUpperBound(0) + 1, f_data.GetUpperBound(1) + 1];
                            System.Array.Copy(f_data, f_data_save2, f_data.Length);
                        }

                    }
                    catch (Exception error)
                    {
                        Logger.Error(error);
                    }

                }
            }
            finally
            {
                Logger.Debug($"Поток {this}:{Thread.CurrentThread.ManagedThreadId} остановлен");
            }
        }


        
        /// <summary>
        /// Loads snapshot snapNom synchronously on the caller's thread. CurrSnap is set first, then
        /// IsUnloaded, which GetResultInt0xX000FromData requires before it decodes anything, and
        /// the device-thread pause; _snapLoadInProgress keeps the live branch out while this call
        /// runs, including the moment after CurrSnap has gone back to -1. The snapshot branch posts
        /// PlotData without waiting on renderComplete, so calling this from the dispatcher does not
        /// block on its own render.
        /// </summary>
        public void RequestJournalSnapRedraw(int snapNom)
        {
            CurrSnap = snapNom;
            Global.IsUnloaded = true;
            Global.IsPauseDeviceThreadUpdate = true;
            _snapLoadInProgress = true;
            try
            {
                ModelRunCv(CancellationToken.None);
            }
            catch (Exception error)
            {
                Logger.Error(error);
            }
            finally
            {
                _snapLoadInProgress = false;
            }
        }

        /// <summary>
        /// volatile because the mode-3 task reads it while another thread sets it here.
        /// </summary>
        volatile bool _snapLoadInProgress;
        /// <summary>
        /// Counts live passes; with the one-second sleep in UpdateCurrentModel the matrix is read
        /// from the device on every third pass (counter 3, 6, 9 and so on) or whenever cashResult
        /// is still null, and the other passes return after updating the marks.
        /// </summary>
        int _liveTickCounter;
        const int ThermoEveryNTicks = 3;

        /// <summary>
        /// One display pass. Live branch (CurrSnap below 0, port open): refresh the snapshot marks
        /// on the board and, on matrix ticks, read and plot the matrix. Snapshot branch (CurrSnap 0
        /// or more): load the file, apply its header values, mark its cell and plot. Otherwise
        /// re-mark snapshotNum's cell. Returns false when a guard blocks the pass, a read fails or
        /// an exception is caught.
        /// </summary>
        private bool ModelRunCv(CancellationToken cancellationToken)
        {
            if (_snapLoadInProgress && CurrSnap < 0)
                return false;
            if (Global.IsPauseDeviceThreadUpdate && CurrSnap < 0)
                return false;

            Logger.Debug($"Поток {this}:{Thread.CurrentThread.ManagedThreadId} запусщен");
            try
            {
                

                // 321 × 241 coordinates for the 320 × 240 grid that PrintTermoToScreen makes from
                // the 32 × 24 matrix at ten times the size.
                double[] x_data = new double[(N * 10) + 1];
                double[] y_data = new double[(M * 10) + 1];
                double[,] f_data = new double[N * 10, M * 10];
                for (int tl = 0; tl <= (x_data.Length - 1); tl++)
                {
                    x_data[tl] = tl;
                }
                for (int tl = 0; tl <= (y_data.Length - 1); tl++)
                {
                    y_data[tl] = tl;
                }
                int j = 0;
                int i = 0;

                // Live data only when no snapshot is pending or loading, the control is not
                // unloaded and the port is open; otherwise control falls through to the snapshot
                // or re-mark branches.
                if (CurrSnap < 0 && !_snapLoadInProgress && !Global.IsUnloaded
                    && Global.modbusClient.GetMemMap(Global.DeviceNum).modbusTransport.SerialIsOpen())
                {
                    try
                    {
                        _liveTickCounter++;
                        bool wantThermo = (_liveTickCounter % ThermoEveryNTicks) == 0
                                          || cashResult == null;
                        short[] result = null;
                        float[] result_1 = null;
                        lock (Locker)
                        {
                            try
                            {
                                // The hash flags are scratch values: they are cleared, recomputed
                                // from the journal below and copied to the bound properties in one
                                // pass, so bindings see only the final result.
                                foreach (var el in Global._boardExt)
                                {
                                    el.isHashBlinkMark = false;
                                    el.isHashMark = false;
                                }

                                // Refreshes the per-snapshot flags for the newest entries: with
                                // journal numbers up to 349 this asks for base 349 and count 200;
                                // with a highest number of 50, base 50 and count 51. An empty
                                // journal skips the request.
                                if (Global.PictureJournalsGlobal.Count > 0)
                                {
                                    int maxNoms = Global.PictureJournalsGlobal[0].nom;
                                    foreach (var el in Global.PictureJournalsGlobal)
                                    {
                                        if (el.nom > maxNoms) maxNoms = el.nom;
                                    }
                                    int curCount = maxNoms + 1;
                                    if (curCount > 200) curCount = 200;
                                    if (curCount > 0)
                                        UpdatePixMatrixInfo((short)maxNoms, (short)curCount);
                                }

                                for (int k = 0; k < Global._boardExt.Count; k++)
                                    Global._boardExt[k].StageMapHash = 0;

                                // Walks the journal from its last entry to its first. Only entries
                                // with the non-reset flag set change a cell: a second-stage entry
                                // always overwrites the cell (blink if active, solid otherwise)
                                // and sets StageMapHash to 1, while a first-stage entry marks the
                                // cell only if it has no mark yet and StageMapHash is 0. So a
                                // second-stage entry wins over any first-stage one whatever the
                                // order.
                                for (int idx = Global.PictureJournalsGlobal.Count - 1; idx >= 0; idx--)
                                {
                                    var el = Global.PictureJournalsGlobal[idx];
                                    if (el == null) continue;
                                    int xx = el.x;
                                    int yy = el.y;
                                    if (TryBoardIndex(xx, yy, out int pixnom) && SnapFlagsAvailable(el.nom))
                                    {
                                        if (Global.GetActivePixBySnaps[el.nom]
                                            & Global.GetNonResetPixBySnaps[el.nom]
                                            & el.IsSecondStage)
                                        {
                                            Global._boardExt[pixnom].isHashBlinkMark = true;
                                            Global._boardExt[pixnom].isHashMark = false;
                                            Global._boardExt[pixnom].StageMapHash = 1;
                                        }
                                        else if (!Global.GetActivePixBySnaps[el.nom]
                                                 & Global.GetNonResetPixBySnaps[el.nom]
                                                 & el.IsSecondStage)
                                        {
                                            Global._boardExt[pixnom].isHashMark = true;
                                            Global._boardExt[pixnom].StageMapHash = 1;
                                            Global._boardExt[pixnom].isHashBlinkMark = false;
                                        }
                                        else if (Global.GetActivePixBySnaps[el.nom]
                                                 & Global.GetNonResetPixBySnaps[el.nom]
                                                 & !el.IsSecondStage)
                                        {
                                            if (Global._boardExt[pixnom].StageMapHash <= 0
                                                && !Global._boardExt[pixnom].isHashBlinkMark
                                                && !Global._boardExt[pixnom].isHashMark
                                                && Global._boardExt[pixnom].StageMapHash == 0)
                                            {
                                                Global._boardExt[pixnom].isHashBlinkMark = true;
                                                Global._boardExt[pixnom].isHashMark = false;
                                                Global._boardExt[pixnom].StageMapHash = 0;
                                            }
                                        }
                                        else if (!Global.GetActivePixBySnaps[el.nom]
                                                 & Global.GetNonResetPixBySnaps[el.nom]
                                                 & !el.IsSecondStage)
                                        {
                                            if (Global._boardExt[pixnom].StageMapHash <= 0
                                                && !Global._boardExt[pixnom].isHashBlinkMark
                                                && !Global._boardExt[pixnom].isHashMark
                                                && Global._boardExt[pixnom].StageMapHash == 0)
                                            {
                                                Global._boardExt[pixnom].isHashMark = true;
                                                Global._boardExt[pixnom].isHashBlinkMark = false;
                                            }
                                        }
                                    }
                                }

                                foreach (var el in Global._boardExt)
                                {
                                    el.IsBlinkMark = el.isHashBlinkMark ? Visibility.Visible : Visibility.Collapsed;
                                    el.IsMark = el.isHashMark ? Visibility.Visible : Visibility.Collapsed;
                                    el.StageMap = el.StageMapHash;
                                }

                                // The journal entries get the same visibility: active and
                                // non-reset blinks, non-reset alone is solid, reset hides both;
                                // entries without flags available are left as they were.
                                foreach (var el in Global.PictureJournalsGlobal)
                                {
                                    if (!SnapFlagsAvailable(el.nom))
                                        continue;
                                    if (Global.GetNonResetPixBySnaps[el.nom] & Global.GetActivePixBySnaps[el.nom])
                                    {
                                        el.IsBlinkMark = Visibility.Visible;
                                        el.IsMark = Visibility.Collapsed;
                                    }
                                    else if (Global.GetNonResetPixBySnaps[el.nom] & !Global.GetActivePixBySnaps[el.nom])
                                    {
                                        el.IsBlinkMark = Visibility.Collapsed;
                                        el.IsMark = Visibility.Visible;
                                    }
                                    else if (!Global.GetNonResetPixBySnaps[el.nom])
                                    {
                                        el.IsBlinkMark = Visibility.Collapsed;
                                        el.IsMark = Visibility.Collapsed;
                                    }
                                }
                            }
                            catch (Exception error)
                            {
                                Logger.Error(error);
                            }

                            // On a matrix tick, 768 registers from address 12288 are read 120 at a
                            // time: six 240-byte requests and a last one of 96 bytes. With the
                            // port closed resultInt is not reassigned, so the previous array is
                            // copied as this frame.
                            if (wantThermo)
                            {
                                if (Global.modbusClient.GetMemMap(Global.DeviceNum).modbusTransport.SerialIsOpen())
                                    resultInt = GetResultInt0xX000(120, false, 12288);

                                if (resultInt != null)
                                {
                                    result = new short[resultInt.Length];
                                    System.Array.Copy(resultInt, result, resultInt.Length);
                                }
                            }
                            else if (cashResult != null)
                            {
                                // Off-tick with a cached frame: the marks above are refreshed but
                                // nothing is redrawn. Returning inside the lock statement releases
                                // Locker as the block exits.
                                return true;
                            }
                        }
                        isLocked = false;
                        // No matrix this tick; online, UpdateCurrentModel then runs
                        // CheckConnectAndMessage.
                        if (result == null) return false;


                        Bitmap bmp = null;


                        // Caching the frame is what lets the next two passes skip the device read.
                        cashResult = new short[result.Length];
                        System.Array.Copy(result, cashResult, result.Length);
                        // Turns the 768 values into the 320 × 240 smoothed grid; bmp receives the
                        // enlarged bitmap.
                        f_data = PrintTermoToScreen(ref bmp, result);



                        if (!Global.IsUnloaded)
                        {

                            renderComplete.Reset();
                            Dispatcher.BeginInvoke(new Action(() => { PlotData(f_data, x_data, y_data); }));
                            // Blocks this worker until PlotData reports the render done. If
                            // PlotData throws, the event is only set when the control is hidden.
                            renderComplete.WaitOne();
                            // A separate copy of the plotted frame; only live frames whose render
                            // was awaited reach this point.
                            x_data_save3 = x_data;
                            y_data_save3 = y_data;
                            f_data_save3 = new double[f_data.GetUpperBound(0) + 1, f_data.GetUpperBound(1) + 1];
                            System.Array.Copy(f_data, f_data_save3, f_data.Length);
                            return true;
                        }
                    }
                    catch (Exception error)
                    {
                        Logger.Error(error);
                        return false;
                    }

                }
                //индикация журнальных снимков
                if (CurrSnap >= 0)
                {

         
                    try
                    {
                        IsLoading = true;
                        // Files are named by four-digit snapshot number: 7 gives 0007.i, in the
                        // opened archive's folder (offlinePath) offline or under /s/f/ on the
                        // device.
                        string filename = CurrSnap.ToString("0000");
                        byte[] snap_buf = null;
                        string nameFile = "";
                        if (Global.isOfflineMode)
                        {
                            // Offline the snapshot has to exist as a file in Global.offlinePath.
                            nameFile = Path.Combine(Global.offlinePath, filename + ".i");

                            if (!System.IO.File.Exists(nameFile))
                            {
                                // File not found: CurrSnap goes back to -1 and the dialog is shown
                                // synchronously on the dispatcher; returning true keeps the mode-3
                                // loop going. Global.IsPauseDeviceThreadUpdate stays as
                                // RequestJournalSnapRedraw set it.
                                CurrSnap = -1;
                                IsLoading = false;
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    MessageWindow.ShowDialogMessage($"Файл не найден: {nameFile}", "Предупреждение");
                                });
                                return true;
                            }
                            FileStream _StreamRead = new FileStream(nameFile, FileMode.Open, FileAccess.Read);
                            snap_buf = new byte[_StreamRead.Length];
                            _StreamRead.Read(snap_buf, 0, (int)_StreamRead.Length);
                        }
                        else
                        {
                            nameFile = "/s/f/" + filename + ".i";
                            // A null buffer from the device makes the first Array.Copy below throw
                            // ArgumentNullException, which the catch logs before resetting
                            // CurrSnap.
                            snap_buf = Global.modbusClient.GetMemMap(Global.DeviceNum).GetFileSnap(nameFile);
                        }
                        int ver = 0;

                        if (Global.FlagFWUpper450) ver = 1;
                        if (Global.FlagFWUpper470) ver = 4;
                        short Ta = 0;
                        ushort ust_Tust = 0;
                        ushort ust_Tust_stage2 = 0;
                        ushort ust_dT_1 = 0, ust_dT_2 = 0;
                        ushort t_max = 0;
                        ushort stage = 0;
                        ushort ust_t_srab = 0;
                        ushort ust_t_srab_stage2 = 0;
                        ushort ust_dT_srab_1 = 0, ust_dT_srab_2 = 0;
                        int offset = 0;



                        // Header layout: bytes 0–3 a number, 4–7 the file version, 8–15 a 64-bit
                        // field, 16–17 column, 18–19 row, 20–21 the snapshot number, all in
                        // BitConverter's machine byte order; the fields from byte 22 on depend on
                        // the version read here.
                        offset = 4;
                        byte[] bytesBuf = new byte[4];
                        Array.Copy(snap_buf, offset, bytesBuf, 0, 4);
                        ver = (int)BitConverter.ToUInt32(bytesBuf, 0); offset += 4;
                        // Versions 4 and up. For version 4: Ta at 22, ust_Tust 24, ust_Tust_stage2
                        // 26, t_max 28, data_time 30, butVal 34, stage 38, ust_t_srab 40,
                        // ust_t_srab_stage2 42 and timeUnic 44, ending at 46. Version 5 adds two
                        // words after byte 28 and two after ust_t_srab_stage2, moving t_max to 32
                        // and ending at 54, the SnapHeaderV5Packed size.
                        if (ver >= 4)
                        {
                            offset = 22;
                            bytesBuf = new byte[2];
                            Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                            Ta = BitConverter.ToInt16(bytesBuf, 0); offset += 2;

                            bytesBuf = new byte[2];
                            Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                            ust_Tust = (BitConverter.ToUInt16(bytesBuf, 0)); offset += 2;

                            bytesBuf = new byte[2];
                            Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                            ust_Tust_stage2 = BitConverter.ToUInt16(bytesBuf, 0); offset += 2;

                            if (ver >= 5)
                            {
                                bytesBuf = new byte[2];
                                Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                                ust_dT_1 = BitConverter.ToUInt16(bytesBuf, 0); offset += 2;
                                bytesBuf = new byte[2];
                                Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                                ust_dT_2 = BitConverter.ToUInt16(bytesBuf, 0); offset += 2;
                            }


                            bytesBuf = new byte[2];
                            Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                            t_max = (BitConverter.ToUInt16(bytesBuf, 0)); offset += 2;

                            bytesBuf = new byte[4];
                            Array.Copy(snap_buf, offset, bytesBuf, 0, 4);
                            UInt32 data_time = BitConverter.ToUInt32(bytesBuf, 0); offset += 4;

                            bytesBuf = new byte[4];
                            Array.Copy(snap_buf, offset, bytesBuf, 0, 4);
                            UInt32 butVal = BitConverter.ToUInt32(bytesBuf, 0); offset += 4;

                            bytesBuf = new byte[2];
                            Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                            stage = BitConverter.ToUInt16(bytesBuf, 0); offset += 2;


                            bytesBuf = new byte[2];
                            Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                            ust_t_srab = BitConverter.ToUInt16(bytesBuf, 0); offset += 2;

                            bytesBuf = new byte[2];
                            Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                            ust_t_srab_stage2 = BitConverter.ToUInt16(bytesBuf, 0); offset += 2;
                            if (ver >= 5)
                            {
                                bytesBuf = new byte[2];
                                Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                                ust_dT_srab_1 = BitConverter.ToUInt16(bytesBuf, 0); offset += 2;
                                bytesBuf = new byte[2];
                                Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                                ust_dT_srab_2 = BitConverter.ToUInt16(bytesBuf, 0); offset += 2;
                            }

                            bytesBuf = new byte[2];
                            Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                            ushort timeUnic = BitConverter.ToUInt16(bytesBuf, 0); offset += 2;
                        }
                        else if (ver == 0)
                        {
                            // Version 0 stops after butVal (Ta 22, ust_Tust 24, t_max 26,
                            // data_time 28, butVal 32), so stage and both delays stay 0.
                            offset = 22;
                            bytesBuf = new byte[2];
                            Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                            Ta = BitConverter.ToInt16(bytesBuf, 0); offset += 2;

                            bytesBuf = new byte[2];
                            Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                            ust_Tust = (BitConverter.ToUInt16(bytesBuf, 0)); offset += 2;


                            bytesBuf = new byte[2];
                            Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                            t_max = (BitConverter.ToUInt16(bytesBuf, 0)); offset += 2;

                            bytesBuf = new byte[4];
                            Array.Copy(snap_buf, offset, bytesBuf, 0, 4);
                            UInt32 data_time = BitConverter.ToUInt32(bytesBuf, 0); offset += 4;

                            bytesBuf = new byte[4];
                            Array.Copy(snap_buf, offset, bytesBuf, 0, 4);
                            UInt32 butVal = BitConverter.ToUInt32(bytesBuf, 0); offset += 4;


                        }
                        else
                        {
                            // Versions 1 to 3, and any value that turned negative in the int cast:
                            // no stage-2 fields; stage sits at 36, ust_t_srab at 38 and timeUnic
                            // at 40.
                            offset = 22;
                            bytesBuf = new byte[2];
                            Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                            Ta = BitConverter.ToInt16(bytesBuf, 0); offset += 2;

                            bytesBuf = new byte[2];
                            Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                            ust_Tust = (BitConverter.ToUInt16(bytesBuf, 0)); offset += 2;

                            bytesBuf = new byte[2];
                            Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                            t_max = (BitConverter.ToUInt16(bytesBuf, 0)); offset += 2;

                            bytesBuf = new byte[4];
                            Array.Copy(snap_buf, offset, bytesBuf, 0, 4);
                            UInt32 data_time = BitConverter.ToUInt32(bytesBuf, 0); offset += 4;

                            bytesBuf = new byte[4];
                            Array.Copy(snap_buf, offset, bytesBuf, 0, 4);
                            UInt32 butVal = BitConverter.ToUInt32(bytesBuf, 0); offset += 4;

                            bytesBuf = new byte[2];
                            Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                            stage = BitConverter.ToUInt16(bytesBuf, 0); offset += 2;


                            bytesBuf = new byte[2];
                            Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                            ust_t_srab = BitConverter.ToUInt16(bytesBuf, 0); offset += 2;

                            bytesBuf = new byte[2];
                            Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                            ushort timeUnic = BitConverter.ToUInt16(bytesBuf, 0); offset += 2;
                        }


                        // Only the first journal entry with this number receives Ta.
                        if (Global.PictureJournalsGlobal != null)
                            foreach (var el in Global.PictureJournalsGlobal)
                            {
                                if (el.nom == CurrSnap)
                                {
                                    el.Ta = Ta;
                                    break;
                                }
                            }
                        Global.TempEnvariment = Ta.ToString();
                        Global.OverHeat = t_max.ToString();
                        Global.Stage = stage;
                        // From version 5 on StageIsMask is set, which changes how
                        // JournalModel.IsAlarmStage is asked about Global.Stage below.
                        Global.StageIsMask = ver >= 5;


                        // Runs synchronously on the dispatcher and does nothing when the control
                        // has no ZalsariaView ancestor. The F values are ust * 1.8 + 32 truncated,
                        // so 55 gives 131; the minute values use integer division, so 150 gives 2.
                        Dispatcher.Invoke(() =>
                        {
                            var SeriaWindow = ExVisualTreeHelper.FindVisualParent<ZalsariaView>(this);
                            if (SeriaWindow != null)
                            {
                                SeriaWindow.mainView.zalsariaMainModelView.AdmissibleTemp.Value = ust_Tust;
                                SeriaWindow.mainView.zalsariaMainModelView.AdmissibleTempF.Value = (uint)(ust_Tust * 1.8 + 32);
                                SeriaWindow.mainView.zalsariaMainModelView.AdmissibleTempStage2.Value = ust_Tust_stage2;
                                SeriaWindow.mainView.zalsariaMainModelView.AdmissibleTempFStage2.Value = (uint)(ust_Tust_stage2 * 1.8 + 32);
                                SeriaWindow.mainView.zalsariaMainModelView.OverHeat = t_max;
                                SeriaWindow.mainView.zalsariaMainModelView.TempEnvariment = Ta;
                                SeriaWindow.mainView.zalsariaMainModelView.WarningDelay.Value = ust_t_srab;
                                SeriaWindow.mainView.zalsariaMainModelView.WarningDelayMin.Value = ust_t_srab / 60u;
                                SeriaWindow.mainView.zalsariaMainModelView.WarningDelayStage2.Value = ust_t_srab_stage2;
                                SeriaWindow.mainView.zalsariaMainModelView.WarningDelayMinStage2.Value = ust_t_srab_stage2 / 60u;
                                // Only version 5 files carry these four values; ApplyFromSnapshot
                                // also needs Global.Ntc and its AmbientStage1 to exist.
                                if (ver >= 5 && Global.Ntc != null && Global.Ntc.AmbientStage1 != null)
                                    Global.Ntc.ApplyFromSnapshot(ust_dT_1, ust_dT_2, ust_dT_srab_1, ust_dT_srab_2);
                                SeriaWindow.mainView.zalsariaMainModelView.RefreshStageValueBrushes();
                            }
                        });
                        IsLoading = false;
                        // Clearing the pause here, before the matrix is decoded, is what lets
                        // UpdatePixMatrixInfo below run, since it returns at once while the pause
                        // is set.
                        Global.IsPauseDeviceThreadUpdate = false;
                        {
                            var y = 0;
                            var x = 0;
                            for (x = 0; x < f_data.GetUpperBound(0); x++)
                                for (y = 0; y < f_data.GetUpperBound(1); y++)
                                    f_data[x, y] = Double.NaN;
                        }




                        short[] result = null;

                        float[] result_1 = null;
                        if (isLocked == false)
                        {
                            lock (Locker)
                            {
                                offset = 0;
                                bytesBuf = new byte[4];
                                Array.Copy(snap_buf, offset, bytesBuf, 0, 4);
                                UInt32 num = BitConverter.ToUInt32(bytesBuf, 0); offset += 4;

                                bytesBuf = new byte[4];
                                Array.Copy(snap_buf, offset, bytesBuf, 0, 4);
                                UInt32 fileVersion = BitConverter.ToUInt32(bytesBuf, 0); offset += 4;

                                bytesBuf = new byte[8];
                                Array.Copy(snap_buf, offset, bytesBuf, 0, 8);
                                UInt64 butStrut = BitConverter.ToUInt64(bytesBuf, 0); offset += 8;

                                bytesBuf = new byte[2];
                                Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                                // xx and yy are the class fields, so the trailing re-mark branch
                                // of later passes reuses this snapshot's column and row.
                                xx = BitConverter.ToInt16(bytesBuf, 0); offset += 2;

                                bytesBuf = new byte[2];
                                Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                                yy = BitConverter.ToInt16(bytesBuf, 0); offset += 2;

                                bytesBuf = new byte[2];
                                Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                                snapshotNum = BitConverter.ToInt16(bytesBuf, 0); offset += 2;

                                // fileVersion is the file version, so SnapMatrixOffset sees the same
                                // value as ver.
                                int matrixOffset = SnapMatrixOffset(snap_buf, (int)fileVersion);
                                // Decodes 768 int16 values from matrixOffset; it gives null when
                                // Global.IsUnloaded is clear or the buffer is shorter than
                                // matrixOffset + 1536, and then CurrSnap keeps its value so the
                                // next pass tries the same snapshot again.
                                resultInt = GetResultInt0xX000FromData(ref snap_buf, matrixOffset, false, CurrSnap);
                                if (resultInt == null)
                                {
                                    return false;
                                }
                                result = new short[resultInt.Length];
                                System.Array.Copy(resultInt, result, resultInt.Length);

                                // Column and row are set before Mark because only the Mark setter
                                // raises the notifications for all three.
                                markElement.MarkRow = yy;
                                markElement.MarkColumn = xx;
                                markElement.Mark = true;
                                try
                                {
                                    UpdatePixMatrixInfo(snapshotNum, 1);
                                }
                                catch (Exception error)
                                {
                                    Logger.Error(error);
                                }
                                // 1 when JournalModel.IsAlarmStage accepts the header stage; it
                                // goes into the cell's StageMap below.
                                int stageBit = Zalsaria.Model.JournalModel.IsAlarmStage(Global.Stage, Global.StageIsMask) ? 1 : 0;
                                // Default is a solid mark; active together with non-reset makes it
                                // blink, and offline mode always forces solid, since
                                // UpdatePixMatrixInfo reads no flags offline.
                                bool showBlink = false;
                                bool showSolid = true;
                                if (SnapFlagsAvailable(snapshotNum))
                                {
                                    if (Global.GetActivePixBySnaps[snapshotNum] && Global.GetNonResetPixBySnaps[snapshotNum])
                                    {
                                        showBlink = true;
                                        showSolid = false;
                                    }
                                    else if (!Global.GetActivePixBySnaps[snapshotNum] && Global.GetNonResetPixBySnaps[snapshotNum])
                                    {
                                        showBlink = false;
                                        showSolid = true;
                                    }
                                }
                                if (Global.isOfflineMode)
                                {
                                    showBlink = false;
                                    showSolid = true;
                                }
                                // Copied into locals so the posted lambda uses this snapshot's
                                // values even if xx, yy or the flags change before the dispatcher
                                // runs it.
                                int markXx = xx;
                                int markYy = yy;
                                bool markBlink = showBlink;
                                bool markSolid = showSolid;
                                // Clears every cell's marks, then marks only this snapshot's cell;
                                // an out-of-range column or row leaves the board blank.
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    foreach (var el in Global._boardExt)
                                    {
                                        el.IsBlinkMark = Visibility.Collapsed;
                                        el.IsMark = Visibility.Collapsed;
                                    }
                                    if (!TryBoardIndex(markXx, markYy, out int pixnom))
                                        return;
                                    Global._boardExt[pixnom].StageMap = stageBit;
                                    Global._boardExt[pixnom].IsBlinkMark = markBlink ? Visibility.Visible : Visibility.Collapsed;
                                    Global._boardExt[pixnom].IsMark = markSolid ? Visibility.Visible : Visibility.Collapsed;
                                }));

                            }


                        }
                        isLocked = false;
                        if (result == null) return false;

                        Bitmap bmp = null;


                        f_data = PrintTermoToScreen(ref bmp, result);


                        // Unlike the live branch, nothing waits on renderComplete here, and
                        // CurrSnap returns to -1 before the plot is drawn.
                        renderComplete.Reset();
                        Dispatcher.BeginInvoke(new Action(() => { PlotData(f_data, x_data, y_data); }));
                        CurrSnap = -1;
                        return true;
                    }
                    catch (Exception error)
                    {
                        Logger.Error(error);
                         CurrSnap = -1;
                        return false;
                    }
                }
                //текущие снимки
                if (snapshotNum >= 0)
                {

                    // Called before the bounds check, subject to the same guards as any
                    // UpdatePixMatrixInfo call.
                    UpdatePixMatrixInfo(snapshotNum, 1);

                    if (TryBoardIndex(xx, yy, out int pixnom) && SnapFlagsAvailable(snapshotNum))
                    {
                        Global._boardExt[pixnom].StageMap = Zalsaria.Model.JournalModel.IsAlarmStage(Global.Stage, Global.StageIsMask) ? 1 : 0;

                        if (Global.GetNonResetPixBySnaps[snapshotNum] & Global.GetActivePixBySnaps[snapshotNum])
                        {
                            Global._boardExt[pixnom].IsBlinkMark = Visibility.Visible;
                            Global._boardExt[pixnom].IsMark = Visibility.Collapsed;
                        }
                        else
                        if (Global.GetNonResetPixBySnaps[snapshotNum] & !Global.GetActivePixBySnaps[snapshotNum])
                        {
                            Global._boardExt[pixnom].IsBlinkMark = Visibility.Collapsed;
                            Global._boardExt[pixnom].IsMark = Visibility.Visible;
                        }

                        else
                        if (!Global.GetNonResetPixBySnaps[snapshotNum])
                        {
                            Global._boardExt[pixnom].IsBlinkMark = Visibility.Collapsed;
                            Global._boardExt[pixnom].IsMark = Visibility.Visible;
                        }


                    }

                }
            }
            finally
            {
                Logger.Debug($"Поток {this}:{Thread.CurrentThread.ManagedThreadId} остановлен");
            }
            return true;
        }

        /// <summary>
        /// Encodes the 768 readings into a 32 × 24 ARGB bitmap (one pixel each, rows flipped),
        /// enlarges it ten times with OpenCV's Lanczos4 filter and decodes every pixel of the 320 ×
        /// 240 result into f_data[column, row]. Each reading spreads over a 10 × 10 block blended
        /// with its neighbours: result[0] ends up centred on columns 0–9, rows 230–239. Returns
        /// null for null input; bitmap receives the enlarged image.
        /// </summary>
        public double[,] PrintTermoToScreen(ref Bitmap bitmap, short[] result)
        {
            if (result == null) return null;


            double[] x_data = new double[(N * 10) + 1];
            double[] y_data = new double[(M * 10) + 1];
            double[,] f_data = new double[N * 10, M * 10];

            var j = 0;
            var i = 0;
            bitmap = new Bitmap(N, M, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            for (i = 0; i < M; i++)
            {
                for (j = 0; j < N; j++)
                {
                    if (i == 0) Console.WriteLine();
                    bitmap.SetPixel(j, M - i - 1, ConvertIntToColor(result[i * N + j]));
                }
            }


            bitmap = ResizeWithOpenCV(bitmap, 10);


            for (i = 0; i < M * 10; i++)
            {
                for (j = 0; j < N * 10; j++)
                {
                    if (i >= 235) Console.WriteLine();
                    f_data[j, i] = ConvertColorToFloat(bitmap.GetPixel(j, i));
                }
            }
            return f_data;
        }

        /// <summary>
        /// Scales both sides by scale with Lanczos4, converting through an OpenCV Mat: 32 × 24 at
        /// 10 gives 320 × 240. The filter works on each colour channel separately.
        /// </summary>
        public static Bitmap ResizeWithOpenCV(Bitmap bitmap, float scale)
        {
            var srcMat = BitmapConverter.ToMat(bitmap);
            var dstMat = new Mat();

            Cv2.Resize(srcMat, dstMat, new OpenCvSharp.Size(bitmap.Width * scale, bitmap.Height * scale), 0, 0, InterpolationFlags.Lanczos4);

            return BitmapConverter.ToBitmap(dstMat);
        }
        /// <summary>
        /// Same pipeline as the snapshot branch of ModelRunCv, but the file always comes from the
        /// device path /s/f/, only while Global.IsUnloaded is set, and the matrix read is the 1536
        /// bytes right after the block ModelRunCv decodes. It applies no header values, marks no
        /// cells, does not wait for the render and leaves CurrSnap unchanged.
        /// </summary>
        public void ModelRunCvSnap()
        {
            if(!Global.IsUnloaded)  return;
            Logger.Debug($"Поток {this}:{Thread.CurrentThread.ManagedThreadId} запусщен");
            try
            {
            double[] x_data = new double[(N * 10) + 1];
            double[] y_data = new double[(M * 10) + 1];
            double[,] f_data = new double[N * 10, M * 10];
            for (int tl = 0; tl <= (x_data.Length - 1); tl++)
            {
                x_data[tl] = tl;
            }
            for (int tl = 0; tl <= (y_data.Length - 1); tl++)
            {
                y_data[tl] = tl;
            }
            int j = 0;
            int i = 0;
            try
            {
                    int CurSnap = CurrSnap;
                string filename = CurSnap.ToString("0000");
                string nameFile = "/s/f/" + filename + ".i";
                byte[] snap_buf = Global.modbusClient.GetMemMap(Global.DeviceNum).GetFileSnap(nameFile);

                for (int x = 0; x < f_data.GetUpperBound(0); x++)
                    for (int y = 0; y < f_data.GetUpperBound(1); y++)
                        f_data[x, y] = Double.NaN;
                short[] result = null;

                float[] result_1 = null;
                if (isLocked == false)
                {
                    lock (Locker)
                    {
                        byte[] bytesBuf;
                        int offset = 0;
                        bytesBuf = new byte[4];
                        Array.Copy(snap_buf, offset, bytesBuf, 0, 4);
                        UInt32 num = BitConverter.ToUInt32(bytesBuf, 0); offset += 4;

                        bytesBuf = new byte[4];
                        Array.Copy(snap_buf, offset, bytesBuf, 0, 4);
                        UInt32 fileVersion = BitConverter.ToUInt32(bytesBuf, 0); offset += 4;

                        bytesBuf = new byte[8];
                        Array.Copy(snap_buf, offset, bytesBuf, 0, 8);
                        UInt64 butStrut = BitConverter.ToUInt64(bytesBuf, 0); offset += 8;


                        bytesBuf = new byte[2];
                        Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                       ushort X = BitConverter.ToUInt16(bytesBuf, 0); offset += 2;

                        bytesBuf = new byte[2];
                        Array.Copy(snap_buf, offset, bytesBuf, 0, 2);
                        ushort Y = BitConverter.ToUInt16(bytesBuf, 0); offset += 2;

                        resultInt = GetResultInt0xX000FromData(ref snap_buf, SnapMatrixOffset(snap_buf, (int)fileVersion) + 1536, false, CurrSnap);
                        result = new short[resultInt.Length];
                        System.Array.Copy(resultInt, result, resultInt.Length);
                    }
                    isLocked = false;
                }
                else
                {
                    lock (Locker)
                    {
                        if (result_1 != null)
                        {
                            result_1 = new float[result_1.Length];
                            System.Array.Copy(result_1, result, result_1.Length);
                        }
                    }
                }
                if (result == null) return;

                Bitmap bmp = new Bitmap(N, M, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                for (i = 0; i < M; i++)
                {
                    for (j = 0; j < N; j++)
                    {
                        if (i == 0) Console.WriteLine();
                        bmp.SetPixel(j, M - i - 1, ConvertIntToColor(result[i * N + j]));
                    }
                }


                bmp = ResizeWithOpenCV(bmp, 10);


                for (i = 0; i < M*10; i++)
                {
                    for (j = 0; j < N * 10; j++)
                    {
                        if (i >= 235) Console.WriteLine();
                        f_data[j, i] = ConvertColorToFloat(bmp.GetPixel(j, i));
                    }
                }

                renderComplete.Reset();

                Dispatcher.BeginInvoke(new Action(() => { PlotData(f_data, x_data, y_data); }));
                x_data_save3 = x_data;
                y_data_save3 = y_data;
                f_data_save3 = new double[f_data.GetUpperBound(0) + 1, f_data.GetUpperBound(1) + 1];
                System.Array.Copy(f_data, f_data_save3, f_data.Length);
            }
            catch (Exception error)
            {
                Logger.Error(error);
            }
            }
            finally
            {
                Logger.Debug($"Поток {this}:{Thread.CurrentThread.ManagedThreadId} остановлен");
            }
        }


        /// <summary>
        /// Decodes 768 int16 values from data at offset, two bytes each in BitConverter's machine
        /// byte order. Returns null unless Global.IsUnloaded is set, data is non-null and offset +
        /// 1536 fits in data. With saveToFile it also writes termoshot{nom}.csv into
        /// ModuleDirrectory and opens it through the shell.
        /// </summary>
        public short[] GetResultInt0xX000FromData(ref byte[] data, int offset, bool saveToFile, int nom)
        {
            if (!Global.IsUnloaded) return null;
            if (data == null) return null;
            short[] result = null;
            byte[] req_buffer = null;
            int packetmax_byteCount = N * M;
            int bytes_buffer = packetmax_byteCount * 2;
            if (offset < 0 || data.Length < offset + bytes_buffer) return null;
            req_buffer = new byte[bytes_buffer];
            Array.Copy(data, offset, req_buffer, 0, bytes_buffer);

            result = new short[packetmax_byteCount];
            for (int i = 0; i < req_buffer.Length; i += 2)
            {
                byte[] bytesBuf = new byte[2];
                Array.Copy(req_buffer, i, bytesBuf, 0, 2);
                result[i / 2] = BitConverter.ToInt16(bytesBuf, 0);
            }


            if (saveToFile)
            {
                string csvFile = ModuleDirrectory + "termoshot" + nom.ToString() + ".csv";
                try
                {
                    using (StreamWriter sw = new StreamWriter(csvFile, false))
                    {

                        string que = "";
                        for (int i = 0; i < req_buffer.Length; i += 2)
                        {
                            byte[] bytesBuf = new byte[2];
                            System.Array.Copy(req_buffer, i, bytesBuf, 0, 2);
                            Int16 val = BitConverter.ToInt16(bytesBuf, 0);

                            // A new line every 64 bytes, that is every 32 values, so the CSV has
                            // 24 lines of 32 semicolon-terminated values.
                            if (i % 64 == 0)
                            {
                                if (que != "") sw.WriteLine(que);
                                que = "";
                            }
                            que = que + val.ToString() + ";";

                            result[i / 2] = val;
                        }
                        sw.WriteLine(que);
                        sw.Close();
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Write failures of these two kinds are reported and the file is still handed
                    // to the shell below; other exceptions propagate to the caller.
                    MessageBox.Show("Файл защищен от записи");
                }

                Process process = new Process();
                process.StartInfo.FileName = csvFile;
                process.StartInfo.UseShellExecute = true;
                try
                {
                    // A file that does not exist or has no associated program makes Start throw;
                    // that is ignored.
                    process.Start();
                }
                catch (System.Exception)
                {
                }
            }
            return result;
        }
        /// <summary>
        /// Reads 768 registers from baseAddr in chunks of packetmax_register_count, for example 120
        /// per request from ModelRunCv. Returns null when the device window closes or the port is
        /// closed, without waiting. While Global.IsUnloaded is set no request goes out and 768
        /// zeros come back. A null or 0xff 0xff 0x80 reply repeats the chunk with no retry limit.
        /// </summary>
        public short[] GetResultInt0xX000(int packetmax_register_count, bool saveToFile, int baseAddr )
        {

            short[] result = null;
            byte[] req_buffer = null;
            int packetmax_byteCount = M * N;
            req_buffer = new byte[packetmax_byteCount * 2];
            int bytes_buffer = packetmax_byteCount * 2;
            int stepCounter = 0;
            int regAddress = baseAddr;
            int crcCounter_good = 0;
            if (!Global.IsUnloaded)
            {
                while (bytes_buffer > 0)
                {
                    if (!Global.IsDeviceWindow) return null;
                    int packet_size = (bytes_buffer >= packetmax_register_count * 2) ? (packetmax_register_count * 2) : (bytes_buffer);
                    byte[] request = new byte[packet_size];

                    regAddress = baseAddr+stepCounter/2;

                    if (!Global.IsUnloaded)
                    {
                        while (!Global.modbusClient.GetMemMap(Global.DeviceNum).modbusTransport.SerialIsOpen())
                        {
                            return null;
                        }
                    }
                    else break;
                    request = Global.modbusClient.SendRequest(MB_Functions.MB_FUNC_READ_HOLDING, (ushort)regAddress, packet_size / 2, null);

                    if (request != null)
                    {
                        if (request != null && request.Length >= 3 && request[0] == 0xff && request[1] == 0xff && request[2] == 0x80)
                        {
                        }
                        else
                        {
                            if (Global.IsUnloaded) break;
                            Array.Copy(request, 0, req_buffer, 0 + stepCounter, packet_size);
                            stepCounter = stepCounter + packet_size;
                            bytes_buffer = bytes_buffer - packet_size;
                            crcCounter_good = crcCounter_good + 1;
                        }

                    }
                }
            }

            result = new short[packetmax_byteCount];
            if (!Global.IsUnloaded)
            {
                for (int i = 0; i < req_buffer.Length; i += 2)
                {
                    byte[] bytesBuf = new byte[2];
                    Array.Copy(req_buffer, i, bytesBuf, 0, 2);
                    // Byte order follows Modbus.Utility.Convert.GetInt16, whereas
                    // GetResultInt0xX000FromData decodes with BitConverter.
                    result[i / 2] = Modbus.Utility.Convert.GetInt16(bytesBuf, 0);
                    if (Global.IsUnloaded) break;
                }
            }
            return result;
        }
        /// <summary>
        /// Asks the device for the flags of up to curCount snapshots counting down from curBase.
        /// The reply holds curRet and lastRet as int16 in bytes 0–3, then two bits per snapshot,
        /// four snapshots per byte from byte 4: bit 0 active and bit 1 non-reset for snapshot
        /// curRet, bits 2–3 for curRet − 1, and so on. Returns null offline, outside the device
        /// window, while paused, on short or negative replies and on exceptions.
        /// </summary>
        public bool[] UpdatePixMatrixInfo( short curBase, short curCount)
        {
            if (Global.isOfflineMode) return null;
            if (!Global.IsDeviceWindow) return null;
            if (Global.IsPauseDeviceThreadUpdate) return null;

            try
            {
                byte[] result = Global.modbusClient.GetMemMap(Global.DeviceNum).UpdatePixMatrix(curBase, curCount);

                if (result == null || result.Length < 4)
                    return null;

                byte[] bytesBuf = new byte[2];
                Array.Copy(result, 0, bytesBuf, 0, 2);
                short curRet = Modbus.Utility.Convert.GetInt16(bytesBuf, 0);
                Array.Copy(result, 2, bytesBuf, 0, 2);
                short lastRet = Modbus.Utility.Convert.GetInt16(bytesBuf, 0);

                if (curRet < 0 || lastRet <= 0)
                    return null;

                // toCopy is the smallest of lastRet, the pairs the reply can hold, and curRet + 1:
                // with a 54-byte reply, curRet 349 and lastRet 200 it is min(200, 200, 350) = 200,
                // covering snapshots 349 down to 150.
                int toCopy = lastRet;
                int maxBits = (result.Length - 4) * 4;
                if (toCopy > maxBits) toCopy = maxBits;
                if (toCopy > curRet + 1) toCopy = curRet + 1;
                if (toCopy <= 0)
                    return null;

                // Arrays shorter than curRet + 1 are replaced by new ones, which drops every
                // earlier flag; longer ones are kept and only the entries written below change.
                if (Global.GetNonResetPixBySnaps == null || Global.GetNonResetPixBySnaps.Length < curRet + 1)
                    Global.GetNonResetPixBySnaps = new bool[curRet + 1];
                if (Global.GetActivePixBySnaps == null || Global.GetActivePixBySnaps.Length < curRet + 1)
                    Global.GetActivePixBySnaps = new bool[curRet + 1];

                int nom = curRet;
                int counterBit = 0;
                for (int i = 0; i < toCopy; i++)
                {
                    // byteIndex is i / 4 + 4 while counterBit steps 0, 2, 4, 6 and wraps, so i = 5
                    // reads bits 2 and 3 of byte 5.
                    int byteIndex = i / 4 + 4;
                    if (nom < 0 || nom >= Global.GetActivePixBySnaps.Length || nom >= Global.GetNonResetPixBySnaps.Length
                        || byteIndex >= result.Length)
                        break;

                    byte rb = result[byteIndex];
                    Global.GetActivePixBySnaps[nom] = ((rb >> counterBit) & 0x01) == 1;
                    counterBit++;
                    Global.GetNonResetPixBySnaps[nom] = ((rb >> counterBit) & 0x01) == 1;
                    counterBit++;
                    counterBit %= 8;
                    nom--;
                }

                // Only whether the result is null carries information: the array holds toCopy * 2
                // false values, and the flags themselves are in the Global arrays.
                return new bool[toCopy * 2];
            }
            catch (Exception error)
            {
                Logger.Error(error);
                return null;
            }
        }
        /// <summary>
        /// The same chunked read, for 1536 registers decoded as 768 four-byte floats. With 123
        /// registers per chunk that is twelve chunks of 246 bytes, then 120. Unlike the integer
        /// read, it waits in 100 ms steps while the port is closed. Returns null offline and while
        /// IsDeviceWindow is not set.
        /// </summary>
        public float[] GetResultFloat0xX000(int packetmax_register_count, bool saveToFile, int baseAddr )
        {

            if (Global.isOfflineMode) return null;
            if (!Global.IsDeviceWindow) return null;
            float[] result = null;
            byte[] req_buffer = null;
            // 1536 registers, so req_buffer holds 3072 bytes.
            int packetmax_byteCount = N*M*2;
            req_buffer = new byte[packetmax_byteCount * 2];
            int bytes_buffer = packetmax_byteCount * 2;
            int stepCounter = 0;
            int regAddress = baseAddr;
            int crcCounter_good = 0;
            // While Global.IsUnloaded is set nothing is requested and 768 zeros are returned.
            if (!Global.IsUnloaded)
            {
                while (bytes_buffer > 0)
                {
                    int packet_size = (bytes_buffer >= packetmax_register_count * 2) ? (packetmax_register_count * 2) : (bytes_buffer);
                    byte[] request = new byte[packet_size];

                    regAddress = baseAddr + stepCounter / 2;

                    if (!Global.IsUnloaded)
                    {
                        while (!Global.modbusClient.GetMemMap(Global.DeviceNum).modbusTransport.SerialIsOpen())
                        {
                            System.Threading.Thread.Sleep(100);
                            if (Global.IsUnloaded) break;
                        }
                    }
                    else break;

                    request = Global.modbusClient.SendRequest(MB_Functions.MB_FUNC_READ_HOLDING, (ushort)regAddress, packet_size / 2, null);

                    if (request != null)
                    {
                        // Same retry rule as the integer read: a null or 0xff 0xff 0x80 reply
                        // repeats the chunk, with no limit.
                        if (request != null && request.Length >= 3 && request[0] == 0xff && request[1] == 0xff && request[2] == 0x80)
                        {
                        }
                        else
                        {
                            if (Global.IsUnloaded) break;
                            Array.Copy(request, 0, req_buffer, 0 + stepCounter, packet_size);
                            stepCounter = stepCounter + packet_size;
                            bytes_buffer = bytes_buffer - packet_size;
                            crcCounter_good = crcCounter_good + 1;
                        }

                    }
                }
            }
            result = new float[packetmax_byteCount / 2];
            if (!Global.IsUnloaded)
            {
                for (int i = 0; i < req_buffer.Length; i += 4)
                {
                    byte[] bytesBuf = new byte[4];
                    Array.Copy(req_buffer, i, bytesBuf, 0, 4);
                    // Each four bytes become one float in the word and byte order
                    // Modbus.Utility.Convert.GetFloat uses.
                    result[i / 4] = Modbus.Utility.Convert.GetFloat(bytesBuf, 0);
                    if (Global.IsUnloaded) break;
                }
            }


            if (saveToFile)
            {
                // The address is written as four hex digits, so 24576 gives termoshot0x6000.csv; a
                // new line starts every 128 bytes, that is every 32 floats.
                string csvFile = ModuleDirrectory + "termoshot0x"+baseAddr.ToString("X4")+".csv";
                try
                {
                    using (StreamWriter sw = new StreamWriter(csvFile, false))
                    {

                        string que = "";
                        for (int i = 0; i < req_buffer.Length; i += 4)
                        {
                            byte[] bytesBuf = new byte[4];
                            System.Array.Copy(req_buffer, i, bytesBuf, 0, 4);
                            float val = Modbus.Utility.Convert.GetFloat(bytesBuf, 0);

                            if (i % 128 == 0)
                            {
                                if (que != "") sw.WriteLine(que);
                                que = "";
                            }
                            que = que + val.ToString() + ";";

                            result[i / 4] = val;
                            if (Global.IsUnloaded) break;
                        }
                        sw.WriteLine(que);
                        sw.Close();
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    MessageBox.Show("Файл защищен от записи");
                }

                Process process = new Process();
                process.StartInfo.FileName = csvFile;
                process.StartInfo.UseShellExecute = true;
                try
                {
                    process.Start();
                }
                catch (System.Exception)
                {
                }
            }
            return result;

        }

        /// <summary>
        /// Must run on the dispatcher thread. It is skipped entirely while the Ntc overlay is open,
        /// and renderComplete is then set at once, so the worker goes on to its next frame.
        /// </summary>
        public void PlotData( double[,] _f_data, double[] _x_data, double[] _y_data)
        {
            if (Global.Ntc != null && Global.Ntc.IsOverlayOpen)
            {
                renderComplete.Set();
                return;
            }
            try
            {
                // Plot returns the id of this render task; the subscription below sets
                // renderComplete only when a completion with the same id arrives.
                long id = heatmap.Plot(_f_data, _x_data, _y_data);

                Range dataRange = InteractiveDataDisplay.WPF.HeatmapBuilder.GetMaxMin(_f_data);
                // When both the minimum and the maximum of the frame differ from TermoRange, the
                // palette is pinned to TermoRange so colours keep a fixed scale: with TermoRange
                // 0..100 and a frame spanning 20..40 the palette covers 0..100. If either bound
                // matches, the palette range is left as it is.
                if (dataRange.Max != TermoRange.Max && dataRange.Min != TermoRange.Min)
                {
                    heatmap.PaletteRange = TermoRange;

                }
                else
                {
                    dataRange = heatmap.DataRange;
                }


                // A new subscription is made on each call; each one waits for its own task id.
                heatmap.RenderCompletion.Where(rc => rc.TaskId == id).Subscribe(dummy =>
                {
                    renderComplete.Set(); // signal that the rendering of this particular heatmap task is complete
                });
            }
            catch (Exception error)
            {
                Logger.Error(error);
            }
        }


            /// <summary>
            /// Copies imageData straight into the pixel memory of a new 32bpp ARGB bitmap, so its
            /// length must not exceed stride × height, which is width × height × 4 for this format.
            /// </summary>
            private Bitmap GetBitmapFromBytes(int width, int height, byte[] imageData)
        {
            using (MemoryStream memoryStream = new MemoryStream(imageData))
            {
                Bitmap image = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                System.Drawing.Imaging.BitmapData bmpData = image.LockBits(
                    new System.Drawing.Rectangle(0, 0, image.Width, image.Height),
                    System.Drawing.Imaging.ImageLockMode.WriteOnly, image.PixelFormat);
                IntPtr pNative = bmpData.Scan0;
                Marshal.Copy(imageData, 0, pNative, imageData.Length);
                image.UnlockBits(bmpData);
                return image;
            }
        }
        /// <summary>
        /// Returns stride × height bytes of pixel memory in the bitmap's own format; the finally
        /// block unlocks the bits even when the copy throws.
        /// </summary>
        private byte[] GetBytesFromBitmap(Bitmap bitmap)
        {
            System.Drawing.Imaging.BitmapData bmpData = null;
            try
            {

                bmpData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly, bitmap.PixelFormat);
                int length = bmpData.Stride * bitmap.Height;

                byte[] bytes = new byte[length];


                Marshal.Copy(bmpData.Scan0, bytes, 0, length);
                return bytes;
            }
            finally
            {
                if (bmpData != null)
                    bitmap.UnlockBits(bmpData);
            }
        }
        /// <summary>
        /// Four bytes per float in BitConverter's machine byte order; ConvertBytesToFloats reverses
        /// it.
        /// </summary>
        private byte[] ConvertFloatsToBytes(float[] floats)
        {
            byte[] dataBytes = new byte[floats.Length * 4];
            for (int i = 0; i < floats.Length; i++)
            {
                byte[] bytes = global::System.BitConverter.GetBytes(floats[i]);
                global::System.Array.Copy(bytes, 0, dataBytes, i * 4, bytes.Length);
            }
            return dataBytes;
        }
        /// <summary>
        /// Trailing bytes beyond a multiple of four are ignored: 10 bytes give 2 floats.
        /// </summary>
        private float[] ConvertBytesToFloats(byte[] bytes)
        {
            float[] floats = new float[bytes.Length / 4];
            for (int i = 0; i < bytes.Length / 4; i++)
            {
                floats[i] = global::System.BitConverter.ToSingle(bytes, i * 4);
            }
            return floats;
        }
        //Увеличение картинки
        public System.Drawing.Image EnlargeImage(System.Drawing.Image original, int scale)
        {
            Bitmap enlargedImage = new Bitmap(
              (int)((original.Width * scale) + (scale * 0.5)),
              (int)((original.Height * scale) + (scale * 0.5)));

            using (Graphics graphics = Graphics.FromImage(enlargedImage))
            {
                // Disable interpolation
                graphics.InterpolationMode = global::System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;

                // Draw original image
                graphics.DrawImage(original, new Rectangle(Point.Empty, enlargedImage.Size));
            }
            return enlargedImage;
        }

        /// <summary>
        /// Truncates toward zero, adds 40 and uses the sum as a packed 0xAARRGGBB value: 25.9 gives
        /// 65, a colour with blue 65 and alpha, red and green 0.
        /// </summary>
        public DColor ConvertFloatToColor(float val)
        {
            int argb = (int)val + 40;
            return DColor.FromArgb(argb);
        }

        /// <summary>
        /// Same encoding for integers: -40 gives 0, and any value with val + 40 between 0 and 255
        /// sets only the blue byte.
        /// </summary>
        public DColor ConvertIntToColor(int val)
        {
            int argb = val + 40;
            return DColor.FromArgb(argb);
        }

        /// <summary>
        /// Rebuilds the number from blue, green and red as the low three bytes (bytes[0] is the low
        /// byte on a little-endian machine) and subtracts 40, so ConvertIntToColor values come back
        /// unchanged when val + 40 lies in 0..16777215: blue 65 gives 25. Alpha is ignored.
        /// </summary>
        public float ConvertColorToFloat(DColor val)
        {
            byte[] bytes = new byte[4];
            bytes[0] = val.B;
            bytes[1] = val.G;
            bytes[2] = val.R;
            bytes[3] = 0;
            return System.Convert.ToSingle(BitConverter.ToInt32(bytes, 0)) - 40f;
        }

        /// <summary>
        /// The user's Personal folder plus ZALSARIA\Matrix\; the trailing backslash lets file names
        /// be appended directly.
        /// </summary>
        public static string ModuleDirrectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\ZALSARIA\\Matrix\\";

        /// <summary>
        /// Default 1; the callback mirrors each change into _heatMapMode, but the visibility
        /// handler reads the property itself, so the mode in effect when the control is shown
        /// decides the worker.
        /// </summary>
        public static readonly DependencyProperty HeatMapModeProperty = DependencyProperty.Register(
           "HeatMapMode", typeof(int), typeof(HeatMapControl), new PropertyMetadata(1, (s, e) =>
           {
               if (s is HeatMapControl)
                   (s as HeatMapControl)._heatMapMode = (int)e.NewValue;
           })
           );

        /// <summary>
        /// Default Nearest, mirrored into _heatMapInterpolation, which the title text reads.
        /// </summary>
        public static readonly DependencyProperty HeatMapInterpolationProperty = DependencyProperty.Register(
           "HeatMapInterpolation", typeof(Interpolation), typeof(HeatMapControl), new PropertyMetadata(Interpolation.Nearest, (s, e) =>
           {
               if (s is HeatMapControl)
                   (s as HeatMapControl)._heatMapInterpolation = (Interpolation)e.NewValue;
           })
           );


        public static readonly DependencyProperty InfoVisibilityProperty = DependencyProperty.Register(
           "InfoVisibility", typeof(Visibility), typeof(HeatMapControl), new PropertyMetadata(Visibility.Collapsed)
           );
        /// <summary>
        /// Parsed by Palette.Parse when the constructor assigns it to PaleteRangeString; mode 0
        /// replaces it when the control is shown.
        /// </summary>
        public static readonly string paleteRangeStringDefault = "-20=#000000,-19=#0f135a,0=#0f135a,20=#19174B,#0b1394=30,#FF0000=60,#FBFF91=90,#ffffff=120";
        /// <summary>
        /// Default metadata is Palette.Heat as a string. The callback runs only when the value
        /// changes: it parses the new string, keeps Palette.Heat if parsing throws, and sets both
        /// TermoRange and the heatmap's palette from the result.
        /// </summary>
        public static readonly DependencyProperty PaleteRangeStringProperty = DependencyProperty.Register(
          "PaleteRangeString", typeof(string), typeof(HeatMapControl), new PropertyMetadata(InteractiveDataDisplay.WPF.Palette.Heat.ToString(), (s, e) =>
          {
              var heatmap = s as HeatMapControl;
              var strPallete = e.NewValue as string;
              InteractiveDataDisplay.WPF.Palette newPallete= InteractiveDataDisplay.WPF.Palette.Heat;
              try
              {
                  newPallete = InteractiveDataDisplay.WPF.Palette.Parse(strPallete);
              }
              catch (Exception)
              {
                  Logger.Error("Ошибка разбора строки " + strPallete);
              }
              heatmap.TermoRange = newPallete.Range;
              heatmap.heatmap.Palette = newPallete;
              
          })
          );

        /// <summary>
        /// Static, so every instance shares this lock and isLocked; it guards resultInt,
        /// resultFloat and the snapshot decode.
        /// </summary>
        private static object Locker = new object();
        static bool isLocked = false;
        /// <summary>
        /// 32 columns by 24 rows, 768 cells; every register count, byte count and grid size in this
        /// class derives from these two.
        /// </summary>
        private const int N = 32;
        private const int M = 24;
        /// <summary>
        /// Column and row of the last snapshot read from a file header.
        /// </summary>
        short xx;
        short yy;
        /// <summary>
        /// размер матричного заголовка в байтах
        /// </summary>
        const int SnapHeaderPadded = 8 * 8;
        /// <summary>v5 new: packed header 54, then 1536 temps.</summary>
        const int SnapHeaderV5Packed = 54;
        /// <summary>v5 new: one zeroed byte at 54, aligned to 56th byte.</summary>
        const int SnapHeaderV5Aligned = 56;

        /// <summary>
        /// Start of the 1536-byte matrix in a snapshot buffer. Version 5 files too short for the
        /// 64-byte header fall back to 56 or 54: a 1590-byte file gives 54, 1592 bytes give 56, and
        /// 1600 or more give 64. Earlier versions, null data and buffers under 1536 bytes give 64.
        /// </summary>
        static int SnapMatrixOffset(byte[] data, int version)
        {
            int matrixBytes = 1536;
            if (data == null || data.Length < matrixBytes)
                return SnapHeaderPadded;

            if (version >= 5)
            {
                if (data.Length < SnapHeaderPadded + matrixBytes)
                {
                    if (data.Length >= SnapHeaderV5Aligned + matrixBytes)
                        return SnapHeaderV5Aligned;
                    if (data.Length >= SnapHeaderV5Packed + matrixBytes)
                        return SnapHeaderV5Packed;
                }
            }
            return SnapHeaderPadded;
        }

        /// <summary>
        /// x is the column (0–31) and y the row (0–23), with index y × 32 + x, so column 5, row 2
        /// is 69. pixnom is set even when the method returns false.
        /// </summary>
        private static bool TryBoardIndex(int x, int y, out int pixnom)
        {
            pixnom = -1;
            if (Global._boardExt == null) return false;
            pixnom = y * N + x;
            return x >= 0 && x < N && y >= 0 && y < M
                && pixnom >= 0 && pixnom < Global._boardExt.Count;
        }

        /// <summary>
        /// True when both flag arrays exist and nom indexes into each of them.
        /// </summary>
        private static bool SnapFlagsAvailable(int nom)
        {
            return Global.GetNonResetPixBySnaps != null
                && Global.GetActivePixBySnaps != null
                && nom >= 0 && nom < Global.GetNonResetPixBySnaps.Length
                && nom < Global.GetActivePixBySnaps.Length;
        }

        /// <summary>
        /// Last plotted frame of mode 1, replayed when ModelRun starts again; the save1 fields
        /// serve mode 0 and the save2 fields mode 2 the same way.
        /// </summary>
        private double[] x_data_save;
        private double[] y_data_save;
        private double[,] f_data_save;
       

        private double[] x_data_save1;
        private double[] y_data_save1;
        private double[,] f_data_save1;


        private double[] x_data_save2;
        private double[] y_data_save2;
        private double[,] f_data_save2;


        /// <summary>
        /// Latest device reads, shared between threads under Locker; the workers copy them before
        /// use.
        /// </summary>
        private float[] resultFloat;
        private short[] resultInt;

        private double[] x_data_save3;
        private double[] y_data_save3;
        private double[,] f_data_save3;
        /// <summary>
        /// Copy of the last live matrix; while it is set, passes between matrix ticks return
        /// without reading or redrawing.
        /// </summary>
        public short[] cashResult;
        /// <summary>
        /// Handshake between a worker and PlotData: Reset before posting, WaitOne after, Set by the
        /// heatmap's render completion, by PlotData while the Ntc overlay is open, or by hiding the
        /// control.
        /// </summary>
        public AutoResetEvent renderComplete = new AutoResetEvent(false);
        /// <summary>
        /// 0 to 3 choose the worker in the visibility handler; any other value starts none.
        /// </summary>
        public int HeatMapMode { 
            get { return (int)this.GetValue(HeatMapModeProperty); }
            set { this.SetValue(HeatMapModeProperty, value); } }
        public Interpolation HeatMapInterpolation
        {
            get { return (Interpolation)this.GetValue(HeatMapInterpolationProperty); }
            set { this.SetValue(HeatMapInterpolationProperty, value); }
        }

        public Visibility InfoVisibility
        {
            get { return (Visibility)this.GetValue(InfoVisibilityProperty); }
            set { this.SetValue(InfoVisibilityProperty, value); }
        }

        public string PaleteRangeString
        {
            get { return (string)this.GetValue(PaleteRangeStringProperty); }
            set { this.SetValue(PaleteRangeStringProperty, value); }
        }
        /// <summary>
        /// Plain property with no notification or synchronisation, written by
        /// RequestJournalSnapRedraw and ModelRunCv from different threads.
        /// </summary>
        public int CurrSnap
        { 
            get { return currSnap;} 
            set { currSnap = value; }
        }
        /// <summary>
        /// Selectable interpolation name; in this class the selected value only feeds the title
        /// text.
        /// </summary>
        public enum Interpolation
        {
            Nearest,
            Linear,
            Cubic,
            Area,
            Lanczos4,
            LinearExact
        }

        /// <summary>
        /// Reference range for PlotData; Empty until a palette is parsed or mode 1 or 2 copies the
        /// heatmap's PaletteRange.
        /// </summary>
        private InteractiveDataDisplay.WPF.Range TermoRange = InteractiveDataDisplay.WPF.Range.Empty;
        int _heatMapMode;
        Interpolation _heatMapInterpolation;
        public HeatMapControl modelView;
        private Task UpdateDataTask_;
        private CancellationTokenSource UpdateDataTask_CancelSource;
        public bool IsTrue = true;
        private List<Point> _board;



        /// <summary>
        /// Raises PropertyChanged only for names TypeDescriptor finds as properties of this
        /// control, so a misspelt name is dropped without any error.
        /// </summary>
        protected void NotifyPropertyChanged(String prop)
        {
            if (TypeDescriptor.GetProperties(this)[prop] == null) return;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }

        /// <summary>
        /// One board cell. The constructor loop passes row then column, so X holds the row and Y
        /// the column. The hash properties are scratch values that ModelRunCv computes without
        /// notifying and then copies into StageMap, IsMark and IsBlinkMark, which do notify.
        /// </summary>
        public class MatrixElement : Notifier
        {
            public int X { get; private set; }
            public int Y { get; private set; }
            int stage;
            int stageHash;
            public int StageMap
            {
                get { return stage; }
                set
                {
                    stage = value;
                    // Both names are raised, so bindings to either Stage or StageMap refresh.
                    NotifyPropertyChanged("Stage");
                    NotifyPropertyChanged("StageMap");
                }
            }
            public int StageMapHash
            {
                get { return stageHash; }
                set
                {
                    stageHash = value;
                    NotifyPropertyChanged("StageHash");
                    NotifyPropertyChanged("StageMapHash");
                }
            }
            public bool isHashMark { get; set; }
            public bool isHashBlinkMark { get; set; }
            public bool isHashSecondStage { get; set;}


            public event EventHandler ColorChanged;

            Visibility isMark = Visibility.Collapsed;
            Visibility isBlinkMark = Visibility.Collapsed;
            Visibility isSecondStage = Visibility.Collapsed;

            public MatrixElement(int x, int y)
            {
                this.X = x;
                this.Y = y;
                IsMark = Visibility.Collapsed;
            }
            public Visibility IsMark
            {
                get { return isMark; }
                set { isMark = value; NotifyPropertyChanged("IsMark"); }
            }
            public Visibility IsBlinkMark
            {
                get { return isBlinkMark; }
                set { isBlinkMark = value; NotifyPropertyChanged("IsBlinkMark"); }
            }

        }

        /// <summary>
        /// Highlight for one cell. MarkColumn, MarkRow and their cash counterparts are plain
        /// auto-properties; their changes reach the view only when Mark or cashMark is set
        /// afterwards, since those setters raise MarkVisibility, MarkColumn and MarkRow.
        /// </summary>
        public class MarkElement : Notifier
        {
            bool _mark = false;
            bool _cashMark = false;
            public bool Mark
            {
                get { return _mark; }
                set
                {
                    _mark = value;
                    NotifyPropertyChanged("MarkVisibility");
                    NotifyPropertyChanged("MarkColumn");
                    NotifyPropertyChanged("MarkRow");
                }
            }
            public bool cashMark
            {
                get { return _cashMark; }
                set
                {
                    _cashMark = value;
                    NotifyPropertyChanged("MarkVisibility");
                    NotifyPropertyChanged("MarkColumn");
                    NotifyPropertyChanged("MarkRow");
                }
            }
            public MarkElement(int x, int y)
            {
                this.MarkColumn = x;
                this.MarkRow = y;
                this.Mark = false;
            }
            public int MarkColumn { get; set; }
            public int cashMarkColumn { get; set; }
            public int MarkRow { get; set; }
            public int cashMarkRow { get; set; }

            public double GridThickness { get { return Mark ? 8d : 0.5; } }
            /// <summary>
            /// Hidden rather than Collapsed, so the mark keeps its layout space while switched off.
            /// </summary>
            public Visibility MarkVisibility { get { return Mark == true ? Visibility.Visible : Visibility.Hidden; } }
            public event EventHandler ColorChanged;
        }

        private void PART_figure_PlotTransformChanged(object sender, EventArgs e)
        {

        }
    }
    public static class Ext
    {
        /// <summary>
        /// Copies alpha, red, green and blue one to one from a WPF colour into a System.Drawing
        /// colour.
        /// </summary>
        public static DColor ToSystemDrawingColor(this System.Windows.Media.Color c)
        {
            return DColor.FromArgb(c.A, c.R, c.G, c.B);
        }
    }
}
