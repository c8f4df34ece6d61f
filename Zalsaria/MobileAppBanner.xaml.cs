/*
 * Decides whether to show a window recommending the mobile app, and saves the user's opt-out under
 * a per-user registry key. BannerRegistry stores flags as DWORD 0 or 1 and dates as "yyyy-MM-dd"
 * strings. ShouldShow reads the flag and the date. OnClosing writes both values when the checkbox
 * is ticked. An opt-out lasts six months from the stored date. After that, ShouldShow clears both
 * values and the banner appears again.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Input;

namespace Zalsaria
{
    // Простой доступ к реестру для баннера
    internal static class BannerRegistry
    {
        // Путь в реестре
        private const string RegistryPath = @"MT\ZALSARIA";

        public static void SetBool(string keyName, bool value)
        {
            // CreateSubKey opens the key or creates it when absent, so the first write succeeds.
            // If it returns null, the write is silently skipped.
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                if (key == null) return;
                key.SetValue(keyName, value ? 1 : 0, RegistryValueKind.DWord);
            }
        }

        public static bool GetBool(string keyName)
        {
            // OpenSubKey returns null when the key does not exist yet, so before any write every
            // flag reads as false.
            using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
            {
                var value = key?.GetValue(keyName);
                // Only a stored int equal to 1 counts as true. A missing value, a string or any
                // other number reads as false.
                return value is int i && i == 1;
            }
        }

        public static void SetString(string keyName, string value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                if (key == null) return;
                key.SetValue(keyName, value ?? "", RegistryValueKind.String);
            }
        }

        public static string GetString(string keyName)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
            {
                // A missing key or value comes back as an empty string, which ShouldShow treats as
                // having no date.
                return key?.GetValue(keyName)?.ToString() ?? "";
            }
        }
    }
    /// <summary>
    /// Окно-баннер: рекомендация установить мобильное приложение.
    /// </summary>
    public partial class MobileAppBanner : Window
    {
        public MobileAppBanner()
        {
            InitializeComponent();
        }

        // Проверяет, нужно ли показывать баннер.
        public static bool ShouldShow()
        {
            bool neverShow = BannerRegistry.GetBool("MobileAppBannerNeverShow");

            // MinValue marks an absent or unparseable date. Adding six months to it is still far
            // in the past, so a set flag without a valid date expires on the next check.
            DateTime lastDate = DateTime.MinValue;
            var lastStr = BannerRegistry.GetString("MobileAppBannerLastDate");
            if (!string.IsNullOrEmpty(lastStr))
            {
                if (DateTime.TryParseExact(lastStr, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var parsed))
                {
                    lastDate = parsed.Date;
                }
            }

            // Once six months or more have passed since the opt-out, both values are cleared here
            // so later checks start fresh, and the banner is shown this time.
            if (neverShow && lastDate.AddMonths(6) <= DateTime.Now)
            {
                BannerRegistry.SetBool("MobileAppBannerNeverShow", false);
                BannerRegistry.SetString("MobileAppBannerLastDate", "");
                return true;
            }
            // Reached when the flag is unset, or when it is set and still inside the six-month
            // window.
            return !neverShow;
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        /// <summary>
        /// Values are saved only when the box is ticked; closing without it leaves any earlier
        /// opt-out as it was. Today's date becomes the start of the six-month window.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Если пользователь поставил "больше не показывать" — запоминаем
            if (CheckShow.IsChecked == true)
            {
                BannerRegistry.SetString("MobileAppBannerLastDate",
                    DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                BannerRegistry.SetBool("MobileAppBannerNeverShow", true);
            }
            base.OnClosing(e);
        }
    }
}
