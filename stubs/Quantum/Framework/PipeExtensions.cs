// Stand-in for the maker's framework (Quantum.Framework), which can't be had: passing a value through a function
// in a chain (list.Pipe(n => Recalc(n)).Pipe(...)).
namespace Quantum.Framework
{
    using global::System;

    public static class PipeExtensions
    {
        /// <summary>The result of func applied to source.</summary>
        public static TResult Pipe<T, TResult>(this T source, Func<T, TResult> func)
        {
            if (func == null)
                throw new ArgumentNullException(nameof(func));
            return func(source);
        }
    }
}
