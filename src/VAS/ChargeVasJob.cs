using Quantum.Framework;

namespace SCM.WMS7.Service.VAS
{
    /// <summary>
    /// Value-added-service charges raised outside the order flow (manual and timed), in the given work context.
    /// </summary>
    public class ChargeVasJob
    {
        private readonly IWmsWorkContext unity;

        public ChargeVasJob(IWmsWorkContext unity)
        {
            this.unity = unity;
        }
    }
}
