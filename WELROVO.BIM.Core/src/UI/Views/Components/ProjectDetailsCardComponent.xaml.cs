/*
 * Code-behind that only builds this card control from its XAML markup.
 */
using System.Windows.Controls;

namespace WELROVO.BIM.Core.UI.Views.Components;

public partial class ProjectDetailsCardComponent : UserControl
{
    public ProjectDetailsCardComponent()
    {
        InitializeComponent();
    }
}
