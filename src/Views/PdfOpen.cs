using System;
using System.IO;
using System.Threading.Tasks;
using CyneNia.Core;

namespace CyneNia.Views
{
    public static class PdfOpen
    {
        /// <summary>
        /// Obtém o número de páginas de um PDF (testa a abertura). PDFs protegidos por
        /// senha de abertura exibem o diálogo de senha e tentam de novo. Em caso de falha
        /// grave (arquivo corrompido etc.), mostra a mensagem e devolve 0.
        /// </summary>
        public static async Task<int> PageCountAsync(string path)
        {
            string name = Path.GetFileName(path);
            // There is no loop bound: every path either returns the page count or returns 0 after
            // an alert or a prompt that yields null.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return await PdfRasterizer.GetPageCountAsync(path);
                }
                catch (Exception e)
                {
                    if (!PdfRasterizer.IsPasswordError(e))
                    {
                        Log.Write("Falha ao abrir PDF " + path, e);
                        await Dialog.Alert("PDF não pôde ser aberto", name + "\n\n" + App.Describe(e), DialogKind.Error);
                        return 0;
                    }
                    // At most three passwords are requested; the open that fails after the third
                    // one (attempt 3) ends the retries.
                    if (attempt >= 3)
                    {
                        await Dialog.Alert("Senha incorreta", "Não foi possível abrir \"" + name + "\".", DialogKind.Error);
                        return 0;
                    }
                    string prompt = attempt == 0
                        ? "Informe a senha de abertura de \"" + name + "\":"
                        : "Senha incorreta. Tente novamente (\"" + name + "\"):";
                    string pwd = await Dialog.Prompt("PDF protegido por senha", prompt, "", true);
                    // A null reply returns 0 at once, with no alert.
                    if (pwd == null) return 0;
                    // The retry relies on the password being set before the next GetPageCountAsync
                    // call.
                    PdfRasterizer.SetPassword(path, pwd);
                }
            }
        }
    }
}
