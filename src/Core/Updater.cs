using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CyneNia.Core;

/// <summary>
/// Atualizador do próprio app.
///
/// ARQUIVOS DO PORTAL:
/// - {plataforma}/versao.txt: a versão publicada na plataforma (no Windows, na falta dele, o versao.txt da raiz).
/// - {plataforma}/CyneNia-...-{versão}.{ext}: o pacote, sempre NUMERADO pela versão.
/// - SHA256SUMS na mesma pasta do pacote: "sha256  nome" — conferência antes de instalar (sem ela, NÃO prossegue).
/// - instalar.sh: instalador oficial do Linux/macOS (baixado e guardado junto do pacote).
/// - novidades.txt: o que mudou (opcional).
/// </summary>
public static class Updater
{
    public const string DefaultBase = "https://updates.example/download/imagestudio";
    public const string DownloadPage = "https://updates.example/download/";

    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All };
        var c = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(30) };
        // O UA informa ao portal a versão, o sistema e a arquitetura de quem está baixando.
        string os = OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux";
        // CurrentVersion is read once, when the shared client is created.
        c.DefaultRequestHeaders.UserAgent.ParseAdd($"CyneNia/{CurrentVersion} ({os}; {Arch})");
        // Asks caches not to serve a stale versao.txt.
        c.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        return c;
    }

    /// <summary>Versão do app em execução (do AssemblyInformationalVersion, sem o '+hash').</summary>
    public static string CurrentVersion
    {
        get
        {
            string v = System.Reflection.Assembly.GetEntryAssembly()
                    ?.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
                    .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
                    .FirstOrDefault()?.InformationalVersion ?? "0.0.0";
            // plus > 0: a leading '+' leaves the text unchanged.
            int plus = v.IndexOf('+');        // "1.4.0+abc123" -> "1.4.0"
            return plus > 0 ? v[..plus] : v;
        }
    }

    /// <summary>Pasta do portal para este sistema: windows | mac | linux.</summary>
    public static string Platform =>
        OperatingSystem.IsWindows() ? "windows" :
        OperatingSystem.IsMacOS() ? "mac" : "linux";

    /// <summary>
    /// Any architecture other than Arm64 is reported as x64.
    /// </summary>
    public static string Arch => System.Runtime.InteropServices.RuntimeInformation.OSArchitecture
        == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x64";

    /// <summary>
    /// O instalador oficial desta plataforma, NUMERADO pela versão: cada versão vira um arquivo novo no portal.
    /// </summary>
    public static string PackageNameFor(string version) => Platform switch
    {
        "windows" => $"CyneNia-Setup-{version}.exe",
        "mac" => $"CyneNia-mac-{Arch}-{version}.tar.gz",
        _ => $"CyneNia-linux-{Arch}-{version}.tar.gz",
    };

    /// <summary>"v1.4.0" / "1.4.0.0" / "1.7.1" -> Version; false se não parear.</summary>
    public static bool TryParse(string? s, out Version? v)
    {
        v = null;
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim().TrimStart('v', 'V');
        // "1.7.1-beta" and "1.7.1+abc" both become "1.7.1". A separator at index 0 is left in
        // place, so Version.TryParse then fails.
        int cut = s.IndexOfAny(['-', '+', ' ']);
        if (cut > 0) s = s[..cut];
        if (!Version.TryParse(s, out var p)) return false;
        v = new Version(p.Major, p.Minor, Math.Max(0, p.Build), Math.Max(0, p.Revision));
        return true;
    }

    /// <summary>
    /// False when either side doesn't parse or both are equal.
    /// </summary>
    public static bool IsNewer(string? latest, string? current) =>
        TryParse(latest, out var a) && TryParse(current, out var b) && a > b;

    private static async Task<string?> GetText(string url, CancellationToken ct, int maxBytes = 64 * 1024)
    {
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        // 404 returns null so callers can fall back. Any other error status throws.
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        var bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        if (bytes.Length > maxBytes) bytes = bytes.Take(maxBytes).ToArray();
        return Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
    }

    /// <summary>
    /// Checa o portal. Lança exceção se o portal não informar uma versão válida.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync(string? baseUrl, CancellationToken ct = default)
    {
        // Trailing slashes are removed so paths never contain "//".
        string b = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBase : baseUrl.Trim();
        b = b.TrimEnd('/');
        string folder = b + "/" + Platform;

        string? latest = (await GetText($"{folder}/versao.txt", ct).ConfigureAwait(false))?.Trim();
        // Sem o versao.txt da pasta da plataforma, o Windows ainda lê o versao.txt da raiz.
        if (latest == null && Platform == "windows")
        {
            latest = (await GetText($"{b}/versao.txt", ct).ConfigureAwait(false))?.Trim();
            // After the root fallback, SHA256SUMS and novidades.txt are also read from the root.
            if (latest != null) folder = b;
        }
        if (string.IsNullOrEmpty(latest) || !TryParse(latest, out _))
            throw new InvalidDataException($"O portal não informou uma versão válida ({folder}/versao.txt).");

        string current = CurrentVersion;
        // The name uses the version text exactly as published after Trim. A "v1.5.0" in versao.txt
        // ends up inside the file name.
        string pkg = PackageNameFor(latest);

        string? sha = null;
        string? notes = null;
        if (IsNewer(latest, current))
        {
            try
            {
                string? sums = await GetText($"{folder}/SHA256SUMS", ct).ConfigureAwait(false);
                // a coluna do hash pode vir com espaços extras, e o nome com "*" na frente
                sha = sums?.Replace("\r", "").Split('\n')
                    .Select(l => l.Trim().Split([' ', '\t'], 2, StringSplitOptions.RemoveEmptyEntries))
                    .Where(p => p.Length == 2 && p[1].Trim().TrimStart('*') == pkg)
                    .Select(p => p[0].ToLowerInvariant())
                    .FirstOrDefault();
            }
            catch (Exception ex) { Log.Write("Atualização: SHA256SUMS", ex); }
            // Release notes are optional: any failure leaves them null, and they are capped at 32
            // KB.
            try { notes = (await GetText($"{folder}/novidades.txt", ct, 32 * 1024).ConfigureAwait(false))?.Trim(); }
            catch { }
        }

        return new UpdateInfo
        {
            Current = current,
            Latest = latest,
            IsNewer = IsNewer(latest, current),
            Platform = Platform,
            FolderUrl = folder,
            PackageName = pkg,
            Sha256 = sha,
            Notes = notes,
        };
    }

    /// <summary>Pasta temporária de trabalho da atualização.</summary>
    public static string WorkDir =>
        Path.Combine(Path.GetTempPath(), "CyneNia-atualizacao");

    /// <summary>Baixa o pacote para o disco com progresso e conferência de hash.</summary>
    /// <param name="progress">(bytes lidos, total ou -1 se desconhecido)</param>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<(long done, long total)>? progress,
                                                   CancellationToken ct)
    {
        // Without a published hash nothing is downloaded.
        if (string.IsNullOrEmpty(info.Sha256))
            throw new InvalidDataException(
                "O portal não publicou o SHA-256 deste pacote (arquivo SHA256SUMS). Por segurança, a atualização " +
                "automática não continua — baixe pela página de downloads.");

        // Clears files left by an earlier run. If deletion fails, the existing folder is reused
        // and the package is overwritten by FileMode.Create.
        try { if (Directory.Exists(WorkDir)) Directory.Delete(WorkDir, true); } catch { }
        Directory.CreateDirectory(WorkDir);
        string dest = Path.Combine(WorkDir, info.PackageName);

        using (var resp = await Http.GetAsync(info.PackageUrl, HttpCompletionOption.ResponseHeadersRead, ct)
                                    .ConfigureAwait(false))
        {
            if (resp.StatusCode == HttpStatusCode.NotFound)
                throw new FileNotFoundException($"O pacote {info.PackageName} ainda não está no portal.");
            resp.EnsureSuccessStatusCode();
            // -1 when the server sends no Content-Length.
            long total = resp.Content.Headers.ContentLength ?? -1;

            using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None,
                                                64 * 1024, true);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buf = new byte[64 * 1024];
            long done = 0, lastReport = 0;
            int n;
            while ((n = await src.ReadAsync(buf.AsMemory(0, buf.Length), ct).ConfigureAwait(false)) > 0)
            {
                await fs.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                // Hashes the same bytes as they are written, so the file is never read back.
                hash.AppendData(buf, 0, n);
                done += n;
                // Relata o progresso a cada 256 KB, para não sobrecarregar a UI.
                if (done - lastReport > 256 * 1024)
                {
                    lastReport = done;
                    progress?.Report((done, total));
                }
            }
            // Relatório final, com o total realmente baixado.
            progress?.Report((done, total));
            // ToHexString yields uppercase, which is lowercased to compare with the SHA256SUMS
            // entry.
            string got = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            if (got != info.Sha256)
            {
                // The stream holds the file with FileShare.None, so it has to be closed before
                // File.Delete can remove it.
                fs.Close();
                try { File.Delete(dest); } catch { }
                throw new InvalidDataException("O arquivo baixado não confere com o SHA-256 publicado. Tente de novo.");
            }
        }

        // Linux/macOS: baixa também o instalador oficial, que faz a instalação do pacote.
        if (info.Platform != "windows")
        {
            // The script is capped at 512 KB. On Linux/macOS a missing script aborts the update
            // after the package is already on disk.
            string script = await GetText($"{info.FolderUrl}/instalar.sh", ct, 512 * 1024).ConfigureAwait(false)
                ?? throw new FileNotFoundException("instalar.sh não encontrado no portal.");
            // CRLF viraria "\r" nos argumentos do bash
            File.WriteAllText(Path.Combine(WorkDir, "instalar.sh"), script.Replace("\r\n", "\n"),
                              new UTF8Encoding(false));
        }
        return dest;
    }

    /// <summary>Pasta do programa em execução.</summary>
    private static string AppDir => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>true = versão INSTALADA no Windows (tem o desinstalador). Portátil => false.</summary>
    public static bool IsInstalledWindows => File.Exists(Path.Combine(AppDir, "unins000.exe"));

    /// <summary>Instalado para todos os usuários no Linux (no /opt — a área protegida do sistema).</summary>
    public static bool IsLinuxSystemInstall => OperatingSystem.IsLinux() && AppDir.StartsWith("/opt/", StringComparison.Ordinal);

    /// <summary>pkexec disponível no Linux? (sem ele não dá para gravar no /opt)</summary>
    public static bool HasPkexec => File.Exists("/usr/bin/pkexec") || File.Exists("/bin/pkexec");

    /// <summary>
    /// A instalação pode se atualizar SOZINHA (em vez de pedir o comando certo)? A versão portátil não instala
    /// em nenhum lugar — o ZIP tem de ser baixado de novo pela página de downloads.
    /// </summary>
    public static bool CanSelfInstall(out string reason)
    {
        reason = null;
        // Returns false with a reason for portable Windows, or for /opt on Linux without pkexec;
        // otherwise returns true.
        if (OperatingSystem.IsWindows() && !IsInstalledWindows)
            reason = "Esta é a versão portátil: baixe o novo ZIP pela página de downloads.";
        else if (IsLinuxSystemInstall && !HasPkexec)
            reason = "Instalação para todos os usuários (/opt) sem o pkexec: rode no terminal o comando de instalação com --sistema.";
        else
            return true;
        return false;
    }

    /// <summary>
    /// POSIX single-quote escaping: close the quote, emit an escaped quote, reopen. For example,
    /// it's becomes 'it'\''s', which bash reads back as the original text.
    /// </summary>
    private static string Quote(string arg) => "'" + arg.Replace("'", "'\\''") + "'";

    /// <summary>
    /// Dispara a instalação do pacote baixado depois que o programa atual fechar (WaitForExit no Windows;
    /// atualizar.sh com o PID no Linux/macOS); ao terminar, o programa é aberto na versão nova.
    /// </summary>
    public static void LaunchInstaller(string packagePath, UpdateInfo info)
    {
        int pid = Environment.ProcessId;

        if (OperatingSystem.IsWindows())
        {
            // /RELANCAR pede ao instalador que reabra o programa ao terminar.
            // Onde instala: a pasta onde o programa está; em Program Files, para todos os usuários,
            // em qualquer outro lugar, só para o usuário atual.
            string app = AppDir;
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            // && binds tighter than ||, so each folder is tested on its own. This is a plain
            // prefix match on the path.
            bool machine = !string.IsNullOrEmpty(pf) && app.StartsWith(pf, StringComparison.OrdinalIgnoreCase)
                        || !string.IsNullOrEmpty(pf86) && app.StartsWith(pf86, StringComparison.OrdinalIgnoreCase);
            // /DIR installs over the folder the program is running from.
            string args = $"/SILENT /SUPPRESSMSGBOXES /NORESTART /RELANCAR {(machine ? "/ALLUSERS" : "/CURRENTUSER")} /DIR=\"{app}\" " +
                          $"/LOG=\"{Path.Combine(WorkDir, "instalacao.log")}\"";
            // Inside PowerShell single-quoted strings a quote is written twice. If the process has
            // already exited, $p is null and the wait is skipped. Otherwise the wait is capped at
            // 60 s before the installer starts anyway.
            string ps = $"$p = Get-Process -Id {pid} -ErrorAction SilentlyContinue; if ($p) {{ $p.WaitForExit(60000) | Out-Null }}; " +
                        $"Start-Sleep -Milliseconds 500; Start-Process -FilePath '{packagePath.Replace("'", "''")}' -ArgumentList '{args.Replace("'", "''")}'";
            // -EncodedCommand expects Base64 of UTF-16LE, which is Encoding.Unicode. This lets the
            // script pass through without any command-line quoting.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(ps));
            Process.Start(new ProcessStartInfo("powershell.exe",
                $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand {encoded}")
            { UseShellExecute = false, CreateNoWindow = true });
            return;
        }

        // instalar.sh sits next to the package only when packagePath is the path returned by
        // DownloadAsync.
        string dir = Path.GetDirectoryName(packagePath)!;
        // instalar.sh e o log ficam na mesma pasta do pacote baixado.
        string script = Path.Combine(dir, "instalar.sh");
        string log = Path.Combine(dir, "instalacao.log");
        // The variables are passed as env arguments on the command line, so they also reach the
        // script run under pkexec.
        string ivars = $"IMAGESTUDIO_PACOTE={Quote(packagePath)} IMAGESTUDIO_VERSAO={Quote(info.Latest)}";

        string installCmd;
        if (IsLinuxSystemInstall)
        {
            // Instalação para todos os usuários vive no /opt (é propriedade do root): o instalador precisa de
            // senha de admin — o pkexec abre a janela de senha gráfica.
            // nohup: o programa novo sobrevive ao fim do script.
            installCmd = $"pkexec env {ivars} /bin/bash {Quote(script)} --sistema --forcar --nao-abrir >> {Quote(log)} 2>&1; " +
                         $"nohup {Quote(Path.Combine(AppDir, "CyneNia"))} >/dev/null 2>&1 &";
        }
        else
        {
            installCmd = $"env {ivars} /bin/bash {Quote(script)} --forcar >> {Quote(log)} 2>&1";
        }

        string helper = Path.Combine(dir, "atualizar.sh");
        File.WriteAllText(helper,
            $"#!/bin/bash\n# Gerado pelo EvvoTro ImageStudio: espera o app fechar e instala a nova versão\n" +
            $"while kill -0 {pid} 2>/dev/null; do sleep 0.5; done\n" +
            "sleep 0.5\n" + installCmd + "\n", new UTF8Encoding(false));
        // nohup keeps the helper running after this process exits.
        Process.Start(new ProcessStartInfo("/usr/bin/nohup")
        { UseShellExecute = false, CreateNoWindow = true, ArgumentList = { "/bin/bash", helper } });
    }

    public static void OpenDownloadPage()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo(DownloadPage) { UseShellExecute = true });
            else
                Process.Start(OperatingSystem.IsMacOS() ? "open" : "xdg-open", DownloadPage);
        }
        catch (Exception ex) { Log.Write("Abrir página de download", ex); }
    }
}
