using CommunityToolkit.Mvvm.ComponentModel;

namespace 光泽度Pro.Core.Models;

/// <summary>
/// 当前光泽度设备配置：型号与各角度是否可用。
/// </summary>
public class DeviceProfile : ObservableObject
{
    private string _modelName;
    private bool _has20Degree;
    private bool _has60Degree;
    private bool _has85Degree;

    public DeviceProfile(string modelName, bool has20Degree, bool has60Degree, bool has85Degree)
    {
        _modelName = modelName;
        _has20Degree = has20Degree;
        _has60Degree = has60Degree;
        _has85Degree = has85Degree;
    }

    public string ModelName { get => _modelName; set => SetProperty(ref _modelName, value); }

    public bool Has20Degree { get => _has20Degree; set => SetProperty(ref _has20Degree, value); }

    public bool Has60Degree { get => _has60Degree; set => SetProperty(ref _has60Degree, value); }

    public bool Has85Degree { get => _has85Degree; set => SetProperty(ref _has85Degree, value); }

    public string DeviceIconPath { get; set; } = "";
}
