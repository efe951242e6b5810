/*
 * Code-behind for a title-bar control that closes, minimizes or drags whichever window hosts it.
 * Each handler finds that window by walking up the visual tree from the control, so no window
 * reference is stored. When no ancestor is a Window, the handlers do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WELROVO.BIM.Core.UI.Views.Components;

public partial class HeaderComponent : UserControl
{
    public HeaderComponent()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Checks the control itself first, then each visual parent in turn, and returns null once the
    /// chain runs out.
    /// </summary>
    private Window? FindParentWindow()
    {
        DependencyObject parent = this;
        while (parent != null)
        {
            if (parent is Window window) return window;
            parent = VisualTreeHelper.GetParent(parent);
        }
        return null;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        FindParentWindow()?.Close();
    }

    private void OnMinimize(object sender, RoutedEventArgs e)
    {
        var window = FindParentWindow();
        if (window != null)
            window.WindowState = WindowState.Minimized;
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

        // DragMove works only while the left button is held, hence this check; any exception it
        // throws is swallowed so a failed drag leaves the window where it is.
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
