// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx), which can't be had: declared from its uses in src/.

namespace Quantum.FrameWorkCore.EFEx
{
    using global::System;
    using global::Quantum.Framework;

    public static class WorkContextCoreResloveExtensions
    {
        /// <summary>T resolved from the container scope of the work context.</summary>
        public static T Resolve<T>(IWorkContext unity)
        {
            if (unity == null) throw new ArgumentNullException(nameof(unity));
            return unity.Resolve<T>();
        }
    }
}
