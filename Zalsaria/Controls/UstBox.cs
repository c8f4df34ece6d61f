using System.Windows.Controls;

namespace Zalsaria.Controls
{
    /// <summary>
    /// Поле ввода уставки на странице настроек.
    /// </summary>
    public class UstBox : TextBox
    {
    }
}
