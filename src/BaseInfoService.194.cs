/*
 * Lets callers supply receipt options and a putaway pre-pack process to this service through two
 * setter methods, and offers a putaway confirmation entry point. The confirmation does no work of
 * its own: it forwards its arguments to PutawayConfirmNew, passing null as the lot-attribute
 * argument's companion, an empty string and a trailing null. Both injected fields start as null
 * and keep whatever the most recent setter call stored, so code that reads them depends on the
 * setters having run first.
 */
using AdaptOp.DataTransfer.IntegratorTool;
using Quantum.Contract.Common;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Tool;
using SCM.Contract.WebApi.Model;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.Service.Log;
using SCM.WMS7.Common;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Basic.CommonPacking;
using SCM.WMS7.DTO.Basic.Contractor;
using SCM.WMS7.DTO.Basic.Sku;
using SCM.WMS7.DTO.CommonEnum.Inbound;
using SCM.WMS7.DTO.Inbound.Putaway;
using SCM.WMS7.DTO.Planning;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.EntityModel;
using SCM.WMS7.EntityModel.Basic;
using SCM.WMS7.EntityModel.Planning;
using SCM.WMS7.Model.Basic;
using SCM.WMS7.Other;
using SCM.WMS7.Service.BaseClass;
using SCM.WMS7.Service.Basic;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.ServiceInterface;
using SCM.WMS7.Stowage;
using SCM.WMS7.Workflow.BS;
using SCM.WMS7.Workflow.BS.PutawayBS;
using SCM.WMS7.Service.IService;
using SCM.RoleManage.Common;
using SCM.TMS7.IService;
using System.Net.NetworkInformation;
using SCM.Contract.ConvertValue;
using SCM.WMS7.Service.Inbound.Putaway;
using SCM.WMS7.Service.Common.Sampling;
using SCM.WMS7.Common.Enums;
using SCM.WMS7.EntityModel.CommonEnum;
using SCM.Contract.ConvertValue.Interface;
using SCM.WMS7.Service.Inbound.Unloading;
using Quantum.Framework.Infrastructure.Helper;
using SCM.WMS7.Common.Extensions;
using SCM.WMS7.DTO.Basic.Sku.Mapper;
using SCM.Contract.WMS7.IService;
using Serilog;
using Quantum.Framework.Infrastructure.LogServices;
using Quantum.Applications.Log;
using SCM.ClearanceReport.Message;
using SCM.Service.WFTask;
using SCM.Contract.TMS7;
using SCM.TMS7.DTO.BaseInfo;
using SCM.WMS7.Service.Basic.Acceptance;
using SCM.Contract.Common.Enum;
using SCM.Service.Tableau;
using SCM.WMS7.Model.Allocation;
using SCM.WMS7.Service.Common.Calc;
using SCM.WMS7.EntityModel.Basic.Tableau;
using SCM.Contract.Configration.DTO;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        private QueryModel Query;
        /// <summary>
        /// Receipt settings for this service instance; only SetOptions assigns it in this code, so
        /// it holds null until that method is called.
        /// </summary>
        private ReceiptOptions receiptOptions;

        /// <summary>
        /// Setter injection rather than a constructor argument, so the options can be supplied or
        /// swapped after the service is built.
        /// </summary>
        public void SetOptions(ReceiptOptions receiptOptions)
        {
            // Overwrites any earlier value without a null check, so passing null clears the
            // options.
            this.receiptOptions = receiptOptions;
        }


        /// <summary>
        /// 上架确认
        /// </summary>
        /// <param name="receiptid"></param>
        /// <param name="caseid"></param>
        /// <param name="lpnid"></param>
        /// <param name="ownerid"></param>
        /// <param name="skuid"></param>
        /// <param name="skulot"></param>
        /// <param name="actualptloc"></param>
        /// <param name="putawayqty"></param>
        /// <param name="wh">当前操作仓库相关信息</param>
        /// <param name="externalid"></param>
        /// <returns></returns>
        public global::SCM.WMS7.DTO.Other.WebApiResult PutawayConfirm(string receiptid, string caseid, string lpnid, string ownerid, string skuid, LotAttributeDTO skulot, string actualptloc, string putawayqty, WHConfigQueryDTO wh, string externalid = "")
            => PutawayConfirmNew(receiptid, caseid, lpnid, ownerid, skuid, skulot, null, actualptloc, putawayqty, wh, externalid, "", null);

        /// <summary>
        /// Pre-pack process for putaway, assigned only through SetPutawayPrePackProcess and null
        /// until then.
        /// </summary>
        private Inbound.Putaway.PutawayPrePackProcess _putawayPrePackProcess;

        public void SetPutawayPrePackProcess(Inbound.Putaway.PutawayPrePackProcess putawayPrePackProcess)
        {
            // Plain overwrite with no null check, so the last value passed in is the one kept.
            _putawayPrePackProcess = putawayPrePackProcess;
        }
    }
}
