/*
 * Code-behind for a user control defined wholly by its XAML markup.
 */
using System.Windows.Controls;

namespace WELROVO.BIM.Core.UI.Views.Components;

public partial class CreateProjectWorkingComponent : UserControl
{
    public CreateProjectWorkingComponent()
    {
        InitializeComponent();
    }
}
