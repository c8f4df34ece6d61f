/*
 * A ComboBox whose item-collection change override is empty and does not call the base ComboBox
 * handling.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.Specialized;

namespace Zalsaria.Controls
{
    public class MyComboBox : ComboBox
    {
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
          
        }
    }
}
