using System.Windows.Controls;

namespace WELROVO.BIM.Core.UI.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Markup-only view; its DataContext, the MainWindowViewModel, is inherited from the host window.
    /// </summary>
    public MainView()
    {
        InitializeComponent();
    }
}
