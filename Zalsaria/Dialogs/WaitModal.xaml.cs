/*
 * Shows a waiting window and passes its message to the static WaitAnim.textWaitAnim each time the
 * window becomes visible. Because of this, several such windows share one displayed text, and the
 * last one shown wins.
 */
using Zalsaria.Helpers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Zalsaria.Dialogs
{
    /// <summary>
    /// Interaction logic for WaitModal.xaml
    /// </summary>
    public partial class WaitModal : Window
    {
        /// <summary>
        /// The default text is always replaced by the constructor argument.
        /// </summary>
        private string display_text = "Выполнется поиск";

        public WaitModal(string display_text)
        {
            InitializeComponent();
            this.display_text = display_text;
            this.IsVisibleChanged += (s, e) =>
            {
                // Only a change to visible writes the text; hiding the window leaves WaitAnim's
                // text as it was.
                if ((bool)e.NewValue)
                {
                    WaitAnim.textWaitAnim = this.display_text;
                }                      
             };
        }
    }
}
