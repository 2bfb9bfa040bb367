/*
 * Shows images from a list of file paths one at a time, with navigation by keys and buttons and
 * zoom by toggle or Ctrl/Cmd wheel. ShowCurrent decodes the current file off the UI thread through
 * ImageEngine, swaps the bitmap and fills the name, counter and info texts. Step wraps the shared
 * index and calls it again. ApplyZoom sizes Img from the shared _actual, _zoom and stored pixel
 * size, and runs after each load, resize, toggle and wheel zoom.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

using CyneNia.Core;

namespace CyneNia.Views;

public partial class ViewerWindow : Window
{
    private readonly List<string> _paths;
    private int _index;
    private int _pw, _ph;          // dimensões reais da imagem exibida
    private bool _actual;          // modo "tamanho real" (100%)

    public ViewerWindow()
        : this(new(), 0)
    {
    }

    private double _zoom = 1.0;    // acumula o zoom por roda (Ctrl + scroll)

    public ViewerWindow(List<string> paths, int index)
    {
        InitializeComponent();

        _paths = paths;
        // With an empty list Max(0, -1) gives 0, so the index is 0; ShowCurrent then returns
        // early.
        _index = Math.Clamp(index, 0, Math.Max(0, paths.Count - 1));

        KeyDown += OnKey;
        // Roda do mouse dentro do ScrollViewer: Ctrl/Cmd + roda faz zoom.
        Scroller.AddHandler(PointerWheelChangedEvent, OnWheel, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // OnToggleZoom ignores its arguments, so passing nulls is harmless.
        Img.DoubleTapped += (_, _) => OnToggleZoom(null!, null!);
        SizeChanged += (_, _) =>
        {
            BtnFolder.IsVisible = Bounds.Width >= 760;
            ApplyZoom();
        };
        // The first image loads only after the window has opened.
        Opened += (_, _) => ShowCurrent();
    }

    // ---------- imagem ---------------------------------------------------

    private async void ShowCurrent()
    {
        if (_paths.Count == 0) return;
        string path = _paths[_index];
        NameText.Text = Path.GetFileName(path);
        CounterText.Text = $"{_index + 1} / {_paths.Count}";
        BtnPrev.IsVisible = BtnNext.IsVisible = _paths.Count > 1;

        try
        {
            // Decodificação via ImageEngine fora da UI.
            var buf = await Task.Run(() => ImageEngine.DecodeBytes(File.ReadAllBytes(path), 0));
            // A later step moved on while this decoded: its own call shows that image.
            if (path != _paths[_index]) return;
            // The pixel size is kept for ApplyZoom's 100% mode.
            _pw = buf.W; _ph = buf.H;
            // The old bitmap is disposed only after the new one is assigned, so Img never holds a
            // disposed source.
            var old = Img.Source as IDisposable;
            Img.Source = UiImage.ToBitmap(buf);
            old?.Dispose();
            var fi = new FileInfo(path);
            InfoText.Text = $"{buf.W} × {buf.H} px • {BatchRunner.FormatBytes(fi.Length)} • {fi.DirectoryName}";
            ToolTip.SetTip(InfoText, InfoText.Text);
        }
        catch (Exception ex)
        {
            if (path != _paths[_index]) return;
            Img.Source = null;
            InfoText.Text = "Não foi possível abrir: " + ex.Message;
        }
        ApplyZoom();
    }

    private void ApplyZoom()
    {
        if (Img.Source is null) return;
        if (_actual)
        {
            // 100%: 1 pixel da imagem = 1 pixel de tela (DIP × escala do monitor).
            double scale = RenderScaling <= 0 ? 1 : RenderScaling;
            Img.Stretch = Stretch.Fill;
            Img.MaxWidth = double.PositiveInfinity; Img.MaxHeight = double.PositiveInfinity;
            // Example: a 3000 px wide image at RenderScaling 1.5 and _zoom 1 gets Width 2000 DIP,
            // which is 3000 physical pixels.
            Img.Width = _pw / scale * _zoom;
            Img.Height = _ph / scale * _zoom;
            BtnZoom.Content = $"Ajustar à janela ({_zoom * 100:0}%)";
        }
        else
        {
            Img.Stretch = Stretch.Uniform;
            Img.Width = double.NaN; Img.Height = double.NaN;
            // Capping the size at the viewport makes Uniform shrink the image to fit. Before
            // layout the Bounds are 0, so there is no cap.
            Img.MaxWidth = Scroller.Bounds.Width > 0 ? Scroller.Bounds.Width : double.PositiveInfinity;
            Img.MaxHeight = Scroller.Bounds.Height > 0 ? Scroller.Bounds.Height : double.PositiveInfinity;
            BtnZoom.Content = "Tamanho real (100%)";
        }
    }

    private void Step(int delta)
    {
        if (_paths.Count < 2) return;
        // Adding Count before the modulo keeps the result non-negative, for example index 0, delta
        // -1, Count 5 gives 4.
        _index = (_index + delta + _paths.Count) % _paths.Count;
        ShowCurrent();
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Left: Step(-1); e.Handled = true; break;
            case Key.Right: Step(1); e.Handled = true; break;
            case Key.Escape: Close(); break;
            case Key.Space: OnToggleZoom(null!, null!); e.Handled = true; break;
        }
    }

    // Roda do mouse com Ctrl (ou Cmd) = zoom; sem modificador, o ScrollViewer rola normalmente.
    private void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        if (!(e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta)))
            return;

        // Wheel zoom always forces the 100% mode.
        _actual = true; // 100% fixo: gira = zoom sobre a imagem, sem ajustar à janela
        // Each notch multiplies or divides by 1.15, limited to 10% to 800%. For example, two
        // notches up from 1.0 give 1.3225, shown as 132%.
        _zoom = Math.Clamp(_zoom * (e.Delta.Y > 0 ? 1.15 : 1.0 / 1.15), 0.1, 8.0);
        ApplyZoom();
        e.Handled = true;
    }

    private void OnToggleZoom(object? sender, RoutedEventArgs e)
    {
        _actual = !_actual;
        // Both directions reset the wheel zoom, so entering 100% starts unscaled.
        _zoom = 1.0;
        ApplyZoom();
    }

    private void OnPrev(object? sender, RoutedEventArgs e) => Step(-1);
    private void OnNext(object? sender, RoutedEventArgs e) => Step(1);

    private void OnShowInFolder(object? sender, RoutedEventArgs e)
        => Shell.ShowInFolder(_paths[_index]);

    private void OnOpenExternal(object? sender, RoutedEventArgs e)
        => Shell.Open(_paths[_index]);
}
