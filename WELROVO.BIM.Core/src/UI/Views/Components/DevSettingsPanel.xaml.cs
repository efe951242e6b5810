/*
 * Code-behind that loads this panel's XAML layout and adds no logic.
 */
using System.Windows.Controls;

namespace WELROVO.BIM.Core.UI.Views.Components;

public partial class DevSettingsPanel : UserControl
{
    public DevSettingsPanel()
    {
        InitializeComponent();
    }
}
