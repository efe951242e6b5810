/*
 * Code-behind for a project picker that shuts its combo box's dropdown whenever the control is
 * unloaded.
 */
using System.Windows.Controls;

namespace WELROVO.BIM.Core.UI.Views.Components;

public partial class ProjectPickerComponent : UserControl
{
    public ProjectPickerComponent()
    {
        InitializeComponent();
        Unloaded += OnUnloaded;
    }

    private void OnUnloaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Close the dropdown popup when navigating away
        ProjectComboBox.IsDropDownOpen = false;
    }
}
