using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Mode
{
    public partial class CustomizedProcFilterMode : FilterModeBase
    {
        /// <summary>
        /// Filters the stock through a customised stored procedure; which procedure and its parameters are shown nowhere in the tree.
        /// </summary>
        public override System.Collections.Generic.List<vinventory> Filter(System.Collections.Generic.List<vinventory> invs)
        {
            throw new System.NotSupportedException("CustomizedProcFilterMode.Filter is not in this tree.");
        }
    }
}
