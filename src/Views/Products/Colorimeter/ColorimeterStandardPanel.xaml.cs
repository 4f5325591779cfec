/*
 * Turns a left click on a standard card into a StandardSelected event carrying the card's bound
 * ColorimeterMeasurementItem.
 */
using System;
using System.Windows;
using System.Windows.Input;
using 光泽度Pro.ViewModel;

namespace 光泽度Pro.Views.Products.Colorimeter;

/// <summary>
/// 色差标准样列表：点选一个标准样时通知主窗口切换当前标准样。
/// </summary>
public partial class ColorimeterStandardPanel : System.Windows.Controls.UserControl
{
    public event EventHandler<ColorimeterMeasurementItem>? StandardSelected;

    public ColorimeterStandardPanel()
    {
        this.InitializeComponent();
    }

    private void StandardCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A click on an element whose DataContext is not a measurement item raises nothing.
        if (sender is FrameworkElement { DataContext: ColorimeterMeasurementItem standard })
        {
            StandardSelected?.Invoke(this, standard);
        }
    }
}
