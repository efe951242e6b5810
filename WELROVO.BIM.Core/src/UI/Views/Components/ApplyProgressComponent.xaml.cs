/*
 * Code-behind that only builds this control from its XAML markup.
 */
using System.Windows.Controls;

namespace WELROVO.BIM.Core.UI.Views.Components;

public partial class ApplyProgressComponent : UserControl
{
    public ApplyProgressComponent()
    {
        InitializeComponent();
    }
}
