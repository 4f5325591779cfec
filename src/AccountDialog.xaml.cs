/*
 * Shows a modal account editor that loads a user session's name, company and avatar into editable
 * controls and reports the user's choices back through read-only properties. The constructor
 * localizes the labels, normalizes the stored avatar key, then builds one gradient button per
 * catalog key. Clicking a button updates the shared selected key, restyles every button and
 * refreshes the preview. Save, sign-out and bind all close the dialog with a true result, so
 * callers tell them apart with IsSignOutRequested and IsBindWechatRequested; cancel returns false.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using 光泽度Pro.Model;

namespace 光泽度Pro;

public partial class AccountDialog : Window
{
    private readonly bool _isChinese;
    /// <summary>
    /// Holds the single avatar key shared by the button styles, the preview and AvatarKey; it
    /// starts as "blue", but the constructor overwrites it from the session.
    /// </summary>
    private string _selectedAvatarKey = "blue";

    public AccountDialog(UserSession user, bool isChinese)
    {
        InitializeComponent();
        _isChinese = isChinese;
        Title = isChinese ? "账号中心" : "Account";
        TitleText.Text = Title;
        HintText.Text = isChinese ? "管理桌面端显示资料和云端登录状态。" : "Manage desktop profile and cloud sign-in status.";
        DisplayNameLabel.Text = isChinese ? "用户名" : "User name";
        CompanyNameLabel.Text = isChinese ? "公司名" : "Company";
        AvatarLabel.Text = isChinese ? "默认头像" : "Default avatar";
        BindWechatButton.Content = user.HasBoundWechat
            ? (isChinese ? "已绑定小程序" : "Mini app bound")
            : (isChinese ? "绑定小程序" : "Bind mini app");
        // Once an account is bound, the button is disabled and BindWechat_Click also ignores the
        // click, so a bind request can only come from an unbound session.
        BindWechatButton.IsEnabled = !user.HasBoundWechat;
        SignOutButton.Content = isChinese ? "退出登录" : "Sign out";
        CancelButton.Content = isChinese ? "取消" : "Cancel";
        SaveButton.Content = isChinese ? "保存" : "Save";
        MessageText.Text = user.HasBoundWechat
            ? BuildWechatBoundMessage(user, isChinese)
            : (isChinese ? "退出登录不会删除本地项目和测量记录。" : "Signing out will not delete local projects or measurements.");

        EmailText.Text = user.Email;
        DisplayNameTextBox.Text = user.DisplayName;
        CompanyNameTextBox.Text = user.CompanyName;
        // The key is normalized before BuildAvatarOptions runs because the selection styling
        // compares it ordinally with each button's Tag; a key that matches no catalog entry would
        // leave every button unhighlighted.
        _selectedAvatarKey = DefaultAvatarCatalog.NormalizeKey(user.AvatarKey);
        BuildAvatarOptions();
        ApplyWechatBindingState(user.HasBoundWechat);
        UpdatePreview();
    }

    /// <summary>
    /// Both texts are trimmed when read, so "  Lab A " is returned as "Lab A". An all-whitespace
    /// box yields an empty string, whereas the preview falls back to a default name.
    /// </summary>
    public string DisplayName => DisplayNameTextBox.Text.Trim();
    public string CompanyName => CompanyNameTextBox.Text.Trim();
    public string AvatarKey => _selectedAvatarKey;
    public bool IsSignOutRequested { get; private set; }
    public bool IsBindWechatRequested { get; private set; }

    private void BuildAvatarOptions()
    {
        AvatarGrid.Children.Clear();
        foreach (var key in DefaultAvatarCatalog.Keys)
        {
            var button = new Button
            {
                Tag = key,
                Content = DefaultAvatarCatalog.GetLabel(key),
                Height = 42,
                Margin = new Thickness(0, 0, 8, 0),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                Background = CreateAvatarBrush(key),
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            button.Click += Avatar_Click;
            AvatarGrid.Children.Add(button);
        }

        ApplyAvatarSelectionStyles();
    }

    private void Avatar_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is string key)
        {
            _selectedAvatarKey = key;
            ApplyAvatarSelectionStyles();
            UpdatePreview();
        }
    }

    private void ApplyAvatarSelectionStyles()
    {
        foreach (var button in AvatarGrid.Children.OfType<Button>())
        {
            // Matching buttons get the thick dark border, and all others are reset to a thin
            // transparent border, so the highlight from an earlier selection is cleared.
            var selected = string.Equals(button.Tag as string, _selectedAvatarKey, StringComparison.Ordinal);
            button.BorderBrush = selected
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F172A"))
                : Brushes.Transparent;
            button.BorderThickness = new Thickness(selected ? 3 : 1);
        }
    }

    private void UpdatePreview()
    {
        var name = string.IsNullOrWhiteSpace(DisplayNameTextBox.Text)
            ? (_isChinese ? "用户" : "User")
            : DisplayNameTextBox.Text.Trim();
        PreviewNameText.Text = name;
        PreviewAvatarText.Text = DefaultAvatarCatalog.GetLabel(_selectedAvatarKey);
        PreviewAvatar.Background = CreateAvatarBrush(_selectedAvatarKey);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The preview reads the name box only here and on avatar clicks, so it is refreshed once
        // more before the dialog closes.
        UpdatePreview();
        DialogResult = true;
    }

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        IsSignOutRequested = true;
        // Setting DialogResult on a window shown with ShowDialog closes it; the flag set first is
        // what separates this outcome from Save.
        DialogResult = true;
    }

    private void BindWechat_Click(object sender, RoutedEventArgs e)
    {
        if (!BindWechatButton.IsEnabled)
        {
            return;
        }
        IsBindWechatRequested = true;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private static Brush CreateAvatarBrush(string key)
    {
        var start = (Color)ColorConverter.ConvertFromString(DefaultAvatarCatalog.GetStartColor(key));
        var end = (Color)ColorConverter.ConvertFromString(DefaultAvatarCatalog.GetEndColor(key));
        // The gradient runs from the catalog's start color at the top-left corner to its end color
        // at the bottom-right, in relative coordinates.
        return new LinearGradientBrush(start, end, new Point(0, 0), new Point(1, 1));
    }

    private void ApplyWechatBindingState(bool hasBoundWechat)
    {
        if (hasBoundWechat)
        {
            BindWechatButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DCFCE7"));
            BindWechatButton.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#166534"));
            BindWechatButton.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#86EFAC"));
        }
        else
        {
            BindWechatButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DCFCE7"));
            BindWechatButton.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#166534"));
            BindWechatButton.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#BBF7D0"));
        }
    }

    private static string BuildWechatBoundMessage(UserSession user, bool isChinese)
    {
        var maskedSuffix = string.IsNullOrWhiteSpace(user.BoundWechatMasked)
            ? ""
            : isChinese ? $"（{user.BoundWechatMasked}）" : $" ({user.BoundWechatMasked})";
        return isChinese
            ? $"小程序和桌面端已使用同一个账号{maskedSuffix}。退出登录不会删除本地项目和测量记录。"
            : $"Mini app and desktop now use the same account{maskedSuffix}. Signing out will not delete local projects or measurements.";
    }
}
