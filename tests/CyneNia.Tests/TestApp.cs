global using static CyneNia.Tests.TestApp;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Headless;
using CyneNia.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
// The views share one App, one settings object and one MainWindow.Instance: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CyneNia.Tests;

/// <summary>Starts the program's own App headless, with its settings and logs in a folder of the test run.</summary>
public static class TestApp
{
    public static readonly string Root = Directory.CreateTempSubdirectory("cynenia-tests-").FullName;

    public static AppBuilder BuildAvaloniaApp()
    {
        // AppSettings.DataDir follows XDG_CONFIG_HOME; set before anything reads it.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        return AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    /// <summary>Runs the UI's queued work until <paramref name="cond"/> holds (the headless dispatcher runs only when asked).</summary>
    public static async Task WaitFor(Func<bool> cond, int ms = 60000)
    {
        for (var t0 = Environment.TickCount64; !cond(); await Task.Delay(20))
            if (Environment.TickCount64 - t0 > ms) throw new TimeoutException(); else Dispatcher.UIThread.RunJobs();
    }

    public static T Find<T>(Control root, string name) where T : Control => root.FindControl<T>(name)!;

    public static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
