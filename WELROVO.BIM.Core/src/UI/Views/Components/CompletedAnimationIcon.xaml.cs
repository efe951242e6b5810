/*
 * Code-behind that builds this icon control from its XAML markup and adds no behaviour of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace WELROVO.BIM.Core.UI.Views.Components;

public partial class CompletedAnimationIcon : UserControl
{
    public CompletedAnimationIcon()
    {
        InitializeComponent();
    }
}
