// Stand-in for InteractiveDataDisplay.WPF (not served here): only the members the app uses.
using System.Windows.Controls;

namespace InteractiveDataDisplay.WPF
{
    /// <summary>
    /// Turns a value on an axis into the text shown under it.
    /// </summary>
    public interface ILabelProvider
    {
        string GetLabel(double value);
    }

    /// <summary>
    /// The plot area: it shows its content (the graphs and any overlays) and keeps the provider
    /// of the X axis labels. It draws no axes of its own.
    /// </summary>
    public class Chart : ContentControl
    {
        public ILabelProvider XLabelProvider { get; set; }
    }
}
