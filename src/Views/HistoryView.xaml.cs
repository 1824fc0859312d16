/*
 * Shows stored telemetry for one device over a date range as a chart and a table, and exports the
 * rows on screen. Query reads the rows from the database, refills Rows and hands them in time
 * order to BuildPlot. BuildPlot makes a new PlotModel each time. Temperature and humidity share
 * the left axis, and pressure and altitude each get their own right axis. Neither Plot nor Rows is
 * re-read by the bindings until DataContext is reset, so Query always ends by doing that.
 */
using System; using System.Collections.Generic; using System.Collections.ObjectModel; using System.Linq; using System.Windows; using System.Windows.Controls; using Microsoft.Win32; using OxyPlot; using OxyPlot.Axes; using OxyPlot.Series; using SensorMonitor.Models; using SensorMonitor.Services;
namespace SensorMonitor.Views;
public partial class HistoryView:UserControl{public PlotModel Plot{get;private set;}public ObservableCollection<Telemetry>Rows{get;} = new();
/// <summary>
/// Starts with the first device selected, if there is one, temperature and humidity ticked, and
/// yesterday through today as the range. The first query runs on Loaded.
/// </summary>
public HistoryView(){InitializeComponent();DeviceBox.ItemsSource=App.Runtime.Devices;DeviceBox.SelectedIndex=App.Runtime.Devices.Any()?0:-1;HistoryTemperature.IsChecked=true;HistoryHumidity.IsChecked=true;FromDate.SelectedDate=DateTime.Today.AddDays(-1);ToDate.SelectedDate=DateTime.Today;DataContext=this;Loaded+=(_,__)=>Query();}
void Query_Click(object sender,RoutedEventArgs e)=>Query();
/// <summary>
/// Queries only once the view is loaded. Before that, the Loaded handler runs the first query.
/// </summary>
void Metric_Changed(object sender,RoutedEventArgs e){if(IsLoaded)Query();}
/// <summary>
/// One day is added to the end date, so picking today passes tomorrow's midnight as the upper
/// bound. At most 10000 rows are fetched. A missing device passes a null Id.
/// </summary>
void Query(){var device=DeviceBox.SelectedItem as Device;var rows=App.Runtime.Database.QueryTelemetry(device?.Id,FromDate.SelectedDate??DateTime.Today.AddDays(-1),(ToDate.SelectedDate??DateTime.Today).AddDays(1),10000);Rows.Clear();foreach(var row in rows)Rows.Add(row);BuildPlot(rows.OrderBy(x=>x.ReceivedAt).ToList());DataContext=null;DataContext=this;}
/// <summary>
/// The shared left axis is rounded out to tens but never narrower than -20..100. For example,
/// readings of 18.3 to 67 give floor(1.83)*10=10 and ceil(6.7)*10=70, which widen to -20..100,
/// while -31.5 gives floor(-3.15)*10=-40 as the minimum.
/// </summary>
void BuildPlot(IList<Telemetry>rows){var model=new PlotModel{Title="历史趋势",IsLegendVisible=true};model.Axes.Add(new DateTimeAxis{Position=AxisPosition.Bottom,StringFormat="MM-dd HH:mm"});var environmentValues=rows.SelectMany(x=>new double?[]{HistoryTemperature.IsChecked==true?x.Temperature:null,HistoryHumidity.IsChecked==true?x.Humidity:null}).Where(x=>x.HasValue).Select(x=>x!.Value).ToList();double envMin=Math.Min(-20,environmentValues.Any()?Math.Floor(environmentValues.Min()/10)*10:-20),envMax=Math.Max(100,environmentValues.Any()?Math.Ceiling(environmentValues.Max()/10)*10:100);if(HistoryTemperature.IsChecked==true||HistoryHumidity.IsChecked==true)
model.Axes.Add(new LinearAxis{Key="environment",Position=AxisPosition.Left,Minimum=envMin,Maximum=envMax,MajorStep=10,MinorStep=5,MajorGridlineStyle=LineStyle.Solid,MinorGridlineStyle=LineStyle.Dot,MajorGridlineColor=OxyColor.FromAColor(45,OxyColors.Gray),MinorGridlineColor=OxyColor.FromAColor(22,OxyColors.Gray),Title="温度(℃) / 湿度(%RH)"});
if(HistoryTemperature.IsChecked==true)AddSeries(model,"environment","温度",OxyColors.DodgerBlue,rows.Select(x=>(x.ReceivedAt,x.Temperature)));
if(HistoryHumidity.IsChecked==true)AddSeries(model,"environment","湿度",OxyColors.SeaGreen,rows.Select(x=>(x.ReceivedAt,x.Humidity)));
// Tier 0 puts the pressure axis next to the plot. Altitude's tier 1 sits outside it.
if(HistoryPressure.IsChecked==true)AddRightMetric(model,"pressure","气压","hPa",OxyColors.DarkOrange,0,800,1200,rows.Select(x=>(x.ReceivedAt,x.Pressure)));
if(HistoryAltitude.IsChecked==true)AddRightMetric(model,"altitude","高度","m",OxyColor.FromRgb(124,77,255),1,0,1000,rows.Select(x=>(x.ReceivedAt,x.Altitude)));
Plot=model;}
/// <summary>
/// The input is copied to a list because it is read twice. The default range only grows. For
/// example, pressures up to 1246 give ceil(124.6)*10=1250, which beats 1200. Pressure steps by
/// 50/10 and any other key by 100/50.
/// </summary>
static void AddRightMetric(PlotModel model,string key,string title,string unit,OxyColor color,int tier,double defaultMin,double defaultMax,IEnumerable<(DateTime Time,double?Value)>values){var sequence=values.ToList();var numericValues=sequence.Where(x=>x.Value.HasValue).Select(x=>x.Value!.Value).ToList();double minimum=numericValues.Any()?Math.Min(defaultMin,Math.Floor(numericValues.Min()/10)*10):defaultMin;double maximum=numericValues.Any()?Math.Max(defaultMax,Math.Ceiling(numericValues.Max()/10)*10):defaultMax;double step=key=="pressure"?50:100;double minorStep=key=="pressure"?10:50;model.Axes.Add(new LinearAxis{Key=key,Position=AxisPosition.Right,PositionTier=tier,Minimum=minimum,Maximum=maximum,MajorStep=step,MinorStep=minorStep,Title=title+" ("+unit+")",AxislineColor=color,TextColor=color,TitleColor=color});AddSeries(model,key,title,color,sequence);}
/// <summary>
/// YAxisKey ties the line to the axis with the same key. Points with no value are left out, so the
/// line runs straight across them.
/// </summary>
static void AddSeries(PlotModel model,string key,string title,OxyColor color,IEnumerable<(DateTime Time,double?Value)>values){var series=new LineSeries{Title=title,Color=color,StrokeThickness=2,YAxisKey=key};foreach(var point in values)if(point.Value.HasValue)series.Points.Add(DateTimeAxis.CreateDataPoint(point.Time,point.Value.Value));model.Series.Add(series);}
/// <summary>
/// Writes the rows from the last query without querying again. A .txt name sets the text flag, and
/// any other extension leaves it false.
/// </summary>
void Export_Click(object sender,RoutedEventArgs e){var dialog=new SaveFileDialog{Filter="CSV文件|*.csv|TXT文件|*.txt",FileName="history_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")};if(dialog.ShowDialog()==true){App.Runtime.Exporter.Export(dialog.FileName,Rows,dialog.FileName.EndsWith(".txt",StringComparison.OrdinalIgnoreCase));MessageBox.Show("导出完成。","数据导出");}}}
