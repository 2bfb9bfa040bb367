/*
 * Shared pieces for the process view: a wrap-panel items template and a private record pairing
 * preview display data with its text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Markup.Xaml;
using SkiaSharp;
using CyneNia.Core;
using System.Text.Json;

namespace CyneNia.Views;

public partial class ProcessView : UserControl
{
    /// <summary>
    /// The factory builds a new WrapPanel each time, so one static template can serve several item
    /// controls.
    /// </summary>
    private static readonly FuncTemplate<Panel?> WrapItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel());

    private sealed class PreviewData
    {
        public Buf Display;
        public string Info;
    }
}
