/*
 * Stand-in for the OxyPlot.Wpf package, which no registry here serves. It maps the XAML namespace
 * http://oxyplot.org/wpf to a PlotView control whose Model property takes an OxyPlot.PlotModel,
 * so the views' <oxy:PlotView Model="{Binding …}"/> compile and bind. It draws nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView));
        public PlotModel Model { get => (PlotModel)GetValue(ModelProperty); set => SetValue(ModelProperty, value); }
    }
}
