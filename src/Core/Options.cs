namespace CyneNia.Core;

/// <summary>Configurações da tela "Processar imagens" (painel de saída), salvas com as configurações.</summary>
public sealed class ProcessOptions : ObservableObject
{
    OutputFormat _format = OutputFormat.Jpeg;
    int _quality = 90, _maxFileKB, _dpi = 300, _pdfImportDpi = 200, _trimTolerance = 20;
    int _width = 1920, _height = 1080, _maxSide = 1920, _barHeight;
    string _namePattern = "img_{n}", _pdfName = "documento", _captionText = "", _fontFamily = "Arial";
    string _backgroundColor = "#FFFFFF", _barColor = "#FFFFFF", _textColor = "#000000";
    bool _createPdf, _createZip, _autoOrient = true, _trimBorders, _allowUpscale, _captionEnabled, _captionNumbering;
    bool _fontBold, _autoFitFont = true, _grayscale, _openFolderWhenDone = true;
    FitMode _mode = FitMode.Fit;
    float _fontSize = 32;
    CaptionPosition _captionPosition = CaptionPosition.Bottom;

    public OutputFormat Format { get => _format; set => Set(ref _format, value); }
    public int Quality { get => _quality; set => Set(ref _quality, value); }
    /// <summary>Tamanho máximo do arquivo em KB; 0 = sem limite.</summary>
    public int MaxFileKB { get => _maxFileKB; set => Set(ref _maxFileKB, value); }
    public string NamePattern { get => _namePattern; set => Set(ref _namePattern, value); }
    public bool CreatePdf { get => _createPdf; set => Set(ref _createPdf, value); }
    public string PdfName { get => _pdfName; set => Set(ref _pdfName, value); }
    public int Dpi { get => _dpi; set => Set(ref _dpi, value); }
    public bool CreateZip { get => _createZip; set => Set(ref _createZip, value); }
    public bool AutoOrient { get => _autoOrient; set => Set(ref _autoOrient, value); }
    public int PdfImportDpi { get => _pdfImportDpi; set => Set(ref _pdfImportDpi, value); }
    public bool TrimBorders { get => _trimBorders; set => Set(ref _trimBorders, value); }
    public int TrimTolerance { get => _trimTolerance; set => Set(ref _trimTolerance, value); }
    public FitMode Mode { get => _mode; set => Set(ref _mode, value); }
    public int Width { get => _width; set => Set(ref _width, value); }
    public int Height { get => _height; set => Set(ref _height, value); }
    public int MaxSide { get => _maxSide; set => Set(ref _maxSide, value); }
    public bool AllowUpscale { get => _allowUpscale; set => Set(ref _allowUpscale, value); }
    public bool CaptionEnabled { get => _captionEnabled; set => Set(ref _captionEnabled, value); }
    public string CaptionText { get => _captionText; set => Set(ref _captionText, value); }
    public bool CaptionNumbering { get => _captionNumbering; set => Set(ref _captionNumbering, value); }
    public float FontSize { get => _fontSize; set => Set(ref _fontSize, value); }
    public string FontFamily { get => _fontFamily; set => Set(ref _fontFamily, value); }
    public bool FontBold { get => _fontBold; set => Set(ref _fontBold, value); }
    /// <summary>Altura da faixa da legenda em px; 0 = automática.</summary>
    public int BarHeight { get => _barHeight; set => Set(ref _barHeight, value); }
    public bool AutoFitFont { get => _autoFitFont; set => Set(ref _autoFitFont, value); }
    public CaptionPosition CaptionPosition { get => _captionPosition; set => Set(ref _captionPosition, value); }
    public string BackgroundColor { get => _backgroundColor; set => Set(ref _backgroundColor, value); }
    public string BarColor { get => _barColor; set => Set(ref _barColor, value); }
    public string TextColor { get => _textColor; set => Set(ref _textColor, value); }
    public bool Grayscale { get => _grayscale; set => Set(ref _grayscale, value); }
    public bool OpenFolderWhenDone { get => _openFolderWhenDone; set => Set(ref _openFolderWhenDone, value); }

    /// <summary>The {n} token: the item's 1-based number, zero-padded to three digits.</summary>
    public string FormatNumber(int index) => (index + 1).ToString("000");

    /// <summary>The caption of item <paramref name="index"/>: the text, then its number when numbering is on.</summary>
    public string BuildCaption(int index)
    {
        string text = (CaptionText ?? "").Trim();
        if (!CaptionNumbering) return text;
        return text.Length == 0 ? FormatNumber(index) : text + " " + FormatNumber(index);
    }

    public ProcessOptions Clone() => (ProcessOptions)CopyWithoutListeners();
}

/// <summary>Configurações da tela "PDF → Imagens".</summary>
public sealed class PdfOptions : ObservableObject
{
    int _dpi = 150, _quality = 90;
    OutputFormat _format = OutputFormat.Jpeg;
    bool _grayscale, _createZip, _openFolderWhenDone = true;
    string _pageRange = "";

    public int Dpi { get => _dpi; set => Set(ref _dpi, value); }
    public OutputFormat Format { get => _format; set => Set(ref _format, value); }
    public int Quality { get => _quality; set => Set(ref _quality, value); }
    public bool Grayscale { get => _grayscale; set => Set(ref _grayscale, value); }
    /// <summary>"1-3, 5, 8-"; vazio = todas as páginas.</summary>
    public string PageRange { get => _pageRange; set => Set(ref _pageRange, value); }
    public bool CreateZip { get => _createZip; set => Set(ref _createZip, value); }
    public bool OpenFolderWhenDone { get => _openFolderWhenDone; set => Set(ref _openFolderWhenDone, value); }
}

/// <summary>Últimas escolhas do editor "Juntar imagens".</summary>
public sealed class CollageOptions
{
    public CollageLayout Layout { get; set; } = CollageLayout.Vertical;
    public int Columns { get; set; } = 2;
    public bool Fill { get; set; }
    public int Gap { get; set; }
    public int Margin { get; set; }
    public string Background { get; set; } = "#FFFFFF";
    public OutputFormat Format { get; set; } = OutputFormat.Jpeg;
    public bool ReplaceOriginals { get; set; }
}
