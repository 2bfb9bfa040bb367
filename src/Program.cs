/*
 * Starts the desktop app. It logs unhandled exceptions, collects arguments that name existing
 * files or folders, and tries to hand them to an already running instance, exiting with 0 if that
 * succeeds. Otherwise it builds Avalonia and runs the desktop lifetime while holding the
 * SingleInstance object.
 */
using Avalonia;
using System;
using System.Linq;
using CyneNia.Core;

namespace CyneNia;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, a) => Log.Write("Exceção fatal", a.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, a) => { Log.Write("Tarefa não observada", a.Exception); a.SetObserved(); };

        // Se o app foi aberto por um arquivo (Abrir com...), repassar ao processo já em execução.
        var files = (args ?? Array.Empty<string>()).Where(a => !a.StartsWith("-") && (System.IO.File.Exists(a) || System.IO.Directory.Exists(a))).Select(System.IO.Path.GetFullPath).ToArray();
        App.StartupFiles = files;
        var single = new SingleInstance();
        // With no files, "--activate" is sent so the running instance still gets a message; if
        // sending fails, this process starts normally.
        if (!single.IsFirst && SingleInstance.SendToFirst(files.Length > 0 ? files : new[] { "--activate" }))
        { single.Dispose(); return 0; }
        App.Single = single;
        // Startup exceptions are logged and return exit code 1; the finally disposes the
        // SingleInstance on every path.
        try { return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args ?? Array.Empty<string>()); }
        catch (Exception e) { Log.Write("Falha fatal ao iniciar", e); Console.Error.WriteLine("EvvoTro ImageStudio não pôde iniciar: " + e.Message); return 1; }
        finally { single.Dispose(); }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .With(new X11PlatformOptions { WmClass = "evvotro-imagestudio" })
            .With(new MacOSPlatformOptions { ShowInDock = true })
            .LogToTrace();
}
