/*
 * Code-behind that loads this control's XAML layout and holds no logic.
 */
using System.Windows.Controls;

namespace WELROVO.BIM.Core.UI.Views.Components;

public partial class StickModelImportComponent : UserControl
{
    public StickModelImportComponent()
    {
        InitializeComponent();
    }
}
