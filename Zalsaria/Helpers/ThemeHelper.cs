/*
 * Loads a theme dictionary from a PresentationFramework theme assembly and merges it into the
 * application resources.
 */
using System;
using System.Windows;

namespace Zalsaria.Helpers
{
    public static class ThemeHelper
    {
        /// <summary>
        /// Подключает системную тему WPF, например "aero" + "normalcolor".
        /// </summary>
        public static void SetTheme(string theme, string themeColor)
        {
            // For "aero" and "normalcolor" this gives
            // PresentationFramework.aero;component/themes/aero.normalcolor.xaml.
            Uri uri = new Uri($"PresentationFramework.{theme};component/themes/{theme}.{themeColor}.xaml", UriKind.Relative);
            // Each call adds another dictionary, and the one added last wins for keys they share.
            Application.Current.Resources.MergedDictionaries.Add((ResourceDictionary)Application.LoadComponent(uri));
        }
    }
}
