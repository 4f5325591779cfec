/*
 * Holds the shell window's bindable state for product selection and device connection, set in bulk
 * by an owner rather than computed here. All properties have private setters and change only
 * through UpdateProductState and UpdateConnectionState, each of which overwrites its whole group
 * in one call. Flags such as CanConnect, CanDisconnect and HasAvailablePorts are stored as given;
 * nothing here checks them against IsConnected, IsConnecting or the port list. SetProperty
 * compares values before raising PropertyChanged, so only properties whose value actually changes
 * produce events.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using 光泽度Pro.Core.Products;

namespace 光泽度Pro.ViewModel;

public sealed class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Both collections start empty and are replaced by reference on update. Passing the same
    /// instance again raises no event for it; changes inside a collection are reported by the
    /// collection itself.
    /// </summary>
    private ObservableCollection<ProductSelectionOption> _availableProducts = new();
    private ProductSelectionOption? _selectedProductOption;
    /// <summary>
    /// Gloss remains the active kind until UpdateProductState supplies another.
    /// </summary>
    private ProductKind _activeProductKind = ProductKind.Gloss;
    private string _currentProductDisplayName = "";
    private string _currentProductShortName = "";
    private string _productIdentityDisplayText = "";
    private string _productIdentityHintText = "";
    private ObservableCollection<DevicePortOption> _availablePorts = new();
    private DevicePortOption? _selectedPort;
    /// <summary>
    /// Stays 0 until UpdateConnectionState supplies a value.
    /// </summary>
    private int _selectedBaudRate;
    /// <summary>
    /// The connection flags are stored independently; every combination the caller passes is kept
    /// as given, even one whose flags disagree.
    /// </summary>
    private bool _isConnected;
    private bool _isConnecting;
    private bool _isScanningDevices;
    private bool _hasAvailablePorts;
    private bool _canConnect;
    private bool _canDisconnect;
    private bool _canSearchDevices;
    /// <summary>
    /// Display strings for the connection and startup panels all start empty, so bound text stays
    /// blank until the first connection update.
    /// </summary>
    private string _deviceConnectionLabel = "";
    private string _connectionButtonText = "";
    private string _refreshPortsLabel = "";
    private string _devicePickerPlaceholder = "";
    private string _connectionStatusText = "";
    private string _connectionHintText = "";
    private string _startupTitle = "";
    private string _startupSubtitle = "";
    private string _startupStatusTitle = "";
    private string _startupStatusDetail = "";
    private string _deviceSearchStatus = "";
    /// <summary>
    /// Holds the error text from the most recent update; passing an empty string clears it.
    /// </summary>
    private string _lastConnectionError = "";

    public ObservableCollection<ProductSelectionOption> AvailableProducts
    {
        get => _availableProducts;
        private set => SetProperty(ref _availableProducts, value);
    }

    /// <summary>
    /// Nothing checks that this option is contained in AvailableProducts, and it may be null.
    /// </summary>
    public ProductSelectionOption? SelectedProductOption
    {
        get => _selectedProductOption;
        private set => SetProperty(ref _selectedProductOption, value);
    }

    public ProductKind ActiveProductKind
    {
        get => _activeProductKind;
        private set => SetProperty(ref _activeProductKind, value);
    }

    public string CurrentProductDisplayName
    {
        get => _currentProductDisplayName;
        private set => SetProperty(ref _currentProductDisplayName, value);
    }

    public string CurrentProductShortName
    {
        get => _currentProductShortName;
        private set => SetProperty(ref _currentProductShortName, value);
    }

    public string ProductIdentityDisplayText
    {
        get => _productIdentityDisplayText;
        private set => SetProperty(ref _productIdentityDisplayText, value);
    }

    public string ProductIdentityHintText
    {
        get => _productIdentityHintText;
        private set => SetProperty(ref _productIdentityHintText, value);
    }

    public ObservableCollection<DevicePortOption> AvailablePorts
    {
        get => _availablePorts;
        private set => SetProperty(ref _availablePorts, value);
    }

    /// <summary>
    /// Nothing checks that the selected port belongs to AvailablePorts, and it may be null.
    /// </summary>
    public DevicePortOption? SelectedPort
    {
        get => _selectedPort;
        private set => SetProperty(ref _selectedPort, value);
    }

    public int SelectedBaudRate
    {
        get => _selectedBaudRate;
        private set => SetProperty(ref _selectedBaudRate, value);
    }

    public bool IsConnected
    {
        get => _isConnected;
        private set => SetProperty(ref _isConnected, value);
    }

    public bool IsConnecting
    {
        get => _isConnecting;
        private set => SetProperty(ref _isConnecting, value);
    }

    public bool IsScanningDevices
    {
        get => _isScanningDevices;
        private set => SetProperty(ref _isScanningDevices, value);
    }

    public bool HasAvailablePorts
    {
        get => _hasAvailablePorts;
        private set => SetProperty(ref _hasAvailablePorts, value);
    }

    public bool CanConnect
    {
        get => _canConnect;
        private set => SetProperty(ref _canConnect, value);
    }

    public bool CanDisconnect
    {
        get => _canDisconnect;
        private set => SetProperty(ref _canDisconnect, value);
    }

    public bool CanSearchDevices
    {
        get => _canSearchDevices;
        private set => SetProperty(ref _canSearchDevices, value);
    }

    public string DeviceConnectionLabel
    {
        get => _deviceConnectionLabel;
        private set => SetProperty(ref _deviceConnectionLabel, value);
    }

    public string ConnectionButtonText
    {
        get => _connectionButtonText;
        private set => SetProperty(ref _connectionButtonText, value);
    }

    public string RefreshPortsLabel
    {
        get => _refreshPortsLabel;
        private set => SetProperty(ref _refreshPortsLabel, value);
    }

    public string DevicePickerPlaceholder
    {
        get => _devicePickerPlaceholder;
        private set => SetProperty(ref _devicePickerPlaceholder, value);
    }

    public string ConnectionStatusText
    {
        get => _connectionStatusText;
        private set => SetProperty(ref _connectionStatusText, value);
    }

    public string ConnectionHintText
    {
        get => _connectionHintText;
        private set => SetProperty(ref _connectionHintText, value);
    }

    public string StartupTitle
    {
        get => _startupTitle;
        private set => SetProperty(ref _startupTitle, value);
    }

    public string StartupSubtitle
    {
        get => _startupSubtitle;
        private set => SetProperty(ref _startupSubtitle, value);
    }

    public string StartupStatusTitle
    {
        get => _startupStatusTitle;
        private set => SetProperty(ref _startupStatusTitle, value);
    }

    public string StartupStatusDetail
    {
        get => _startupStatusDetail;
        private set => SetProperty(ref _startupStatusDetail, value);
    }

    public string DeviceSearchStatus
    {
        get => _deviceSearchStatus;
        private set => SetProperty(ref _deviceSearchStatus, value);
    }

    public string LastConnectionError
    {
        get => _lastConnectionError;
        private set => SetProperty(ref _lastConnectionError, value);
    }

    /// <summary>
    /// Overwrites all seven product properties in parameter order, with one event per changed value
    /// in that order. A handler that reacts to AvailableProducts therefore runs before
    /// SelectedProductOption has its new value.
    /// </summary>
    public void UpdateProductState(
        ObservableCollection<ProductSelectionOption> availableProducts,
        ProductSelectionOption? selectedProductOption,
        ProductKind activeProductKind,
        string currentProductDisplayName,
        string currentProductShortName,
        string productIdentityDisplayText,
        string productIdentityHintText)
    {
        AvailableProducts = availableProducts;
        SelectedProductOption = selectedProductOption;
        ActiveProductKind = activeProductKind;
        CurrentProductDisplayName = currentProductDisplayName;
        CurrentProductShortName = currentProductShortName;
        ProductIdentityDisplayText = productIdentityDisplayText;
        ProductIdentityHintText = productIdentityHintText;
    }

    /// <summary>
    /// Overwrites all twenty-two connection properties in parameter order. Handlers that observe an
    /// early property such as IsConnected run before later ones such as CanConnect or
    /// ConnectionStatusText are updated, so they can read a mix of old and new values.
    /// </summary>
    public void UpdateConnectionState(
        ObservableCollection<DevicePortOption> availablePorts,
        DevicePortOption? selectedPort,
        int selectedBaudRate,
        bool isConnected,
        bool isConnecting,
        bool isScanningDevices,
        bool hasAvailablePorts,
        bool canConnect,
        bool canDisconnect,
        bool canSearchDevices,
        string deviceConnectionLabel,
        string connectionButtonText,
        string refreshPortsLabel,
        string devicePickerPlaceholder,
        string connectionStatusText,
        string connectionHintText,
        string startupTitle,
        string startupSubtitle,
        string startupStatusTitle,
        string startupStatusDetail,
        string deviceSearchStatus,
        string lastConnectionError)
    {
        // The port list is assigned before SelectedPort, so a handler reacting to the new
        // selection already sees the new list.
        AvailablePorts = availablePorts;
        SelectedPort = selectedPort;
        SelectedBaudRate = selectedBaudRate;
        IsConnected = isConnected;
        IsConnecting = isConnecting;
        IsScanningDevices = isScanningDevices;
        HasAvailablePorts = hasAvailablePorts;
        CanConnect = canConnect;
        CanDisconnect = canDisconnect;
        CanSearchDevices = canSearchDevices;
        DeviceConnectionLabel = deviceConnectionLabel;
        ConnectionButtonText = connectionButtonText;
        RefreshPortsLabel = refreshPortsLabel;
        DevicePickerPlaceholder = devicePickerPlaceholder;
        ConnectionStatusText = connectionStatusText;
        ConnectionHintText = connectionHintText;
        StartupTitle = startupTitle;
        StartupSubtitle = startupSubtitle;
        StartupStatusTitle = startupStatusTitle;
        StartupStatusDetail = startupStatusDetail;
        DeviceSearchStatus = deviceSearchStatus;
        LastConnectionError = lastConnectionError;
    }
}
