/*
 * Four view models for the colorimeter screens, each filled by an owner through an Update method.
 * ColorimeterOperationsViewModel holds measurement settings and device commands, and passes user
 * edits back through callbacks given to its constructor. ColorimeterQcViewModel shows a
 * standard/sample comparison and works out bias texts from the Lab deltas.
 * ColorimeterSpectrumViewModel holds spectrum series and raises an event when the user toggles
 * one, and ColorimeterStandardSamplesViewModel keeps a list of standards with a selection. The
 * operations and spectrum models set an _isUpdating flag during Update, so values pushed in by the
 * owner are not sent back to it as user edits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Specialized;

namespace 光泽度Pro.ViewModel;

/// <summary>
/// The option lists and button labels start empty, so the owner must call Update before the pickers
/// have choices or the commands have captions.
/// </summary>
public sealed class ColorimeterOperationsViewModel : ObservableObject
{
    /// <summary>
    /// Each callback runs from its setter only when the value actually changes and no Update is in
    /// progress, and it receives the new value.
    /// </summary>
    private readonly Action<string> _colorSpaceChanged;
    private readonly Action<string> _illuminantChanged;
    private readonly Action<string> _observerChanged;
    private readonly Action<string> _secondIlluminantChanged;
    private readonly Action<string> _secondObserverChanged;
    private readonly Action<string> _formulaChanged;
    private readonly Action<string> _languageChanged;
    private readonly Action<double> _deltaE76ToleranceChanged;
    private readonly Action<double> _cmcToleranceChanged;
    private readonly Action<double> _deltaE00ToleranceChanged;
    private readonly Action<double> _deltaE94ToleranceChanged;

    /// <summary>
    /// True only inside Update. While it is set, the setters still store values and raise
    /// PropertyChanged but skip the callbacks, so a refresh from the owner does not loop back into
    /// it.
    /// </summary>
    private bool _isUpdating;
    private IEnumerable<string> _colorSpaceOptions = Array.Empty<string>();
    private IEnumerable<string> _illuminantOptions = Array.Empty<string>();
    private IEnumerable<string> _observerOptions = Array.Empty<string>();
    private IEnumerable<string> _formulaOptions = Array.Empty<string>();
    private IEnumerable<string> _languageOptions = Array.Empty<string>();
    /// <summary>
    /// Defaults shown before the first Update; the owner's values replace all of them.
    /// </summary>
    private string _colorSpace = "CIE-Lab";
    private string _illuminant = "D65";
    private string _observer = "10°";
    private string _secondIlluminant = "D65";
    private string _secondObserver = "2°";
    private string _formula = "dE*00";
    private string _language = "Chinese";
    private double _deltaE76Tolerance = 2.0;
    private double _cmcTolerance = 2.0;
    private double _deltaE00Tolerance = 2.0;
    private double _deltaE94Tolerance = 2.0;
    private string _readDeviceInfoLabel = "";
    private string _whiteCalibrationLabel = "";
    private string _blackCalibrationLabel = "";
    private string _measureStandardLabel = "";
    private string _measureSampleLabel = "";
    private string _writeSettingsLabel = "";

    public ColorimeterOperationsViewModel(
        Action<string> colorSpaceChanged,
        Action<string> illuminantChanged,
        Action<string> observerChanged,
        Action<string> secondIlluminantChanged,
        Action<string> secondObserverChanged,
        Action<string> formulaChanged,
        Action<string> languageChanged,
        Action<double> deltaE76ToleranceChanged,
        Action<double> cmcToleranceChanged,
        Action<double> deltaE00ToleranceChanged,
        Action<double> deltaE94ToleranceChanged,
        Func<Task> readDeviceInfoRequested,
        Func<Task> whiteCalibrationRequested,
        Func<Task> blackCalibrationRequested,
        Func<Task> writeSettingsRequested,
        Func<Task> measureStandardRequested,
        Func<Task> measureSampleRequested,
        Action clearEventLogsRequested)
    {
        _colorSpaceChanged = colorSpaceChanged;
        _illuminantChanged = illuminantChanged;
        _observerChanged = observerChanged;
        _secondIlluminantChanged = secondIlluminantChanged;
        _secondObserverChanged = secondObserverChanged;
        _formulaChanged = formulaChanged;
        _languageChanged = languageChanged;
        _deltaE76ToleranceChanged = deltaE76ToleranceChanged;
        _cmcToleranceChanged = cmcToleranceChanged;
        _deltaE00ToleranceChanged = deltaE00ToleranceChanged;
        _deltaE94ToleranceChanged = deltaE94ToleranceChanged;

        // Each command wraps the owner's task. With the toolkit's default options, an
        // AsyncRelayCommand reports CanExecute false while its task is still running, so a bound
        // button cannot start the same device operation twice at once.
        ReadDeviceInfoCommand = new AsyncRelayCommand(readDeviceInfoRequested);
        WhiteCalibrationCommand = new AsyncRelayCommand(whiteCalibrationRequested);
        BlackCalibrationCommand = new AsyncRelayCommand(blackCalibrationRequested);
        WriteSettingsCommand = new AsyncRelayCommand(writeSettingsRequested);
        MeasureStandardCommand = new AsyncRelayCommand(measureStandardRequested);
        MeasureSampleCommand = new AsyncRelayCommand(measureSampleRequested);
        // Clearing the log is synchronous, so it uses a plain RelayCommand.
        ClearEventLogsCommand = new RelayCommand(clearEventLogsRequested);
    }

    /// <summary>
    /// Option lists are replaced whole by Update; the private setters mean bindings can only read
    /// them.
    /// </summary>
    public IEnumerable<string> ColorSpaceOptions { get => _colorSpaceOptions; private set => SetProperty(ref _colorSpaceOptions, value); }
    public IEnumerable<string> IlluminantOptions { get => _illuminantOptions; private set => SetProperty(ref _illuminantOptions, value); }
    public IEnumerable<string> ObserverOptions { get => _observerOptions; private set => SetProperty(ref _observerOptions, value); }
    public IEnumerable<string> FormulaOptions { get => _formulaOptions; private set => SetProperty(ref _formulaOptions, value); }
    public IEnumerable<string> LanguageOptions { get => _languageOptions; private set => SetProperty(ref _languageOptions, value); }

    public string ColorSpace
    {
        get => _colorSpace;
        set
        {
            // SetProperty returns false when the new string equals the stored one, so choosing the
            // same entry again fires no callback.
            if (SetProperty(ref _colorSpace, value) && !_isUpdating)
            {
                _colorSpaceChanged(value);
            }
        }
    }

    public string Illuminant
    {
        get => _illuminant;
        set
        {
            if (SetProperty(ref _illuminant, value) && !_isUpdating)
            {
                _illuminantChanged(value);
            }
        }
    }

    public string Observer
    {
        get => _observer;
        set
        {
            if (SetProperty(ref _observer, value) && !_isUpdating)
            {
                _observerChanged(value);
            }
        }
    }

    public string SecondIlluminant
    {
        get => _secondIlluminant;
        set
        {
            if (SetProperty(ref _secondIlluminant, value) && !_isUpdating)
            {
                _secondIlluminantChanged(value);
            }
        }
    }

    public string SecondObserver
    {
        get => _secondObserver;
        set
        {
            if (SetProperty(ref _secondObserver, value) && !_isUpdating)
            {
                _secondObserverChanged(value);
            }
        }
    }

    public string Formula
    {
        get => _formula;
        set
        {
            // Tolerance reads through Formula, so a formula change also refreshes it. Inside
            // Update this notification is skipped along with the callback, and Update raises it
            // once at the end instead.
            if (SetProperty(ref _formula, value) && !_isUpdating)
            {
                _formulaChanged(value);
                OnPropertyChanged(nameof(Tolerance));
            }
        }
    }

    public string Language
    {
        get => _language;
        set
        {
            if (SetProperty(ref _language, value) && !_isUpdating)
            {
                _languageChanged(value);
            }
        }
    }

    public double DeltaE76Tolerance
    {
        get => _deltaE76Tolerance;
        set
        {
            // Each tolerance setter also notifies Tolerance, since Tolerance may be showing this
            // value. It is raised even when another formula is active, which only makes the
            // binding reread an unchanged number.
            if (SetProperty(ref _deltaE76Tolerance, value) && !_isUpdating)
            {
                _deltaE76ToleranceChanged(value);
                OnPropertyChanged(nameof(Tolerance));
            }
        }
    }

    public double CmcTolerance
    {
        get => _cmcTolerance;
        set
        {
            if (SetProperty(ref _cmcTolerance, value) && !_isUpdating)
            {
                _cmcToleranceChanged(value);
                OnPropertyChanged(nameof(Tolerance));
            }
        }
    }

    public double DeltaE00Tolerance
    {
        get => _deltaE00Tolerance;
        set
        {
            if (SetProperty(ref _deltaE00Tolerance, value) && !_isUpdating)
            {
                _deltaE00ToleranceChanged(value);
                OnPropertyChanged(nameof(Tolerance));
            }
        }
    }

    public double DeltaE94Tolerance
    {
        get => _deltaE94Tolerance;
        set
        {
            if (SetProperty(ref _deltaE94Tolerance, value) && !_isUpdating)
            {
                _deltaE94ToleranceChanged(value);
                OnPropertyChanged(nameof(Tolerance));
            }
        }
    }

    /// <summary>
    /// A single editable tolerance that follows the active formula by reading and writing one of
    /// the four per-formula values. Any formula string other than the three listed, including dE*00
    /// or an unknown name, maps to DeltaE00Tolerance.
    /// </summary>
    public double Tolerance
    {
        get => Formula switch
        {
            "dE*ab" => DeltaE76Tolerance,
            "dE*cmc" => CmcTolerance,
            "dE*94" => DeltaE94Tolerance,
            _ => DeltaE00Tolerance
        };
        set
        {
            // Writing goes through the public per-formula setters, so the matching callback and
            // the Tolerance notification run there. For example, with Formula "dE*cmc", setting
            // Tolerance to 1.5 stores CmcTolerance 1.5 and calls the CMC callback with 1.5.
            switch (Formula)
            {
                case "dE*ab":
                    DeltaE76Tolerance = value;
                    break;
                case "dE*cmc":
                    CmcTolerance = value;
                    break;
                case "dE*94":
                    DeltaE94Tolerance = value;
                    break;
                default:
                    DeltaE00Tolerance = value;
                    break;
            }
        }
    }

    /// <summary>
    /// Button captions come only from Update and start as empty strings.
    /// </summary>
    public string ReadDeviceInfoLabel { get => _readDeviceInfoLabel; private set => SetProperty(ref _readDeviceInfoLabel, value); }
    public string WhiteCalibrationLabel { get => _whiteCalibrationLabel; private set => SetProperty(ref _whiteCalibrationLabel, value); }
    public string BlackCalibrationLabel { get => _blackCalibrationLabel; private set => SetProperty(ref _blackCalibrationLabel, value); }
    public string MeasureStandardLabel { get => _measureStandardLabel; private set => SetProperty(ref _measureStandardLabel, value); }
    public string MeasureSampleLabel { get => _measureSampleLabel; private set => SetProperty(ref _measureSampleLabel, value); }
    public string WriteSettingsLabel { get => _writeSettingsLabel; private set => SetProperty(ref _writeSettingsLabel, value); }

    public ICommand ReadDeviceInfoCommand { get; }
    public ICommand WhiteCalibrationCommand { get; }
    public ICommand BlackCalibrationCommand { get; }
    public ICommand WriteSettingsCommand { get; }
    public ICommand MeasureStandardCommand { get; }
    public ICommand MeasureSampleCommand { get; }
    public ICommand ClearEventLogsCommand { get; }

    /// <summary>
    /// Pushes the owner's current state into the view model without triggering any change
    /// callbacks. Options are assigned before the selected values, so a bound picker already has
    /// the new choices when its selection changes.
    /// </summary>
    public void Update(
        IEnumerable<string> colorSpaceOptions,
        IEnumerable<string> illuminantOptions,
        IEnumerable<string> observerOptions,
        IEnumerable<string> formulaOptions,
        IEnumerable<string> languageOptions,
        string colorSpace,
        string illuminant,
        string observer,
        string secondIlluminant,
        string secondObserver,
        string formula,
        string language,
        double deltaE76Tolerance,
        double cmcTolerance,
        double deltaE00Tolerance,
        double deltaE94Tolerance,
        string readDeviceInfoLabel,
        string whiteCalibrationLabel,
        string blackCalibrationLabel,
        string measureStandardLabel,
        string measureSampleLabel,
        string writeSettingsLabel)
    {
        _isUpdating = true;
        // The try/finally clears the flag even if a setter or a PropertyChanged handler throws; if
        // the flag stayed set, every later user edit would skip its callback.
        try
        {
            ColorSpaceOptions = colorSpaceOptions;
            IlluminantOptions = illuminantOptions;
            ObserverOptions = observerOptions;
            FormulaOptions = formulaOptions;
            LanguageOptions = languageOptions;
            ColorSpace = colorSpace;
            Illuminant = illuminant;
            Observer = observer;
            SecondIlluminant = secondIlluminant;
            SecondObserver = secondObserver;
            Formula = formula;
            Language = language;
            DeltaE76Tolerance = deltaE76Tolerance;
            CmcTolerance = cmcTolerance;
            DeltaE00Tolerance = deltaE00Tolerance;
            DeltaE94Tolerance = deltaE94Tolerance;
            // Raised here because the tolerance and formula setters above skip their own Tolerance
            // notifications while _isUpdating is set.
            OnPropertyChanged(nameof(Tolerance));
            ReadDeviceInfoLabel = readDeviceInfoLabel;
            WhiteCalibrationLabel = whiteCalibrationLabel;
            BlackCalibrationLabel = blackCalibrationLabel;
            MeasureStandardLabel = measureStandardLabel;
            MeasureSampleLabel = measureSampleLabel;
            WriteSettingsLabel = writeSettingsLabel;
        }
        finally
        {
            _isUpdating = false;
        }
    }
}

/// <summary>
/// Display-only result of a standard/sample comparison. All values arrive through Update, and
/// nothing flows back to the owner.
/// </summary>
public sealed class ColorimeterQcViewModel : ObservableObject
{
    private double _x;
    private double _y;
    private double _z;
    private double _deltaL;
    private double _deltaA;
    private double _deltaB;
    private bool _hasDifference;

    /// <summary>
    /// Setters are private, so bindings can only read these.
    /// </summary>
    public double X { get => _x; private set => SetProperty(ref _x, value); }
    public double Y { get => _y; private set => SetProperty(ref _y, value); }
    public double Z { get => _z; private set => SetProperty(ref _z, value); }
    public double DeltaL { get => _deltaL; private set => SetProperty(ref _deltaL, value); }
    public double DeltaA { get => _deltaA; private set => SetProperty(ref _deltaA, value); }
    public double DeltaB { get => _deltaB; private set => SetProperty(ref _deltaB, value); }
    public double Tolerance { get => _tolerance; private set => SetProperty(ref _tolerance, value); }
    public bool HasDifference { get => _hasDifference; private set => SetProperty(ref _hasDifference, value); }
    public string StandardSummary { get => _standardSummary; private set => SetProperty(ref _standardSummary, value); }
    public string SampleSummary { get => _sampleSummary; private set => SetProperty(ref _sampleSummary, value); }
    public string LabSummary { get => _labSummary; private set => SetProperty(ref _labSummary, value); }
    public string LchSummary { get => _lchSummary; private set => SetProperty(ref _lchSummary, value); }
    public string StandardHex { get => _standardHex; private set => SetProperty(ref _standardHex, value); }
    public string SampleHex { get => _sampleHex; private set => SetProperty(ref _sampleHex, value); }
    public string DeltaSummary { get => _deltaSummary; private set => SetProperty(ref _deltaSummary, value); }
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    public string ConfigSummary { get => _configSummary; private set => SetProperty(ref _configSummary, value); }
    public string ToleranceLabel { get => _toleranceLabel; private set => SetProperty(ref _toleranceLabel, value); }
    public string BiasSummary { get => _biasSummary; private set => SetProperty(ref _biasSummary, value); }
    public string BiasStrengthText { get => _biasStrengthText; private set => SetProperty(ref _biasStrengthText, value); }
    public Brush StandardColorBrush { get => _standardColorBrush; private set => SetProperty(ref _standardColorBrush, value); }
    public Brush SampleColorBrush { get => _sampleColorBrush; private set => SetProperty(ref _sampleColorBrush, value); }
    public Brush StatusBrush { get => _statusBrush; private set => SetProperty(ref _statusBrush, value); }

    public void Update(
        double x,
        double y,
        double z,
        string standardSummary,
        string sampleSummary,
        string labSummary,
        string lchSummary,
        string standardHex,
        string sampleHex,
        string deltaSummary,
        string statusText,
        Brush standardColorBrush,
        Brush sampleColorBrush,
        Brush statusBrush,
        string configSummary,
        string toleranceLabel,
        double deltaL,
        double deltaA,
        double deltaB,
        double tolerance,
        bool hasDifference)
    {
        // Every value is overwritten on each call; nothing from a previous comparison is kept.
        X = x;
        Y = y;
        Z = z;
        DeltaL = deltaL;
        DeltaA = deltaA;
        DeltaB = deltaB;
        Tolerance = tolerance;
        HasDifference = hasDifference;
        StandardSummary = standardSummary;
        SampleSummary = sampleSummary;
        LabSummary = labSummary;
        LchSummary = lchSummary;
        StandardHex = standardHex;
        SampleHex = sampleHex;
        DeltaSummary = deltaSummary;
        StatusText = statusText;
        StandardColorBrush = standardColorBrush;
        SampleColorBrush = sampleColorBrush;
        StatusBrush = statusBrush;
        ConfigSummary = configSummary;
        ToleranceLabel = toleranceLabel;
        // The two bias texts are not passed in. They are computed here from the same deltas,
        // tolerance and hasDifference flag the caller supplied.
        BiasSummary = BuildBiasSummary(deltaL, deltaA, deltaB, hasDifference);
        BiasStrengthText = BuildBiasStrengthText(deltaL, deltaA, deltaB, tolerance, hasDifference);
    }

    /// <summary>
    /// Describes the sign of each Lab delta, treating any size under 0.05 as close. For example, dL
    /// 0.03, da -0.4 and db 1.2 give the close text for lightness, the negative-a text and the
    /// positive-b text, joined with slashes. With no difference it returns the same placeholder the
    /// field starts with.
    /// </summary>
    private static string BuildBiasSummary(double deltaL, double deltaA, double deltaB, bool hasDifference)
    {
        if (!hasDifference)
        {
            return "等待标准样和样品";
        }

        // Each axis is judged on its own with a fixed 0.05 dead band. Zero falls into the close
        // case, so the sign tests only see values of size 0.05 or more.
        var lightness = Math.Abs(deltaL) < 0.05 ? "明度接近" : deltaL > 0 ? "更亮" : "更暗";
        var redGreen = Math.Abs(deltaA) < 0.05 ? "红绿接近" : deltaA > 0 ? "偏红" : "偏绿";
        var yellowBlue = Math.Abs(deltaB) < 0.05 ? "黄蓝接近" : deltaB > 0 ? "偏黄" : "偏蓝";
        return $"{lightness} / {redGreen} / {yellowBlue}";
    }

    /// <summary>
    /// Reports the Euclidean Lab distance against the tolerance. For dL 1, da 2 and db 2 the
    /// distance is 3; with tolerance 2 it is outside, and with tolerance 3 it is inside because the
    /// test is inclusive.
    /// </summary>
    private static string BuildBiasStrengthText(double deltaL, double deltaA, double deltaB, double tolerance, bool hasDifference)
    {
        if (!hasDifference)
        {
            return "采集后显示 Lab 偏色方向";
        }

        var magnitude = Math.Sqrt((deltaL * deltaL) + (deltaA * deltaA) + (deltaB * deltaB));
        // The threshold never falls below 0.1, so a tolerance of 0 or below still gives a
        // threshold of 0.1.
        var thresholdBase = Math.Max(tolerance, 0.1);
        var state = magnitude <= thresholdBase ? "位于容差内" : "超出容差";
        // The 0.### format prints up to three decimals and drops trailing zeros, so 3 shows as 3
        // and 0.12345 as 0.123.
        return $"ΔLab 空间距离 {magnitude:0.###}，{state}（阈值 {thresholdBase:0.###}）";
    }

    /// <summary>
    /// Backing fields for the properties above. The bias defaults equal what the builders return
    /// when hasDifference is false, so the view looks the same before the first Update and after an
    /// Update with no difference.
    /// </summary>
    private double _tolerance = 1.0;
    private string _standardSummary = "";
    private string _sampleSummary = "";
    private string _labSummary = "";
    private string _lchSummary = "";
    /// <summary>
    /// Both hex texts start with the same value, so the standard and sample labels match before any
    /// measurement.
    /// </summary>
    private string _standardHex = "#F8FAFC";
    private string _sampleHex = "#F8FAFC";
    private string _deltaSummary = "";
    private string _statusText = "";
    private string _configSummary = "";
    private string _toleranceLabel = "";
    private string _biasSummary = "等待标准样和样品";
    private string _biasStrengthText = "采集后显示 Lab 偏色方向";
    private Brush _standardColorBrush = Brushes.Transparent;
    private Brush _sampleColorBrush = Brushes.Transparent;
    private Brush _statusBrush = Brushes.Gray;
}

/// <summary>
/// Holds chart data for the standard and sample spectra and per-bar items, plus two visibility
/// toggles the user can flip.
/// </summary>
public sealed class ColorimeterSpectrumViewModel : ObservableObject
{
    private string _colorimeterSpectrumSummary = "-";
    /// <summary>
    /// Update replaces these collections rather than editing them in place, so each Update swaps
    /// the instances that bindings see.
    /// </summary>
    private ObservableCollection<ColorimeterSpectrumBarItem> _colorimeterSpectrumBars = new();
    private ObservableCollection<double> _colorimeterStandardSpectrumValues = new();
    private ObservableCollection<double> _colorimeterSampleSpectrumValues = new();
    private IReadOnlyList<string> _colorimeterSpectrumLabels = Array.Empty<string>();
    private bool _isColorimeterStandardSpectrumVisible = true;
    private bool _isColorimeterSampleSpectrumVisible = true;
    private bool _isUpdating;

    /// <summary>
    /// Raised only when the user toggles a series, not when Update sets the flags. It carries no
    /// data, so a handler reads the two visibility properties itself.
    /// </summary>
    public event EventHandler? VisibilitySelectionChanged;

    public string ColorimeterSpectrumSummary { get => _colorimeterSpectrumSummary; private set => SetProperty(ref _colorimeterSpectrumSummary, value); }
    public ObservableCollection<ColorimeterSpectrumBarItem> ColorimeterSpectrumBars
    {
        get => _colorimeterSpectrumBars;
        private set
        {
            // HasColorimeterSpectrumBars is notified only when a different collection instance is
            // assigned; adding to or removing from the current instance does not raise it.
            if (SetProperty(ref _colorimeterSpectrumBars, value))
            {
                OnPropertyChanged(nameof(HasColorimeterSpectrumBars));
            }
        }
    }

    /// <summary>
    /// Computed from the current count each time it is read.
    /// </summary>
    public bool HasColorimeterSpectrumBars => ColorimeterSpectrumBars.Count > 0;
    public ObservableCollection<double> ColorimeterStandardSpectrumValues { get => _colorimeterStandardSpectrumValues; private set => SetProperty(ref _colorimeterStandardSpectrumValues, value); }
    public ObservableCollection<double> ColorimeterSampleSpectrumValues { get => _colorimeterSampleSpectrumValues; private set => SetProperty(ref _colorimeterSampleSpectrumValues, value); }
    public IReadOnlyList<string> ColorimeterSpectrumLabels { get => _colorimeterSpectrumLabels; private set => SetProperty(ref _colorimeterSpectrumLabels, value); }

    public bool IsColorimeterStandardSpectrumVisible
    {
        get => _isColorimeterStandardSpectrumVisible;
        set
        {
            // SetProperty returns false for an unchanged value, so the event fires only on a real
            // toggle outside Update.
            if (SetProperty(ref _isColorimeterStandardSpectrumVisible, value) && !_isUpdating)
            {
                VisibilitySelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public bool IsColorimeterSampleSpectrumVisible
    {
        get => _isColorimeterSampleSpectrumVisible;
        set
        {
            if (SetProperty(ref _isColorimeterSampleSpectrumVisible, value) && !_isUpdating)
            {
                VisibilitySelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Replaces every value in one pass with the flag set, so the visibility setters store the
    /// owner's choice without raising VisibilitySelectionChanged back to it.
    /// </summary>
    public void Update(
        string colorimeterSpectrumSummary,
        ObservableCollection<ColorimeterSpectrumBarItem> colorimeterSpectrumBars,
        ObservableCollection<double> colorimeterStandardSpectrumValues,
        ObservableCollection<double> colorimeterSampleSpectrumValues,
        IReadOnlyList<string> colorimeterSpectrumLabels,
        bool isColorimeterStandardSpectrumVisible,
        bool isColorimeterSampleSpectrumVisible)
    {
        _isUpdating = true;
        try
        {
            ColorimeterSpectrumSummary = colorimeterSpectrumSummary;
            ColorimeterSpectrumBars = colorimeterSpectrumBars;
            ColorimeterStandardSpectrumValues = colorimeterStandardSpectrumValues;
            ColorimeterSampleSpectrumValues = colorimeterSampleSpectrumValues;
            ColorimeterSpectrumLabels = colorimeterSpectrumLabels;
            IsColorimeterStandardSpectrumVisible = isColorimeterStandardSpectrumVisible;
            IsColorimeterSampleSpectrumVisible = isColorimeterSampleSpectrumVisible;
        }
        finally
        {
            _isUpdating = false;
        }
    }
}

/// <summary>
/// Mirrors the owner's list of standards and keeps a selection that is either an item of that list
/// or null.
/// </summary>
public sealed class ColorimeterStandardSamplesViewModel : ObservableObject
{
    private readonly ObservableCollection<ColorimeterMeasurementItem> _standards = new();
    private string _emptyText = "";
    private ColorimeterMeasurementItem? _selectedStandard;

    /// <summary>
    /// The instance never changes; Update clears and refills it, so bindings keep the same
    /// collection.
    /// </summary>
    public ObservableCollection<ColorimeterMeasurementItem> Standards => _standards;

    public ColorimeterMeasurementItem? SelectedStandard
    {
        get => _selectedStandard;
        private set
        {
            if (SetProperty(ref _selectedStandard, value))
            {
                OnPropertyChanged(nameof(HasSelectedStandard));
            }
        }
    }

    /// <summary>
    /// HasStandards is notified by Update and by the collection handler, since changes to Count do
    /// not raise it on their own.
    /// </summary>
    public bool HasStandards => Standards.Count > 0;
    public bool HasSelectedStandard => SelectedStandard is not null;

    public string EmptyText
    {
        get => _emptyText;
        private set => SetProperty(ref _emptyText, value);
    }

    /// <summary>
    /// Rebuilds the list and picks a selection. The requested selection is kept only if the list
    /// contains it, by the item's equality; otherwise the first item is chosen, or null when the
    /// list is empty.
    /// </summary>
    public void Update(IEnumerable<ColorimeterMeasurementItem> standards, ColorimeterMeasurementItem? selectedStandard, string emptyText)
    {
        // The handler is detached so it does not run for the Clear and for each Add. It is first
        // attached at the end of the first Update, so edits to Standards before then do not
        // refresh HasStandards or the selection.
        Standards.CollectionChanged -= Standards_CollectionChanged;
        Standards.Clear();
        foreach (var standard in standards)
        {
            Standards.Add(standard);
        }

        Standards.CollectionChanged += Standards_CollectionChanged;
        SelectedStandard = selectedStandard is not null && Standards.Contains(selectedStandard)
            ? selectedStandard
            : Standards.FirstOrDefault();
        EmptyText = emptyText;
        // Standards is the same instance, so this notification only prompts bindings to reread it.
        OnPropertyChanged(nameof(Standards));
        OnPropertyChanged(nameof(HasStandards));
    }

    /// <summary>
    /// Handles edits to Standards made outside Update. It refreshes HasStandards and, if the
    /// selected item was removed, falls back to the first remaining item or null.
    /// </summary>
    private void Standards_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasStandards));
        if (SelectedStandard is not null && !Standards.Contains(SelectedStandard))
        {
            SelectedStandard = Standards.FirstOrDefault();
        }
    }
}
