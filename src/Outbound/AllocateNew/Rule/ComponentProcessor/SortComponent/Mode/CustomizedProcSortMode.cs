using Quantum.Common.Extensions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.SortComponent.Strategy;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.Enum;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.SortComponent.Mode
{
    /// <summary>
    /// Sort mode type with no members of its own.
    /// </summary>
    public class CustomizedProcSortMode : SortModeBase
    {
        /// <summary>
        /// Sorts the stock through a customised stored procedure; which procedure and its parameters are shown nowhere in the tree.
        /// </summary>
        public override System.Collections.Generic.List<vinventory> Sort(System.Collections.Generic.List<vinventory> invs)
        {
            throw new System.NotSupportedException("CustomizedProcSortMode.Sort is not in this tree.");
        }
    }
}
