/*
 * User control that shows a wait animation. Its caption comes from the textWaitAnim dependency
 * property, so the caption can be bound in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Zalsaria.Controls
{
    /// <summary>
    /// Interaction logic for WaitAnim.xaml
    /// </summary>
    public partial class WaitAnim : UserControl
    {
        public WaitAnim()
        {
            InitializeComponent();
        }

        public string textWaitAnim
        {
            get { return (string)GetValue(textWaitAnimProperty); }
            set { SetValue(textWaitAnimProperty, value); }
        }

        /// <summary>
        /// The default caption is looked up once, from the mStrScaning application resource, when
        /// the type's static fields are initialized. If that resource is missing or is not a
        /// string, the default is null.
        /// </summary>
        public static readonly DependencyProperty textWaitAnimProperty =
            DependencyProperty.Register("textWaitAnim", typeof(string), typeof(WaitAnim),
            new PropertyMetadata(Application.Current.TryFindResource("mStrScaning") as string));
    }
}
