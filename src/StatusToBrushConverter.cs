/*
 * Two WPF value converters map a result status string to brushes, one for a background and one for
 * text. The exact lowercase string "pass" gives green. Any other string, including an empty string
 * or "Pass", gives red. A non-string value such as null gives neutral grey. A new brush is created
 * on every call.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace 光泽度Pro
{
    /// <summary>
    /// 将合格/不合格状态转换为背景颜色
    /// </summary>
    public class StatusToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The match is ordinal and case-sensitive; only the exact lowercase string "pass"
            // counts as passing.
            if (value is string textStatus)
            {
                return textStatus switch
                {
                    "pass" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DCFCE7")),
                    _ => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEE2E2"))
                };
            }
            // Reached for null or any non-string value, meaning no result yet.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F3F4F6"));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Binding.DoNothing makes a two-way binding leave the source untouched.
            return Binding.DoNothing;
        }
    }

    /// <summary>
    /// Applies the same status mapping as StatusToBrushConverter, but with stronger foreground
    /// shades for text.
    /// </summary>
    public class StatusToTextBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string textStatus)
            {
                return textStatus switch
                {
                    "pass" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#16A34A")),
                    _ => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"))
                };
            }
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7280"));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
