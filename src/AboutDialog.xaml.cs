/*
 * Fills an about window's text from its constructor arguments, choosing Chinese or English strings
 * with one flag; the only action is the close button, which ends the dialog with a false result.
 */
using System.Windows;

namespace 光泽度Pro;

public partial class AboutDialog : Window
{
    public AboutDialog(bool isChinese, string brandName, string editionName, string version, string deviceName, string serialNumber)
    {
        InitializeComponent();

        Title = isChinese ? "关于软件" : "About Software";
        BrandText.Text = brandName;
        SubtitleText.Text = editionName;
        VersionBadgeText.Text = isChinese ? $"版本 {version}" : $"Version {version}";
        SoftwareLabel.Text = isChinese ? "软件" : "Software";
        SoftwareNameText.Text = "DaltaRix";
        DescriptionText.Text = isChinese
            ? "专业的仪器测量、质检分析与数据管理软件。"
            : "Professional instrument measurement, quality analysis, and data management software.";
        DeviceLabel.Text = isChinese ? "当前设备" : "Instrument";
        // Blank or whitespace-only device names and serial numbers fall back to a dash, so these
        // fields never show empty; the serial line keeps its language-specific prefix either way,
        // so an empty serial in English shows "S/N: -".
        DeviceNameText.Text = string.IsNullOrWhiteSpace(deviceName) ? "-" : deviceName;
        DeviceSerialText.Text = string.IsNullOrWhiteSpace(serialNumber)
            ? (isChinese ? "序列号：-" : "S/N: -")
            : (isChinese ? $"序列号：{serialNumber}" : $"S/N: {serialNumber}");
        CompanyText.Text = isChinese ? "其立仪器" : "Velrotix Instruments";
        FooterText.Text = isChinese ? "© 其立仪器，保留所有权利。" : "Copyright © Velrotix Instruments. All rights reserved.";
        CloseButton.Content = isChinese ? "关闭" : "Close";
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
