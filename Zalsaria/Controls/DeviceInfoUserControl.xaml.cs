using System.Windows.Controls;

namespace Zalsaria.Controls
{
    /// <summary>
    /// Логика взаимодействия для DeviceInfoUserControl.xaml
    /// </summary>
    public partial class DeviceInfoUserControl : UserControl
    {
        /// <summary>
        /// Only loads the XAML layout.
        /// </summary>
        public DeviceInfoUserControl()
        {
            InitializeComponent();
        }
    }
}
