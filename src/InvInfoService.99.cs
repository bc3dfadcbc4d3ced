/*
 * Deletes the detail lines of an inventory transfer order and allocates its outstanding lines.
 * Allocation resolves its repositories and helpers from the Unity container and checks the order
 * against the Allocated status. It then groups unallocated lines by SKU and runs
 * TransferSaveAllocate on each group through MultiTaskFactory, turning every returned line into a
 * SyncResult. Finally it logs the success and failure counts once and updates the order status,
 * reporting problems as "N" results rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Interface;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.BaseExt;
using Quantum.FrameWorkCore.BaseClass.TypeExt;

using Quantum.FrameWorkCore.BaseClass.Classes;
using System.Xml.Serialization;
using Quantum.FrameWorkCore.BaseClass.DataExtend;
using Quantum.FrameWorkCore.BaseClass.Classes.Container;
using Quantum.FrameWorkCore.EFEx;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Net;
using SCM.WMS7.Service.Stock;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using System.ServiceModel;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Mapping;
using SCM.WMS7.DTO.RoleManage;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Function;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.RoleManage.DTO;
using static System.Linq.Queryable;
using static System.Net.WebRequestMethods;

using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.OperationLog;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {

        /// <summary>
        /// 库存转移单删除库存转移单明细
        /// </summary>
        /// <param name="transferid"></param>
        public void TransferDeleteDetail(string transferid)
        {
            IWmsWorkContext wContext = UnityTool.GetUnityContainer();
            var iapiCrudRepository = wContext.Resolve<CrudRepository<inv_transfer_detail>>();
            var unitOfWork = wContext.Resolve<UnitOfWork<scmwmsContext>>();

            // Matches every detail row of the order by TRANSFER_ID, so an id with no rows deletes
            // nothing; the unit of work resolved above is committed right after.
            iapiCrudRepository.Delete(q => q.TRANSFER_ID == transferid);
            unitOfWork.Commit();
        }
        /// <summary>
        /// 库存转移单分配
        /// </summary>
        /// <param name="transferid"></param>
        /// <returns></returns>
        public List<SyncResult> TransferAllocate(string transferid)
        {
            List<SyncResult> resultStrings = new List<SyncResult>();
            IWmsWorkContext wContext = UnityTool.GetUnityContainer();
            var iapiCrudRepository = wContext.Resolve<CrudRepository<inv_transfer_detail>>();
            var invFunction = wContext.Resolve<InvFunction>();
            var invcommon = wContext.Resolve<InvCommonMethod>();
            var unitOfWork = wContext.Resolve<UnitOfWork<scmwmsContext>>();
            try
            {
                var wh = wContext.Resolve<WHConfigQueryDTO>();
                // The order is checked against the Allocated target before any line is read; any
                // exception it raises goes to the catch block, which returns one failed result
                // with no allocation done.
                invcommon.CheckInvTransferStatus(wContext, transferid, InvTransferStatus.Allocated, false,null);
                
                // Only lines still short of allocation are fetched, meaning allocated is less than
                // ordered minus confirmed. For example, with TRANSFER_QTY 10 and CONFIRM 3,
                // ALLOCATED 7 is skipped (7 < 7 is false) while ALLOCATED 5 is included.
                var details = iapiCrudRepository.GetByQuery(q => q.TRANSFER_ID == transferid && q.TRANSFER_ALLOCATED_QTY < (q.TRANSFER_QTY - q.TRANSFER_CONFIRM_QTY), true);


                var skus = details.Select(s => s.SKU_ID).Distinct().ToList();
                List<SaveDelegate> delegates = new List<SaveDelegate>();

                List<object> inBounds = new List<object>();
                List<IAsyncResult> liast = new List<IAsyncResult>();
                // Each distinct SKU yields one list holding all its eligible lines, so one
                // allocation call covers every line of that SKU.
                foreach (string item in skus)
                {
                    List<inv_transfer_detail> alllist = details.Where(w => w.SKU_ID == item).OrderByDescending(o => o.TRANSFER_ID + o.LINE_ID.ToString()).ToList();
                    var dl = new SaveDelegate(TransferSaveAllocate);
                    inBounds.Add(alllist);
                    delegates.Add(dl);
                }
                // The per-SKU lists pass through CommonMethod.ThreadExecLimit into
                // MultiTaskFactory.GetResult. Each list goes to TransferSaveAllocate with the
                // current login user, session id and warehouse config. Each returned line becomes
                // a result marked "Y" only when its ERROR_MSG is empty.
                resultStrings = MultiTaskFactory.GetResult<object, SyncResult>(CommonMethod.ThreadExecLimit<inv_transfer_detail>(inBounds, true, 0), (q, x) => TransferSaveAllocate(q, Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser(), Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID(), wh).Select(s => new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = transferid,
                    DATA_LINE_ID = s.LINE_ID.ToString(),
                    IS_OK = s.ERROR_MSG.IS_NOT_EMPTY() ? "N" : "Y",
                    ERROR_MSG = s.ERROR_MSG,
                }), null);
                // An empty result means no line was eligible or no group returned a line, so one
                // failed entry is added and the caller never gets an empty list.
                if (resultStrings.Count == 0)
                {
                    resultStrings.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = transferid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000283"),
                    });
                }

                // The counts are taken before the status-update outcome is appended, so the log
                // records allocation results only.
                var operationStatus = CommonMethod.ConvertOperationStatus(resultStrings.Where(w => w.IS_OK == "Y").Count(), resultStrings.Where(w => w.IS_OK == "N").Count());
                _operationLogProcessor.UdfLog(new UdfOperationInfo
                {
                    BussnessId = transferid,
                    OperationModule = OperationModule.TRANSFER,
                    Status = operationStatus,
                    IsCommit = true,
                    OperationLog = string.Format("#整单分配##成功#:{0}#失败#:{1}", resultStrings.Where(w => w.IS_OK == "Y").Count(), resultStrings.Where(w => w.IS_OK == "N").Count()),
                });
                
                // This runs even when every line failed. A non-empty return string is an error
                // text and is added as an extra failed result.
                var result = invFunction.UpdateInvTransferStatus(transferid, InvTransferStatus.Allocated);
                if (!String.IsNullOrEmpty(result))
                {
                    resultStrings.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = transferid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + result,
                    });
                }

            }
            catch (Exception ex)
            {
                // Any exception stops further work. Results gathered before it are kept, and this
                // entry is appended with the exception message.
                resultStrings.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = transferid,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000277")+":" + ex.Message
                });
            }
            return resultStrings;
        }
    }
}
