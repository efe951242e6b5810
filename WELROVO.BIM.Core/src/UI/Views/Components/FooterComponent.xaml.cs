/*
 * Code-behind for a user control whose layout and content live in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace WELROVO.BIM.Core.UI.Views.Components;

public partial class FooterComponent : UserControl
{
    public FooterComponent()
    {
        InitializeComponent();
    }
}
