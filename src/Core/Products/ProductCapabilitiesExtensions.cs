/*
 * Turns a ProductCapabilities flag set into a list of fixed string keys, one for each flag that is
 * present.
 */
namespace 光泽度Pro.Core.Products;

public static class ProductCapabilitiesExtensions
{
    public static IReadOnlyList<string> ToStableKeys(this ProductCapabilities capabilities)
    {
        var keys = new List<string>();
        // Keys are appended in this call order, not in enum value order, so moving these lines
        // changes the order callers see.
        Add(ProductCapabilities.Measure, "measure");
        Add(ProductCapabilities.History, "history");
        Add(ProductCapabilities.Standard, "standard");
        Add(ProductCapabilities.Calibration, "calibration");
        Add(ProductCapabilities.Settings, "settings");
        Add(ProductCapabilities.Factory, "factory");
        Add(ProductCapabilities.Report, "report");
        Add(ProductCapabilities.Export, "export");
        Add(ProductCapabilities.CloudSync, "cloudSync");
        Add(ProductCapabilities.DeviceHistorySync, "deviceHistorySync");
        Add(ProductCapabilities.SceneMapping, "sceneMapping");
        return keys;

        void Add(ProductCapabilities flag, string key)
        {
            // The full-mask test means a flag made of several bits is added only when all of its
            // bits are set.
            if ((capabilities & flag) == flag) keys.Add(key);
        }
    }
}
