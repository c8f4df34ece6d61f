/*
 * Sets up the WPF application. The constructor makes Russian the single listed language and the
 * default Language of every FrameworkElement, and on Windows 7 it applies the Aero theme. Startup
 * opens MainWindow, and exit starts the Global shutdown. The static Language property switches the
 * calling thread's UI and formatting culture. It then replaces the merged resource dictionary
 * whose source contains "lang." with the matching translation file and raises LanguageChanged so
 * listeners can refresh their text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Threading;
using System.Windows.Markup;
using System.Windows.Forms;
using Zalsaria.Helpers;
using System.Globalization;
using System.Windows.Threading;
using NLog;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Codecs;
using NAudio.CoreAudioApi;
using System.Media;

namespace Zalsaria
{
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    /// 
    public partial class App : System.Windows.Application
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        
        private static List<string> m_Languages = new List<string>();

        private void App_Startup(object sender, StartupEventArgs e)
        {
            new MainWindow().Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Global.BeginAppShutdown();
            base.OnExit(e);
        }

        public App()
        {
            void AppDomain_CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
            {
            }

            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(AppDomain_CurrentDomain_UnhandledException);

            // Временная мера, ждем переводчиков
            m_Languages.Clear();
            // Stores the two-letter code upper-cased, so the list holds "RU", the same form that
            // the Language getter returns.
            m_Languages.Add(new CultureInfo("ru-RU").TwoLetterISOLanguageName.ToUpper());

            try
            {
                var metadata = new FrameworkPropertyMetadata(
                    XmlLanguage.GetLanguage(new CultureInfo("ru-RU").IetfLanguageTag));
                // Overriding the Language metadata on FrameworkElement makes XAML elements format
                // numbers and dates as ru-RU rather than the en-US default. Any exception from the
                // override is swallowed so startup continues.
                FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), metadata);
            }
            catch (Exception)
            {
            }

            System.OperatingSystem osInfo = System.Environment.OSVersion;

            // Version 6.1 is Windows 7; other systems keep their native theme.
            if (osInfo.Version.Major == 6 & osInfo.Version.Minor == 1) // for Windows 7 only
            {
                try
                {
                    ThemeHelper.SetTheme(theme: "aero", themeColor: "normalcolor");
                }
                catch
                {
                }
            }
        }

        public static List<string> Languages
        {
            get { return m_Languages; }
        }

        public static event EventHandler LanguageChanged;

        /// <summary>
        /// Get/set current program Language.
        /// </summary>
        public static string Language
        {
            get
            {
                CultureInfo currLang = Thread.CurrentThread.CurrentUICulture;
                return currLang.TwoLetterISOLanguageName.ToUpper();
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                
                // The incoming code is lower-cased before it is compared with the current
                // two-letter name, so "RU" and "ru" both count as no change, and nothing is
                // reloaded or raised.
                if (value.ToLower() == Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName)
                    return;

                var culture = new CultureInfo(value.ToLower());
                // Both the UI culture and the formatting culture are set, but only on the calling
                // thread.
                Thread.CurrentThread.CurrentUICulture = culture;
                Thread.CurrentThread.CurrentCulture = culture;

                var dict = new ResourceDictionary();
                
                // Russian uses the base file lang.xaml. Any other code, such as "EN", gives the
                // culture name "en" and loads lang.en.xaml.
                if (culture.Name == "ru")
                {
                    dict.Source = new Uri("pack://application:,,,/Resources/Language/lang.xaml");
                }
                else
                {
                    dict.Source = new Uri($"pack://application:,,,/Resources/Language/lang.{culture.Name}.xaml");
                }

                // Временная мера, ждем переводчиков
                var oldDict = Current.Resources.MergedDictionaries.Where((d) => { return d.Source?.OriginalString.Contains("lang.") == true; }).FirstOrDefault();

                if (oldDict != null)
                {
                    // Inserting at the old index keeps the dictionary's place in the merge order,
                    // which decides which dictionary wins when keys repeat.
                    var ind = Current.Resources.MergedDictionaries.IndexOf(oldDict);
                    Current.Resources.MergedDictionaries.Remove(oldDict);
                    Current.Resources.MergedDictionaries.Insert(ind, dict);
                }
                else
                {
                    Current.Resources.MergedDictionaries.Add(dict);
                }

                // Inform all interested parties
                LanguageChanged?.Invoke(Current, new EventArgs());
            }
        }
    }
}
