// Stand-in for OxyPlot.Wpf (not served here): only the members the app uses.
using System.Windows;
using System.Windows.Controls;

namespace OxyPlot.Wpf
{
    /// <summary>
    /// Holds a PlotModel and attaches itself to it as the model's view, so that
    /// PlotModel.PlotView leads back here; setting Model to null releases the model for another
    /// view. It does not draw the plot.
    /// </summary>
    public class PlotView : Control, IPlotView
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            "Model", typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null, OnModelChanged));

        public PlotModel Model
        {
            get { return (PlotModel)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }

        public PlotModel ActualModel
        {
            get { return Model; }
        }

        Model IView.ActualModel
        {
            get { return Model; }
        }

        public IController ActualController
        {
            get { return null; }
        }

        public OxyRect ClientArea
        {
            get { return new OxyRect(0, 0, ActualWidth, ActualHeight); }
        }

        public void InvalidatePlot(bool updateData = true)
        {
            if (Model != null)
                ((IPlotModel)Model).Update(updateData);
        }

        public void SetCursorType(CursorType cursorType)
        {
        }

        public void ShowTracker(TrackerHitResult trackerHitResult)
        {
        }

        public void HideTracker()
        {
        }

        public void ShowZoomRectangle(OxyRect rectangle)
        {
        }

        public void HideZoomRectangle()
        {
        }

        public void SetClipboardText(string text)
        {
            Clipboard.SetText(text);
        }

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PlotView view = (PlotView)d;
            PlotModel oldModel = e.OldValue as PlotModel;
            PlotModel newModel = e.NewValue as PlotModel;
            if (oldModel != null && oldModel.PlotView == view)
                ((IPlotModel)oldModel).AttachPlotView(null);
            if (newModel != null)
            {
                ((IPlotModel)newModel).AttachPlotView(view);
                view.InvalidatePlot(true);
            }
        }
    }
}
