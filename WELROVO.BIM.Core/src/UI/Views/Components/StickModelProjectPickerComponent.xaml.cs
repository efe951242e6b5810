/*
 * Code-behind for a project picker that closes its combo box's dropdown when the control is
 * unloaded, so it stays shut on return.
 */
using System.Windows.Controls;

namespace WELROVO.BIM.Core.UI.Views.Components;

public partial class StickModelProjectPickerComponent : UserControl
{
    public StickModelProjectPickerComponent()
    {
        InitializeComponent();
        Unloaded += OnUnloaded;
    }

    private void OnUnloaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Close the dropdown popup when navigating away
        StickModelProjectComboBox.IsDropDownOpen = false;
    }
}
