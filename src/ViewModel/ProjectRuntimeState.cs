/*
 * Holds one project's working state: gloss measurements and standards, colorimeter measurements
 * and settings, tolerances and input bridge settings, each with a default for a new project. It
 * has no logic; other code reads and writes the properties directly.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using 光泽度Pro.Core.InputBridge.Models;
using 光泽度Pro.Core.Qc;

namespace 光泽度Pro.ViewModel
{
    internal sealed class ProjectRuntimeState
    {
        /// <summary>
        /// This and ColorimeterStandardMeasurementId have no initializer, so they start null until
        /// assigned.
        /// </summary>
        public string StandardMeasurementId { get; set; }

        /// <summary>
        /// Each new state calls MainViewModel.CreateEmptyMeasurement once for its starting value.
        /// </summary>
        public MeasurementItem LatestMeasurement { get; set; } = MainViewModel.CreateEmptyMeasurement();

        /// <summary>
        /// Collections have public setters, so code holding a reference to an old collection keeps
        /// that one after a replacement.
        /// </summary>
        public ObservableCollection<MeasurementItem> Measurements { get; set; } = new();

        public ObservableCollection<MeasurementItem> Standards { get; set; } = new();

        public ObservableCollection<ColorimeterMeasurementItem> ColorimeterMeasurements { get; set; } = new();

        public ColorimeterMeasurementItem? LatestColorimeterMeasurement { get; set; }

        public string ColorimeterStandardMeasurementId { get; set; }

        public double ColorimeterTolerance { get; set; } = 1.0;

        public string ColorimeterFormula { get; set; } = "dE*00";

        public string ColorimeterColorSpace { get; set; } = "CIE-Lab";

        public string ColorimeterIlluminant { get; set; } = "D65";

        public string ColorimeterObserver { get; set; } = "10°";

        /// <summary>
        /// Integer codes are stored as given; of these, only the second illuminant code has a
        /// nonzero default, 5.
        /// </summary>
        public int ColorimeterSecondObserverCode { get; set; }

        public int ColorimeterSecondIlluminantCode { get; set; } = 5;

        public int ColorimeterLanguageCode { get; set; }

        public double ColorimeterDeltaE76Tolerance { get; set; } = 2.0;

        public double ColorimeterCmcTolerance { get; set; } = 2.0;

        public double ColorimeterDeltaE00Tolerance { get; set; } = 2.0;

        public double ColorimeterDeltaE94Tolerance { get; set; } = 2.0;

        public string ColorimeterSampleNameSeed { get; set; } = string.Empty;

        public string ColorimeterStandardNameSeed { get; set; } = string.Empty;

        public string ColorimeterHistoryColumnPresetKey { get; set; } = "overview";

        public List<HistoryColumnPreferenceData> ColorimeterHistoryColumns { get; set; } = new();

        /// <summary>
        /// Gloss tolerances start at 2.0 for each of the three angles.
        /// </summary>
        public double Tolerance20 { get; set; } = 2.0;

        public double Tolerance60 { get; set; } = 2.0;

        public double Tolerance85 { get; set; } = 2.0;

        public double HazeFactor { get; set; } = 0.12;

        public InputBridgeSettingsData InputBridgeSettings { get; set; } = new();
    }
}
