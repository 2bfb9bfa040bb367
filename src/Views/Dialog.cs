/*
 * Static wrappers forward alert, confirm and prompt requests to the main window's ShowDialogAsync
 * and return a neutral result when no window instance exists.
 */
namespace CyneNia.Views;

using System.Threading.Tasks;

/// <summary>Ponto único para delegar caixas de diálogo ao MainWindow (nunca lança exceção se a janela não está pronta).</summary>
public static class Dialog
{
    public static Task Alert(string title, string message, DialogKind kind = DialogKind.Info) =>
        MainWindow.Instance?.ShowDialogAsync(title, message, kind, "OK", null, false, false, null) ?? Task.CompletedTask;

    /// <summary>
    /// Confirmation is true only when a window exists and the dialog returns a non-null result.
    /// </summary>
    public static async Task<bool> Confirm(string title, string message, string yes = "Sim", string no = "Não", DialogKind kind = DialogKind.Question) =>
        MainWindow.Instance is not null && (await MainWindow.Instance.ShowDialogAsync(title, message, kind, yes, no, false, false, null)) is not null;

    /// <summary>
    /// Without a window this resolves to null; a null initial text is passed as empty.
    /// </summary>
    public static Task<string?> Prompt(string title, string message, string initial = "", bool password = false) =>
        MainWindow.Instance?.ShowDialogAsync(title, message, DialogKind.Question, "OK", "Cancelar", input: true, password: password, initial: initial ?? "") ?? Task.FromResult<string?>(null);
}

public enum DialogKind { Info, Success, Warning, Error, Question }
