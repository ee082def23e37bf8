// Stand-in for the maker's threading library (Gemstone.Threading), which no registry serves.

namespace Gemstone.Threading;

/// <summary>
/// Creates task completion sources.
/// </summary>
public static class TaskCompletionSourceFactory
{
    /// <summary>
    /// Creates a task completion source whose continuations run asynchronously.
    /// </summary>
    public static TaskCompletionSource<T> CreateNew<T>() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);
}
