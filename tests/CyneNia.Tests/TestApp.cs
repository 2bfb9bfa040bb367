using Avalonia;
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
}
