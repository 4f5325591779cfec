/*
 * Converts between persisted project records and the per-project runtime state kept in
 * _projectStates, and builds workspace and export snapshots from that state. On load,
 * CreateProjectState maps a ProjectData into a new ProjectRuntimeState, fills defaults for missing
 * colorimeter settings and resolves which gloss and colorimeter measurements count as latest. On
 * save, SaveActiveProjectState first copies the view model's live properties into the active
 * project's state. CreateWorkspaceData or CreateActiveProjectDataSnapshot then map the state back
 * into ProjectData and derive product settings and QC projections last. Both public snapshot
 * methods call SaveActiveProjectState first, so the active project's state is current before it is
 * read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using 光泽度Pro.Model;
using 光泽度Pro.Service;
using 光泽度Pro.Core.Services;
using 光泽度Pro.ViewModel.Common;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Messages;
using 光泽度Pro.Core.Qc;
using 光泽度Pro.Core.InputBridge.Services;

namespace 光泽度Pro.ViewModel;

public partial class MainViewModel : ObservableObject
    , IDisposable
    , IRecipient<GlossDataMessage>
    , IRecipient<TransmittanceDataMessage>
    , IRecipient<TransmittanceDeviceInfoMessage>
    , IRecipient<DeviceIdentifiedMessage>
{
    /// <summary>
    /// Builds a new runtime state from saved project data; the item mappers here create new item
    /// objects, so the state never shares them with projectData. When ColorimeterData is null,
    /// every colorimeter setting falls back: tolerance 1.0, formula "dE*00", color space "CIE-Lab",
    /// illuminant "D65", observer "10°", second illuminant code 5, and the other codes 0. Each
    /// per-formula tolerance falls back to the generic Tolerance, then to 2.0. For example,
    /// DeltaE76Tolerance null with Tolerance 1.5 gives 1.5, and a missing ColorimeterData gives
    /// 2.0.
    /// </summary>
    private ProjectRuntimeState CreateProjectState(ProjectData projectData)
    {
        // Blank formula and color space take the defaults; non-blank ones pass through the
        // normalizers. Illuminant and observer keep any non-blank saved text as it is.
        ProjectRuntimeState runtimeState = new ProjectRuntimeState
        {
            Measurements = new ObservableCollection<MeasurementItem>(projectData.Measurements.Select(ToMeasurementItem)),
            Standards = new ObservableCollection<MeasurementItem>(projectData.Standards.Select(ToMeasurementItem)),
            StandardMeasurementId = projectData.StandardMeasurementId,
            ColorimeterMeasurements = new ObservableCollection<ColorimeterMeasurementItem>((projectData.ColorimeterData?.Measurements ?? [])
                .Select(ToColorimeterMeasurementItem)),
            ColorimeterStandardMeasurementId = projectData.ColorimeterData?.StandardMeasurementId,
            ColorimeterTolerance = projectData.ColorimeterData?.Tolerance ?? 1.0,
            ColorimeterFormula = string.IsNullOrWhiteSpace(projectData.ColorimeterData?.Formula)
                ? "dE*00"
                : NormalizeColorimeterFormula(projectData.ColorimeterData!.Formula),
            ColorimeterColorSpace = string.IsNullOrWhiteSpace(projectData.ColorimeterData?.ColorSpace)
                ? "CIE-Lab"
                : NormalizeColorimeterColorSpace(projectData.ColorimeterData!.ColorSpace),
            ColorimeterIlluminant = string.IsNullOrWhiteSpace(projectData.ColorimeterData?.Illuminant) ? "D65" : projectData.ColorimeterData!.Illuminant,
            ColorimeterObserver = string.IsNullOrWhiteSpace(projectData.ColorimeterData?.Observer) ? "10°" : projectData.ColorimeterData!.Observer,
            ColorimeterSecondIlluminantCode = projectData.ColorimeterData?.SecondIlluminantCode ?? 5,
            ColorimeterSecondObserverCode = projectData.ColorimeterData?.SecondObserverCode ?? 0,
            ColorimeterLanguageCode = projectData.ColorimeterData?.LanguageCode ?? 0,
            ColorimeterDeltaE76Tolerance = projectData.ColorimeterData?.DeltaE76Tolerance ?? projectData.ColorimeterData?.Tolerance ?? 2.0,
            ColorimeterCmcTolerance = projectData.ColorimeterData?.CmcTolerance ?? projectData.ColorimeterData?.Tolerance ?? 2.0,
            ColorimeterDeltaE00Tolerance = projectData.ColorimeterData?.DeltaE00Tolerance ?? projectData.ColorimeterData?.Tolerance ?? 2.0,
            ColorimeterDeltaE94Tolerance = projectData.ColorimeterData?.DeltaE94Tolerance ?? projectData.ColorimeterData?.Tolerance ?? 2.0,
            ColorimeterSampleNameSeed = projectData.ColorimeterData?.SampleNameSeed ?? "",
            ColorimeterStandardNameSeed = projectData.ColorimeterData?.StandardNameSeed ?? "",
            ColorimeterHistoryColumnPresetKey = string.IsNullOrWhiteSpace(projectData.ColorimeterData?.HistoryColumnPresetKey)
                ? ColorimeterHistoryDefaultPresetKey
                : projectData.ColorimeterData!.HistoryColumnPresetKey,
            ColorimeterHistoryColumns = projectData.ColorimeterData?.HistoryColumns?
                .Select(CloneHistoryColumnPreference)
                .ToList() ?? [],
            Tolerance20 = projectData.Tolerance20,
            Tolerance60 = projectData.Tolerance60,
            Tolerance85 = projectData.Tolerance85,
            HazeFactor = projectData.HazeFactor,
            InputBridgeSettings = InputBridgeSettingsMapper.FromProductSettings(projectData.Settings)
        };
        // Both Id and Timestamp blank mean no latest was recorded, so it takes the first
        // measurement, then the first standard, then an empty measurement. Otherwise the Id is
        // searched in measurements and then standards, so a match is the same instance as the list
        // entry. With no match, or a blank Id with only a timestamp set, it gets a detached copy.
        // projectData.LatestMeasurement is dereferenced without a null check.
        runtimeState.LatestMeasurement = string.IsNullOrWhiteSpace(projectData.LatestMeasurement.Id) &&
                                         string.IsNullOrWhiteSpace(projectData.LatestMeasurement.Timestamp)
            ? runtimeState.Measurements.FirstOrDefault() ??
              runtimeState.Standards.FirstOrDefault() ??
              CreateEmptyMeasurement()
            : runtimeState.Measurements.Concat(runtimeState.Standards)
                  .FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.Id) && item.Id == projectData.LatestMeasurement.Id) ??
              ToMeasurementItem(projectData.LatestMeasurement);
        // Read once so the lambda below captures a local value rather than re-reading the nested
        // property.
        ColorimeterMeasurementData? latestColorimeterMeasurement = projectData.ColorimeterData?.LatestMeasurement;
        // A missing latest colorimeter record, or one with blank Id and blank Timestamp, yields
        // the first colorimeter measurement, or null when that list is empty. Otherwise it prefers
        // the list entry with the same non-blank Id and falls back to a copy of the saved record.
        runtimeState.LatestColorimeterMeasurement = latestColorimeterMeasurement is not null &&
                                                    (!string.IsNullOrWhiteSpace(latestColorimeterMeasurement.Id) ||
                                                     !string.IsNullOrWhiteSpace(latestColorimeterMeasurement.Timestamp))
            ? runtimeState.ColorimeterMeasurements
                  .FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.Id) && item.Id == latestColorimeterMeasurement.Id) ??
              ToColorimeterMeasurementItem(latestColorimeterMeasurement)
            : runtimeState.ColorimeterMeasurements.FirstOrDefault();
        return runtimeState;
    }

    /// <summary>
    /// Copies each field one to one, except that a blank Type becomes "sample". ToMeasurementData
    /// writes Type back unchanged, so a load and save round trip turns a blank type into "sample".
    /// </summary>
    private static MeasurementItem ToMeasurementItem(MeasurementData data)
    {
        return new MeasurementItem
        {
            Id = data.Id,
            CloudId = data.CloudId,
            Name = data.Name,
            Timestamp = data.Timestamp,
            Angle20 = data.Angle20,
            Angle60 = data.Angle60,
            Angle85 = data.Angle85,
            Channel = data.Channel,
            Type = string.IsNullOrWhiteSpace(data.Type) ? "sample" : data.Type,
            Status = data.Status,
            Status20 = data.Status20,
            Status60 = data.Status60,
            Status85 = data.Status85,
            IsSelected = data.IsSelected,
            Tolerance20 = data.Tolerance20,
            Tolerance60 = data.Tolerance60,
            Tolerance85 = data.Tolerance85
        };
    }

    /// <summary>
    /// Produces the full workspace record: global settings and last device first, then one
    /// ProjectData per entry in Projects, built from that project's runtime state.
    /// </summary>
    public WorkspaceData CreateWorkspaceData()
    {
        // Must run first: without it the active project's state would still hold tolerances,
        // colorimeter options and history columns from the last time it was saved, not the values
        // now shown.
        SaveActiveProjectState();
        // Schema version is fixed at 3. LastDevice is a new DeviceData holding the current Device
        // values, which is later reused for every project's device info.
        WorkspaceData workspaceData = new WorkspaceData
        {
            SchemaVersion = 3,
            ActiveProjectId = ActiveProject?.Id,
            ActiveProductKind = ProductRegistry.ToKey(ActiveProductKind),
            CurrentLanguage = CurrentLanguage,
            SerialBaudRate = SelectedBaudRate,
            LastDevice = new DeviceData
            {
                Name = Device.Name,
                Model = Device.Model,
                SerialNumber = Device.SerialNumber,
                LastCalibration = Device.LastCalibration,
                BatteryLevel = Device.BatteryLevel
            }
        };

        // A project whose state was never loaded gets a new empty ProjectRuntimeState here, which
        // is also stored in _projectStates.
        foreach (ProjectItem project in Projects)
        {
            ProjectRuntimeState state = GetOrCreateProjectState(project);
            // Computed from ActiveProductKind, not from the project, so every project in the
            // workspace is tagged with the same product key.
            string projectProductKey = ProductRegistry.ToKey(ActiveProductKind);
            // UpdatedAt and SaveDate take the local time of this call. Gloss20/60/85 repeat the
            // latest measurement's angles as project-level summary values.
            ProjectData projectData = new ProjectData
            {
                Id = project.Id,
                CloudId = project.CloudId,
                ProductKind = projectProductKey,
                ProjectName = project.Name,
                Description = project.Description,
                CreatedDate = project.CreatedDate,
                UpdatedAt = DateTime.Now,
                IsActive = project.IsActive,
                Tolerance20 = state.Tolerance20,
                Tolerance60 = state.Tolerance60,
                Tolerance85 = state.Tolerance85,
                Gloss20 = state.LatestMeasurement.Angle20,
                Gloss60 = state.LatestMeasurement.Angle60,
                Gloss85 = state.LatestMeasurement.Angle85,
                HazeFactor = state.HazeFactor,
                SaveDate = DateTime.Now,
                StandardMeasurementId = state.StandardMeasurementId,
                LatestMeasurement = ToMeasurementData(state.LatestMeasurement),
                Measurements = state.Measurements.Select(ToMeasurementData).ToList(),
                Standards = state.Standards.Select(ToMeasurementData).ToList(),
                ColorimeterData = new ColorimeterProjectData
                {
                    StandardMeasurementId = state.ColorimeterStandardMeasurementId,
                    Tolerance = state.ColorimeterTolerance,
                    Formula = state.ColorimeterFormula,
                    ColorSpace = state.ColorimeterColorSpace,
                    Illuminant = state.ColorimeterIlluminant,
                    Observer = state.ColorimeterObserver,
                    SecondIlluminantCode = state.ColorimeterSecondIlluminantCode,
                    SecondObserverCode = state.ColorimeterSecondObserverCode,
                    LanguageCode = state.ColorimeterLanguageCode,
                    DeltaE76Tolerance = state.ColorimeterDeltaE76Tolerance,
                    CmcTolerance = state.ColorimeterCmcTolerance,
                    DeltaE00Tolerance = state.ColorimeterDeltaE00Tolerance,
                    DeltaE94Tolerance = state.ColorimeterDeltaE94Tolerance,
                    SampleNameSeed = state.ColorimeterSampleNameSeed,
                    StandardNameSeed = state.ColorimeterStandardNameSeed,
                    HistoryColumnPresetKey = state.ColorimeterHistoryColumnPresetKey,
                    HistoryColumns = state.ColorimeterHistoryColumns.Select(CloneHistoryColumnPreference).ToList(),
                    LatestMeasurement = state.LatestColorimeterMeasurement is null
                        ? new ColorimeterMeasurementData()
                        : ToColorimeterMeasurementData(state.LatestColorimeterMeasurement),
                    Measurements = state.ColorimeterMeasurements.Select(ToColorimeterMeasurementData).ToList()
                }
            };
            // Device info combines the shared last device with the connection's transport kind and
            // port name, using empty strings when either is null. It has to be assigned before the
            // two QC projections below, because both receive projectData.LastDevice.
            projectData.LastDevice = WorkspaceQcProjection.ToDeviceInfoData(
                workspaceData.LastDevice,
                projectProductKey,
                _deviceConnectionCoordinator.TransportKind?.ToString() ?? "",
                _deviceConnectionCoordinator.PortName ?? "");
            // The QC projections are built only after every other field, including Settings, is
            // filled in, so they receive a complete record.
            projectData.Settings = CreateProductSettingsData(state);
            projectData.QcStandards = WorkspaceQcProjection.ToStandardSamples(projectData, projectData.LastDevice);
            projectData.QcMeasurements = WorkspaceQcProjection.ToMeasurementRecords(projectData, projectData.LastDevice);
            workspaceData.Projects.Add(projectData);
        }

        return workspaceData;
    }

    /// <summary>
    /// Export of the active project alone; it saves live values into state before taking the
    /// snapshot.
    /// </summary>
    public ProjectData CreateActiveProjectExportData()
    {
        SaveActiveProjectState();
        return CreateActiveProjectDataSnapshot();
    }

    /// <summary>
    /// Builds the active project's ProjectData in the same shape as CreateWorkspaceData, but
    /// without Gloss20/60/85 or SaveDate. Its device info comes from a fresh copy of Device rather
    /// than a shared workspace object.
    /// </summary>
    private ProjectData CreateActiveProjectDataSnapshot()
    {
        ProjectItem? project = ActiveProject;
        string productKey = ProductRegistry.ToKey(ActiveProductKind);
        // With no active project, the result carries only the product key, device info built from
        // an empty DeviceData with blank transport and port, and QC lists derived from that
        // otherwise empty record.
        if (project is null)
        {
            var emptyProject = new ProjectData
            {
                ProductKind = productKey,
                LastDevice = WorkspaceQcProjection.ToDeviceInfoData(
                    new DeviceData(),
                    productKey,
                    "",
                    "")
            };
            emptyProject.QcStandards = WorkspaceQcProjection.ToStandardSamples(emptyProject, emptyProject.LastDevice);
            emptyProject.QcMeasurements = WorkspaceQcProjection.ToMeasurementRecords(emptyProject, emptyProject.LastDevice);
            return emptyProject;
        }

        // Creates and stores an empty state if the active project has none yet.
        ProjectRuntimeState state = GetOrCreateProjectState(project);
        DeviceData device = new DeviceData
        {
            Name = Device.Name,
            Model = Device.Model,
            SerialNumber = Device.SerialNumber,
            LastCalibration = Device.LastCalibration,
            BatteryLevel = Device.BatteryLevel
        };
        var projectData = new ProjectData
        {
            Id = project.Id,
            CloudId = project.CloudId,
            ProductKind = productKey,
            ProjectName = project.Name,
            Description = project.Description,
            CreatedDate = project.CreatedDate,
            UpdatedAt = DateTime.Now,
            IsActive = project.IsActive,
            LastDevice = WorkspaceQcProjection.ToDeviceInfoData(
                device,
                productKey,
                _deviceConnectionCoordinator.TransportKind?.ToString() ?? "",
                _deviceConnectionCoordinator.PortName ?? ""),
            Tolerance20 = state.Tolerance20,
            Tolerance60 = state.Tolerance60,
            Tolerance85 = state.Tolerance85,
            HazeFactor = state.HazeFactor,
            StandardMeasurementId = state.StandardMeasurementId,
            LatestMeasurement = ToMeasurementData(state.LatestMeasurement),
            Measurements = state.Measurements.Select(ToMeasurementData).ToList(),
            Standards = state.Standards.Select(ToMeasurementData).ToList(),
            ColorimeterData = new ColorimeterProjectData
            {
                StandardMeasurementId = state.ColorimeterStandardMeasurementId,
                Tolerance = state.ColorimeterTolerance,
                Formula = state.ColorimeterFormula,
                ColorSpace = state.ColorimeterColorSpace,
                Illuminant = state.ColorimeterIlluminant,
                Observer = state.ColorimeterObserver,
                SecondIlluminantCode = state.ColorimeterSecondIlluminantCode,
                SecondObserverCode = state.ColorimeterSecondObserverCode,
                LanguageCode = state.ColorimeterLanguageCode,
                DeltaE76Tolerance = state.ColorimeterDeltaE76Tolerance,
                CmcTolerance = state.ColorimeterCmcTolerance,
                DeltaE00Tolerance = state.ColorimeterDeltaE00Tolerance,
                DeltaE94Tolerance = state.ColorimeterDeltaE94Tolerance,
                SampleNameSeed = state.ColorimeterSampleNameSeed,
                StandardNameSeed = state.ColorimeterStandardNameSeed,
                HistoryColumnPresetKey = state.ColorimeterHistoryColumnPresetKey,
                HistoryColumns = state.ColorimeterHistoryColumns.Select(CloneHistoryColumnPreference).ToList(),
                LatestMeasurement = state.LatestColorimeterMeasurement is null
                    ? new ColorimeterMeasurementData()
                    : ToColorimeterMeasurementData(state.LatestColorimeterMeasurement),
                Measurements = state.ColorimeterMeasurements.Select(ToColorimeterMeasurementData).ToList()
            }
        };
        // Settings and QC projections are filled in last, as in CreateWorkspaceData, so the
        // projections see the finished record.
        projectData.Settings = CreateProductSettingsData(state);
        projectData.QcStandards = WorkspaceQcProjection.ToStandardSamples(projectData, projectData.LastDevice);
        projectData.QcMeasurements = WorkspaceQcProjection.ToMeasurementRecords(projectData, projectData.LastDevice);
        return projectData;
    }

    /// <summary>
    /// Flattens selected state values into keyed number and text maps, then lets the input bridge
    /// mapper write its settings into the same object. Only the gloss tolerances, haze factor,
    /// generic colorimeter tolerance, formula, illuminant and observer go here; the other
    /// colorimeter options travel only in ColorimeterData. The nested initializers assign through
    /// the indexer on existing dictionaries, so ProductSettingsData must create NumberValues and
    /// TextValues itself. Indexer assignment overwrites rather than throwing on a repeated key.
    /// </summary>
    private static ProductSettingsData CreateProductSettingsData(ProjectRuntimeState state)
    {
        ProductSettingsData settings = new()
        {
            NumberValues =
            {
                ["tolerance20"] = state.Tolerance20,
                ["tolerance60"] = state.Tolerance60,
                ["tolerance85"] = state.Tolerance85,
                ["colorimeterTolerance"] = state.ColorimeterTolerance,
                ["hazeFactor"] = state.HazeFactor
            },
            TextValues =
            {
                ["colorimeterFormula"] = state.ColorimeterFormula,
                ["colorimeterIlluminant"] = state.ColorimeterIlluminant,
                ["colorimeterObserver"] = state.ColorimeterObserver
            }
        };
        // Runs after the keyed values are set, so anything it writes to the same maps lands on top
        // of them.
        InputBridgeSettingsMapper.ApplyToProductSettings(state.InputBridgeSettings, settings);
        return settings;
    }

    /// <summary>
    /// Returns a new object with the same four values, so saved data and runtime state never share
    /// a column preference instance and editing one leaves the other unchanged.
    /// </summary>
    private static HistoryColumnPreferenceData CloneHistoryColumnPreference(HistoryColumnPreferenceData source)
    {
        return new HistoryColumnPreferenceData
        {
            Key = source.Key,
            IsVisible = source.IsVisible,
            DisplayOrder = source.DisplayOrder,
            Width = source.Width
        };
    }

    /// <summary>
    /// Normalizes persisted colorimeter history column settings.
    /// </summary>
    private static List<HistoryColumnPreferenceData> NormalizeColorimeterHistoryColumnSettings(IEnumerable<HistoryColumnPreferenceData> settings)
    {
        // Returns a new list in the same order, with only each Key rewritten and the visibility,
        // order and width copied as they are.
        return settings.Select(static item => new HistoryColumnPreferenceData
        {
            Key = NormalizeColorimeterHistoryColumnKey(item.Key),
            IsVisible = item.IsVisible,
            DisplayOrder = item.DisplayOrder,
            Width = item.Width
        }).ToList();
    }

    /// <summary>
    /// Rewrites keys of the form spectrumN to spectrum_N when N parses as an integer from 1 to 8.
    /// The prefix match ignores case and the output prefix is lower case. "Spectrum3" becomes
    /// "spectrum_3", and "spectrum03" parses to 3 and also gives "spectrum_3". "spectrum_3",
    /// "spectrum9", "spectrum0" and a bare "spectrum" are returned unchanged. NumberStyles.Integer
    /// also accepts a leading sign and surrounding spaces, so "spectrum+3" becomes "spectrum_3".
    /// key must not be null.
    /// </summary>
    private static string NormalizeColorimeterHistoryColumnKey(string key)
    {
        if (key.StartsWith("spectrum", StringComparison.OrdinalIgnoreCase)
            && key.Length > "spectrum".Length
            && key["spectrum".Length] != '_'
            && int.TryParse(key[("spectrum".Length)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int wavelengthIndex)
            && wavelengthIndex is >= 1 and <= 8)
        {
            return $"spectrum_{wavelengthIndex}";
        }

        return key;
    }

    /// <summary>
    /// Inverse of ToMeasurementItem, copying every field one to one with no defaults applied.
    /// </summary>
    private static MeasurementData ToMeasurementData(MeasurementItem item)
    {
        return new MeasurementData
        {
            Id = item.Id,
            CloudId = item.CloudId,
            Name = item.Name,
            Timestamp = item.Timestamp,
            Angle20 = item.Angle20,
            Angle60 = item.Angle60,
            Angle85 = item.Angle85,
            Channel = item.Channel,
            Type = item.Type,
            Status = item.Status,
            Status20 = item.Status20,
            Status60 = item.Status60,
            Status85 = item.Status85,
            IsSelected = item.IsSelected,
            Tolerance20 = item.Tolerance20,
            Tolerance60 = item.Tolerance60,
            Tolerance85 = item.Tolerance85
        };
    }

    /// <summary>
    /// Applies defaults to blank fields: Type "sample", Formula "CIE2000" and Hex "#FFFFFF". A null
    /// Spectrum becomes an empty collection. The spectrum values are copied into a new
    /// ObservableCollection, so the item does not share the list it came from.
    /// </summary>
    private static ColorimeterMeasurementItem ToColorimeterMeasurementItem(ColorimeterMeasurementData data)
    {
        return new ColorimeterMeasurementItem
        {
            Id = data.Id,
            Name = data.Name,
            Timestamp = data.Timestamp,
            Type = string.IsNullOrWhiteSpace(data.Type) ? "sample" : data.Type,
            Status = data.Status,
            Illuminant = data.Illuminant,
            Observer = data.Observer,
            Formula = string.IsNullOrWhiteSpace(data.Formula) ? "CIE2000" : data.Formula,
            X = data.X,
            Y = data.Y,
            Z = data.Z,
            L = data.L,
            A = data.A,
            B = data.B,
            C = data.C,
            H = data.H,
            Hex = string.IsNullOrWhiteSpace(data.Hex) ? "#FFFFFF" : data.Hex,
            DeltaL = data.DeltaL,
            DeltaA = data.DeltaA,
            DeltaB = data.DeltaB,
            DeltaE76 = data.DeltaE76,
            DeltaE00 = data.DeltaE00,
            DeltaECmc = data.DeltaECmc,
            DeltaE94 = data.DeltaE94,
            RetestCount = data.RetestCount,
            Spectrum = new ObservableCollection<double>(data.Spectrum ?? [])
        };
    }

    /// <summary>
    /// Inverse of ToColorimeterMeasurementItem without defaults; ToList copies the spectrum, so
    /// item.Spectrum must be non-null.
    /// </summary>
    private static ColorimeterMeasurementData ToColorimeterMeasurementData(ColorimeterMeasurementItem item)
    {
        return new ColorimeterMeasurementData
        {
            Id = item.Id,
            Name = item.Name,
            Timestamp = item.Timestamp,
            Type = item.Type,
            Status = item.Status,
            Illuminant = item.Illuminant,
            Observer = item.Observer,
            Formula = item.Formula,
            X = item.X,
            Y = item.Y,
            Z = item.Z,
            L = item.L,
            A = item.A,
            B = item.B,
            C = item.C,
            H = item.H,
            Hex = item.Hex,
            DeltaL = item.DeltaL,
            DeltaA = item.DeltaA,
            DeltaB = item.DeltaB,
            DeltaE76 = item.DeltaE76,
            DeltaE00 = item.DeltaE00,
            DeltaECmc = item.DeltaECmc,
            DeltaE94 = item.DeltaE94,
            RetestCount = item.RetestCount,
            Spectrum = item.Spectrum.ToList()
        };
    }

    /// <summary>
    /// Lazily creates and registers the state for a project keyed by its Id, so two project items
    /// with the same Id share one state.
    /// </summary>
    private ProjectRuntimeState GetOrCreateProjectState(ProjectItem project)
    {
        if (!_projectStates.TryGetValue(project.Id, out ProjectRuntimeState? state))
        {
            state = new ProjectRuntimeState();
            _projectStates[project.Id] = state;
        }

        return state;
    }

    /// <summary>
    /// Writes the view model's current values into the active project's state; it does nothing when
    /// no project is active.
    /// </summary>
    private void SaveActiveProjectState()
    {
        ProjectItem? project = ActiveProject;
        if (project is null)
        {
            return;
        }

        ProjectRuntimeState state = GetOrCreateProjectState(project);
        // These assignments store the same collection instances the view model exposes, not
        // copies, so later edits to Measurements, Standards or ColorimeterMeasurements are visible
        // through the state.
        state.Measurements = Measurements;
        state.Standards = Standards;
        // A null latest measurement is replaced so the snapshot builders can read
        // state.LatestMeasurement fields without a null check.
        state.LatestMeasurement = LatestMeasurement ?? CreateEmptyMeasurement();
        // Standards are kept only by Id; with no standard selected the Id becomes null.
        state.StandardMeasurementId = StandardMeasurement?.Id;
        state.ColorimeterMeasurements = ColorimeterMeasurements;
        state.LatestColorimeterMeasurement = LatestColorimeterMeasurement;
        state.ColorimeterStandardMeasurementId = ColorimeterStandardMeasurement?.Id;
        state.ColorimeterTolerance = ColorimeterTolerance;
        state.ColorimeterFormula = ColorimeterFormula;
        state.ColorimeterColorSpace = ColorimeterColorSpace;
        state.ColorimeterIlluminant = ColorimeterIlluminant;
        state.ColorimeterObserver = ColorimeterObserver;
        // The three device codes come from backing fields rather than properties.
        state.ColorimeterSecondIlluminantCode = _colorimeterSecondIlluminantCode;
        state.ColorimeterSecondObserverCode = _colorimeterSecondObserverCode;
        state.ColorimeterLanguageCode = _colorimeterLanguageCode;
        state.ColorimeterDeltaE76Tolerance = ColorimeterDeltaE76Tolerance;
        state.ColorimeterCmcTolerance = ColorimeterCmcTolerance;
        state.ColorimeterDeltaE00Tolerance = ColorimeterDeltaE00Tolerance;
        state.ColorimeterDeltaE94Tolerance = ColorimeterDeltaE94Tolerance;
        // A name seed is inferred only when the state has none yet; once set, it is kept on every
        // later save.
        state.ColorimeterSampleNameSeed = string.IsNullOrWhiteSpace(state.ColorimeterSampleNameSeed)
            ? InferColorimeterNameSeed("sample")
            : state.ColorimeterSampleNameSeed;
        state.ColorimeterStandardNameSeed = string.IsNullOrWhiteSpace(state.ColorimeterStandardNameSeed)
            ? InferColorimeterNameSeed("standard")
            : state.ColorimeterStandardNameSeed;
        // Column layout comes from the common history view when the colorimeter product is active
        // and that view holds column settings; otherwise it comes from the colorimeter's own
        // history view.
        if (ActiveProductKind == ProductKind.Colorimeter && CommonMeasurementHistory.HasColumnSettings)
        {
            state.ColorimeterHistoryColumnPresetKey = CommonMeasurementHistory.SelectedColumnPresetKey;
            state.ColorimeterHistoryColumns = CommonMeasurementHistory.CreateColumnSettingsSnapshot();
        }
        else
        {
            state.ColorimeterHistoryColumnPresetKey = ColorimeterHistory.SelectedColumnPresetKey;
            state.ColorimeterHistoryColumns = ColorimeterHistory.CreateColumnSettingsSnapshot();
        }
        // Gloss tolerances and haze factor are saved alongside the colorimeter values whatever
        // product is active.
        state.Tolerance20 = Tolerance20;
        state.Tolerance60 = Tolerance60;
        state.Tolerance85 = Tolerance85;
        state.HazeFactor = HazeFactor;
        // The state stores a snapshot of the input bridge's current settings, which
        // CreateProductSettingsData later writes into the saved product settings.
        state.InputBridgeSettings = InputBridge.CreateSettingsSnapshot();
    }
}
