/*
 * Code-behind for a step indicator whose CurrentStep dependency property, default 1, sets the
 * brush of its second segment.
 */
using System.Windows;
using System.Windows.Controls;

namespace WELROVO.BIM.Core.UI.Views.Components;

public partial class StepIndicatorComponent : UserControl
{
    public static readonly DependencyProperty CurrentStepProperty =
        DependencyProperty.Register(nameof(CurrentStep), typeof(int),
            typeof(StepIndicatorComponent), new PropertyMetadata(1, OnCurrentStepChanged));

    public int CurrentStep
    {
        get => (int)GetValue(CurrentStepProperty);
        set => SetValue(CurrentStepProperty, value);
    }

    public StepIndicatorComponent()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The callback runs only when the value changes, so at the default of 1 the segment keeps
    /// whatever brush the XAML gives it.
    /// </summary>
    private static void OnCurrentStepChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var indicator = (StepIndicatorComponent)d;
        // Step 2 or above picks the success brush and anything lower the track brush; setting
        // CurrentStep to 3 picks success.
        var newToken = (int)e.NewValue >= 2
            ? "Brush.Accent.Success"
            : "Brush.Progress.Track";
        // A resource reference keeps the segment tied to the brush key, so a later change to that
        // resource updates it.
        indicator.SecondSegment.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, newToken);
    }
}
