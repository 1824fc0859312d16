/*
 * Builds the dashboard from App.Runtime: device counts, their rates, a status ring, active alarms
 * and events. Every property is worked out again each time it is read. When the runtime raises
 * Changed, Refresh rebuilds the ring and resets DataContext on the UI thread so every binding
 * reads again. The view unsubscribes on Unloaded.
 */
using System; using System.Linq; using System.Windows; using System.Windows.Controls;
using OxyPlot;
using OxyPlot.Series;
using SensorMonitor.Models;
namespace SensorMonitor.Views;
public partial class HomeView:UserControl{
    public int TotalCount=>App.Runtime.Devices.Count;
    public int OnlineCount=>App.Runtime.Devices.Count(d=>d.State==DeviceState.Online);
    public int OfflineCount=>App.Runtime.Devices.Count(d=>d.State==DeviceState.Offline);
    /// <summary>
    /// Counts alarming devices apart from their online or offline state.
    /// </summary>
    public int AlarmCount=>App.Runtime.Devices.Count(d=>d.HasActiveAlarm);
    public Visibility EmptyVisibility=>TotalCount==0?Visibility.Visible:Visibility.Collapsed;
    public string OnlineRateText=>Rate(OnlineCount);
    public string OfflineRateText=>Rate(OfflineCount);
    public string AlarmRateText=>Rate(AlarmCount);
    /// <summary>
    /// Takes the first 20 active alarms in collection order as a fresh list.
    /// </summary>
    public object ActiveAlarms=>App.Runtime.Alarms.Where(a=>a.State==AlarmState.Active).Take(20).ToList();
    public object Events=>App.Runtime.Events;
    public PlotModel? StatusPlot{get;private set;}
    public HomeView(){
        InitializeComponent();BuildPlot();DataContext=this;
        App.Runtime.Changed+=Refresh;Unloaded+=(s,e)=>App.Runtime.Changed-=Refresh;
    }
    /// <summary>
    /// Dispatcher.Invoke blocks the caller until the rebuild has run on the view's thread.
    /// </summary>
    void Refresh()=>Dispatcher.Invoke(()=>{BuildPlot();DataContext=null;DataContext=this;});
    /// <summary>
    /// For example, 3 of 8 gives 0.375, shown as "37.5%" in the invariant culture. No devices gives
    /// "0%".
    /// </summary>
    string Rate(int value)=>TotalCount==0?"0%":((double)value/TotalCount).ToString("0.0%",System.Globalization.CultureInfo.InvariantCulture);
    void BuildPlot(){
        var model=new PlotModel{PlotMargins=new OxyThickness(4)};
        var pie=new PieSeries{InnerDiameter=0.65,StrokeThickness=0,AngleSpan=360,StartAngle=270,InsideLabelFormat=null!,OutsideLabelFormat=null!,TickDistance=0,TickHorizontalLength=0,TickRadialLength=0};
        // With no devices, one grey slice still draws the ring.
        if(TotalCount==0) pie.Slices.Add(new PieSlice(" ",1){Fill=OxyColor.Parse("#E8EDF4")});
        else {
            if(OnlineCount>0) pie.Slices.Add(new PieSlice("在线",OnlineCount){Fill=OxyColor.Parse("#22B455")});
            if(OfflineCount>0) pie.Slices.Add(new PieSlice("离线",OfflineCount){Fill=OxyColor.Parse("#F04438")});
            // Devices that are neither online nor offline are drawn only when there are no online
            // or offline devices at all. With 2 online, 1 offline and 2 others, the ring shows
            // 2:1.
            if(OnlineCount==0&&OfflineCount==0) pie.Slices.Add(new PieSlice("未知",TotalCount){Fill=OxyColor.Parse("#E8EDF4")});
        }
        model.Series.Add(pie);StatusPlot=model;
    }
}
