using System;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using CyneNia.Core;

namespace CyneNia;

public class App : Application
{
    public const string ProductName = "EvvoTro ImageStudio";

    public static AppSettings Settings { get; private set; } = null!;

    /// <summary>Instância única — clique duplo num arquivo reaproveita esta janela em vez de abrir outra.</summary>
    public static SingleInstance? Single { get; set; }

    /// <summary>Versão do app = informacional do assembly (o.o.p.b+sha); sem o sufixo "+sha" (ruído na interface).</summary>
    public static string Version
    {
        get
        {
            var info = System.Reflection.Assembly.GetExecutingAssembly()
                           .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
                       ?? "0.0.0";
            int plus = info.IndexOf('+');
            // Cuts the build suffix after '+', so "1.4.2+abc123" shows as "1.4.2". A '+' at index
            // 0 is left as is, because cutting there would return an empty string.
            return plus > 0 ? info[..plus] : info;
        }
    }

    /// <summary>Mensagem da exceção mais interna (a causa real), não a embrulhada pelo TaskCanceledException.</summary>
    public static string Describe(Exception ex)
    {
        // Follows InnerException to the innermost one. On an exception with no inner exception, it
        // returns that exception's own message.
        var cur = ex;
        while (cur.InnerException != null) cur = cur.InnerException;
        return cur.Message;
    }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Settings must be loaded before the theme is applied and before the window is built.
        // Settings is declared non-null but stays null until this line runs.
        Settings = AppSettings.Load();
        ApplyTheme(Settings.Theme);

        // Rede de segurança: exceção não tratada na UI não derruba o app — registra e notifica.
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Core.Log.Write("Erro na interface", e.Exception);
            // Marking the exception handled keeps the dispatcher running, so the app stays open
            // after an interface error.
            e.Handled = true;
            MainWindow.Notify("Ocorreu um erro: " + Describe(e.Exception) + " (detalhes em " + System.IO.Path.Combine(AppSettings.DataDir, "logs") + ")",
                              Views.DialogKind.Error);
        };

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // StartupFiles has to be set before this method runs, or the files from the first
            // launch are never opened.
            var window = new MainWindow(StartupFiles);
            desktop.MainWindow = window;
            // Settings are saved only on a normal desktop exit. A crash skips the save.
            desktop.Exit += (_, _) => Settings?.Save();

            // Instância única: processos seguintes (clique duplo ou "Abrir com") entregam
            // os caminhos a esta janela, em vez de abrir outra.
            if (Single is not null && Single.IsFirst)
            {
                // Listen may call back off the UI thread, so the paths are posted to the
                // dispatcher before they touch the window.
                Single.Listen(received => Avalonia.Threading.Dispatcher.UIThread.Post(() => window.ReceiveExternal(received)));
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Aplica o tema ao app inteiro (claro/escuro) — persistido em Settings.Theme.</summary>
    public static void ApplyTheme(AppTheme theme)
    {
        // Does nothing while Application.Current is null.
        if (Avalonia.Application.Current != null)
            Avalonia.Application.Current.RequestedThemeVariant =
                theme == AppTheme.Light ? Avalonia.Styling.ThemeVariant.Light : Avalonia.Styling.ThemeVariant.Dark;
    }

    /// <summary>Arquivo(s) recebidos na abertura do app.</summary>
    public static string[] StartupFiles { get; set; } = Array.Empty<string>();

    private void OnAbout(object? sender, EventArgs e) => MainWindow.ShowAbout();

    private async void OnCheckUpdates(object? sender, EventArgs e)
    {
        if (MainWindow.Instance is { } w) await w.CheckUpdatesAsync(manual: true);
    }
}
