/*
 * Code-behind that only builds this control from its XAML definition.
 */
using System.Windows.Controls;

namespace WELROVO.BIM.Core.UI.Views.Components;

public partial class ExportCompletionComponent : UserControl
{
    public ExportCompletionComponent()
    {
        InitializeComponent();
    }
}
