/*
 * Code-behind for a signalization screen. Each time it is shown, it logs, asks the view model to
 * read registers, and starts a background refresh task with a new cancellation token. Hiding it
 * cancels that token. Other handlers go to the journal through an enclosing ZalsariaView, show or
 * collapse Journal_ctrl, and send a signalization reset on a pool thread.
 */
namespace Zalsaria.Views
{
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using NLog;

    public partial class Signalization_View
    {
        private Zalsaria.ModelView.ZalsariaSignalizationModelView modelView;

        private Task UpdateDataTask_;

        private CancellationTokenSource UpdateDataTask_CancelSource = new CancellationTokenSource();

        public Signalization_View()
        {
            this.InitializeComponent();
            // A direct cast, so DataContext must be this view-model type once InitializeComponent
            // returns, or the constructor throws.
            this.modelView = (Zalsaria.ModelView.ZalsariaSignalizationModelView)this.DataContext;

            this.IsVisibleChanged += (s, e) =>
            {
                if ((bool)e.NewValue)
                {
                    Logger.Debug(string.Format("Поток {0}:{1} запускается", this, Thread.CurrentThread.ManagedThreadId));

                    // Runs synchronously on the UI thread before the refresh task is started.
                    this.modelView.GetDataReg();

                    this.UpdateDataTask_CancelSource = new CancellationTokenSource();

                    this.UpdateDataTask_ = new Task(() =>
                    {
                        this.modelView.UpdateCurrentModelZalsaria(this.UpdateDataTask_CancelSource.Token);
                    });
                    this.UpdateDataTask_.Start();
                }
                else
                {
                    Logger.Debug(string.Format("Поток {0}:{1} останавливается", this, Thread.CurrentThread.ManagedThreadId));
                    // The null check covers a hide before the first show. The loop stops only if
                    // it watches the cancelled token.
                    if (this.UpdateDataTask_ != null)
                    {
                        this.UpdateDataTask_CancelSource.Cancel();
                    }
                }
            };
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Goes to the journal through the enclosing ZalsariaView, and does nothing when this view is
        /// not hosted inside one.
        /// </summary>
        private void GotoJournalButton_Click(object sender, RoutedEventArgs e)
        {
            ZalsariaView zalsaria =
                Zalsaria.Utilites.ExVisualTreeHelper.FindVisualParent<ZalsariaView>(this);
            if (zalsaria != null)
            {
                zalsaria.GotoJournal();
            }
        }
        public void showJournal()
        {
            this.Journal_ctrl.Visibility = Visibility.Visible;
        }
        public void HideJournal()
        {
            // Collapsed also removes the control from layout, so its space is freed.
            this.Journal_ctrl.Visibility = Visibility.Collapsed;
        }

        private void Journal_show_Click(object sender, RoutedEventArgs e)
        {
            this.showJournal();
        }

        private void Reset1_Click(object sender, RoutedEventArgs e)
        {
            // Runs on the thread pool so the UI thread does not wait on the Modbus call. The reset
            // is addressed to the BROADCAST device id, not to a single device.
            Task.Run(() => Global.modbusClient.GetMemMap(Modbus.ModbusClient.DeviceId.BROADCAST).ResetSignalization());
        }
    }
}
