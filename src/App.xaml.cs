using System.Windows;

namespace 光泽度Pro;

public partial class App : Application
{
}
