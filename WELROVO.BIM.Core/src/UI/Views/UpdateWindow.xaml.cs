using System.Windows;
using WELROVO.BIM.Core.UI.Theming;
using WELROVO.BIM.Core.UI.ViewModels;

namespace WELROVO.BIM.Core.UI.Views;

/// <summary>
/// The update dialog for <see cref="UpdateViewModel"/>. It is a window of its own, outside the host
/// window's resources, so it applies the current theme itself and follows theme swaps while open.
/// </summary>
public partial class UpdateWindow : Window
{
    private ThemeMode _appliedTheme;

    public UpdateWindow(UpdateViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();

        _appliedTheme = ThemeManager.CurrentTheme;
        ThemeManager.Apply(this, _appliedTheme);
        ThemeManager.ThemeChanged += OnThemeChanged;
        Closed += (_, _) => ThemeManager.ThemeChanged -= OnThemeChanged;
    }

    /// <summary>
    /// Apply raises ThemeChanged itself, so a mode this window already shows is skipped; that also
    /// stops the handler from re-entering.
    /// </summary>
    private void OnThemeChanged(ThemeMode mode) => Dispatcher.Invoke(() =>
    {
        if (mode == _appliedTheme) return;
        _appliedTheme = mode;
        ThemeManager.Apply(this, mode);
    });

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
