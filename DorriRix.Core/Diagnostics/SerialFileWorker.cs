/*
 * Runs queued work items one at a time, in order, on a single background thread at below-normal
 * priority, and hands each caller a task for its result. RunAsync wraps the work in an action that
 * completes a TaskCompletionSource, and Run drains the BlockingCollection. Dispose stops new
 * additions and waits for queued items to finish, unless it is called from the worker thread
 * itself.
 */
using System.Collections.Concurrent;

namespace DorriRix.Core.Diagnostics;

/// <summary>
/// 파일 IO 작업을 우선순위가 낮은 전용 백그라운드 스레드에서 하나씩 순서대로 실행합니다.
/// </summary>
public sealed class SerialFileWorker : IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private bool _disposed;

    public SerialFileWorker(string name)
    {
        _thread = new Thread(Run)
        {
            Name = name,
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal
        };
        _thread.Start();
    }

    public Task<T> RunAsync<T>(Func<CancellationToken, T> work, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(work);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Continuations run asynchronously, so a caller's await continuation does not execute on
        // the worker thread and hold up the next queued item.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            _queue.Add(() =>
            {
                // If the token was cancelled while the item waited in the queue, the task
                // completes as cancelled and the work never runs.
                if (cancellationToken.IsCancellationRequested)
                {
                    completion.TrySetCanceled(cancellationToken);
                    return;
                }

                try { completion.TrySetResult(work(cancellationToken)); }
                catch (OperationCanceledException) { completion.TrySetCanceled(cancellationToken); }
                catch (Exception ex) { completion.TrySetException(ex); }
            }, cancellationToken);
        }
        catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException)
        {
            // 추가가 취소됐거나 실행자가 이미 닫힌 경우 취소로 완료한다.
            completion.TrySetCanceled(cancellationToken);
        }
        return completion.Task;
    }

    private void Run()
    {
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            // An exception is logged and the loop continues, so one failed action does not stop
            // the worker.
            try { action(); }
            catch (Exception ex) { AppLogger.Warn("FILE", "파일 작업 중 예외: " + ex.Message); }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _queue.CompleteAdding();
        // 남은 작업을 worker 스레드가 다 처리한 뒤 큐를 해제하여 해제된 큐에 접근하지 않게 한다.
        if (Thread.CurrentThread == _thread) return;
        _thread.Join();
        _queue.Dispose();
    }
}
