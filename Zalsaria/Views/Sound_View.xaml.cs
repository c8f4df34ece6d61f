/*
 * Plays a sound file through NAudio, draws its spectrogram and runs recordings on a device reached
 * through Global.modbusClient. The player, stream and position timer are static fields, shared by
 * every instance of the control. Play_Click opens either the last downloaded recording or the
 * bundled MP3, and the 5 ms timer keeps the bound CurrentTrackPosition slider moving until
 * Media_Ended releases the stream. Record_Checked starts a recording, then polls its status on a
 * timer thread. When the recording ends it downloads "/r/sound.wav" to Capture.wav, which becomes
 * the next track Play_Click opens.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.Wave;
using NLog;
using Spectrogram;

namespace Zalsaria.Views
{
    public partial class Sound_View : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Bundled track under the application folder, opened by InitAudio and InitSpectr when they
        /// get an empty file argument.
        /// </summary>
        private string fileNameMp3 = AppDomain.CurrentDomain.BaseDirectory + "\\Resources\\Sounds\\Capture.mp3";
        /// <summary>
        /// Local target of the download that follows a recording, in the same folder as the bundled
        /// MP3.
        /// </summary>
        private string fileName = AppDomain.CurrentDomain.BaseDirectory + "\\Resources\\Sounds\\Capture.wav";
        /// <summary>
        /// Set only after a download dialog returns true; Play_Click tests it with File.Exists
        /// before preferring it over the bundled track.
        /// </summary>
        private string fileNameDownloaded = "";

        /// <summary>
        /// Written on a background task by InitSpectr; bmp is then read on the UI thread inside the
        /// queued BeginInvoke.
        /// </summary>
        Spectrogram.Spectrogram spec;
        System.Threading.Tasks.Task taskSpectr;
        System.Drawing.Bitmap bmp;

        /// <summary>
        /// Static, so all instances share one player, one stream and one timer; each constructor
        /// adds another Tick handler to the same timer.
        /// </summary>
        static WaveOutEvent outputDevice = null;
        static WaveStream ws = null;
        private static readonly DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// Kept so Media_Ended can uncheck the play button once playback stops.
        /// </summary>
        private ToggleButton toggleButton;
        /// <summary>
        /// Shared between the UI thread and the record timer thread: the first asks the poll loop
        /// to stop, the second marks that the poll is in progress.
        /// </summary>
        private bool recordStopRequested = false;
        private bool recordTimerRunning = false;
        System.Timers.Timer recordTimer = null;

        public Sound_View()
        {
            InitializeComponent();
            // Bindings in the XAML resolve against this control, which is why CurrentTrackPosition
            // raises PropertyChanged itself.
            DataContext = this;
            Loaded += OnLoad;
            toggleButton = Play;

            timer.Interval = TimeSpan.FromMilliseconds(5);
            timer.Tick += TimerOnTick;
        }

        /// <summary>
        /// Builds the spectrogram off the UI thread. If an earlier build is still running, it waits
        /// for that build to finish and starts none for the new file.
        /// </summary>
        private void InitSpectr(string file = "")
        {
            if (taskSpectr == null || taskSpectr.IsCompleted)
            {
                taskSpectr = System.Threading.Tasks.Task.Run(() =>
                {
                    // A fresh Spectrogram on each call, so columns from an earlier track are not
                    // carried into the new image.
                    spec = new Spectrogram.Spectrogram(8000, 2048, 700);
                    float[] samples;

                    // An empty argument means the bundled MP3. Any other path is read as WAV.
                    if (file == "")
                    {
                        samples = Tools.ReadMp3(fileNameMp3);
                    }
                    else
                    {
                        samples = Tools.ReadWav(file);
                    }


                    spec.AddExtend(samples);

                    bmp = spec.GetBitmap(pxPerSec: 2, useLogScale: false, enhanceContrast: false,
                    colormap: Colormap.BrightLowPass, dynamicRange: 500, intensity: 60, freqMinHz: null, freqMaxHz: 1000);

                    // The Image control can only be set on the UI thread, so the bitmap is
                    // converted there and sized to the frame's current actual width and height.
                    Dispatcher.BeginInvoke(new ThreadStart(() =>
                    {
                        spectrogram.Source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(bmp.GetHbitmap(),
                    IntPtr.Zero, Int32Rect.Empty,
                    BitmapSizeOptions.FromWidthAndHeight((int)(frame.ActualWidth), (int)frame.ActualHeight));
                    }));
                });
            }
            else
                taskSpectr.Wait();
        }

        private void InitAudio(string file = "")
        {
            // The previous output device and file are released before a new track is opened.
            outputDevice?.Dispose();
            // Without closing the old reader, its file would stay open while a new reader is
            // opened.
            ws?.Close();
            outputDevice = new WaveOutEvent();

            if (file == "")
            {
                ws = new AudioFileReader(fileNameMp3);
            }
            else
            {
                ws = new AudioFileReader(file);
            }
            // Every new device gets its own handler, so Media_Ended runs for whichever device is
            // current.
            outputDevice.PlaybackStopped += Media_Ended;
            outputDevice.Init(ws);
            // The slider range is set from the new stream, for example 0 to 12.5 for a 12.5 s
            // file.
            position.Maximum = GetLenghtInSeconds();
        }


        /// <summary>
        /// Each tick makes the binding read CurrentTrackPosition again, so the slider follows
        /// playback about every 5 ms while a stream is open.
        /// </summary>
        private void TimerOnTick(object sender, EventArgs eventArgs)
        {
            if (ws != null)
            {
                OnPropertyChanged("CurrentTrackPosition");
            }
        }

        private void OnLoad(object sender, RoutedEventArgs e)
        {

        }

        public double CurrentTrackPosition
        {
            get => GetPosition();
            // Called when the slider is moved, so dragging it seeks the open stream. With no
            // stream, SetPosition ignores the value.
            set
            {
                SetPosition(value);
                OnPropertyChanged();
            }
        }

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string prop = null)
        {
            // CallerMemberName fills prop with the calling property's name when no name is passed.
            if (PropertyChanged != null) PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(prop));
        }


        #region MP3

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void Play_Click(object sender, RoutedEventArgs e)
        {
            // Checked starts or resumes playback. Unchecked only pauses, so the stream keeps its
            // position.
            if ((sender as ToggleButton).IsChecked == true)
            {
                // A downloaded recording wins and is opened unless it is the open track, which
                // resumes where it paused. The bundled file is opened only while no stream or
                // spectrogram exists yet.
                if (File.Exists(fileNameDownloaded))
                {
                    // The as-cast yields null when Media_Ended has cleared ws, so a finished track
                    // is reopened from the start.
                    if ((ws as AudioFileReader)?.FileName != fileNameDownloaded)
                    {
                        InitAudio(fileNameDownloaded);
                        InitSpectr(fileNameDownloaded);
                    }
                }
                else
                {
                    if (spec == null) InitSpectr("");
                    if (ws == null) InitAudio("");
                }

                // Both branches leave outputDevice set when they reopen a track. When the
                // downloaded file is already open, the paused device is reused.
                outputDevice.Play();
                timer.Start();
            }
            else
            {
                if (outputDevice != null)
                    outputDevice.Pause();
            }
        }
        /// <summary>
        /// Acts only when the device reports Stopped. It then resets the UI and releases both the
        /// stream and the device, so the next Play_Click reopens the file.
        /// </summary>
        public void Media_Ended(object sender, EventArgs e)
        {
            if (outputDevice.PlaybackState == PlaybackState.Stopped)
            {
                timer.Stop();

                // Invoke queues the UI changes on the dispatcher and blocks until they are done,
                // whatever thread raised the event.
                Dispatcher.Invoke(new ThreadStart(() =>
                {
                    position.Value = position.Maximum;
                    toggleButton.IsChecked = false;
                }));

                // Clearing ws makes GetPosition and GetLenghtInSeconds return 0 until a track is
                // opened again.
                if (ws != null)
                {
                    ws.Close();
                    ws = null;
                }

                if (outputDevice != null)
                {
                    outputDevice.Dispose();
                    outputDevice = null;
                }
            }
        }


        /// <summary>
        /// Returns 0 when no stream is open.
        /// </summary>
        public double GetLenghtInSeconds()
        {
            if (ws != null)
            {
                return ws.TotalTime.TotalSeconds;
            }

            return 0;
        }

        public double GetPositionInSeconds()
        {
            if (ws == null)
            {
                return 0;
            }
            return ws.CurrentTime.TotalSeconds;
        }
        public void SetPosition(double value)
        {
            if (ws != null)
            {
                ws.CurrentTime = TimeSpan.FromSeconds(value);
            }
        }

        /// <summary>
        /// Same result as GetPositionInSeconds: stream time in seconds, or 0 with no stream.
        /// </summary>
        public double GetPosition()
        {
            double x = 0;
            if (ws != null)
            {
                x = ws.CurrentTime.TotalSeconds;
            }
            return x;
        }


        private void Reward_Click(object sender, RoutedEventArgs e)
        {
            if (ws != null)
            {
                // Jumps 5 s back from the current stream time, but not before the start, and
                // pushes the new value to the slider.
                SetPosition(Math.Max(0, (ws.CurrentTime - new TimeSpan(0, 0, 5)).TotalSeconds));
                OnPropertyChanged("CurrentTrackPosition");
            }
        }

        private void forward_Click(object sender, RoutedEventArgs e)
        {
            if (ws != null)
            {
                // Unlike Reward_Click, the sum is not limited to the track length, so the value
                // goes to the stream as it is.
                SetPosition((ws.CurrentTime + new TimeSpan(0, 0, 5)).TotalSeconds);
                OnPropertyChanged("CurrentTrackPosition");
            }
        }
        private void save_Click(object sender, RoutedEventArgs e)
        {
            var saveFile = new SaveFileDialog();
            saveFile.Filter = "wav file (*.wav)|*.wav";
            // The device thread update flag is raised only while the modal download dialog runs,
            // and is cleared whether or not the download succeeds.
            if (saveFile.ShowDialog() == true)
            {
                Global.IsPauseDeviceThreadUpdate = true;
                // Fetches "/r/sound.wav" into the folder and file name chosen in the save dialog.
                Zalsaria.Controls.WaitDownloadFile w = new Controls.WaitDownloadFile((uint)0,
                    1, Path.GetDirectoryName(saveFile.FileName),
                    Path.GetFileName(saveFile.FileName), "/r/sound.wav", true);

                if (w.ShowDialog() == true)
                {
                    // A successful save also becomes the track Play_Click opens next.
                    fileNameDownloaded = saveFile.FileName;
                }
                Global.IsPauseDeviceThreadUpdate = false;
            }
        }

        #endregion

        /// <summary>
        /// Handles both checking and unchecking the record button. With no connected serial port it
        /// returns at once and leaves the button as the user set it.
        /// </summary>
        private void Record_Checked(object sender, RoutedEventArgs e)
        {
            if (!Global.modbusClient.GetMemMap().modbusTransport.SerialPortActive.IsConnected()) return;
            bool res = false;
            var tb = sender as ToggleButton;
            if (tb != null)
            {
                if (tb.IsChecked == true)
                {
                    // Pressed back by the branch below while the worker still polls: the
                    // recording is already running, so nothing is started again.
                    if (recordTimerRunning) return;
                    recordStopRequested = false;
                    // When StartRecord returns false, nothing else happens and the button stays
                    // checked.
                    res = Global.modbusClient.GetMemMap().StartRecord();
                    if (res)
                    {
                        Play.IsEnabled = false;
                        this.Dispatcher.Invoke(new ThreadStart(() =>
                        {
                            if ((Application.Current.MainWindow as MainWindow) is MainWindow w)
                            {
                                w.waitPoisk.Visibility = Visibility.Visible;
                                w.waitPoisk.textWaitAnim = "Идет запись звука";
                            }
                        }));

                        // Elapsed runs on a pool thread. The handler turns the timer off first, so
                        // the poll runs once per recording.
                        recordTimer = new System.Timers.Timer(1000);
                        recordTimer.Elapsed += delegate (object s, System.Timers.ElapsedEventArgs evt)
                        {
                            try
                            {
                                recordTimer.Enabled = false;
                                recordTimerRunning = true;
                                Global.IsPauseDeviceThreadUpdate = true;

                                if (recordStopRequested) return;

                                // A null or false status ends the loop and leads to the download.
                                // Stop requests are checked before and after each 300 ms sleep.
                                var status = Global.modbusClient.GetMemMap().GetStatusRecSound();
                                while (status != null && status == true)
                                {
                                    if (recordStopRequested) return;
                                    System.Threading.Thread.Sleep(300);
                                    if (recordStopRequested) return;
                                    status = Global.modbusClient.GetMemMap().GetStatusRecSound();
                                }

                                // The download dialog must be created on the UI thread. Its target
                                // is Capture.wav, which becomes the track to play.
                                this.Dispatcher.Invoke(new ThreadStart(() =>
                                {
                                    if ((Application.Current.MainWindow as MainWindow) is MainWindow w)
                                    {
                                        w.waitPoisk.Visibility = Visibility.Hidden;
                                        var downloadWindow = new Controls.WaitDownloadFile((uint)0,
                            1, Path.GetDirectoryName(fileName),
                            Path.GetFileName(fileName), "/r/sound.wav", true);

                                        // This return leaves only the dispatched lambda, so a stop
                                        // pressed while the dialog was being prepared skips the
                                        // download.
                                        if (recordStopRequested) return;
                                        if (downloadWindow.ShowDialog() == true) fileNameDownloaded = fileName;
                                    }
                                }));
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex);
                            }
                            finally
                            {
                                // Must be cleared before the button is unchecked below. Unchecking
                                // raises Record_Checked again, and a set recordTimerRunning there would
                                // press the button back.
                                recordTimerRunning = false;
                                // Also reached through every early return in the try block, so a
                                // stopped poll still restores the button, the Play button and the
                                // overlay.
                                Global.IsPauseDeviceThreadUpdate = false;
                                Dispatcher.Invoke(new ThreadStart(() =>
                                {
                                    tb.IsChecked = false;
                                    Play.IsEnabled = true;
                                    if ((Application.Current.MainWindow as MainWindow) is MainWindow w)
                                    {
                                        w.waitPoisk.Visibility = Visibility.Hidden;
                                    }
                                }));
                            }

                        };
                        recordTimer.Start();
                    }
                }
                else
                {
                    var w = Application.Current.MainWindow as MainWindow;
                    if (w != null)
                    {
                        w.waitPoisk.textWaitAnim = (string)Application.Current.TryFindResource("mStrCancelOperation");
                    }
                    // Once a recording has started, recordTimer is never set back to null, so
                    // later unchecks always take this branch.
                    if (recordTimer != null)
                    {
                        // While the poll runs, the button is pressed back and stays pressed until
                        // the finally block unchecks it.
                        if (recordTimerRunning)
                            tb.IsChecked = true;
                        recordStopRequested = true;
                    }
                    else
                    {
                        tb.IsChecked = false;
                        w.waitPoisk.Visibility = Visibility.Hidden;
                    }

                    Play.IsEnabled = true;
                    // StopRecord is sent on a background task each time the button is unchecked,
                    // whether or not a poll is running.
                    System.Threading.Tasks.Task.Run(() => res = Global.modbusClient.GetMemMap().StopRecord());
                }
            }
        }
    }
}
