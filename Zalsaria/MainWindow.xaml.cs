/*
 * Hosts the application's single frame and switches it between the shared MainPage, used for
 * device search, and a fresh ZalsariaView for a connected device, updating Global flags and the
 * Modbus transport on each switch. At construction it shows the assembly version and checks a
 * remote text file for a newer one. When an update is offered, it downloads the installer into the
 * temp folder, runs it and closes. On load it shows one of two startup banners, alternating
 * between them, and on closing it tells both pages and Global to shut down.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Zalsaria.Dialogs;
using Modbus.ModbusClient;
using Utility;
using System.IO;
using System.ComponentModel;
using Zalsaria.Controls;
using Zalsaria.ModelView;

namespace Zalsaria
{
	/// <summary>
	/// Логика взаимодействия для MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
        public AdBanner adBanner;
        private string dir;
        private const string URI_VERSION = "https://updates.example/resourses/soft/zalsaria/ZALSARIAVerSetup.txt";
        private const string URI_FILE = "https://updates.example/resourses/soft/zalsaria/ZALSARIASetup.exe";

        private MainPage mainPage;
        private ZalsariaView zalsariaPage;
        
        /// <summary>
        /// Read in a field initializer, so MainPage.Instance is accessed before InitializeComponent
        /// runs.
        /// </summary>
        private IAutorizationModelView autorizationModelView = MainPage.Instance.MainPageModelView;
        private MainPageModelView modelView = new MainPageModelView();
        private MainPageModelView ModelView;

        WebClientWithTimeout webClient = new WebClientWithTimeout();

        public MainWindow()
        {
            InitializeComponent();

            mainPage = MainPage.Instance;
            pFrame.Navigate(mainPage);

            dir = System.IO.Path.GetTempPath();
            if (dir == null) dir = "";
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            Version versionProgram = Assembly.GetExecutingAssembly().GetName().Version;
            Title =string.Format("{0}.{1}.{2}", versionProgram.Major, versionProgram.Minor, versionProgram.Build); 
            // The view model comes from the DataContext set in XAML and replaces the instance
            // created by the field initializer; the Version, NewVersion and update properties
            // below are written to it.
            modelView = (DataContext as MainPageModelView);

            modelView.Version = String.Format("{0}.{1}.{2}", versionProgram.Major, versionProgram.Minor,versionProgram.Build);

            int heightWindow = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height;
            this.MaxHeight = heightWindow;
            modelView.NewVersion = "";
            try
            {
                // The download is bounded by the 2000 ms default timeout of WebClientWithTimeout.
                // A timeout, a network error or text that Version cannot parse lands in the empty
                // catch and leaves NewVersion empty.
                var newVersion = webClient.DownloadString(URI_VERSION);
                Version newVer = new Version(newVersion);
                     
                modelView.NewVersion = newVersion;

                if (newVersion != null && versionProgram.CompareTo(newVer) < 0)  //НУЖНО ОБНОВИТЬСЯ
                {
                    modelView.IsNeedUpdate = true;
                    modelView.SUpdate = SostUpdate.SU_DialogUpdate;
                }
            }
            catch (Exception) { }
            ModelView = DataContext as MainPageModelView;

            MaxHeight = System.Windows.SystemParameters.MaximizedPrimaryScreenHeight;

        }

        ~MainWindow()
        {
        }

        private void Kiwi_Click(object sender, RoutedEventArgs e)
        {
            GoToMainPage();
        }

        public void GoToMainPage(bool IsClearListDevices = false)
        {
            Global.IsDeviceWindow = false;
            // Exchange is switched off on the shared transport before the search page restarts and
            // the serial port is reset.
            Global.modbusClient.GetMemMap(DeviceId.NOTHING).modbusTransport.IsExchange = false;
            Global.ActivationStatus = 1;
            Global.DeviceVersionPo = null;
            mainPage.StartMainPage();
            Global.modbusClient.GetMemMap(DeviceId.NOTHING).modbusTransport.ResetSerial();
            Global.DeviceData = null;
            // The found-devices list survives a return unless the caller asks for it to be
            // cleared.
            if (IsClearListDevices)
                mainPage.ClearListDevices();

            pFrame.Navigate(mainPage);
            Global.IsInitDevice = false;
            // Dropping the reference means that closing the window will not call CloseApp on the
            // old device page.
            zalsariaPage = null;
            ModbusLogger.WriteLine("GoToSearchPage" + Global.GetTimeDevice().ToString("HH:mm:ss  |  dd.MM.yyyy"));

        }

        public void GoToZalsariaPage(object data = null, bool isOfflineMode = false, WaitModal waitModal = null)
        {
            try
            {
                Global.InvalidateFwDtPixMaps();
                Global.IsDeviceWindow = true;
                Global.modbusClient.GetMemMap(DeviceId.NOTHING).modbusTransport.IsExchange = true;
                // The page is created anew on every call, so no device state carries over from an
                // earlier visit.
                zalsariaPage = new ZalsariaView();
                pFrame.Navigate(zalsariaPage, data);

                zalsariaPage.TabItem_Loaded();
                zalsariaPage.SaveDataDev(data, isOfflineMode);
                // Set only if navigation and both page calls finish without throwing. If they
                // throw, the finally block still closes the wait dialog and the exception
                // continues to the caller.
                Global.IsInitDevice = true;
            }
            finally
            {
                if (waitModal != null)
                    waitModal.Close();
            }



        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing and Closed both stop the pages and start the Global shutdown, and App.OnExit
            // starts it again. CloseApp and BeginAppShutdown therefore run more than once per exit
            // and must tolerate repeat calls.
            Global.SignalAppClosing();

            if (mainPage != null)
                mainPage.CloseApp();

            if (zalsariaPage != null)
                zalsariaPage.CloseApp();

            Global.BeginAppShutdown();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Global.BeginAppShutdown();

            if (mainPage != null)
                mainPage.CloseApp();

            if (zalsariaPage != null)
                zalsariaPage.CloseApp();
        }

        private void pFrame_KeyDown(object sender, KeyEventArgs e)
        {
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (Global.IsDeviceWindow)
                mainPage.NewEvetsAuthorization();
        }

        private void SupportLink_Click(object sender, RoutedEventArgs e)
        {
            // The target link is read from the clicked element's Tag; an element without a string
            // Tag does nothing.
            var link = (sender as FrameworkElement)?.Tag as string;
            if (string.IsNullOrWhiteSpace(link))
                return;

            // UseShellExecute hands the link to the shell, so the system's default handler opens
            // it.
            Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
        }

        private void BtnLoadUpdate_Click(object sender, RoutedEventArgs e)
        {
            modelView.IsStartDownUpdate = true; //Включить динамику показа кнопок
            try
            {
                webClient.DownloadProgressChanged += DownloadProgressChanged;
                webClient.DownloadFileCompleted += DownloadFileCompleted;
                // GetTempPath ends with a directory separator, so plain concatenation yields a
                // file inside the temp folder.
                webClient.DownloadFileAsync(new System.Uri(URI_FILE), dir +"ZALSARIASetup.exe");

            }
            catch (Exception) { modelView.IsStartDownUpdate = false; }
        }

        private void DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            modelView.IsStartDownUpdate = false;
            modelView.ProgressUpdate = 0;
            var file = dir + "ZALSARIASetup.exe";
            // A failed download may leave a partial or older file at this path; it is not run.
            if (e.Error != null)
            {
                MessageWindow.ShowDialogMessage((string)Application.Current.TryFindResource("mStrFailDownloadUpdateFile"), "Предупреждение");
                return;
            }
            var info = (string)Application.Current.TryFindResource("mStrDownloadingOver");
            var caption = (string)Application.Current.TryFindResource("mStrInfo");
            MessageWindow.ShowDialogMessage(info, caption);
            if (System.IO.File.Exists(file))
            {
                // The installer is started before this window closes, so the update runs while the
                // program exits.
                System.Diagnostics.Process.Start(file);
                this.Close();
            }
            else
            {
                MessageWindow.ShowDialogMessage((string)Application.Current.TryFindResource("mStrFailDownloadUpdateFile"), "Предупреждение");
            }
        }

        private void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            modelView.ProgressUpdate = e.ProgressPercentage;
        }

        private void BtnLoadLate_Click(object sender, RoutedEventArgs e)
        {
            modelView.ProgressUpdate = 0;
            modelView.SUpdate = SostUpdate.SU_NotAction; //Отключить показ кнопок обновления
        }

        private void BtnSetNewPassAccess_Click(object sender, RoutedEventArgs e)
        {
            if (Global.IsDeviceWindow)
                mainPage.NewEvetsModifyAuthorization();
        }

        private void BtnActivation_Click(object sender, RoutedEventArgs e)
        {
            int versionPrico = 0;

            // A missing or non-numeric VersionPo fails TryParse and leaves 0, which falls into the
            // access check below.
            int.TryParse(Global.VersionPo, out versionPrico);
            if (versionPrico <= 428)
            {
                var result=Global.modbusClient.GetMemMap(DeviceId.NOTHING).GetAccess();

                // Activation stops only if the device grants no access (null or not positive) and
                // the authorization dialog returns false. With a null autorizationModelView the
                // comparison is not false, so activation continues. For example, a VersionPo of
                // "429" skips this check entirely.
                if ((result == null || result <= 0) && autorizationModelView?.startAuthorization() == false)//В БПРС 281.275 не защищена активация
                return;
            }
            
            if (Global.IsDeviceWindow)
                mainPage.NewEvetsActivation();
        }

        private void BtnCancelActivation_Click(object sender, RoutedEventArgs e)
        {

        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.MaxHeight = System.Windows.SystemParameters.MaximizedPrimaryScreenHeight;
            ShowStartupBanner();
        }

        private void ShowStartupBanner()
        {
            bool adEnabled = !BannerRegistry.GetBool("AdBannerNeverShow");
            bool mobileEnabled = MobileAppBanner.ShouldShow();
            string lastBanner = BannerRegistry.GetString("BannerLastShown");

            bool showMobileFirst;
            // With both banners enabled they alternate: if the last one shown was "mobile", the ad
            // banner is shown now, and the next start shows the mobile one again. With only one
            // enabled, that one is shown every time.
            if (mobileEnabled && adEnabled)
                showMobileFirst = lastBanner != "mobile";
            else
                showMobileFirst = mobileEnabled;

            if (!mobileEnabled && !adEnabled)
                return;

            if (showMobileFirst)
            {
                var mobile = new MobileAppBanner { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                mobile.ShowDialog();
                // The choice is recorded only after the modal dialog closes.
                BannerRegistry.SetString("BannerLastShown", "mobile");
            }
            else
            {
                adBanner = new AdBanner();
                adBanner.Owner = this;
                adBanner.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                adBanner.ShowDialog();
                BannerRegistry.SetString("BannerLastShown", "ad");
            }
        }
    }
}
