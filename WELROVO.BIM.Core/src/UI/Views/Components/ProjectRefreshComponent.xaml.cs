/*
 * Code-behind for a user control defined entirely by its XAML markup.
 */
using System.Windows.Controls;

namespace WELROVO.BIM.Core.UI.Views.Components;

public partial class ProjectRefreshComponent : UserControl
{
    public ProjectRefreshComponent()
    {
        InitializeComponent();
    }
}
