// Stand-in for the outside threading library SharpThread (namespace SharpThread), which no registry serves:
// declared from its uses in src/. Argument<T> is one piece of work, run later with a T (a work context).
namespace SharpThread
{
    using global::System;

    public class Argument<T>
    {
        public Argument(Action<T> action)
        {
            Action = action ?? throw new ArgumentNullException(nameof(action));
        }

        /// <summary>The work, run with the value the runner gives it.</summary>
        public Action<T> Action { get; }
    }
}
