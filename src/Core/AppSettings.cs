using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyneNia.Core;

/// <summary>Configurações do usuário, salvas em JSON (settings.json) na pasta de dados do usuário.</summary>
public sealed class AppSettings
{
    /// <summary>Per-user data folder (settings and logs): the application-data folder, XDG_CONFIG_HOME on Linux.</summary>
    public static string DataDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "CyneNia");

    static string FilePath => Path.Combine(DataDir, "settings.json");

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public AppTheme Theme { get; set; } = AppTheme.Dark;
    public double WindowWidth { get; set; } = 1360;
    public double WindowHeight { get; set; } = 860;
    public bool WindowMaximized { get; set; }

    public bool CheckUpdates { get; set; } = true;
    public DateTime LastUpdateCheck { get; set; } = DateTime.MinValue;
    public string SkippedVersion { get; set; } = "";
    /// <summary>Endereço do portal de atualizações; vazio = Updater.DefaultBase.</summary>
    public string UpdateBaseUrl { get; set; } = "";

    /// <summary>Pasta de saída escolhida; vazio = a pasta padrão.</summary>
    public string OutputRoot { get; set; } = "";

    [JsonIgnore]
    public string EffectiveOutputRoot => string.IsNullOrWhiteSpace(OutputRoot) ? DefaultOutputRoot : OutputRoot;

    static string DefaultOutputRoot
    {
        get
        {
            string pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            return Path.Combine(pictures.Length > 0 ? pictures : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "CyneNia");
        }
    }

    public ProcessOptions Process { get; set; } = new();
    public PdfOptions Pdf { get; set; } = new();
    public CollageOptions Collage { get; set; } = new();
    /// <summary>Último "texto nítido" usado; null até o primeiro uso.</summary>
    public EnhanceOptions? Enhance { get; set; }

    /// <summary>Lê o arquivo; ausente ou corrompido = padrões.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new AppSettings();
        }
        catch (Exception e) { Log.Write("Configurações ilegíveis; usando os padrões", e); }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception e) { Log.Write("Falha ao salvar as configurações", e); }
    }
}
