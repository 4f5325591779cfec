/*
 * Creates and shows the main window at startup, keeping its view model so OnExit can dispose it.
 */
using System.Windows;
using 光泽度Pro.ViewModel;

namespace 光泽度Pro;

public partial class App : Application
{
    private MainViewModel? _mainViewModel;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var window = new MainWindow();
        // Stays null if the window's DataContext is not a MainViewModel.
        _mainViewModel = window.DataContext as MainViewModel;
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // 退出时释放主 ViewModel：强制保存工作区、断开设备与远程会话
        _mainViewModel?.Dispose();
        base.OnExit(e);
    }
}
