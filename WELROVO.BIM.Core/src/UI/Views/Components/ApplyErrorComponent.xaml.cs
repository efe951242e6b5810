/*
 * Code-behind that loads this user control's XAML layout and adds no logic.
 */
using System.Windows.Controls;

namespace WELROVO.BIM.Core.UI.Views.Components;

public partial class ApplyErrorComponent : UserControl
{
    public ApplyErrorComponent()
    {
        InitializeComponent();
    }
}
