/*
 * Declares no members beyond its constructor, so everything this service offers comes from
 * AppServiceBase.
 */
using AutoMapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Active;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Auto.AutoMapper;
using SCM.WMS7.Service.Common.DTO;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Validator;
using SCM.WMS7.Service.Lib.Utilities;
using SCM.WMS7.Service.Var;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 收货预约明细应用服务
    /// </summary>
    public class ReceiptAppointmentDetailAppService : AppServiceBase
    {
        /// <summary>
        /// Forwards the work context and both units of work unchanged to AppServiceBase.
        /// </summary>
        public ReceiptAppointmentDetailAppService
        (
            Quantum.Framework.IWmsWorkContext unity,
            UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap
        ) : base(unity, unitOfWork, unitOfWorkWrap)
        { }
    }
}
