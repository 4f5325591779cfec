/*
 * Parses space-separated hex byte text into bytes, ignoring repeated spaces and the current
 * culture.
 */
using System.Globalization;

namespace 光泽度Pro.Tests;

/// <summary>
/// 把 "AA 55 01 …" 形式的十六进制文本转成字节。
/// </summary>
internal static class TestBytes
{
    public static byte[] Hex(string text)
        => text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(item => byte.Parse(item, NumberStyles.HexNumber, CultureInfo.InvariantCulture))
            .ToArray();
}
