/*
 * Modal progress window that runs a supplied job on a thread-pool thread once the window has
 * loaded, and closes when the job returns. The job gets a cancellation poll, and the determinate
 * variant also gets a progress callback. The job's int return value is read as a
 * ProgressWindowErrorCode and handed back to the caller together with any error text. Escape, the
 * close button and the cancel button only raise the cancellation flag. The window therefore stays
 * open until the job notices the flag and returns.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Zalsaria.Dialogs
{
    /// <summary>
    /// Логика взаимодействия для DownloadingModalDialog.xaml
    /// </summary>
    public partial class DownloadingModalDialog : Window
    {
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Set when the job finishes and read by the static helpers after ShowDialog returns.
        /// </summary>
        private ProgressWindowErrorCode Result { get; set; }
        /// <summary>
        /// Set only when the job throws; otherwise it stays null.
        /// </summary>
        private string ErrorStr { get; set; }

        /// <summary>
        /// Blocks until the job finishes. The job gets UpdateProgress to report progress counts and
        /// IsCancellationRequested to poll for cancellation.
        /// </summary>
        public static ProgressWindowError ShowProgressDialog(string header, string message, Func<Action<uint, uint>, Func<bool>, int> func)
        {
            DownloadingModalDialog dialog = new DownloadingModalDialog(header, message, func);
            dialog.Owner = Application.Current.MainWindow;
            dialog.ShowDialog();

            return new ProgressWindowError(dialog.Result, dialog.ErrorStr);
        }

        /// <summary>
        /// Works like ShowProgressDialog, but the bar spins without a value and the job gets only
        /// the cancellation poll.
        /// </summary>
        public static ProgressWindowError ShowIndeterminateProgressDialog(string header, string message, Func<Func<bool>, int> func)
        {
            DownloadingModalDialog dialog = new DownloadingModalDialog(header, message, func);
            dialog.Owner = Application.Current.MainWindow;
            dialog.ShowDialog();

            return new ProgressWindowError(dialog.Result, dialog.ErrorStr);
        }

        private DownloadingModalDialog(string header, string message)
        {
            InitializeComponent();
            HeaderMessage.Text = header;
            TextMessage.Text = message;
            ProgressDownload.Value = 0;
        }

        private DownloadingModalDialog(string header, string message, Func<Action<uint, uint>, Func<bool>, int> func)
            : this(header, message)
        {
            Loaded += OnLoaded;
            async void OnLoaded(object sender, RoutedEventArgs e)
            {
                // The job runs off the UI thread so the window keeps redrawing. Any exception it
                // throws is caught here and reported as Failure.
                int result = await Task.Run(() =>
                {
                    try
                    {
                        return func(UpdateProgress, IsCancellationRequested);
                    }
                    catch (Exception ex)
                    {
                        ErrorStr = $"Произошла ошибка: {ex.Message}";
                        return (int)ProgressWindowErrorCode.Failure;
                    }
                });
                Result = (ProgressWindowErrorCode)result;
                // Setting DialogResult closes the modal window. It is true only for Success; every
                // other code gives false.
                DialogResult = Result.Equals(ProgressWindowErrorCode.Success);
            }
        }

        private DownloadingModalDialog(string header, string message, Func<Func<bool>, int> func)
            : this(header, message)
        {
            SetIndeterminateProgress(true);

            Loaded += OnLoaded;
            async void OnLoaded(object sender, RoutedEventArgs e)
            {
                int result = await Task.Run(() =>
                {
                    try
                    {
                        return func(IsCancellationRequested);
                    }
                    catch (Exception ex)
                    {
                        ErrorStr = $"Произошла ошибка: {ex.Message}";
                        return (int)ProgressWindowErrorCode.Failure;
                    }
                });
                Result = (ProgressWindowErrorCode)result;
                DialogResult = Result.Equals(ProgressWindowErrorCode.Success);
            }
        }

        public void UpdateProgress(uint current, uint total)
        {
            // Dispatcher.Invoke runs on the UI thread and waits, so the worker that calls it is
            // blocked until the bar is updated. Multiplying by 100d makes the division floating
            // point, so nothing is truncated. For example, current 50 of total 200 gives 50 * 100
            // / 200 = 25 percent.
            Dispatcher.Invoke(() => ProgressDownload.Value = (current * 100d) / total);
        }

        public void SetIndeterminateProgress(bool indeterminate)
        {
            Dispatcher.Invoke(() => ProgressDownload.IsIndeterminate = indeterminate);
        }

        public bool IsCancellationRequested()
        {
            // The job polls this method. Cancellation is cooperative: only the job decides when to
            // stop.
            return cancellationTokenSource?.IsCancellationRequested ?? false;
        }

        private void Cancel()
        {
            cancellationTokenSource?.Cancel();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Cancel();
            }
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e) => Cancel();

        private void CancelButtonClick(object sender, RoutedEventArgs e) => Cancel();
    }
}
