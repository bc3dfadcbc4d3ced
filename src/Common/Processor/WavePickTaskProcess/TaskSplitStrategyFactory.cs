/*
 * Holds only the work context given to its constructor; the class declares nothing that uses it.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess
{
    public class TaskSplitStrategyFactory
    {
        private IWmsWorkContext unity;
        public TaskSplitStrategyFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }
    }
}
