using Com.Framework.Quantum.Base.Exceptions;
using Panda.DynamicWebApi;
using Quantum.Common.Extensions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Contract.RoleManage.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.SortComponent.Strategy;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.SortComponent.Mode
{
    /// <summary>
    /// Sort mode that sorts through an outside API.
    /// </summary>
    public class CallApiSortMode : SortModeBase
    {
        /// <summary>
        /// Sorts the stock by calling an outside API; the API and its answer are shown nowhere in the tree.
        /// </summary>
        public override System.Collections.Generic.List<vinventory> Sort(System.Collections.Generic.List<vinventory> invs)
        {
            throw new System.NotSupportedException("CallApiSortMode.Sort is not in this tree.");
        }
    }
}
