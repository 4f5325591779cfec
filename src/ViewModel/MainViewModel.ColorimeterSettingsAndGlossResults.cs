/*
 * Backs the colorimeter settings panel and the gloss QC result panel. Incoming setting text is
 * normalized against label/code definition tables. Each setter then raises change notifications,
 * refreshes the dependent view models, and saves the active project state and the workspace.
 * ColorimeterTolerance always mirrors the per-formula tolerance chosen by ColorimeterFormula, and
 * writes in either direction keep the two in step. The gloss side derives status, per-angle delta
 * and tolerance texts from LatestMeasurement and StandardMeasurement, so their setters re-raise
 * those dependent properties. Search edits restart a timer instead of refreshing the history view
 * directly.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using 光泽度Pro.Core.Messages;
using 光泽度Pro.Core.Products.Colorimeter;
using 光泽度Pro.Core.Products.Gloss;
using 光泽度Pro.Core.Products.Transmittance;
using 光泽度Pro.Views;
using CommunityToolkit.Mvvm.Messaging;
using System.IO.Ports;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Media;

namespace 光泽度Pro.ViewModel
{
    public partial class MainViewModel : IRecipient<GlossDataMessage>, IRecipient<TransmittanceDataMessage>, IRecipient<TransmittanceDeviceInfoMessage>, IRecipient<DeviceIdentifiedMessage>
    {
        public Brush ColorimeterSampleColorBrush
        {
            get
            {
                try
                {
                    // ConvertFromString throws on empty or malformed hex. The catch turns any such
                    // failure into a transparent brush instead of letting the exception reach the
                    // binding. A new brush is created on every read.
                    var color = (Color)ColorConverter.ConvertFromString(ColorimeterHex);
                    return new SolidColorBrush(color);
                }
                catch
                {
                    return new SolidColorBrush(Colors.Transparent);
                }
            }
        }

        /// <summary>
        /// Without a difference it shows a waiting text. Otherwise it lists all seven metrics with
        /// three decimals, for example ΔL=0.125, regardless of which formula is active.
        /// </summary>
        public string ColorimeterDeltaSummary
        {
            get
            {
                if (_colorimeterDifference == null)
                {
                    return GetLocalizedString("等待标准样和样品", "Waiting for standard and sample");
                }

                return $"ΔL={_colorimeterDifference.DeltaL:F3}  Δa={_colorimeterDifference.DeltaA:F3}  Δb={_colorimeterDifference.DeltaB:F3}  ΔE76={_colorimeterDifference.DeltaE76:F3}  ΔE00={_colorimeterDifference.DeltaE00:F3}  ΔEcmc={_colorimeterDifference.DeltaECmc:F3}  ΔE94={_colorimeterDifference.DeltaE94:F3}";
            }
        }

        public string ColorimeterStatusText
        {
            get
            {
                if (_colorimeterDifference == null)
                    return GetLocalizedString("未判定", "Not evaluated");
                // PASS and FAIL are returned as fixed text, not localized.
                return _colorimeterDifference.IsPass ? "PASS" : "FAIL";
            }
        }

        /// <summary>
        /// Grey when there is no difference, green on pass, red on fail. The hex strings are parsed
        /// on every read.
        /// </summary>
        public Brush ColorimeterStatusBrush
            => _colorimeterDifference == null ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"))
                : new SolidColorBrush(_colorimeterDifference.IsPass
                    ? (Color)ColorConverter.ConvertFromString("#16A34A")
                    : (Color)ColorConverter.ConvertFromString("#DC2626"));

        /// <summary>
        /// The input is trimmed and matched case-insensitively, and the table's own spelling is
        /// returned. For example " d65 " becomes the table label if one matches it ignoring case.
        /// Blank or unknown input gives "D65".
        /// </summary>
        private static string NormalizeColorimeterIlluminant(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "D65";
            }

            var normalized = value.Trim();
            return ColorimeterIlluminantDefinitions.Any(item => item.Label.Equals(normalized, StringComparison.OrdinalIgnoreCase))
                ? ColorimeterIlluminantDefinitions.First(item => item.Label.Equals(normalized, StringComparison.OrdinalIgnoreCase)).Label
                : "D65";
        }

        private static string NormalizeColorimeterObserver(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "10°";
            }

            // Both words are stripped so that "10 observer" or "观察者2" reduce to a bare number. A
            // bare "2" or "10" then gets its degree sign added; other text goes to the table, with
            // "10°" as the fallback.
            var normalized = value.Trim()
                .Replace("观察者", "", StringComparison.OrdinalIgnoreCase)
                .Replace("observer", "", StringComparison.OrdinalIgnoreCase)
                .Trim();

            if (normalized == "2")
            {
                return "2°";
            }

            if (normalized == "10")
            {
                return "10°";
            }

            return ColorimeterObserverDefinitions.Any(item => item.Label.Equals(normalized, StringComparison.OrdinalIgnoreCase))
                ? ColorimeterObserverDefinitions.First(item => item.Label.Equals(normalized, StringComparison.OrdinalIgnoreCase)).Label
                : "10°";
        }

        private static string NormalizeColorimeterColorSpace(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "CIE-Lab";
            }

            var normalized = value.Trim();
            return ColorimeterColorSpaceDefinitions.Any(item => item.Label.Equals(normalized, StringComparison.OrdinalIgnoreCase))
                ? ColorimeterColorSpaceDefinitions.First(item => item.Label.Equals(normalized, StringComparison.OrdinalIgnoreCase)).Label
                : "CIE-Lab";
        }

        private static string NormalizeColorimeterFormula(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "dE*00";
            }

            var normalized = value.Trim();
            // The aliases are checked before the table: CIE76 and DeltaE76 map to dE*ab, and
            // CIE2000 and DeltaE00 map to dE*00.
            if (string.Equals(normalized, "CIE76", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "DeltaE76", StringComparison.OrdinalIgnoreCase))
            {
                return "dE*ab";
            }
            if (string.Equals(normalized, "CIE2000", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "DeltaE00", StringComparison.OrdinalIgnoreCase))
            {
                return "dE*00";
            }

            return ColorimeterFormulaDefinitions.Any(item => item.Label.Equals(normalized, StringComparison.OrdinalIgnoreCase))
                ? ColorimeterFormulaDefinitions.First(item => item.Label.Equals(normalized, StringComparison.OrdinalIgnoreCase)).Label
                : "dE*00";
        }

        private static string NormalizeColorimeterLanguage(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Chinese";
            }

            var normalized = value.Trim();
            return ColorimeterLanguageDefinitions.Any(item => item.Label.Equals(normalized, StringComparison.OrdinalIgnoreCase))
                ? ColorimeterLanguageDefinitions.First(item => item.Label.Equals(normalized, StringComparison.OrdinalIgnoreCase)).Label
                : "Chinese";
        }

        /// <summary>
        /// FirstOrDefault on a tuple array yields (null, 0) when nothing matches, so a code of 0 is
        /// ambiguous. The Any check separates a real entry with code 0 from no match, and no match
        /// gives 5. The label is compared as passed in, without trimming or normalizing.
        /// </summary>
        private static int ColorimeterIlluminantCodeFromLabel(string? label)
        {
            var code = ColorimeterIlluminantDefinitions
                .FirstOrDefault(item => item.Label.Equals(label, StringComparison.OrdinalIgnoreCase))
                .Code;
            return code == 0 && !ColorimeterIlluminantDefinitions.Any(item => item.Label.Equals(label, StringComparison.OrdinalIgnoreCase))
                ? 5
                : code;
        }

        /// <summary>
        /// Same pattern as the illuminant lookup; no match gives code 1.
        /// </summary>
        private static int ColorimeterObserverCodeFromLabel(string? label)
        {
            var code = ColorimeterObserverDefinitions
                .FirstOrDefault(item => item.Label.Equals(label, StringComparison.OrdinalIgnoreCase))
                .Code;
            return code == 0 && !ColorimeterObserverDefinitions.Any(item => item.Label.Equals(label, StringComparison.OrdinalIgnoreCase))
                ? 1
                : code;
        }

        private static int ColorimeterColorSpaceCodeFromLabel(string? label)
        {
            // This path normalizes first, so unknown text maps to the code of the normalizer's
            // default label. The fallback 0 applies only if that label is absent from the table.
            return CodeFromLabel(ColorimeterColorSpaceDefinitions, NormalizeColorimeterColorSpace(label), fallback: 0);
        }

        private static int ColorimeterLanguageCodeFromLabel(string? label)
        {
            return CodeFromLabel(ColorimeterLanguageDefinitions, NormalizeColorimeterLanguage(label), fallback: 0);
        }

        private static string ColorimeterIlluminantLabelFromCode(int code)
        {
            // No matching code yields the default tuple whose Label is null, and the
            // null-coalescing operator then supplies "D65". The other LabelFromCode methods work
            // the same way with their own defaults.
            return ColorimeterIlluminantDefinitions.FirstOrDefault(item => item.Code == code).Label ?? "D65";
        }

        private static string ColorimeterObserverLabelFromCode(int code)
        {
            return ColorimeterObserverDefinitions.FirstOrDefault(item => item.Code == code).Label ?? "10°";
        }

        private static int ColorimeterFormulaCodeFromLabel(string? formula)
        {
            // Unknown text normalizes to "dE*00" before the lookup; 2 is returned only when that
            // label is not in the table.
            return CodeFromLabel(ColorimeterFormulaDefinitions, NormalizeColorimeterFormula(formula), fallback: 2);
        }

        private static string ColorimeterFormulaLabelFromCode(int code)
        {
            return ColorimeterFormulaDefinitions.FirstOrDefault(item => item.Code == code).Label ?? "dE*00";
        }

        private static string ColorimeterColorSpaceLabelFromCode(int code)
        {
            return ColorimeterColorSpaceDefinitions.FirstOrDefault(item => item.Code == code).Label ?? "CIE-Lab";
        }

        private static string ColorimeterLanguageLabelFromCode(int code)
        {
            return ColorimeterLanguageDefinitions.FirstOrDefault(item => item.Code == code).Label ?? "Chinese";
        }

        /// <summary>
        /// Linear scan in which the first case-insensitive label match wins.
        /// </summary>
        private static int CodeFromLabel((string Label, int Code)[] definitions, string? label, int fallback)
        {
            foreach (var item in definitions)
            {
                if (string.Equals(item.Label, label, StringComparison.OrdinalIgnoreCase))
                {
                    return item.Code;
                }
            }
            return fallback;
        }

        public string ColorimeterColorSpace
        {
            get => _colorimeterColorSpace;
            set
            {
                // The equality check compares normalized forms. Setting "cie-lab" while "CIE-Lab"
                // is stored therefore does nothing and does not trigger a save.
                var normalized = NormalizeColorimeterColorSpace(value);
                if (_colorimeterColorSpace == normalized) return;
                _colorimeterColorSpace = normalized;
                OnPropertyChanged(nameof(ColorimeterColorSpace));
                OnPropertyChanged(nameof(ColorimeterConfigSummary));
                RefreshColorimeterOperationsViewModel();
                SaveActiveProjectState();
                AutoSaveWorkspace();
            }
        }

        public string ColorimeterIlluminant
        {
            get => _colorimeterIlluminant;
            set
            {
                // Besides the operations view model, illuminant and observer changes also refresh
                // the QC view model.
                var normalized = NormalizeColorimeterIlluminant(value);
                if (_colorimeterIlluminant == normalized) return;
                _colorimeterIlluminant = normalized;
                OnPropertyChanged(nameof(ColorimeterIlluminant));
                OnPropertyChanged(nameof(ColorimeterConfigSummary));
                RefreshColorimeterOperationsViewModel();
                RefreshColorimeterQcViewModel();
                SaveActiveProjectState();
                AutoSaveWorkspace();
            }
        }

        public string ColorimeterObserver
        {
            get => _colorimeterObserver;
            set
            {
                var normalized = NormalizeColorimeterObserver(value);
                if (_colorimeterObserver == normalized) return;
                _colorimeterObserver = normalized;
                OnPropertyChanged(nameof(ColorimeterObserver));
                OnPropertyChanged(nameof(ColorimeterConfigSummary));
                RefreshColorimeterOperationsViewModel();
                RefreshColorimeterQcViewModel();
                SaveActiveProjectState();
                AutoSaveWorkspace();
            }
        }

        public string ColorimeterFormula
        {
            get => _colorimeterFormula;
            set
            {
                var normalized = NormalizeColorimeterFormula(value);
                if (_colorimeterFormula == normalized) return;
                _colorimeterFormula = normalized;
                // The stored tolerance of the new formula is swapped in and the difference is
                // recomputed before any notification is raised. Bindings then read consistent
                // values, for example switching to dE*cmc shows the CMC tolerance.
                _colorimeterTolerance = GetActiveColorimeterTolerance();
                RefreshColorimeterDifference();
                OnPropertyChanged(nameof(ColorimeterFormula));
                OnPropertyChanged(nameof(ColorimeterTolerance));
                OnPropertyChanged(nameof(ColorimeterToleranceLabel));
                OnPropertyChanged(nameof(ColorimeterConfigSummary));
                RefreshColorimeterOperationsViewModel();
                NotifyColorimeterColorProperties();
                SaveActiveProjectState();
                AutoSaveWorkspace();
            }
        }

        public string ColorimeterSecondIlluminant
        {
            // The second illuminant is stored only as a code. The getter maps it back to a label,
            // and the setter compares codes, so two different unknown labels both become 5 and the
            // second assignment is a no-op.
            get => ColorimeterIlluminantLabelFromCode(_colorimeterSecondIlluminantCode);
            set
            {
                var code = ColorimeterIlluminantCodeFromLabel(value);
                if (_colorimeterSecondIlluminantCode == code) return;
                _colorimeterSecondIlluminantCode = code;
                OnPropertyChanged(nameof(ColorimeterSecondIlluminant));
                RefreshColorimeterOperationsViewModel();
                SaveActiveProjectState();
                AutoSaveWorkspace();
            }
        }

        public string ColorimeterSecondObserver
        {
            get => ColorimeterObserverLabelFromCode(_colorimeterSecondObserverCode);
            set
            {
                var code = ColorimeterObserverCodeFromLabel(value);
                if (_colorimeterSecondObserverCode == code) return;
                _colorimeterSecondObserverCode = code;
                OnPropertyChanged(nameof(ColorimeterSecondObserver));
                RefreshColorimeterOperationsViewModel();
                SaveActiveProjectState();
                AutoSaveWorkspace();
            }
        }

        public string ColorimeterLanguage
        {
            get => ColorimeterLanguageLabelFromCode(_colorimeterLanguageCode);
            set
            {
                // Unknown text normalizes to "Chinese" before the lookup, so the stored code is
                // never set from unrecognized input directly.
                var code = ColorimeterLanguageCodeFromLabel(value);
                if (_colorimeterLanguageCode == code) return;
                _colorimeterLanguageCode = code;
                OnPropertyChanged(nameof(ColorimeterLanguage));
                RefreshColorimeterOperationsViewModel();
                SaveActiveProjectState();
                AutoSaveWorkspace();
            }
        }

        /// <summary>
        /// Any formula other than the three listed, including "dE*00", gets the ΔE00 label.
        /// </summary>
        public string ColorimeterToleranceLabel
            => ColorimeterFormula switch
            {
                "dE*ab" => "容差 ΔE76",
                "dE*cmc" => "容差 ΔEcmc",
                "dE*94" => "容差 ΔE94",
                _ => "容差 ΔE00"
            };

        public string ColorimeterConfigSummary
            => $"{ColorimeterColorSpace} / {ColorimeterIlluminant} / {ColorimeterObserver} / {ColorimeterFormula}";

        /// <summary>
        /// The default branch covers "dE*00" and any other formula text.
        /// </summary>
        private double GetActiveColorimeterTolerance()
            => ColorimeterFormula switch
            {
                "dE*ab" => _colorimeterDeltaE76Tolerance,
                "dE*cmc" => _colorimeterCmcTolerance,
                "dE*94" => _colorimeterDeltaE94Tolerance,
                _ => _colorimeterDeltaE00Tolerance
            };

        /// <summary>
        /// Called after a per-formula tolerance edit. ColorimeterTolerance is re-derived from the
        /// active formula, so it changes only when the edited field belongs to that formula. All
        /// five tolerance properties are still notified.
        /// </summary>
        private void NotifyColorimeterToleranceChanged()
        {
            _colorimeterTolerance = GetActiveColorimeterTolerance();
            RefreshColorimeterDifference();
            OnPropertyChanged(nameof(ColorimeterTolerance));
            OnPropertyChanged(nameof(ColorimeterDeltaE76Tolerance));
            OnPropertyChanged(nameof(ColorimeterCmcTolerance));
            OnPropertyChanged(nameof(ColorimeterDeltaE00Tolerance));
            OnPropertyChanged(nameof(ColorimeterDeltaE94Tolerance));
            OnPropertyChanged(nameof(ColorimeterConfigSummary));
            RefreshColorimeterOperationsViewModel();
            NotifyColorimeterColorProperties();
            SaveActiveProjectState();
            AutoSaveWorkspace();
        }

        public double ColorimeterDeltaE76Tolerance
        {
            get => _colorimeterDeltaE76Tolerance;
            set
            {
                // Zero or negative values become 0.1. Changes smaller than 0.0001 are ignored, so
                // setting 1.00005 over a stored 1.0 changes nothing. The same rule applies to the
                // other three per-formula setters.
                var normalized = value <= 0 ? 0.1 : value;
                if (Math.Abs(_colorimeterDeltaE76Tolerance - normalized) < 0.0001) return;
                _colorimeterDeltaE76Tolerance = normalized;
                NotifyColorimeterToleranceChanged();
            }
        }

        public double ColorimeterCmcTolerance
        {
            get => _colorimeterCmcTolerance;
            set
            {
                var normalized = value <= 0 ? 0.1 : value;
                if (Math.Abs(_colorimeterCmcTolerance - normalized) < 0.0001) return;
                _colorimeterCmcTolerance = normalized;
                NotifyColorimeterToleranceChanged();
            }
        }

        public double ColorimeterDeltaE00Tolerance
        {
            get => _colorimeterDeltaE00Tolerance;
            set
            {
                var normalized = value <= 0 ? 0.1 : value;
                if (Math.Abs(_colorimeterDeltaE00Tolerance - normalized) < 0.0001) return;
                _colorimeterDeltaE00Tolerance = normalized;
                NotifyColorimeterToleranceChanged();
            }
        }

        public double ColorimeterDeltaE94Tolerance
        {
            get => _colorimeterDeltaE94Tolerance;
            set
            {
                var normalized = value <= 0 ? 0.1 : value;
                if (Math.Abs(_colorimeterDeltaE94Tolerance - normalized) < 0.0001) return;
                _colorimeterDeltaE94Tolerance = normalized;
                NotifyColorimeterToleranceChanged();
            }
        }

        /// <summary>
        /// Writes the value through to the field of the active formula. For example, with formula
        /// "dE*cmc", setting 1.5 stores 1.5 in both _colorimeterTolerance and
        /// _colorimeterCmcTolerance. No other per-formula field is touched.
        /// </summary>
        public double ColorimeterTolerance
        {
            get => _colorimeterTolerance;
            set
            {
                var normalized = value <= 0 ? 0.1 : value;
                if (Math.Abs(_colorimeterTolerance - normalized) < 0.0001) return;
                _colorimeterTolerance = normalized;
                switch (ColorimeterFormula)
                {
                    case "dE*ab":
                        _colorimeterDeltaE76Tolerance = normalized;
                        break;
                    case "dE*cmc":
                        _colorimeterCmcTolerance = normalized;
                        break;
                    case "dE*94":
                        _colorimeterDeltaE94Tolerance = normalized;
                        break;
                    default:
                        _colorimeterDeltaE00Tolerance = normalized;
                        break;
                }
                RefreshColorimeterDifference();
                OnPropertyChanged(nameof(ColorimeterTolerance));
                OnPropertyChanged(nameof(ColorimeterDeltaE76Tolerance));
                OnPropertyChanged(nameof(ColorimeterCmcTolerance));
                OnPropertyChanged(nameof(ColorimeterDeltaE00Tolerance));
                OnPropertyChanged(nameof(ColorimeterDeltaE94Tolerance));
                OnPropertyChanged(nameof(ColorimeterConfigSummary));
                RefreshColorimeterOperationsViewModel();
                NotifyColorimeterColorProperties();
                SaveActiveProjectState();
                AutoSaveWorkspace();
            }
        }

        public string ColorimeterReadDeviceInfoLabel => GetLocalizedString("读取设备信息", "Read Device");
        public string ColorimeterWhiteCalibrationLabel => GetLocalizedString("白校准", "White Cal");
        public string ColorimeterBlackCalibrationLabel => GetLocalizedString("黑校准", "Black Cal");
        public string ColorimeterMeasureStandardLabel => GetLocalizedString("测标准样", "Measure Standard");
        public string ColorimeterMeasureSampleLabel => GetLocalizedString("测样品", "Measure Sample");
        public string ColorimeterWriteSettingsLabel => GetLocalizedString("写入设备", "Write Device");

        public ObservableCollection<MeasurementItem> Measurements
        {
            get => _measurements;
            set
            {
                // Assigning the same instance returns early. Otherwise the old collection is
                // detached before the field changes and the new one is attached after it.
                if (ReferenceEquals(_measurements, value))
                {
                    return;
                }

                DetachMeasurementCollection(_measurements);
                _measurements = value;
                AttachMeasurementCollection(_measurements);
                OnPropertyChanged(nameof(Measurements));
                // The history view and chart are rebuilt only after the new collection is
                // attached.
                RefreshHistoryView(false);
                UpdateChartData();
            }
        }

        public MeasurementItem? LatestMeasurement
        {
            get => _latestMeasurement;
            set
            {
                // There is no equality check, so assigning the same item still re-raises every
                // dependent property and refreshes the input bridge preview.
                _latestMeasurement = value;
                OnPropertyChanged(nameof(LatestMeasurement));
                OnPropertyChanged(nameof(ReflectanceCurrentValueText));
                NotifyLatestEvaluationProperties();
                RefreshProductWorkspaceViewModels();
                InputBridge.RefreshPreview(BuildInputBridgeContext());
            }
        }

        public ObservableCollection<MeasurementItem> Standards
        {
            get => _standards;
            set
            {
                if (ReferenceEquals(_standards, value))
                {
                    return;
                }

                // Same detach-then-attach order as Measurements. CanAddStandard and
                // HasStandardMeasurement are re-raised because both depend on the collection.
                DetachStandardCollection(_standards);
                _standards = value;
                AttachStandardCollection(_standards);
                OnPropertyChanged(nameof(Standards));
                OnPropertyChanged(nameof(CanAddStandard));
                OnPropertyChanged(nameof(HasStandardMeasurement));
            }
        }

        public MeasurementItem? StandardMeasurement
        {
            get => _standardMeasurement;
            set
            {
                // Assigning a standard re-raises the latest-evaluation properties, since every
                // delta and tolerance text is computed against it.
                _standardMeasurement = value;
                OnPropertyChanged(nameof(StandardMeasurement));
                OnPropertyChanged(nameof(HasStandardMeasurement));
                OnPropertyChanged(nameof(StandardMeasurementInfo));
                NotifyLatestEvaluationProperties();
                RefreshProductWorkspaceViewModels();
            }
        }

        public bool HasStandardMeasurement => StandardMeasurement != null;

        /// <summary>
        /// Gloss values at the three angles are shown with one decimal; the text is empty when
        /// there is no standard.
        /// </summary>
        public string StandardMeasurementInfo =>
            StandardMeasurement != null
                ? $"20°: {StandardMeasurement.Angle20:F1} | 60°: {StandardMeasurement.Angle60:F1} | 85°: {StandardMeasurement.Angle85:F1}"
                : "";

        public string CurrentStandardSummary =>
            StandardMeasurement != null
                ? GetLocalizedString("当前标样：" + StandardMeasurement.Name, "Standard: " + StandardMeasurement.Name)
                : GetLocalizedString("当前标样：未选择", "Standard: none");

        /// <summary>
        /// The cases are checked in order: missing standard, then a latest measurement of type
        /// "standard", then its status. Only the lowercase "pass" and "fail" are recognized, and
        /// any other status reads as waiting.
        /// </summary>
        public string LatestOverallStatusText
        {
            get
            {
                if (StandardMeasurement == null)
                {
                    return GetLocalizedString("未设标样", "No Std");
                }

                if (LatestMeasurement.Type == "standard")
                {
                    return GetLocalizedString("标样已采集", "Std Captured");
                }

                return LatestMeasurement.Status switch
                {
                    "pass" => GetLocalizedString("合格", "PASS"),
                    "fail" => GetLocalizedString("不合格", "FAIL"),
                    _ => GetLocalizedString("待测样品", "Waiting")
                };
            }
        }

        public string LatestOverallStatusDetail
        {
            get
            {
                if (StandardMeasurement == null)
                {
                    return GetLocalizedString("采集或选择标样后，测量结果会自动判定", "Capture or select a standard to evaluate measurements.");
                }

                if (LatestMeasurement.Type == "standard")
                {
                    return GetLocalizedString("已作为当前判定基准，可继续测量样品", "This standard is active. Measure samples to evaluate.");
                }

                // "fail" is checked before "pass"; any other status falls through to the waiting
                // text.
                if (LatestMeasurement.Status == "fail")
                {
                    return GetLocalizedString("存在角度超出容差范围", "At least one angle is outside tolerance.");
                }

                if (LatestMeasurement.Status == "pass")
                {
                    return GetLocalizedString("所有参与角度均在容差范围内", "All measured angles are within tolerance.");
                }

                return GetLocalizedString("等待样品测量结果", "Waiting for sample data.");
            }
        }

        public string LatestStatus20Text => GetAngleStatusText(LatestMeasurement.Status20);
        public string LatestStatus60Text => GetAngleStatusText(LatestMeasurement.Status60);
        public string LatestStatus85Text => GetAngleStatusText(LatestMeasurement.Status85);
        /// <summary>
        /// The standard and tolerance texts pass a nullable value, so with no standard the helper
        /// receives null.
        /// </summary>
        public string LatestStandard20Text => GetStandardText(StandardMeasurement?.Angle20);
        public string LatestStandard60Text => GetStandardText(StandardMeasurement?.Angle60);
        public string LatestStandard85Text => GetStandardText(StandardMeasurement?.Angle85);
        public string LatestDelta20Text => GetDeltaText(LatestMeasurement.Angle20, StandardMeasurement?.Angle20);
        public string LatestDelta60Text => GetDeltaText(LatestMeasurement.Angle60, StandardMeasurement?.Angle60);
        public string LatestDelta85Text => GetDeltaText(LatestMeasurement.Angle85, StandardMeasurement?.Angle85);
        public string LatestTolerance20Text => GetToleranceText(StandardMeasurement?.Tolerance20);
        public string LatestTolerance60Text => GetToleranceText(StandardMeasurement?.Tolerance60);
        public string LatestTolerance85Text => GetToleranceText(StandardMeasurement?.Tolerance85);
        public string LatestToleranceMatchText => GetToleranceMatchText();

        /// <summary>
        /// Joins the angle, the delta text and the tolerance text into a single line, for example
        /// "20°  " + delta + " / " + tolerance.
        /// </summary>
        public string LatestQc20Text => "20°  " + LatestDelta20Text + " / " + LatestTolerance20Text;

        public string LatestQc60Text => "60°  " + LatestDelta60Text + " / " + LatestTolerance60Text;

        public string LatestQc85Text => "85°  " + LatestDelta85Text + " / " + LatestTolerance85Text;

        public double Tolerance20
        {
            get => _tolerance20;
            set
            {
                // Assigned without an equality check or range normalization, then the latest
                // evaluation texts are re-raised. The 60° and 85° setters behave the same way.
                _tolerance20 = value;
                OnPropertyChanged(nameof(Tolerance20));
                NotifyLatestEvaluationProperties();
                AutoSaveWorkspace();
            }
        }

        public double Tolerance60
        {
            get => _tolerance60;
            set
            {
                _tolerance60 = value;
                OnPropertyChanged(nameof(Tolerance60));
                NotifyLatestEvaluationProperties();
                AutoSaveWorkspace();
            }
        }

        public double Tolerance85
        {
            get => _tolerance85;
            set
            {
                _tolerance85 = value;
                OnPropertyChanged(nameof(Tolerance85));
                NotifyLatestEvaluationProperties();
                AutoSaveWorkspace();
            }
        }

        public double HazeFactor
        {
            get => _hazeFactor;
            set
            {
                // Only notified and auto-saved; no evaluation text depends on it here.
                _hazeFactor = value;
                OnPropertyChanged(nameof(HazeFactor));
                AutoSaveWorkspace();
            }
        }

        public string SearchText
        {
            get => _historyView.SearchText;
            set
            {
                if (_historyView.SearchText == value)
                {
                    return;
                }
                // The text is stored in the history view. Stopping and then starting the timer
                // restarts it on every change, so the history refresh is left to the timer instead
                // of running on each keystroke.
                _historyView.SearchText = value;
                OnPropertyChanged(nameof(SearchText));
                _searchRefreshTimer.Stop();
                _searchRefreshTimer.Start();
            }
        }

        /// <summary>
        /// Passes through the history view's collection; no change notification is raised for it
        /// here.
        /// </summary>
        public ObservableCollection<MeasurementItem> PagedMeasurements => _historyView.PagedMeasurements;
    }
}
