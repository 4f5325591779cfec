/*
 * Displays device information; its code-behind only loads the XAML layout.
 */
using System.Windows.Controls;

namespace 光泽度Pro.Views.Common
{
    public partial class DeviceInfoPanel : UserControl
    {
        public DeviceInfoPanel()
        {
            InitializeComponent();
        }
    }
}
