using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CyneNia.Core
{
    /// <summary>
    /// Instância única: a primeira detém o mutex e ouve um pipe nomeado; as
    /// instâncias seguintes (duplo clique no .exe, "Abrir com") entregam os caminhos
    /// à já aberta e encerram. Um argumento por linha no canal, seguido da marca de fim.
    /// </summary>
    public sealed class SingleInstance : IDisposable
    {
        public const string MutexName = "CyneNia_App";
        private const string EndMark = "\u0004";
        private readonly Mutex _mutex;
        private readonly bool _owned;
        private CancellationTokenSource? _cts;

        public bool IsFirst => _owned;
        /// <summary>
        /// The name includes user and session, so separate logins get separate pipes.
        /// </summary>
        private static string PipeName =>
            $"CyneNia_{Environment.UserName}_{Process.GetCurrentProcess().SessionId}";

        public SingleInstance()
        {
            // Unlike the pipe name, the mutex name does not include the user.
            _mutex = new Mutex(true, MutexName, out _owned);
        }

        /// <summary>Entrega os argumentos à instância já em execução.</summary>
        public static bool SendToFirst(string[] args)
        {
            try
            {
                // permite que a instância aberta venha para o primeiro plano ao receber
                try { AllowSetForegroundWindow(ASFW_ANY); } catch { }
                using var c = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                // Waits up to 4 s for the running copy; on timeout the catch returns false.
                c.Connect(4000);
                using var w = new StreamWriter(c, new UTF8Encoding(false));
                foreach (var a in args) w.WriteLine(a);
                // The end mark lets the reader stop without waiting for the pipe to close.
                w.WriteLine(EndMark);
                w.Flush();
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("Não foi possível entregar os arquivos à janela aberta", ex);
                // false tells the caller to keep running as a normal instance.
                return false;   // sem janela que receba: esta segue abrindo normalmente
            }
        }

        /// <summary>Fica ouvindo as demais instâncias (tarefa de fundo). Linhas vazias são
        /// ignoradas e a marca de fim "\u0004" encerra o pacote.</summary>
        public void Listen(Action<string[]> onArgs)
        {
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _ = Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        // Max one server instance; a new one is created for each connection after
                        // the previous is disposed.
                        using var server = new NamedPipeServerStream(PipeName,
                            PipeDirection.In, 1, PipeTransmissionMode.Byte,
                            PipeOptions.Asynchronous);
                        await server.WaitForConnectionAsync(ct);
                        using var sr = new StreamReader(server, Encoding.UTF8);
                        var received = new System.Collections.Generic.List<string>();
                        // Reading stops at the end mark or when the pipe closes, so either
                        // delivers the collected list.
                        for (string? l; (l = await sr.ReadLineAsync()) != null && l != EndMark;)
                            if (l.Length > 0) received.Add(l);
                        // onArgs runs on a background thread; the caller must marshal to the UI
                        // itself.
                        onArgs(received.ToArray());
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception ex)
                    {
                        Log.Write("Canal entre instâncias", ex);
                        // A short pause stops a persistent error from spinning the loop.
                        try { await Task.Delay(300, ct); } catch { break; }
                    }
                }
            });
        }

        /// <summary>Libera o primeiro plano para a instância que recebe os caminhos.</summary>
        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int dwProcessId);
        private const int ASFW_ANY = -1;

        public void Dispose()
        {
            _cts?.Cancel();
            // Only the owner may release; releasing an unowned mutex throws.
            if (_owned) { try { _mutex.ReleaseMutex(); } catch { } }
            _mutex.Dispose();
        }
    }
}
