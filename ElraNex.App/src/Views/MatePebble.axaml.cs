/*
 * Exposes three bool styled properties on a user control and mirrors their changes onto style
 * classes, so the XAML styles can react to them. "thinking" and "reducedMotion" track their
 * properties directly. Opening the bubble while motion is allowed adds a "hop" class, and a 500 ms
 * timer removes it again. The reduced-motion default comes from an environment variable, which is
 * read once when the property is registered.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace ElraNex.App.Views;

public partial class MatePebble : UserControl
{
    public static readonly StyledProperty<bool> IsThinkingProperty =
        AvaloniaProperty.Register<MatePebble, bool>(nameof(IsThinking));

    public static readonly StyledProperty<bool> IsBubbleOpenProperty =
        AvaloniaProperty.Register<MatePebble, bool>(nameof(IsBubbleOpen));

    public static readonly StyledProperty<bool> ReducedMotionProperty =
        AvaloniaProperty.Register<MatePebble, bool>(nameof(ReducedMotion), ReducedMotionFromEnvironment());

    private DispatcherTimer? _hopTimer;

    public MatePebble()
    {
        InitializeComponent();
        // A default value raises no property change, so the initial class must be set here rather
        // than left to OnPropertyChanged.
        Classes.Set("reducedMotion", ReducedMotion);
    }

    /// <summary>True while the thinking dots should be shown.</summary>
    public bool IsThinking
    {
        get => GetValue(IsThinkingProperty);
        set => SetValue(IsThinkingProperty, value);
    }

    /// <summary>True while the chat bubble is open.</summary>
    public bool IsBubbleOpen
    {
        get => GetValue(IsBubbleOpenProperty);
        set => SetValue(IsBubbleOpenProperty, value);
    }

    /// <summary>True when motion should be disabled.</summary>
    public bool ReducedMotion
    {
        get => GetValue(ReducedMotionProperty);
        set => SetValue(ReducedMotionProperty, value);
    }

    #region Property change handling

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == IsThinkingProperty)
        {
            Classes.Set("thinking", IsThinking);
        }
        else if (change.Property == ReducedMotionProperty)
        {
            Classes.Set("reducedMotion", ReducedMotion);
        }
        else if (change.Property == IsBubbleOpenProperty && IsBubbleOpen && !ReducedMotion)
        {
            PlayHop();
        }
    }

    #endregion

    #region Hop animation (non-CSS, timer-driven)

    private void PlayHop()
    {
        // Restart the animation so it fires on every open even on fast clicks.
        ((AvaloniaList<string>)Classes).Remove("hop");
        ((AvaloniaList<string>)Classes).Add("hop");

        // Stopping the previous timer keeps it from removing "hop" early and cutting short this
        // newer hop.
        _hopTimer?.Stop();
        _hopTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background, (_, _) =>
        {
            ((AvaloniaList<string>)Classes).Remove("hop");
            // Stopping on the first tick makes the repeating timer act as a one-shot.
            _hopTimer?.Stop();
        });
        _hopTimer.Start();
    }

    #endregion

    /// <summary>
    /// Only the exact strings "1" or "true" match, so "TRUE", "yes" or an unset variable all give
    /// false.
    /// </summary>
    private static bool ReducedMotionFromEnvironment() =>
        Environment.GetEnvironmentVariable("MATE_REDUCED_MOTION") is "1" or "true";
}
