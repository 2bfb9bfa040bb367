/*
 * Drives the real main window headless through the test App. Each UI test opens a MainWindow
 * through OpenMainWindow, works on controls found by name, and closes the window at the end.
 * Clicks are raised as routed Click events. Queued UI work runs only when the test calls RunJobs
 * or WaitFor. The settings test reads and rewrites settings.json under AppSettings.DataDir and
 * restores it afterwards. The single-instance test uses SingleInstance directly, without a window.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CyneNia.Core;
using CyneNia.Views;
using Xunit;

namespace CyneNia.Tests;

/// <summary>The program's shell: the main window, the theme, the settings file, one instance.</summary>
public class ShellTests
{
    /// <summary>
    /// Callers own the returned window and must Close it, because all tests share one App and one
    /// MainWindow.Instance. The empty argument array means no paths are handed to the window at
    /// start.
    /// </summary>
    internal static MainWindow OpenMainWindow()
    {
        var w = new MainWindow(Array.Empty<string>());
        w.Show();
        return w;
    }

    [AvaloniaFact]
    public void MainWindow_opens_on_the_image_page_and_switches_to_the_pdf_page()
    {
        var w = OpenMainWindow();
        var process = w.FindControl<ProcessView>("ProcessPage")!;
        var pdf = w.FindControl<PdfView>("PdfPage")!;
        Assert.StartsWith("EvvoTro ImageStudio " + App.Version, w.Title);
        Assert.True(process.IsVisible);
        Assert.False(pdf.IsVisible);

        // Setting IsChecked on the NavPdf radio button is enough to swap the pages, with no
        // dispatcher run in between.
        w.FindControl<RadioButton>("NavPdf")!.IsChecked = true;
        Assert.False(process.IsVisible);
        Assert.True(pdf.IsVisible);
        w.Close();
    }

    [AvaloniaFact]
    public void Theme_button_switches_the_theme_shows_the_other_icon_and_is_kept()
    {
        var w = OpenMainWindow();
        var icon = w.FindControl<Ic>("ThemeIcon")!;
        var button = icon.FindAncestorOfType<Button>()!;
        // The theme is read from the shared App.Settings before the click, so the test works
        // whichever theme an earlier test left. The second click brings that theme back.
        var before = App.Settings.Theme;

        Click(button);
        var after = App.Settings.Theme;
        Assert.NotEqual(before, after);
        // Example: if the click moved Dark to Light, RequestedThemeVariant must be
        // ThemeVariant.Light and the icon kind must be "moon".
        Assert.Equal(after == AppTheme.Light ? ThemeVariant.Light : ThemeVariant.Dark, App.Current!.RequestedThemeVariant);
        Assert.Equal(after == AppTheme.Dark ? "sun" : "moon", icon.Kind);
        // Load reads the file again, which shows the click also saved the theme to disk.
        Assert.Equal(after, AppSettings.Load().Theme);

        Click(button);
        Assert.Equal(before, App.Settings.Theme);
        w.Close();
    }

    [AvaloniaFact]
    public void An_error_inside_the_window_shows_a_toast_naming_the_log_folder_and_is_logged()
    {
        var w = OpenMainWindow();
        // The exception is thrown from work queued on the UI thread and is run by RunJobs. The
        // assertions below show it ends up in the Toast and in a file under DataDir/logs instead
        // of escaping the test.
        Dispatcher.UIThread.Post(() => throw new InvalidOperationException("falha de teste"));
        Dispatcher.UIThread.RunJobs();

        var logs = Path.Combine(AppSettings.DataDir, "logs");
        Assert.True(w.FindControl<Border>("Toast")!.IsVisible);
        Assert.Contains("falha de teste", w.FindControl<TextBlock>("ToastText")!.Text);
        Assert.Contains(logs, w.FindControl<TextBlock>("ToastText")!.Text);
        // Any file in the logs folder may hold the message, so the test does not depend on the log
        // file's name.
        Assert.Contains(Directory.GetFiles(logs), f => File.ReadAllText(f).Contains("falha de teste"));
        w.Close();
    }

    [AvaloniaFact]
    public async Task Closing_while_a_batch_runs_asks_first_and_Continuar_keeps_it_open()
    {
        var w = OpenMainWindow();
        var page = w.FindControl<ProcessView>("ProcessPage")!;
        var image = Path.Combine(TestApp.Root, "fechar.png");
        // Writes a blank 64x48 PNG, encoded by SkiaSharp at quality 100, into the run's temp root
        // so the queue has a real image to process.
        using (var bmp = new SkiaSharp.SKBitmap(64, 48)) File.WriteAllBytes(image, bmp.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray());
        // Output goes under the test root and the folder is not opened at the end, so the batch
        // leaves nothing outside the run.
        App.Settings.OutputRoot = Path.Combine(TestApp.Root, "saida-fechar");
        App.Settings.Process.OpenFolderWhenDone = false;
        page.AddPaths(new[] { image });
        var list = page.FindControl<ListBox>("QueueList")!;
        // AddPaths fills the queue through the dispatcher, so the test pumps jobs until the one
        // item shows.
        await WaitFor(() => list.ItemCount == 1);

        // The batch's end reaches the window through the dispatcher, so it is still running here.
        Click(Find<Button>(page, "BtnProcess"));
        Assert.True(w.IsBusy);
        bool closed = false;
        w.Closed += (_, _) => closed = true;
        // While IsBusy is true, Close does not close the window; it shows the dialog layer with
        // the quit question instead.
        w.Close();
        Assert.True(w.FindControl<Grid>("DialogLayer")!.IsVisible);
        Assert.Contains("Deseja realmente sair?", w.FindControl<TextBlock>("DlgMessage")!.Text);

        // DlgCancel is the button that keeps the window open: after the queued work runs, Closed
        // must not have fired.
        Click(Find<Button>(w, "DlgCancel"));
        Dispatcher.UIThread.RunJobs();
        Assert.False(closed);
        Assert.True(w.IsVisible);
        // Waits for the batch to end so that the last Close goes straight through without the
        // dialog and raises Closed.
        await WaitFor(() => !w.IsBusy);
        w.Close();
        Assert.True(closed);
    }

    [Fact]
    public void Settings_come_back_after_a_restart_and_a_broken_file_gives_defaults()
    {
        var file = Path.Combine(AppSettings.DataDir, "settings.json");
        // Any existing settings file is kept and written back in finally, so the shared file ends
        // as it was found. If there was none, it is deleted.
        var kept = File.Exists(file) ? File.ReadAllText(file) : null;
        try
        {
            var s = new AppSettings { WindowWidth = 1000, WindowMaximized = true, Theme = AppTheme.Light };
            s.Process.Width = 800;
            s.Process.Format = OutputFormat.Png;
            s.Pdf.PageRange = "2-3";
            s.Collage.Layout = CollageLayout.Grid;
            s.Save();

            var back = AppSettings.Load();
            Assert.Equal(1000, back.WindowWidth);
            Assert.True(back.WindowMaximized);
            Assert.Equal(AppTheme.Light, back.Theme);
            Assert.Equal(800, back.Process.Width);
            Assert.Equal(OutputFormat.Png, back.Process.Format);
            Assert.Equal("2-3", back.Pdf.PageRange);
            Assert.Equal(CollageLayout.Grid, back.Collage.Layout);

            // Invalid JSON must make Load fall back to defaults instead of throwing: the Dark
            // theme and the default ProcessOptions width.
            File.WriteAllText(file, "{ not json");
            var broken = AppSettings.Load();
            Assert.Equal(AppTheme.Dark, broken.Theme);
            Assert.Equal(new ProcessOptions().Width, broken.Process.Width);
        }
        finally
        {
            if (kept != null) File.WriteAllText(file, kept); else File.Delete(file);
        }
    }

    [Fact]
    public async Task A_second_instance_hands_its_files_to_the_first_and_none_answers_once_it_is_gone()
    {
        var first = new SingleInstance();
        Assert.True(first.IsFirst);
        var got = new TaskCompletionSource<string[]>();
        // The callback completes got with the first array it receives; TrySetResult ignores any
        // later ones.
        first.Listen(a => got.TrySetResult(a));

        using (var second = new SingleInstance())
        {
            Assert.False(second.IsFirst);
            // SendToFirst is static: it reaches whichever instance is listening and returns true
            // here once the paths are delivered.
            Assert.True(SingleInstance.SendToFirst(new[] { "/tmp/a.jpg", "/tmp/b.jpg" }));
            // Waits at most ten seconds, so a lost message fails the test instead of hanging it.
            Assert.Equal(new[] { "/tmp/a.jpg", "/tmp/b.jpg" }, await got.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        first.Dispose();
        // Gives the first instance's listener time to stop before the check that no one answers
        // any more.
        await Task.Delay(200);
        Assert.False(SingleInstance.SendToFirst(new[] { "--activate" }));
    }
}
