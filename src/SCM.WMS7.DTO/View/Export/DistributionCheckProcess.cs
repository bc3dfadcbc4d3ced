using Quantum.Framework;

namespace SCM.WMS7.DTO.View.Export
{
    public class DistributionCheckProcess
    {
        private readonly IWmsWorkContext _unity;

        public DistributionCheckProcess(IWmsWorkContext unity)
        {
            _unity = unity;
        }

        /// <summary>Hangs up the faulty stockup lines of the given orders (a comma list) after stockup; the tree
        /// shows neither what makes a stockup line faulty nor how it is hung up, so it is refused here.</summary>
        public void HungUpFaultyStockupDetailsAfterStockup(string shippingOrderIds)
        {
            throw new NotSupportedException("DistributionCheckProcess.HungUpFaultyStockupDetailsAfterStockup is not in this tree.");
        }
    }
}
