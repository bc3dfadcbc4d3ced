// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI.UDF), which can't be had: a one-shot
// System.Timers.Timer that carries a file path for its handler (used to delete a file after a delay).
namespace Quantum.FrameWorkCore.WebUI.UDF
{
    using global::System.Timers;

    public class MyTimer : Timer
    {
        /// <summary>A timer that fires once after <paramref name="intervalMilliseconds"/> and calls <paramref name="elapsed"/>; started with Start().</summary>
        public MyTimer(double intervalMilliseconds, ElapsedEventHandler elapsed)
            : base(intervalMilliseconds)
        {
            AutoReset = false;
            if (elapsed != null)
                Elapsed += elapsed;
            Elapsed += (sender, e) => ((Timer)sender).Dispose();
        }

        /// <summary>The file the handler works on.</summary>
        public string filePath { get; set; }
    }
}
