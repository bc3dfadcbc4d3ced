using System.Timers;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// A timer that carries the path of the file its Elapsed handler acts on.
    /// </summary>
    public class MyTimer : System.Timers.Timer
    {
        public string filePath;

        public MyTimer(double interval, ElapsedEventHandler elapsed) : base(interval)
        {
            AutoReset = false;
            Elapsed += elapsed;
        }
    }
}
