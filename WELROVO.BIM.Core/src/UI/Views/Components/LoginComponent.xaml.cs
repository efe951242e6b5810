/*
 * Code-behind that loads this control's XAML layout and adds no logic.
 */
using System.Windows.Controls;

namespace WELROVO.BIM.Core.UI.Views.Components;

public partial class LoginComponent : UserControl
{
    public LoginComponent()
    {
        InitializeComponent();
    }
}
