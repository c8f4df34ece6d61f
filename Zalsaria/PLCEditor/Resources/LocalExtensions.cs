/*
 * Extension helpers that find the Window hosting a visual element or a template part and run an
 * action on it. A further helper returns a window's Win32 handle for interop calls.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace PLCEditor.Resources
{
    internal static class LocalExtensions
    {

        /// <summary>
        /// Walks up the visual tree, starting from the element's parent, and runs the action once
        /// on the first Window found. If the object is not a DependencyObject or has no Window
        /// ancestor, nothing runs.
        /// </summary>
        public static void ForWindowFromChild(this object childDependencyObject, Action<Window> action)
        {
            var parent = childDependencyObject as DependencyObject;

            while (parent != null)
            {
                parent = VisualTreeHelper.GetParent(parent);

                if (parent is Window)
                {
                    action(parent as Window);
                    break;
                }
            }
        }

        public static void ForWindowFromTemplate(this object templateFrameworkElement, Action<Window> action)
        {
            // Finds a window only when the element's TemplatedParent is the Window itself, that
            // is, the element sits directly in the window's control template. The cast throws if
            // the object is not a FrameworkElement.
            var window = ((FrameworkElement)templateFrameworkElement).TemplatedParent as Window;

            int workAreaHeight = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height;

            if (window != null) action(window);
        }

        public static IntPtr GetWindowHandle(this Window window)
        {
            // The handle stays IntPtr.Zero until the window's native source has been created.
            var helper = new System.Windows.Interop.WindowInteropHelper(window);
            return helper.Handle;
        }
    }
}
