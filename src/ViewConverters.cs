/*
 * Provides one-way WPF binding converters that map a bool or an int to a brush or a Visibility.
 * Each ConvertBack returns Binding.DoNothing, so a two-way binding never writes back to its
 * source.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace 光泽度Pro
{
    /// <summary>
    /// 布尔值到颜色画笔的转换器
    /// </summary>
    public class BooleanToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed true gives the first brush; false, null or any other type falls through
            // to the second. Each call creates a new brush.
            if (value is bool isChecked && isChecked)
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#22C55E"));
            }
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }

    /// <summary>
    /// 反向布尔到可见性转换器
    /// </summary>
    public class InverseBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Values that are not bool, including null, are treated as false and stay visible.
            if (value is bool boolValue)
            {
                return boolValue ? Visibility.Collapsed : Visibility.Visible;
            }
            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }

    /// <summary>
    /// 均匀率到颜色的转换器
    /// </summary>
    public class UniformityToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed int and the parameter a numeric string. With
            // ConverterParameter=80, a value of 80 or 85 gives the passing brush and 79 the other.
            // A double value or a missing parameter always gives the default brush.
            if (value is int uniformity)
            {
                // parameter 是阈值
                if (parameter is string thresholdStr && int.TryParse(thresholdStr, out int threshold))
                {
                    return uniformity >= threshold
                        ? new SolidColorBrush(Color.FromRgb(40, 167, 69))    // 绿色 - 达标
                        : new SolidColorBrush(Color.FromRgb(108, 117, 125)); // 灰色 - 未达标
                }
            }
            return new SolidColorBrush(Color.FromRgb(108, 117, 125)); // 默认灰色
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
