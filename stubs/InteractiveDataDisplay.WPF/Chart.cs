// Stand-in for InteractiveDataDisplay.WPF (not served here): only the members the app uses.
using System;
using System.Windows;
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

        /// <summary>
        /// Raised when the mapping from data to screen changes, which here is when the plot area
        /// changes size.
        /// </summary>
        public event EventHandler PlotTransformChanged;

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            PlotTransformChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
