// Stand-in for the maker's threading library (Gemstone.Threading.SynchronizedOperations), which no
// registry serves.

namespace Gemstone.Threading.SynchronizedOperations;

/// <summary>
/// Runs an asynchronous action at most once at a time; a request made during a run schedules
/// exactly one more run after it.
/// </summary>
public class TaskSynchronizedOperation(Func<CancellationToken, Task> action, Action<Exception> exceptionHandler)
{
    private const int Idle = 0, Running = 1, RunningWithPending = 2;

    private int m_state;

    /// <summary>
    /// Gets or sets the token each run receives.
    /// </summary>
    public CancellationToken CancellationToken { get; set; }

    /// <summary>
    /// Starts a run, or schedules one more when a run is in progress.
    /// </summary>
    public void RunAsync()
    {
        while (true)
        {
            int state = Volatile.Read(ref m_state);

            if (state == RunningWithPending)
                return;

            if (Interlocked.CompareExchange(ref m_state, state + 1, state) != state)
                continue;

            if (state == Idle)
                _ = Task.Run(ExecuteAsync);

            return;
        }
    }

    private async Task ExecuteAsync()
    {
        do
        {
            try
            {
                await action(CancellationToken);
            }
            catch (Exception ex)
            {
                exceptionHandler(ex);
            }
        }
        // A pending request turns into one more run; otherwise the operation goes idle.
        while (Interlocked.Decrement(ref m_state) != Idle);
    }
}
