/*
 * Code-behind for a resource dictionary that holds a custom window template. It handles title-bar
 * dragging, the minimize, maximize and close buttons, and edge resizing, which is handed to the
 * system through SendMessage. Each handler finds its window through ForWindowFromTemplate, so it
 * acts only on elements placed directly in a Window's template.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;

namespace PLCEditor.Resources
{
    public partial class VS2012WindowStyle : ResourceDictionary
    {
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);

        private const int WM_SYSCOMMAND = 0x112;
        private const int SC_SIZE = 0xF000;
        private const int SC_KEYMENU = 0xF100;

        /// <summary>
        /// DragSize adds these values to SC_SIZE to choose which edge or corner the system sizing
        /// loop moves.
        /// </summary>
        public enum SizingAction
        {
            North = 3,
            South = 6,
            East = 2,
            West = 1,
            NorthEast = 5,
            NorthWest = 4,
            SouthEast = 8,
            SouthWest = 7
        }

        private void OnSizeSouth(object sender, MouseButtonEventArgs e)
        {
        }

        private void OnSizeNorth(object sender, MouseButtonEventArgs e)
        {
        }

        private void OnSizeEast(object sender, MouseButtonEventArgs e)
        {
        }

        private void OnSizeWest(object sender, MouseButtonEventArgs e)
        {
        }

        private void OnSizeNorthWest(object sender, MouseButtonEventArgs e)
        {
        }

        private void OnSizeNorthEast(object sender, MouseButtonEventArgs e)
        {
        }

        private void OnSizeSouthEast(object sender, MouseButtonEventArgs e)
        {
        }

        private void OnSizeSouthWest(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// A resize starts only while the left button is held and the window is in Normal state.
        /// Maximized and minimized windows ignore it.
        /// </summary>
        private void OnSize(object sender, SizingAction action)
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                sender.ForWindowFromTemplate(w =>
                {
                    if (w.WindowState == WindowState.Normal)
                    {
                        DragSize(w.GetWindowHandle(), action);
                    }
                });
            }
        }

        private void IconMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            // Shuts down the whole application, not just the window whose template holds the
            // button.
            Application.Current.Shutdown();
        }

        private void MinButtonClick(object sender, RoutedEventArgs e)
        {
            sender.ForWindowFromTemplate(w => w.WindowState = WindowState.Minimized);
        }

        private void MaxButtonClick(object sender, RoutedEventArgs e)
        {
            // Toggles between Maximized and Normal. A minimized window becomes maximized.
            sender.ForWindowFromTemplate(w => w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);
        }

        private void TitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click toggles maximize instead of starting a drag.
            if (e.ClickCount > 1)
            {
                MaxButtonClick(sender, e);
            }
            else if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DragMove requires the left button to be down, which the check above ensures.
                sender.ForWindowFromTemplate(w =>
                    w.DragMove()
                );
            }
        }

        private void TitleBarMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                sender.ForWindowFromTemplate(w =>
                {
                    // Dragging a maximized window first restores it. Left is then set so the
                    // cursor keeps about the same proportional spot along the title bar.
                    if (w.WindowState == WindowState.Maximized)
                    {
                        w.BeginInit();

                        double gap = 40;
                        Point relativePoint = e.MouseDevice.GetPosition(w);
                        // A 40-pixel gap is left out on each side, and Math.Max keeps the divisor
                        // at 40 or more.
                        double maximisedWidth = Math.Max(w.ActualWidth - 2 * gap, gap);

                        w.WindowState = WindowState.Normal;
                        // With usable widths of 1860 when maximized and 920 when restored, ratio ≈
                        // 0.495. A cursor at X=940 then gives Left ≈ 900 × 0.505 ≈ 455.
                        double ratio = Math.Max(w.ActualWidth - 2 * gap, gap) / maximisedWidth;
                        w.Left = (relativePoint.X - gap) * (1 - ratio);
                        w.Top = -7;

                        w.EndInit();
                        // DragMove is called after EndInit so the same mouse press goes on moving
                        // the restored window.
                        w.DragMove();
                    }
                });
            }
        }

        private void DragSize(IntPtr handle, SizingAction sizingAction)
        {
            // Starts the system sizing mode for the chosen edge, using SC_SIZE plus the
            // SizingAction value as wParam.
            SendMessage(handle, WM_SYSCOMMAND,
                (IntPtr)(SC_SIZE + (int)sizingAction),
                IntPtr.Zero);

            SendMessage(handle, 514, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
