using Avalonia.Media.Imaging;
using CyneNia.Core;

namespace CyneNia.Views;

/// <summary>Uma imagem da fila na aba Processar imagens. A <see cref="Source"/> guarda o recorte e a
/// edição; o estado visual (miniatura, carregando, erro, badge) vive aqui.</summary>
public sealed class QueueItem : ObservableObject
{
    public SourceRef Source { get; init; } = null!;
    public string Name { get; init; }
    public DateTime Modified { get; init; }

    private string? _badge;
    /// <summary>Badge curto sobre a miniatura.</summary>
    public string? Badge
    {
        get => _badge;
        // HasBadge is derived from the badge, so it is raised only when the value actually
        // changed.
        set { if (Set(ref _badge, value)) Raise(nameof(HasBadge)); }
    }
    public bool HasBadge => !string.IsNullOrEmpty(_badge);

    public bool HasEdits => Source?.HasEdits ?? false;

    /// <summary>Resumo curto do que foi editado (recortada, 2 recortes, texto nítido…).</summary>
    public string? EditSummary
    {
        get
        {
            // Returns null when nothing is edited, so the view can hide the summary; parts is
            // never empty here, because HasEdits means at least one step or an enhance.
            if (Source == null || !Source.HasEdits) return null;
            var parts = new List<string>();
            if (Source.Steps.Count > 0) parts.Add(Source.Steps.Count == 1 ? "recortada" : $"{Source.Steps.Count} recortes");
            if (Source.Enhance != null) parts.Add("texto nítido");
            return "Editada: " + string.Join(" + ", parts);
        }
    }

    /// <summary>
    /// EditsChanged must be called after changing the Source's steps or enhance, since those live
    /// outside this object and raise no notification of their own.
    /// </summary>
    public void EditsChanged() { Raise(nameof(HasEdits)); Raise(nameof(EditSummary)); }

    private Bitmap? _thumb;
    public Bitmap? Thumb { get => _thumb; set => Set(ref _thumb, value); }

    private int _order;
    /// <summary>Posição na fila.</summary>
    public int Order { get => _order; set => Set(ref _order, value); }

    /// <summary>Counts thumbnail loads, so an older one finishing last is dropped.</summary>
    internal int ThumbVersion;

    private bool _loading = true;
    public bool Loading { get => _loading; set => Set(ref _loading, value); }

    private string? _error;
    public string? Error
    {
        get => _error;
        set { if (Set(ref _error, value)) Raise(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(_error);

    /// <summary>Tamanho do item.</summary>
    private double _tile = 140;
    public double TileSize { get => _tile; set => Set(ref _tile, value); }

    /// <summary>Gira a imagem de origem em passos de 90°.</summary>
    public void Rotate(int delta)
    {
        // Double modulo keeps the turn count within 0..3 even for negative deltas: -90 gives -1,
        // then 3, so three clockwise turns stand in for one counterclockwise. Deltas that are not
        // multiples of 90 are truncated toward zero, e.g. 135 becomes one turn.
        int steps = ((delta / 90 % 4) + 4) % 4;
        for (int i = 0; i < steps; i++) Source.Rotate(true);
    }

    /// <summary>
    /// The snapshot is a clone, so later edits to the queue item do not alter it.
    /// </summary>
    public SourceRef Snapshot() => Source.Clone();
}

/// <summary>Um PDF da aba PDF: quantas páginas tem e em que estado está.</summary>
public sealed class PdfItem : ObservableObject
{
    public string Path { get; init; }
    public string Name { get; init; }
    public string SizeText { get; init; }

    private int _pages;
    /// <summary>
    /// Info depends on both page count and status, so each setter raises it.
    /// </summary>
    public int PageCount { get => _pages; set { if (Set(ref _pages, value)) Raise(nameof(Info)); } }

    private string _status = "Lendo…";
    public string Status { get => _status; set { if (Set(ref _status, value)) Raise(nameof(Info)); } }

    public Bitmap? Thumb { get => _thumb; set => Set(ref _thumb, value); }
    private Bitmap? _thumb;

    public bool Ready { get => _ready; set => Set(ref _ready, value); }
    private bool _ready;

    /// <summary>
    /// Once pages are known the count replaces the status text, e.g. 1 gives "1 página" and 3 gives
    /// "3 páginas"; before that, the status is shown.
    /// </summary>
    public string Info => _pages > 0 ? $"{_pages} página{(_pages == 1 ? "" : "s")} • {SizeText}" : $"{_status} • {SizeText}";
}

/// <summary>Um arquivo gerado pelo lote (para a lista de resultados).</summary>
public sealed class ResultItem : ObservableObject
{
    public string Path { get; init; }
    public string Name { get; init; }
    public string Detail { get; init; }

    private Bitmap? _thumb;
    public Bitmap? Thumb { get => _thumb; set => Set(ref _thumb, value); }

    private double _tile = 150;
    public double TileSize { get => _tile; set => Set(ref _tile, value); }
}
