using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace CyneNia.Core;

/// <summary>
/// Threads STA persistentes que executam o trabalho enfileirado.
/// </summary>
public sealed class StaPool : IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread[] _threads;

    /// <summary>Tamanho do pool.</summary>
    public int Size => _threads.Length;

    public StaPool(int size, string name)
    {
        _threads = new Thread[size];
        for (int i = 0; i < size; i++)
        {
            // These are background threads, so they do not keep the process alive on exit.
            var th = new Thread(Loop) { IsBackground = true, Name = $"{name}-{i + 1}" };
            // STA is needed because WPF imaging objects are created on these threads.
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
            _threads[i] = th;
        }
    }

    // Instâncias separadas: o lote e a prévia nunca disputam a mesma thread
    /// <summary>Workers do lote (núcleos - 1, entre 1 e 4).</summary>
    public static readonly StaPool Shared = new(Math.Clamp(Environment.ProcessorCount - 1, 1, 4), "EvvoTro-Worker");
    /// <summary>1 worker pra prévia não disputar o lote.</summary>
    public static readonly StaPool Preview = new(1, "EvvoTro-Preview");

    private void Loop()
    {
        // GetConsumingEnumerable: bloqueia até chegar trabalho ou a fila ser encerrada
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            // An exception that escapes here is logged and the thread keeps consuming. Run already
            // routes errors to its Task.
            try { action(); }
            catch (Exception ex) { Log.Write("Erro não tratado no worker", ex); }
        }
    }

    public Task<T> Run<T>(Func<T> func, CancellationToken ct = default)
    {
        // Continuations run asynchronously, so an awaiting caller's code never runs on the worker
        // thread.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _queue.Add(() =>
        {
            // Cancellation is only checked when the item is dequeued. Once func starts, it runs to
            // completion unless it throws.
            if (ct.IsCancellationRequested) { tcs.TrySetCanceled(ct); return; }
            try { tcs.TrySetResult(func()); }
            catch (OperationCanceledException) { tcs.TrySetCanceled(); }
            catch (Exception ex) { tcs.TrySetException(ex); }
        });
        return tcs.Task;
    }

    public Task Run(Action action, CancellationToken ct = default) =>
        Run(() => { action(); return true; }, ct);

    /// <summary>
    /// This only stops new work. The threads drain the queue and then exit. Add after this throws.
    /// </summary>
    public void Dispose() => _queue.CompleteAdding();
}
