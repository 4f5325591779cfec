/*
 * Bindable state for one product workspace, filled in by its owner rather than computed here. The
 * constructor sets Kind and derives ProductKey from it; all other text stays empty and Visibility
 * stays Collapsed until Update is called. Every setter is private, so Update is the only way to
 * change state after construction. SetProperty raises PropertyChanged only for values that
 * actually change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using 光泽度Pro.Core.Products;

namespace 光泽度Pro.ViewModel;

public sealed class ProductWorkspaceViewModel : ObservableObject
{
    private ProductKind _kind;
    private string _productKey = "";
    private string _displayName = "";
    private string _shortName = "";
    private bool _isConnected;
    private bool _isActive;
    private System.Windows.Visibility _visibility = System.Windows.Visibility.Collapsed;
    private string _title = "";
    private string _subtitle = "";
    private string _status = "";
    private string _nextStep = "";

    public ProductWorkspaceViewModel(ProductKind kind)
    {
        Kind = kind;
        ProductKey = ProductRegistry.ToKey(kind);
    }

    public ProductKind Kind
    {
        get => _kind;
        private set => SetProperty(ref _kind, value);
    }

    public string ProductKey
    {
        get => _productKey;
        private set => SetProperty(ref _productKey, value);
    }

    public string DisplayName
    {
        get => _displayName;
        private set => SetProperty(ref _displayName, value);
    }

    public string ShortName
    {
        get => _shortName;
        private set => SetProperty(ref _shortName, value);
    }

    public string Title
    {
        get => _title;
        private set => SetProperty(ref _title, value);
    }

    public string Subtitle
    {
        get => _subtitle;
        private set => SetProperty(ref _subtitle, value);
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string NextStep
    {
        get => _nextStep;
        private set => SetProperty(ref _nextStep, value);
    }

    public bool IsConnected
    {
        get => _isConnected;
        private set => SetProperty(ref _isConnected, value);
    }

    public bool IsActive
    {
        get => _isActive;
        private set => SetProperty(ref _isActive, value);
    }

    public System.Windows.Visibility Visibility
    {
        get => _visibility;
        private set => SetProperty(ref _visibility, value);
    }

    /// <summary>
    /// Overwrites all state with values from a product definition plus status values supplied by
    /// the caller. Kind and ProductKey are taken from the definition, so they replace the
    /// constructor's values if a different definition is passed.
    /// </summary>
    public void Update(
        ProductDefinition definition,
        string language,
        bool isConnected,
        bool isActive,
        System.Windows.Visibility visibility,
        string title,
        string subtitle,
        string status,
        string nextStep)
    {
        Kind = definition.Kind;
        ProductKey = definition.Key;
        // Only the exact string "en" selects the English names; any other value, including "EN" or
        // null, selects the Zh names.
        DisplayName = language == "en"
            ? definition.DisplayNameEn
            : definition.DisplayNameZh;
        ShortName = language == "en"
            ? definition.ShortNameEn
            : definition.ShortNameZh;
        IsConnected = isConnected;
        IsActive = isActive;
        Visibility = visibility;
        Title = title;
        Subtitle = subtitle;
        Status = status;
        NextStep = nextStep;
    }
}
