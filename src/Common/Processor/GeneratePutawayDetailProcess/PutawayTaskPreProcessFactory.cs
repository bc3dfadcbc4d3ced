using SCM.WMS7.DTO;

namespace SCM.WMS7.Service.Common.Processor.GeneratePutawayDetailProcess
{
    /// <summary>
    /// Holds the work context passed in at construction.
    /// </summary>
    public class PutawayTaskPreProcessFactory
    {
        private Quantum.Framework.IWmsWorkContext unity;

        public PutawayTaskPreProcessFactory(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
        }
    }
}
