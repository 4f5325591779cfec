/*
 * Bindable row for a gloss measurement with readings at three angles, per-angle tolerances and
 * statuses, a channel, and editing and selection flags. Every setter stores its value and raises
 * PropertyChanged, even when the value has not changed. Each setter also raises events for the
 * properties derived from it, such as the arc values, the channel display name, the delta text and
 * the ShowStatus flags. Derived properties are recomputed on each read.
 */
using System;
using System.ComponentModel;

namespace 光泽度Pro.ViewModel;

public class MeasurementItem : INotifyPropertyChanged
{
    private string _id = "";
    private string _cloudId = "";
    private string _name = "";
    private string _timestamp = "";
    private double _angle20;
    private double _angle60;
    private double _angle85;
    private string _channel = "";
    private string _type = "sample";
    private string _status = "";
    /// <summary>
    /// Tolerances start at 2.0; MeasurementEvaluator reads them from the standard item, not from
    /// the measurement.
    /// </summary>
    private double _tolerance20 = 2.0;
    private double _tolerance60 = 2.0;
    private double _tolerance85 = 2.0;
    private string _status20 = "";
    private string _status60 = "";
    private string _status85 = "";
    private bool _isEditing;
    private bool _isSelected;


    public string Id { get { return _id; } set { _id = value; OnPropertyChanged("Id"); } }
    public string CloudId { get { return _cloudId; } set { _cloudId = value; OnPropertyChanged("CloudId"); } }
    public string Name { get { return _name; } set { _name = value; OnPropertyChanged("Name"); } }
    public string Timestamp { get { return _timestamp; } set { _timestamp = value; OnPropertyChanged("Timestamp"); } }
    public double Angle20 { get { return _angle20; } set { _angle20 = value; OnPropertyChanged("Angle20"); OnPropertyChanged("Angle20ArcValue"); } }
    public double Angle60 { get { return _angle60; } set { _angle60 = value; OnPropertyChanged("Angle60"); OnPropertyChanged("Angle60ArcValue"); } }
    /// <summary>
    /// Angle85 also feeds TransmittanceDeltaText, so that event is raised here as well as from the
    /// Type setter.
    /// </summary>
    public double Angle85 { get { return _angle85; } set { _angle85 = value; OnPropertyChanged("Angle85"); OnPropertyChanged("Angle85ArcValue"); OnPropertyChanged("TransmittanceDeltaText"); } }
    /// <summary>
    /// Input is normalized before it is stored, e.g. " IR " becomes "infrared" and "abc" becomes
    /// "visible".
    /// </summary>
    public string Channel { get { return _channel; } set { _channel = NormalizeChannel(value); OnPropertyChanged("Channel"); OnPropertyChanged("ChannelDisplayName"); } }
    public string ChannelDisplayName => GetChannelDisplayName(Channel);
    /// <summary>
    /// Standard rows (Type compared case-insensitively) show "--". Other rows show Angle85 with a
    /// sign and one decimal, e.g. 3.14 as "+3.1", -0.5 as "-0.5" and 0 as "0.0".
    /// </summary>
    public string TransmittanceDeltaText => string.Equals(Type, "standard", StringComparison.OrdinalIgnoreCase)
        ? "--"
        : $"{Angle85:+0.0;-0.0;0.0}";
    public double Angle20ArcValue => MapGlossToArcValue(Angle20);
    public double Angle60ArcValue => MapGlossToArcValue(Angle60);
    public double Angle85ArcValue => MapGlossToArcValue(Angle85);

    /// <summary>
    /// Maps gloss onto a 0 to 1000 arc scale in two linear pieces that meet at 120, which maps to
    /// 750. For example, 60 gives 375 and 1060 gives 750 + 940/1880 × 250 = 875. Values at or below
    /// 0 give 0, and values at or above 2000 give 1000.
    /// </summary>
    private static double MapGlossToArcValue(double gloss)
    {
        if (gloss <= 0)
        {
            return 0;
        }

        if (gloss >= 2000)
        {
            return 1000;
        }

        // 0-120 保持当前既有主刻度体验；120-2000 自适应到高光泽区域继续增长。
        if (gloss <= 120)
        {
            return gloss / 120.0 * 750.0;
        }

        return 750.0 + (gloss - 120.0) / 1880.0 * 250.0;
    }

    private static string NormalizeChannel(string channel)
    {
        var normalized = (channel ?? "").Trim().ToLowerInvariant();
        // Only "ir"/"infrared" and "uv"/"ultraviolet", in any letter case, keep their meaning.
        // Null or blank input becomes empty, and any other value is treated as visible.
        return normalized switch
        {
            "ir" or "infrared" => "infrared",
            "uv" or "ultraviolet" => "ultraviolet",
            "" => "",
            _ => "visible"
        };
    }

    private static string GetChannelDisplayName(string channel)
    {
        // Normalizes the value again, so raw input maps correctly too; an empty channel maps to
        // "--".
        return NormalizeChannel(channel) switch
        {
            "infrared" => "红外",
            "ultraviolet" => "紫外",
            "visible" => "可见光",
            _ => "--"
        };
    }
    public double Tolerance20 { get { return _tolerance20; } set { _tolerance20 = value; OnPropertyChanged("Tolerance20"); } }
    public double Tolerance60 { get { return _tolerance60; } set { _tolerance60 = value; OnPropertyChanged("Tolerance60"); } }
    public double Tolerance85 { get { return _tolerance85; } set { _tolerance85 = value; OnPropertyChanged("Tolerance85"); } }
    public string Type { get { return _type; } set { _type = value; OnPropertyChanged("Type"); OnPropertyChanged("TransmittanceDeltaText"); } }
    public string Status { get { return _status; } set { _status = value; OnPropertyChanged("Status"); } }
    /// <summary>
    /// An empty status hides its indicator through ShowStatus20; MeasurementEvaluator writes "pass"
    /// or "fail" here.
    /// </summary>
    public string Status20 { get { return _status20; } set { _status20 = value; OnPropertyChanged("Status20"); OnPropertyChanged("ShowStatus20"); } }
    public string Status60 { get { return _status60; } set { _status60 = value; OnPropertyChanged("Status60"); OnPropertyChanged("ShowStatus60"); } }
    public string Status85 { get { return _status85; } set { _status85 = value; OnPropertyChanged("Status85"); OnPropertyChanged("ShowStatus85"); } }


    public bool ShowStatus20 => !string.IsNullOrEmpty(Status20);
    public bool ShowStatus60 => !string.IsNullOrEmpty(Status60);
    public bool ShowStatus85 => !string.IsNullOrEmpty(Status85);

    public bool IsEditing { get { return _isEditing; } set { _isEditing = value; OnPropertyChanged("IsEditing"); OnPropertyChanged("ShowName"); OnPropertyChanged("ShowEditor"); } }
    public bool IsSelected { get { return _isSelected; } set { _isSelected = value; OnPropertyChanged("IsSelected"); } }
    public bool ShowName { get { return !IsEditing; } }
    public bool ShowEditor { get { return IsEditing; } }

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Virtual, so derived classes can intercept or extend the notifications.
    /// </summary>
    protected virtual void OnPropertyChanged(string propertyName)
    {
        if (PropertyChanged != null)
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }
}
