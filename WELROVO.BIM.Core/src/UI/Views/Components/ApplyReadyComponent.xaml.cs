/*
 * Code-behind that loads the control's XAML layout and holds no state.
 */
using System.Windows.Controls;

namespace WELROVO.BIM.Core.UI.Views.Components;

public partial class ApplyReadyComponent : UserControl
{
    public ApplyReadyComponent()
    {
        InitializeComponent();
    }
}
