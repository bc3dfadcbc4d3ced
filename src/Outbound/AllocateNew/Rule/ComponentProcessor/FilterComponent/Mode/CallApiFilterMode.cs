using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Mode
{
    public partial class CallApiFilterMode : FilterModeBase
    {
        /// <summary>
        /// Filters the stock by calling an outside API; the API and its answer are shown nowhere in the tree.
        /// </summary>
        public override System.Collections.Generic.List<vinventory> Filter(System.Collections.Generic.List<vinventory> invs)
        {
            throw new System.NotSupportedException("CallApiFilterMode.Filter is not in this tree.");
        }
    }
}
