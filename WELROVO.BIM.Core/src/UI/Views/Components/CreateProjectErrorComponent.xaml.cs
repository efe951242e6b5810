/*
 * Code-behind that loads this control's XAML layout; it holds no logic.
 */
using System.Windows.Controls;

namespace WELROVO.BIM.Core.UI.Views.Components;

public partial class CreateProjectErrorComponent : UserControl
{
    public CreateProjectErrorComponent()
    {
        InitializeComponent();
    }
}
