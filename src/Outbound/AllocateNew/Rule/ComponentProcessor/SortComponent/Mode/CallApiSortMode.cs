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
    /// Sort mode type with no members of its own.
    /// </summary>
    public class CallApiSortMode : SortModeBase
    {
    }
}
