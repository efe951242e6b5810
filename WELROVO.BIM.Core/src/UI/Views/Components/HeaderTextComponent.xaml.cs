/*
 * Code-behind for a title-bar control that closes or drags its host window. Both handlers climb
 * the visual tree from the control until they meet a Window, and do nothing if none is found.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WELROVO.BIM.Core.UI.Views.Components;

public partial class HeaderTextComponent : UserControl
{
    public HeaderTextComponent()
    {
        InitializeComponent();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Window? ownerWindow = null;
        DependencyObject parent = this;
        while (parent != null && ownerWindow == null)
        {
            ownerWindow = parent as Window;
            parent = VisualTreeHelper.GetParent(parent);
        }
        ownerWindow?.Close();
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        Window? parentWindow = null;
        DependencyObject parent = this;
        while (parent != null && parentWindow == null)
        {
            parentWindow = parent as Window;
            parent = VisualTreeHelper.GetParent(parent);
        }

        // DragMove needs the left button to be down, so the call is guarded; any exception it
        // raises is ignored.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            try
            {
                parentWindow?.DragMove();
            }
            catch { }
        }
    }
}
