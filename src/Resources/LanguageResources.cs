/*
 * Holds the UI's translated strings in two in-memory tables, Simplified Chinese (zh-CN) and US
 * English (en-US), and resolves a text by culture name and key. Both tables carry the same keys,
 * so switching language changes only the wording. Lookups never throw: an unknown culture or key
 * hands back the key itself, which then shows in the UI as the raw identifier instead of a
 * translation.
 */
namespace 光泽度Pro.Resources
{
    /// <summary>
    /// Holds no current-language state, so every caller passes the culture name it wants or gets
    /// zh-CN.
    /// </summary>
    public static class LanguageResources
    {
        /// <summary>
        /// The outer key is the culture name and the inner key is the resource id. Both use the
        /// default ordinal, case-sensitive string comparison, so "en-us" or "appTitle" would miss.
        /// Label entries such as ConnectionStatus end in a colon so a value can be appended
        /// directly; the English ones also carry a trailing space, while the Chinese ones use a
        /// full-width colon with no space. A key added to one table must also be added to the
        /// other, or that culture will show the raw key.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> _resources = new Dictionary<string, Dictionary<string, string>>
        {
            { "zh-CN", new Dictionary<string, string>
                {
                    { "AppTitle", "示例仪器智能测量" },
                    { "AppSubtitle", "智能测量平台" },
                    { "MenuFile", "文件" },
                    { "MenuEdit", "编辑" },
                    { "MenuAnalyze", "分析" },
                    { "MenuTools", "工具" },
                    { "MenuHelp", "帮助" },
                    { "DeviceInfo", "设备信息" },
                    { "ProjectBrowser", "项目浏览器" },
                    { "ConnectedDevices", "已连接" },
                    { "ActiveProject", "汽车涂装 A批次" },
                    { "RealTimeMonitoring", "实时监测已开启" },
                    { "CalibrateDevice", "校准设备" },
                    { "MeasureStandard", "标准品" },
                    { "MeasureSample", "测量样品" },
                    { "Gloss20", "20° 高光泽" },
                    { "Gloss60", "60° 通用型" },
                    { "Gloss85", "85° 哑光型" },
                    { "GlossTrendAnalysis", "光泽趋势分析" },
                    { "SurfaceReflectionTracking", "表面反射持续追踪" },
                    { "QualityAssessment", "质量评估" },
                    { "AiAnalysis", "AI ANALYSIS" },
                    { "ToleranceMatching", "容差匹配度" },
                    { "ReflectionClarity", "反射清晰度" },
                    { "HazeFactor", "雾影因子" },
                    { "Uniformity", "均匀性" },
                    { "GenerateReport", "生成质检报告" },
                    { "Excellent", "极佳" },
                    { "Low", "低" },
                    { "HistoryRecords", "历史记录" },
                    { "RecordsCount", "条记录" },
                    { "ClearRecords", "清空记录" },
                    { "RecordName", "记录名称" },
                    { "Time", "时间" },
                    { "Status", "STATUS" },
                    { "Operation", "操作" },
                    { "Delete", "删除" },
                    { "ExportData", "导出数据" },
                    { "DeviceStatus", "设备状态" },
                    { "ConnectionStatus", "连接状态：" },
                    { "Connected", "已连接" },
                    { "BatteryLevel", "电池电量：" },
                    { "DeviceModel", "设备型号：" },
                    { "SerialNumber", "序列号：" },
                    { "SystemInfo", "系统信息" },
                    { "SoftwareVersion", "软件版本：" },
                    { "OperatingSystem", "操作系统：" },
                    { "Processor", "处理器：" },
                    { "Pass", "合格" },
                    { "SearchRecords", "搜索记录..." }
                }
            },
            { "en-US", new Dictionary<string, string>
                {
                    { "AppTitle", "Example Instruments Smart Measurement" },
                    { "AppSubtitle", "Smart Measurement Platform" },
                    { "MenuFile", "File" },
                    { "MenuEdit", "Edit" },
                    { "MenuAnalyze", "Analyze" },
                    { "MenuTools", "Tools" },
                    { "MenuHelp", "Help" },
                    { "DeviceInfo", "Device Info" },
                    { "ProjectBrowser", "Project Browser" },
                    { "ConnectedDevices", "Connected" },
                    { "ActiveProject", "Automotive Coating Batch A" },
                    { "RealTimeMonitoring", "Real-time monitoring enabled" },
                    { "CalibrateDevice", "Calibrate Device" },
                    { "MeasureStandard", "Standard" },
                    { "MeasureSample", "Measure Sample" },
                    { "Gloss20", "20° High Gloss" },
                    { "Gloss60", "60° General" },
                    { "Gloss85", "85° Matt" },
                    { "GlossTrendAnalysis", "Gloss Trend Analysis" },
                    { "SurfaceReflectionTracking", "Surface reflection tracking" },
                    { "QualityAssessment", "Quality Assessment" },
                    { "AiAnalysis", "AI ANALYSIS" },
                    { "ToleranceMatching", "Tolerance Matching" },
                    { "ReflectionClarity", "Reflection Clarity" },
                    { "HazeFactor", "Haze Factor" },
                    { "Uniformity", "Uniformity" },
                    { "GenerateReport", "Generate Quality Report" },
                    { "Excellent", "Excellent" },
                    { "Low", "Low" },
                    { "HistoryRecords", "History Records" },
                    { "RecordsCount", "records" },
                    { "ClearRecords", "Clear Records" },
                    { "RecordName", "Record Name" },
                    { "Time", "Time" },
                    { "Status", "STATUS" },
                    { "Operation", "Operation" },
                    { "Delete", "Delete" },
                    { "ExportData", "Export Data" },
                    { "DeviceStatus", "Device Status" },
                    { "ConnectionStatus", "Connection Status: " },
                    { "Connected", "Connected" },
                    { "BatteryLevel", "Battery Level: " },
                    { "DeviceModel", "Device Model: " },
                    { "SerialNumber", "Serial Number: " },
                    { "SystemInfo", "System Info" },
                    { "SoftwareVersion", "Software Version: " },
                    { "OperatingSystem", "Operating System: " },
                    { "Processor", "Processor: " },
                    { "Pass", "Pass" },
                    { "SearchRecords", "Search records..." }
                }
            }
        };

        /// <summary>
        /// Does a two-level lookup, first the culture table and then the key inside it, with zh-CN
        /// as the default culture.
        /// </summary>
        public static string GetString(string key, string language = "zh-CN")
        {
            // There is no fallback between cultures: GetString("AppTitle", "fr-FR") misses the
            // first lookup and returns "AppTitle", not the Chinese title.
            if (_resources.TryGetValue(language, out var langResources) && 
                langResources.TryGetValue(key, out var value))
            {
                return value;
            }
            // Reached on either miss. Returning the key spares callers a null check; for example,
            // GetString("Unknown") yields "Unknown".
            return key;
        }
    }
}
