// Stand-in for the maker's core library (Gemstone.EventArgs<T…>, Gemstone.EventHandlerExtensions),
// which no registry serves.

namespace Gemstone
{
    /// <summary>Event data with one argument.</summary>
    public class EventArgs<T>(T argument) : System.EventArgs
    {
        public T Argument { get; } = argument;
    }

    /// <summary>Event data with two arguments.</summary>
    public class EventArgs<T1, T2>(T1 argument1, T2 argument2) : System.EventArgs
    {
        public T1 Argument1 { get; } = argument1;

        public T2 Argument2 { get; } = argument2;
    }

    /// <summary>Event data with three arguments.</summary>
    public class EventArgs<T1, T2, T3>(T1 argument1, T2 argument2, T3 argument3) : System.EventArgs
    {
        public T1 Argument1 { get; } = argument1;

        public T2 Argument2 { get; } = argument2;

        public T3 Argument3 { get; } = argument3;
    }
}

namespace Gemstone.EventHandlerExtensions
{
    /// <summary>
    /// Raises events so that a failing subscriber stops neither the others nor the raiser.
    /// </summary>
    public static class EventHandlerExtensions
    {
        public static void SafeInvoke(this EventHandler? handler, object? sender, EventArgs e) =>
            Invoke(handler, subscriber => ((EventHandler)subscriber)(sender, e));

        public static void SafeInvoke<T>(this EventHandler<T>? handler, object? sender, T e) =>
            Invoke(handler, subscriber => ((EventHandler<T>)subscriber)(sender, e));

        private static void Invoke(Delegate? handler, Action<Delegate> invoke)
        {
            foreach (Delegate subscriber in handler?.GetInvocationList() ?? [])
            {
                try
                {
                    invoke(subscriber);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError($"Event subscriber failed: {ex}");
                }
            }
        }
    }
}
