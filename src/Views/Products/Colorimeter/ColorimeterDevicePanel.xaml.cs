/*
 * Code-behind for a user control that only builds its markup-defined content.
 */
namespace 光泽度Pro.Views.Products.Colorimeter;

public partial class ColorimeterDevicePanel : System.Windows.Controls.UserControl
{
    public ColorimeterDevicePanel()
    {
        this.InitializeComponent();
    }
}
