/*
 * Opens files and folders with the desktop's default handler, using open on macOS and xdg-open
 * elsewhere. Open and ShowInFolder both go through Run, which starts the command without a window
 * and logs failures instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using CyneNia.Core;

namespace CyneNia.Views
{
    public static class Shell
    {
        static void Run(string file, string args)
        {
            try
            {
                Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true })?.Dispose();
            }
            catch (Exception ex) { Log.Write($"Falha ao executar {file} {args}", ex); }
        }
        static string Quote(string p) => "\"" + p.Replace("\"", "\\\"") + "\"";

        public static void Open(string path)
        {
            if (string.IsNullOrEmpty(path) || (!File.Exists(path) && !Directory.Exists(path))) return;
            if (OperatingSystem.IsMacOS()) Run("open", Quote(path));
            else Run("xdg-open", Quote(path));
        }

        public static void ShowInFolder(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            // Here -R makes open reveal the file in its folder. Elsewhere a file's parent
            // directory is opened, and a directory is opened as is.
            if (OperatingSystem.IsMacOS() && File.Exists(path)) Run("open", "-R " + Quote(path));
            else Open(File.Exists(path) ? Path.GetDirectoryName(path)! : path);
        }
    }
}
