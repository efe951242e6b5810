/*
 * Code-behind whose constructor only builds the control from its XAML.
 */
using System.Windows.Controls;

namespace WELROVO.BIM.Core.UI.Views.Components;

public partial class CreateProjectReadyComponent : UserControl
{
    public CreateProjectReadyComponent()
    {
        InitializeComponent();
    }
}
