/*
 * Stores the work context handed to its constructor in a private field for the factory's use.
 */
using Quantum.Framework;
using SCM.WMS7.Service.Inbound.ASN;
using SCM.WMS7.Service.Inbound.ASN.AsyncTask;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor.StockupTiming
{
    public class StockupTimingFactory : IStockupTimingFactory
    {
        IWmsWorkContext unity;

        public StockupTimingFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }
    }
}
