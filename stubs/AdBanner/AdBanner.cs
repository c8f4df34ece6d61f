// Stand-in for the ad banner window (its ad service is not rebuilt): a plain window, no network.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Zalsaria.Dialogs
{
    /// <summary>
    /// A small window with a close button and a "don't show again" box. Closing it with the box
    /// ticked stores 1 as the DWORD HKCU\MT\ZALSARIA\AdBannerNeverShow, the flag the main window
    /// reads before showing the banner. Escape presses the close button.
    /// </summary>
    public class AdBanner : Window
    {
        private const string RegistryPath = @"MT\ZALSARIA";
        private readonly CheckBox neverShow;

        public AdBanner()
        {
            Title = "Zalsaria";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;

            TextBlock text = new TextBlock();
            text.Text = "Zalsaria";
            text.FontSize = 20;
            text.Margin = new Thickness(0, 0, 0, 16);

            neverShow = new CheckBox();
            neverShow.Content = "Больше не показывать";
            neverShow.Margin = new Thickness(0, 0, 0, 16);

            Button close = new Button();
            close.Content = "Закрыть";
            close.MinWidth = 90;
            close.IsCancel = true;
            close.HorizontalAlignment = HorizontalAlignment.Right;
            close.Click += (s, e) => Close();

            StackPanel panel = new StackPanel();
            panel.Margin = new Thickness(24);
            panel.Children.Add(text);
            panel.Children.Add(neverShow);
            panel.Children.Add(close);
            Content = panel;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (neverShow.IsChecked == true)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    if (key != null)
                        key.SetValue("AdBannerNeverShow", 1, RegistryValueKind.DWord);
                }
            }
            base.OnClosing(e);
        }
    }
}
