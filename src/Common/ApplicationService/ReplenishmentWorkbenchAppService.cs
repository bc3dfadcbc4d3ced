/*
 * Derives from AppServiceBase and adds no members of its own beyond a constructor.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Dapper;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.DTO.Workbench.Enum;
using Newtonsoft.Json;
using SCM.WMS7.DTO;
using Quantum.Framework;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class ReplenishmentWorkbenchAppService : AppServiceBase
    {
        /// <summary>
        /// The constructor only forwards its three arguments to AppServiceBase and has an empty
        /// body.
        /// </summary>
        public ReplenishmentWorkbenchAppService(
          IWmsWorkContext unity,
          UnitOfWork<scmwmsContext> unitOfWork,
          UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap
          ) : base(unity, unitOfWork, unitOfWorkWrap)
        {

        }
    }
}
