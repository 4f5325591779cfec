/*
 * Holds the display models for a colorimeter screen: an immutable channel option, plain event-log
 * and spectrum-bar records, and a bindable measurement row. The measurement row keeps colour
 * coordinates, delta values and a spectrum in plain auto properties that raise no change events on
 * their own. Bindings learn of new values only through ApplyRetestResult, NotifyEvaluationChanged,
 * or the Name and RetestCount setters. Name editing is a three-step sequence: BeginEditName takes
 * a snapshot, then CommitNameEdit or CancelNameEdit ends the edit. The RGB channels and the eight
 * spectrum slots are derived from Hex and Spectrum on every read.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;

namespace 光泽度Pro.ViewModel;

/// <summary>
/// Immutable option that pairs a key with a display name and a colour string, all fixed at
/// construction.
/// </summary>
public sealed class TransmittanceChannelOption
{
    public TransmittanceChannelOption(string key, string displayName, string color)
    {
        Key = key;
        DisplayName = displayName;
        Color = color;
    }

    public string Key { get; }

    public string DisplayName { get; }

    public string Color { get; }
}

/// <summary>
/// Plain record for one log line; its setters raise no change events, so later edits are not pushed
/// to bindings. Level starts as "info".
/// </summary>
public class ColorimeterEventLogItem
{
    public string Time { get; set; } = "";

    public string Direction { get; set; } = "";

    public string Message { get; set; } = "";

    public string Level { get; set; } = "info";
}

/// <summary>
/// Plain record for one channel's pair of bars; the text values stay "-" and the heights stay 0
/// until they are set.
/// </summary>
public class ColorimeterSpectrumBarItem
{
    public string Channel { get; set; } = "";

    public string StandardValueText { get; set; } = "-";

    public string SampleValueText { get; set; } = "-";

    public double StandardHeight { get; set; }

    public double SampleHeight { get; set; }
}

public class ColorimeterMeasurementItem : INotifyPropertyChanged
{
    private string _name = "";
    /// <summary>
    /// Snapshot taken by BeginEditName, used to restore the name or as a fallback when an edit
    /// ends.
    /// </summary>
    private string _nameBeforeEdit = "";
    private bool _isEditing;
    private int _retestCount;

    public string Id { get; set; } = "";

    public string Name
    {
        get => _name;
        set
        {
            // Skipping equal values keeps Commit and Cancel from raising a Name event when nothing
            // changed.
            if (_name == value)
            {
                return;
            }

            _name = value;
            NotifyPropertyChanged(nameof(Name));
        }
    }

    public string Timestamp { get; set; } = "";

    public string Type { get; set; } = "sample";

    public string Status { get; set; } = "";

    public double X { get; set; }

    public double Y { get; set; }

    public double Z { get; set; }

    public double L { get; set; }

    public double A { get; set; }

    public double B { get; set; }

    public double C { get; set; }

    public double H { get; set; }

    public string Illuminant { get; set; } = "";

    public string Observer { get; set; } = "";

    public string Formula { get; set; } = "CIE2000";

    public double DeltaL { get; set; }

    public double DeltaA { get; set; }

    public double DeltaB { get; set; }

    public double DeltaE76 { get; set; }

    public double DeltaE00 { get; set; }

    public double DeltaECmc { get; set; }

    public double DeltaE94 { get; set; }

    public string Hex { get; set; } = "#FFFFFF";

    /// <summary>
    /// Derived from Hex on each read, e.g. "#FF8000" gives RgbR 255, RgbG 128 and RgbB 0; a
    /// malformed Hex yields 0.
    /// </summary>
    public int RgbR => ParseHexChannel(Hex, 0);

    public int RgbG => ParseHexChannel(Hex, 1);

    public int RgbB => ParseHexChannel(Hex, 2);
    /// <summary>
    /// Assigning a new collection or editing this one in place raises no event; bindings to
    /// Spectrum1 through Spectrum8 refresh only after NotifyAllMeasurementValuesChanged.
    /// </summary>
    public ObservableCollection<double> Spectrum { get; set; } = new();

    /// <summary>
    /// Slots return null past the end of Spectrum, e.g. with five values Spectrum6 to Spectrum8 are
    /// null.
    /// </summary>
    public double? Spectrum1 => GetSpectrumValue(0);
    public double? Spectrum2 => GetSpectrumValue(1);
    public double? Spectrum3 => GetSpectrumValue(2);
    public double? Spectrum4 => GetSpectrumValue(3);
    public double? Spectrum5 => GetSpectrumValue(4);
    public double? Spectrum6 => GetSpectrumValue(5);
    public double? Spectrum7 => GetSpectrumValue(6);
    public double? Spectrum8 => GetSpectrumValue(7);

    public int RetestCount
    {
        get => _retestCount;
        set
        {
            if (_retestCount == value)
            {
                return;
            }

            _retestCount = value;
            NotifyPropertyChanged(nameof(RetestCount));
            // RetestText is derived from the count, so its event is raised together with the
            // count's.
            NotifyPropertyChanged(nameof(RetestText));
        }
    }

    /// <summary>
    /// Empty for a count of zero or less; otherwise a label that contains the count.
    /// </summary>
    public string RetestText => RetestCount > 0 ? $"重测 {RetestCount} 次" : "";

    /// <summary>
    /// Copies every measured and evaluated value from source, leaves Id, Name and Type as they are,
    /// and then adds one to the retest counter. The spectrum goes into a fresh collection, so later
    /// edits to source's collection do not reach this row. The copied properties have plain
    /// setters, so the final notify call is what refreshes bindings.
    /// </summary>
    public void ApplyRetestResult(ColorimeterMeasurementItem source)
    {
        Timestamp = source.Timestamp;
        Status = source.Status;
        Illuminant = source.Illuminant;
        Observer = source.Observer;
        Formula = source.Formula;
        X = source.X;
        Y = source.Y;
        Z = source.Z;
        L = source.L;
        A = source.A;
        B = source.B;
        C = source.C;
        H = source.H;
        Hex = source.Hex;
        DeltaL = source.DeltaL;
        DeltaA = source.DeltaA;
        DeltaB = source.DeltaB;
        DeltaE76 = source.DeltaE76;
        DeltaE00 = source.DeltaE00;
        DeltaECmc = source.DeltaECmc;
        DeltaE94 = source.DeltaE94;
        Spectrum = new ObservableCollection<double>(source.Spectrum);
        RetestCount += 1;
        NotifyAllMeasurementValuesChanged();
    }

    /// <summary>
    /// Exact, case-sensitive match on "standard"; any other Type gets the sample label.
    /// CommitNameEdit also uses this value as its last-resort name.
    /// </summary>
    public string TypeText => Type == "standard" ? "标准样" : "样品";

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsEditingName
    {
        get => _isEditing;
        // Private, so editing state changes only through the Begin, Commit and Cancel methods.
        // ShowName and ShowEditor are derived from this value, so their events are raised with it.
        private set
        {
            if (_isEditing == value)
            {
                return;
            }

            _isEditing = value;
            NotifyPropertyChanged(nameof(IsEditingName));
            NotifyPropertyChanged(nameof(ShowName));
            NotifyPropertyChanged(nameof(ShowEditor));
        }
    }

    public bool ShowName => !IsEditingName;

    public bool ShowEditor => IsEditingName;

    public string NameBeforeEdit => _nameBeforeEdit;

    /// <summary>
    /// Must run before Commit or Cancel, because both read the snapshot taken here.
    /// </summary>
    public void BeginEditName()
    {
        _nameBeforeEdit = Name;
        IsEditingName = true;
    }

    public void CommitNameEdit()
    {
        // Blank or whitespace input falls back to the snapshot, or to TypeText if the snapshot is
        // blank too. For example, Name "  " with an empty snapshot on a standard row becomes the
        // standard label. Non-blank input is trimmed: " A1 " becomes "A1".
        if (string.IsNullOrWhiteSpace(Name))
        {
            Name = string.IsNullOrWhiteSpace(_nameBeforeEdit) ? TypeText : _nameBeforeEdit;
        }
        else
        {
            Name = Name.Trim();
        }

        IsEditingName = false;
    }

    public void CancelNameEdit()
    {
        // Restores the snapshot as it is, without the trimming or the TypeText fallback that
        // CommitNameEdit applies.
        Name = _nameBeforeEdit;
        IsEditingName = false;
    }

    /// <summary>
    /// Status, Formula and the delta properties have non-notifying setters, so code that changes
    /// them must call this afterwards for bindings to refresh.
    /// </summary>
    public void NotifyEvaluationChanged()
    {
        NotifyPropertyChanged(nameof(Status));
        NotifyPropertyChanged(nameof(Formula));
        NotifyPropertyChanged(nameof(DeltaL));
        NotifyPropertyChanged(nameof(DeltaA));
        NotifyPropertyChanged(nameof(DeltaB));
        NotifyPropertyChanged(nameof(DeltaE76));
        NotifyPropertyChanged(nameof(DeltaE00));
        NotifyPropertyChanged(nameof(DeltaECmc));
        NotifyPropertyChanged(nameof(DeltaE94));
    }

    /// <summary>
    /// Announces every property ApplyRetestResult can change, including RgbR to RgbB and Spectrum1
    /// to Spectrum8, which are recomputed when the UI rereads them.
    /// </summary>
    private void NotifyAllMeasurementValuesChanged()
    {
        NotifyPropertyChanged(nameof(Timestamp));
        NotifyPropertyChanged(nameof(Status));
        NotifyPropertyChanged(nameof(Illuminant));
        NotifyPropertyChanged(nameof(Observer));
        NotifyPropertyChanged(nameof(Formula));
        NotifyPropertyChanged(nameof(X));
        NotifyPropertyChanged(nameof(Y));
        NotifyPropertyChanged(nameof(Z));
        NotifyPropertyChanged(nameof(L));
        NotifyPropertyChanged(nameof(A));
        NotifyPropertyChanged(nameof(B));
        NotifyPropertyChanged(nameof(C));
        NotifyPropertyChanged(nameof(H));
        NotifyPropertyChanged(nameof(Hex));
        NotifyPropertyChanged(nameof(DeltaL));
        NotifyPropertyChanged(nameof(DeltaA));
        NotifyPropertyChanged(nameof(DeltaB));
        NotifyPropertyChanged(nameof(DeltaE76));
        NotifyPropertyChanged(nameof(DeltaE00));
        NotifyPropertyChanged(nameof(DeltaECmc));
        NotifyPropertyChanged(nameof(DeltaE94));
        NotifyPropertyChanged(nameof(RgbR));
        NotifyPropertyChanged(nameof(RgbG));
        NotifyPropertyChanged(nameof(RgbB));
        NotifyPropertyChanged(nameof(Spectrum));
        NotifyPropertyChanged(nameof(Spectrum1));
        NotifyPropertyChanged(nameof(Spectrum2));
        NotifyPropertyChanged(nameof(Spectrum3));
        NotifyPropertyChanged(nameof(Spectrum4));
        NotifyPropertyChanged(nameof(Spectrum5));
        NotifyPropertyChanged(nameof(Spectrum6));
        NotifyPropertyChanged(nameof(Spectrum7));
        NotifyPropertyChanged(nameof(Spectrum8));
    }

    private void NotifyPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private double? GetSpectrumValue(int index)
    {
        // The bounds check makes a negative or past-the-end index return null instead of throwing.
        return index >= 0 && index < Spectrum.Count ? Spectrum[index] : null;
    }

    private static int ParseHexChannel(string hex, int channel)
    {
        // Null becomes empty, and surrounding spaces and leading '#' characters are removed. Only
        // exactly six remaining characters are accepted, so shorthand such as "#FFF" gives 0.
        var normalized = (hex ?? "").Trim().TrimStart('#');
        if (normalized.Length != 6 || channel < 0 || channel > 2)
        {
            return 0;
        }

        // Channels 0, 1 and 2 read the character pairs at offsets 0, 2 and 4; a pair that is not
        // hex digits, such as "ZZ", gives 0.
        return int.TryParse(normalized.Substring(channel * 2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;
    }
}
