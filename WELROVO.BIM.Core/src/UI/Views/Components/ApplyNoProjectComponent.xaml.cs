/*
 * Code-behind for a user control whose content comes entirely from XAML.
 */
using System.Windows.Controls;

namespace WELROVO.BIM.Core.UI.Views.Components;

public partial class ApplyNoProjectComponent : UserControl
{
    public ApplyNoProjectComponent()
    {
        InitializeComponent();
    }
}
