/*
 * Code-behind for a settings screen. The constructor takes the view model from DataContext, gives
 * it a back-reference to this control, and hooks visibility. Each time the control is shown, a
 * background task refreshes model data under a fresh cancellation token and the settings are
 * reloaded; hiding the control cancels that token. Button handlers pass save and clock sync to the
 * view model, and key and text handlers handle Enter/Escape focus moves and filter what is typed
 * into the Bluetooth name box. Six checkbox handlers each set or clear one bit of two register
 * values.
 */
namespace Zalsaria.Views
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using NLog;


    public partial class Setting_View : UserControl
    {
        /// <summary>
        /// Assigned once in the constructor from DataContext, so DataContext must already be this
        /// view-model type when InitializeComponent returns.
        /// </summary>
        private Zalsaria.ModelView.ZalsariaSettingsViewModel modelView;
        private Task UpdateDataTask_;

        /// <summary>
        /// Replaced on every show. The task lambda reads this field when it runs, not when it is
        /// created.
        /// </summary>
        private CancellationTokenSource UpdateDataTask_CancelSource = new CancellationTokenSource();

        public Setting_View()
        {
            this.InitializeComponent();
            this.modelView = this.DataContext as Zalsaria.ModelView.ZalsariaSettingsViewModel;
            this.modelView.userControl = this;
            this.IsVisibleChanged += (s, e) =>
            {
                if ((bool)e.NewValue)
                {
                    // A cancelled source cannot be reset, so each show gets a new one.
                    this.UpdateDataTask_CancelSource = new CancellationTokenSource();
                    this.UpdateDataTask_ = new Task(() =>
                    {
                        this.modelView.UpdateCurrentModelZalsaria(this.UpdateDataTask_CancelSource.Token);
                    });
                    this.UpdateDataTask_.Start();
                }
                else
                {
                    // The null check covers a hide before the first show. Cancel only signals the
                    // token; the view-model loop has to watch it in order to stop.
                    if (this.UpdateDataTask_ != null)
                    {
                        this.UpdateDataTask_CancelSource.Cancel();
                    }
                }
            };
            // A second handler on the same event runs after the first, so the settings reload
            // starts after the refresh task has been started.
            this.IsVisibleChanged += (s, e) =>
            {
                if ((bool)e.NewValue)
                {
                    this.modelView.UpdateSetting(false);
                }
            };
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            this.modelView.SaveSetting();
        }

        /// <summary>
        /// Синхронизация времени Касутса с ПК
        /// </summary>
        private void SyncDateTimeButton_Click(object sender, RoutedEventArgs e)
        {
            this.modelView.SyncDateTime();
        }

        private void Element_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter moves focus to the next control in tab order. Marking the event handled keeps
            // the key from reaching the control itself.
            if (e.Key == Key.Return)
            {
                (e.OriginalSource as Control).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                var element = e.OriginalSource as Control;
                // Escape walks up the logical Parent chain to the first focusable ancestor and
                // makes it the focused element of the focus scope. If no ancestor is focusable,
                // parent ends as null and null is passed.
                if (element.IsFocused)
                {
                    var parent = (FrameworkElement)element.Parent;
                    while (parent != null && !parent.Focusable)
                    {
                        parent = (FrameworkElement)parent.Parent;
                    }
                    FocusManager.SetFocusedElement(FocusManager.GetFocusScope(element), parent);
                }
            }
        }

        private void BluetoothName_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Text))
            {
                return;
            }
            // A '№' cannot be typed as is, so the input is cancelled and re-inserted with '#' in
            // its place.
            if (e.Text.IndexOf('№') >= 0)
            {
                e.Handled = true;
                if (sender is TextBox textBox)
                {
                    string input = e.Text.Replace('№', '#');
                    // Room left = MaxLength minus the characters that stay after the selection is
                    // replaced. For example, MaxLength 20, 18 characters and 2 selected gives 20 -
                    // 16 = 4. A MaxLength of 0 means no limit, so the whole input is allowed.
                    int maxLength = textBox.MaxLength > 0 ? textBox.MaxLength - (textBox.Text.Length - textBox.SelectionLength) : input.Length;

                    if (maxLength <= 0)
                    {
                        return;
                    }
                    if (input.Length > maxLength)
                    {
                        input = input.Substring(0, maxLength);
                    }

                    // Assigning SelectedText replaces the selection with the converted text,
                    // because the original input was marked handled.
                    textBox.SelectedText = input;
                }
                return;
            }
            // Only the first character is tested. Any character in the Cyrillic range 'А'..'я' is
            // blocked.
            char sym = e.Text[0];
            if ((sym >= 'А' && sym <= 'я') || (sym >= 'а' && sym <= 'я'))
            {
                e.Handled = true;
            }
        }

        private void BluetoothName_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Both branches cancel the command, so no paste ever reaches the box.
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string paste = (string)e.DataObject.GetData(typeof(string));
                e.CancelCommand();
            }
            else
            {
                e.CancelCommand();
            }
        }
        // Формы ЭТО СОБЫТИЯ, чтобы показать результат упровляющего ресгитса DO1/DO2 == 0341/0342
        private void CheckBoxDO1_0_Click(object sender, RoutedEventArgs e)
        {
            // Each checkbox owns one bit: bit 0 (1, cleared with 0xFFFE), bit 1 (2, 0xFFFD) or bit
            // 2 (4, 0xFFFB). The new value is computed from Value and written to UIntActualValue.
            if (((CheckBox)sender).IsChecked.Value)
            {
                this.modelView.DO1_RESULT_ACTION_0341.UIntActualValue = this.modelView.DO1_RESULT_ACTION_0341.Value | 1;
            }
            else
            {
                this.modelView.DO1_RESULT_ACTION_0341.UIntActualValue = this.modelView.DO1_RESULT_ACTION_0341.Value & 0xFFFE;
            }
        }
        private void CheckBoxDO1_1_Click(object sender, RoutedEventArgs e)
        {
            if (((CheckBox)sender).IsChecked.Value)
            {
                this.modelView.DO1_RESULT_ACTION_0341.UIntActualValue = this.modelView.DO1_RESULT_ACTION_0341.Value | 2;
            }
            else
            {
                this.modelView.DO1_RESULT_ACTION_0341.UIntActualValue = this.modelView.DO1_RESULT_ACTION_0341.Value & 0xFFFD;
            }
        }
        /// <summary>
        /// Unchecking bit 2 on Value 0x0005 gives 0x0005 &amp; 0xFFFB = 0x0001.
        /// </summary>
        private void CheckBoxDO1_2_Click(object sender, RoutedEventArgs e)
        {
            if (((CheckBox)sender).IsChecked.Value)
            {
                this.modelView.DO1_RESULT_ACTION_0341.UIntActualValue = this.modelView.DO1_RESULT_ACTION_0341.Value | 4;
            }
            else
            {
                this.modelView.DO1_RESULT_ACTION_0341.UIntActualValue = this.modelView.DO1_RESULT_ACTION_0341.Value & 0xFFFB;
            }
        }
        /// <summary>
        /// Uses the same bit scheme as the DO1 handlers, applied to the second register.
        /// </summary>
        private void CheckBoxDO2_0_Click(object sender, RoutedEventArgs e)
        {
            if (((CheckBox)sender).IsChecked.Value)
            {
                this.modelView.DO2_RESULT_ACTION_0342.UIntActualValue = this.modelView.DO2_RESULT_ACTION_0342.Value | 1;
            }
            else
            {
                this.modelView.DO2_RESULT_ACTION_0342.UIntActualValue = this.modelView.DO2_RESULT_ACTION_0342.Value & 0xFFFE;
            }
        }
        private void CheckBoxDO2_1_Click(object sender, RoutedEventArgs e)
        {
            if (((CheckBox)sender).IsChecked.Value)
            {
                this.modelView.DO2_RESULT_ACTION_0342.UIntActualValue = this.modelView.DO2_RESULT_ACTION_0342.Value | 2;
            }
            else
            {
                this.modelView.DO2_RESULT_ACTION_0342.UIntActualValue = this.modelView.DO2_RESULT_ACTION_0342.Value & 0xFFFD;
            }
        }
        private void CheckBoxDO2_2_Click(object sender, RoutedEventArgs e)
        {
            if (((CheckBox)sender).IsChecked.Value)
            {
                this.modelView.DO2_RESULT_ACTION_0342.UIntActualValue = this.modelView.DO2_RESULT_ACTION_0342.Value | 4;
            }
            else
            {
                this.modelView.DO2_RESULT_ACTION_0342.UIntActualValue = this.modelView.DO2_RESULT_ACTION_0342.Value & 0xFFFB;
            }
        }
    }
}
