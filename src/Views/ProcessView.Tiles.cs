/*
 * Builds, in code, the tile that shows one queue item in the Processar grid, and handles the
 * confirmed removal of an item from its tile. BuildTile makes a two-row Grid: the first row stacks
 * the image frame and the overlays for order, badge, edits and hover actions, and the second holds
 * the file name. Every visual value comes from a binding to the item in the tile's DataContext.
 * Size comes from the TileSize property of the enclosing ProcessView. The rotate and remove
 * buttons carry the item itself in Tag, so their handlers know which item to act on.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Threading;

namespace CyneNia.Views;

/// <summary>Tela "Processar": grade de miniaturas + ações por item (rotacionar 90°, remover) + gerar.</summary>
public partial class ProcessView : UserControl
{
    private async void OnRemoveItem(object? sender, RoutedEventArgs e)
    {
        // Tag is bound to the whole item, so the button reaches its QueueItem without looking up
        // the index. Any other sender or Tag does nothing.
        if (sender is Button b && b.Tag is QueueItem it)
        {
            bool ok = await Dialog.Confirm("Remover", $"Remover \"{it.Name}\" da lista?", "Remover", "Cancelar");
            // Remove takes a collection, so the single item is wrapped in a one-element array. A
            // cancelled dialog leaves the list as it was.
            if (ok) Remove(new[] { it });
        }
    }

    /// <summary>
    /// A new Binding is built on each call, so every Bind call gets its own instance. TileSize is
    /// found by walking up to the nearest ProcessView ancestor, so the value only resolves once the
    /// tile sits inside this view's visual tree.
    /// </summary>
    private static Binding TileSizeBinding() => new("TileSize")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ProcessView) }
    };

    /// <summary>Miniatura de um item: imagem, ordem, selo, marcador de edição e ações.</summary>
    private Control BuildTile()
    {
        var tile = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
        // Width and frame height both follow TileSize, so the image area stays square. The name
        // row adds height below it.
        tile.Bind(Layoutable.WidthProperty, TileSizeBinding());

        // Área da imagem
        var frame = new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true };
        // A resource observable rather than a one-time lookup, so the checker background follows
        // resource changes such as a theme switch.
        frame.Bind(Border.BackgroundProperty, frame.GetResourceObservable("Checker1"));
        frame.Bind(Layoutable.HeightProperty, TileSizeBinding());
        var frameContent = new Panel();

        var thumb = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(4) };
        thumb.Bind(Image.SourceProperty, new Binding("Thumb"));
        // Thumbnails are usually scaled down into the tile, and high-quality interpolation keeps
        // that downscaling smooth.
        RenderOptions.SetBitmapInterpolationMode(thumb, BitmapInterpolationMode.HighQuality);
        frameContent.Children.Add(thumb);

        var loading = new TextBlock
        {
            Text = "Carregando…",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        loading.Classes.Add("muted");
        // The loading text and the error icon sit over the thumbnail in the same Panel. Which of
        // them shows is driven by the item's Loading and HasError flags.
        loading.Bind(Visual.IsVisibleProperty, new Binding("Loading"));
        frameContent.Children.Add(loading);

        var error = new Ic { Kind = "error", Width = 26, Height = 26 };
        error.Bind(Ic.ForegroundProperty, error.GetResourceObservable("Danger"));
        error.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
        frameContent.Children.Add(error);

        frame.Child = frameContent;
        tile.Children.Add(frame);

        // Número de ordem
        var order = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(6),
            MinWidth = 24,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(6, 0, 6, 0)
        };
        order.Bind(Border.BackgroundProperty, order.GetResourceObservable("Accent"));
        var orderText = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        orderText.Bind(TextBlock.TextProperty, new Binding("Order"));
        order.Child = orderText;
        // None of the overlays set a row, so they stay in row 0 over the frame. Later children
        // draw on top, so the actions panel, added last among them, stays clickable over the
        // image.
        tile.Children.Add(order);

        // Selo
        var badge = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(6),
            CornerRadius = new CornerRadius(6),
            Background = new ImmutableSolidColorBrush(0xCC0F172A),
            Padding = new Thickness(6, 2, 6, 2)
        };
        badge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
        var badgeText = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 10.5,
            FontWeight = FontWeight.SemiBold
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        badge.Child = badgeText;
        tile.Children.Add(badge);

        // Marcador de edições
        var edits = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(6),
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(12)
        };
        edits.Bind(Border.BackgroundProperty, edits.GetResourceObservable("Accent"));
        edits.Bind(ToolTip.TipProperty, new Binding("EditSummary"));
        edits.Bind(Visual.IsVisibleProperty, new Binding("HasEdits"));
        edits.Child = new Ic { Kind = "edit", Width = 12, Height = 12, Foreground = Brushes.White };
        tile.Children.Add(edits);

        // Ações (visíveis ao passar o mouse)
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(6),
            Spacing = 4
        };
        actions.Classes.Add("tileActions");
        // The buttons show only while the pointer is over the containing ListBoxItem. This assumes
        // the tile is hosted as a ListBox item; with no such ancestor the binding cannot resolve.
        actions.Bind(Visual.IsVisibleProperty, new Binding("IsPointerOver")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBoxItem) }
        });

        var rotate = new Button();
        rotate.Classes.Add("chip");
        rotate.Click += OnRotateItem;
        // A Binding with no path binds Tag to the DataContext itself, meaning the whole item,
        // which the click handlers read back from Tag.
        rotate.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(rotate, "Girar 90°");
        rotate.Content = new Ic { Kind = "rotate-cw", Width = 12, Height = 12 };
        actions.Children.Add(rotate);

        var remove = new Button();
        remove.Classes.Add("chip");
        remove.Classes.Add("del");
        remove.Click += OnRemoveItem;
        // Bound the same way as rotate, this gives OnRemoveItem the QueueItem it checks for.
        remove.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(remove, "Remover");
        remove.Content = new Ic { Kind = "x", Width = 11, Height = 11 };
        actions.Children.Add(remove);

        tile.Children.Add(actions);

        // Nome do arquivo
        var name = new TextBlock
        {
            FontSize = 11.5,
            Margin = new Thickness(2, 6, 2, 1),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Row 1 puts the name under the square image rather than over it.
        Grid.SetRow(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The text may be trimmed with an ellipsis, so the tooltip shows the item's full source
        // path.
        name.Bind(ToolTip.TipProperty, new Binding("Source.Path"));
        name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("TextSecondary"));
        tile.Children.Add(name);

        return tile;
    }
}
