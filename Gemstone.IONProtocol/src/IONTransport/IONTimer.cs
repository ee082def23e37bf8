using System;
using System.Threading;
using System.Threading.Tasks;
using Gemstone.Threading;

namespace Gemstone.IONProtocol.IONTransport;

/// <summary>
/// Represents an ION timer task that can be started, stopped, and restarted.
/// </summary>
public class IONTimer<T>
{
    /// <summary>
    /// The state moves one way only: Initialized, then Started, then Stopped. Start and Stop each
    /// act once, no matter how many times they are called.
    /// </summary>
    private const int Initialized = 0;
    private const int Started = 1;
    private const int Stopped = 2;

    private int m_state;
    private TaskCompletionSource<int>? m_restartTaskSource;
    private TaskCompletionSource<int>? m_stopTaskSource;

    /// <summary>
    /// Creates a new <see cref="IONTimer{T}"/> instance.
    /// </summary>
    /// <param name="requestMessageID">Message ID of the request message.</param>
    /// <param name="notifier">Target task completion source.</param>
    public IONTimer(ushort requestMessageID, TaskCompletionSource<T> notifier)
    {
        RequestMessageID = requestMessageID;
        Notifier = notifier;
    }

    /// <summary>
    /// Gets the message ID of the request message.
    /// </summary>
    public ushort RequestMessageID { get; }

    private TaskCompletionSource<T> Notifier { get; }

    /// <summary>
    /// Starts the timer.
    /// </summary>
    /// <param name="timeout">The timeout value in milliseconds.</param>
    public void Start(int timeout)
    {
        // Only the first Start call launches the wait loop; later calls, or a call after Stop, are
        // ignored.
        if (Interlocked.CompareExchange(ref m_state, Started, Initialized) == Initialized)
            _ = RunAsync(timeout);
    }

    /// <summary>
    /// Restarts the timer.
    /// </summary>
    public void Restart()
    {
        // Completes the current wait so the loop starts a fresh full timeout. Before Start, or
        // after the loop exits, this does nothing.
        Interlocked.Exchange(ref m_restartTaskSource, null)?.SetResult(0);
    }

    /// <summary>
    /// Stops the timer and notifies the target with the specified result.
    /// </summary>
    /// <param name="value">Value to return to notifier.</param>
    public void Stop(T value)
    {
        // The notifier is completed at most once, because the private Stop returns early if the
        // state is already Stopped.
        Stop(() => Notifier.SetResult(value));
    }

    /// <summary>
    /// Stops the timer and raises notifier with error.
    /// </summary>
    /// <param name="ex">Exception to return to notifier.</param>
    public void Raise(Exception ex)
    {
        Stop(() => Notifier.SetException(ex));
    }

    private async Task RunAsync(int timeout)
    {
        // The stop source is created once per run and shared by every iteration, so a Stop call
        // ends the loop at whichever wait is active.
        TaskCompletionSource<int> stopTaskSource = TaskCompletionSourceFactory.CreateNew<int>();
        Task stopTask = stopTaskSource.Task;

        Interlocked.Exchange(ref m_stopTaskSource, stopTaskSource);

        while (true)
        {
            // A new restart source is made for each iteration because a TaskCompletionSource can
            // complete only once.
            TaskCompletionSource<int> restartTaskSource = TaskCompletionSourceFactory.CreateNew<int>();
            Task restartTask = restartTaskSource.Task;

            Interlocked.Exchange(ref m_restartTaskSource, restartTaskSource);

            using CancellationTokenSource delayCancellation = new();
            Task delayTask = Task.Delay(timeout, delayCancellation.Token);

            await Task.WhenAny(delayTask, restartTask, stopTask);
            // Cancelling the delay stops a still-pending timer after a restart or stop wakes the
            // loop.
            delayCancellation.Cancel();

            // Stop is checked before restart so that a Stop which arrives together with a restart
            // still ends the loop without a timeout.
            if (stopTask.IsCompleted)
                return;

            // If neither restart nor stop has completed, the delay must have elapsed, so the timer
            // has timed out.
            if (!restartTask.IsCompleted)
                break;
        }

        // A timeout goes through Raise, so it loses to a Stop or Raise that has already claimed
        // the Stopped state.
        Raise(new TimeoutException());
    }

    private void Stop(Action action)
    {
        // The exchange decides which caller wins when Stop, Raise and the timeout race; every
        // later caller returns without touching the notifier.
        if (Interlocked.Exchange(ref m_state, Stopped) == Stopped)
            return;

        // The loop is released before the notifier completes, so continuations on the notifier do
        // not run while the wait is still pending.
        Stop();
        action();
    }

    private void Stop()
    {
        Interlocked.Exchange(ref m_stopTaskSource, null)?.SetResult(0);
    }
}
