/*
 * Sets up the headless Avalonia application that every app test in this assembly runs on, and
 * tests the premium gate through MainViewModel and PremiumAccess. HeadlessApp points HOME and
 * XDG_CONFIG_HOME at a temporary folder for the process, so settings written by tests stay in that
 * folder. The gate tests override the edition and the clock through PremiumAccess. Dispose clears
 * both overrides after each test.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using ElraNex.App.Services;
using ElraNex.App.ViewModels;
using ElraNex.Core.Settings;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(ElraNex.Tests.App.HeadlessApp))]
// The app tests share one settings file and one UI thread: one test at a time, so none sees another's settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElraNex.Tests.App;

public sealed class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // The process id gives each test run on a machine its own home folder.
        var home = Path.Combine(Path.GetTempPath(), "elranex-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        // The mascot's idle animation would redraw the whole window on every input a test sends.
        Environment.SetEnvironmentVariable("MATE_REDUCED_MOTION", "1");
        // The program's App brings the Fluent theme MainWindow needs; Skia draws the frames tests capture.
        return AppBuilder.Configure<ElraNex.App.App>().UseSkia().UseHarfBuzz()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}

public sealed class MainViewModelTests : IDisposable
{
    public void Dispose()
    {
        PremiumAccess.SetEditionForTesting(null);
        PremiumAccess.SetClockForTesting(null);
    }

    [AvaloniaFact]
    public void Sign_chart_factors_need_the_unlocked_gate()
    {
        // Without an edition override the gate refuses here, so adding a factor neither opens the
        // panel nor adds anything.
        var locked = new MainViewModel();
        locked.AddSignChartFactorCommand.Execute(null);
        Assert.False(locked.IsSignChartPanelOpen);
        Assert.Empty(locked.SignChartScene!.Factors);

        PremiumAccess.SetEditionForTesting(EditionPreviewMode.Premium);
        var vm = new MainViewModel();
        vm.AddSignChartFactorCommand.Execute(null);
        Assert.True(vm.IsSignChartPanelOpen);
        Assert.Equal(2, vm.SignChartScene!.Factors.Count);
    }

    [AvaloniaFact]
    public void The_launch_edition_is_complimentary_before_the_cutoff_and_locked_from_it()
    {
        // The clock override pins the current day on either side of the launch cutoff. The day
        // before still allows premium features with no preview allowed, and the cutoff day itself
        // locks them.
        PremiumAccess.SetClockForTesting(() => new DateTime(2026, 8, 31));
        Assert.True(PremiumAccess.CanUsePremiumFeatures);
        Assert.True(PremiumAccess.ShowComplimentaryStar);
        Assert.False(PremiumAccess.AllowEditionPreview);

        PremiumAccess.SetClockForTesting(() => new DateTime(2026, 9, 1));
        // DenyIfLocked returns true when it refuses, and it gives a non-empty reason.
        Assert.True(PremiumAccess.DenyIfLocked(out var reason));
        Assert.False(string.IsNullOrEmpty(reason));
    }

    [AvaloniaFact]
    public void The_stored_edition_preview_is_ignored_unless_previews_are_allowed()
    {
        // With no override, a stored Premium preview does not unlock the features. Once the test
        // override is set, a stored StoreLocked preview leaves them locked.
        AppSettingsStore.RememberEditionPreview(EditionPreviewMode.Premium);
        try
        {
            Assert.False(PremiumAccess.CanUsePremiumFeatures);

            PremiumAccess.SetEditionForTesting(EditionPreviewMode.Premium);
            AppSettingsStore.RememberEditionPreview(EditionPreviewMode.StoreLocked);
            Assert.False(PremiumAccess.CanUsePremiumFeatures);
        }
        finally
        {
            // Reset to Automatic in finally, because all app tests share the settings file.
            AppSettingsStore.RememberEditionPreview(EditionPreviewMode.Automatic);
        }
    }
}
