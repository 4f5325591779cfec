/*
 * Walks the public writable properties of InputBridgeSettingsData, inherited options included, by
 * reflection in both directions, so any bool, int or string property is persisted with no mapper
 * change; properties of other types are skipped by the loops, and only the profile list gets
 * separate JSON handling.
 */
using 光泽度Pro.Core.InputBridge.Models;
using 光泽度Pro.Core.Qc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace 光泽度Pro.Core.InputBridge.Services;

/// <summary>
/// 智能输入桥设置与项目设置（ProductSettingsData）之间的转换：
/// 开关存 BooleanValues，文字存 TextValues，数字存 NumberValues，配置档案以 JSON 文本保存。
/// 键名为 "inputBridge" + 属性名。
/// </summary>
public static class InputBridgeSettingsMapper
{
    private const string KeyPrefix = "inputBridge";
    private const string ProfilesKey = KeyPrefix + "Profiles";

    public static InputBridgeSettingsData FromProductSettings(ProductSettingsData settings)
    {
        var data = new InputBridgeSettingsData();
        foreach (var property in typeof(InputBridgeSettingsData).GetProperties().Where(item => item.CanWrite))
        {
            var key = KeyPrefix + property.Name;
            // A key absent from the matching store leaves the constructor default, e.g. a missing
            // inputBridgeTcpPort keeps 9100.
            if (property.PropertyType == typeof(bool) && settings.BooleanValues.TryGetValue(key, out var flag))
            {
                property.SetValue(data, flag);
            }
            else if (property.PropertyType == typeof(int) && settings.NumberValues.TryGetValue(key, out var number))
            {
                // Stored numbers are rounded to the nearest int, so 9.6 reads back as 10.
                property.SetValue(data, (int)Math.Round(number));
            }
            else if (property.PropertyType == typeof(string) && settings.TextValues.TryGetValue(key, out var text))
            {
                property.SetValue(data, text);
            }
        }

        if (settings.TextValues.TryGetValue(ProfilesKey, out var json) && !string.IsNullOrWhiteSpace(json))
        {
            try
            {
                // JSON null yields an empty list; a JsonException leaves Profiles as constructed.
                data.Profiles = JsonSerializer.Deserialize<List<InputBridgeProfileData>>(json) ?? new();
            }
            catch (JsonException)
            {
                // 档案损坏时使用内置档案
            }
        }

        return data;
    }

    public static void ApplyToProductSettings(InputBridgeSettingsData data, ProductSettingsData settings)
    {
        foreach (var property in typeof(InputBridgeSettingsData).GetProperties().Where(item => item.CanWrite))
        {
            var key = KeyPrefix + property.Name;
            // The switch picks the store by the value's runtime type; the Profiles list matches no
            // case and is written below.
            switch (property.GetValue(data))
            {
                case bool flag:
                    settings.BooleanValues[key] = flag;
                    break;
                case int number:
                    settings.NumberValues[key] = number;
                    break;
                case string text:
                    settings.TextValues[key] = text;
                    break;
            }
        }

        // Overwrites the whole profile list each time, as a JSON array.
        settings.TextValues[ProfilesKey] = JsonSerializer.Serialize(data.Profiles);
    }
}
