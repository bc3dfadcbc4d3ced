/*
 * Handles two quality-control operations on inbound receipts. CancelDetailQc first checks the
 * receipt's latest process step and the QC header, then groups the selected qc_detail_history rows
 * by SKU_ID and runs CancelQcInfo once per group through MultiTaskFactory, and finally calls
 * InboundFunction.UpdateQcStatus for the QC. QualifiedQc moves a released quantity from a
 * defective history row to an OK row, shifts qc_detail from damaged to good, lowers the receipt
 * line's rejected quantity, logs an operation record and commits the unit of work. Both methods
 * report outcomes as SyncResult rows with IS_OK "Y" or "N" instead of letting most exceptions
 * escape.
 */
using Quantum.FrameWorkCore.Cache.Interface;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Dapper;
using Quantum.Applications.EnumExt;
using Quantum.Framework;
using Quantum.FrameWork.ExtFunctions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Constant;
using Quantum.FrameWorkCore.Context;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.FrameWorkException;
using Quantum.FrameWorkCore.MessageDispatcher;
using Quantum.FrameWorkCore.ModelDBAccess;
using Quantum.FrameWorkCore.SqlDriver;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.UserSession.Client;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Entitys;
using Quantum.FrameWorkCore.WebUI.WebModel;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.EasyQuery;
using Quantum.FrameWorkCore.Multithreading;
using Quantum.FrameWorkCore.Workflow;
using Quantum.FrameWorkCore.WorkflowDriver;
using SCM.Contract.WebWork;
using SCM.Log.DTO;
using SCM.Message.DTO;
using SCM.Message.DTO.Query;
using SCM.Message.Service.IService;
using Quantum.FrameWork.HttpRequest;
using Quantum.FrameWork.Json;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.HttpRequest;
using Quantum.Framework.WebApp;
using SCM.CommonQuery.DTO;
using SCM.CommonQuery.Service.IService;
using SCM.Configration.DTO;
using SCM.Configration.DTO.Query;
using SCM.Configration.Service.IService;
using SCM.Mobile.DTO.Other;
using SCM.Mobile.Service.IService;
using SCM.RoleManage.DTO;
using SCM.RoleManage.DTO.Query;
using SCM.RoleManage.Service.IService;
using SCM.TMS7.DTO.Query;
using SCM.TMS7.Service.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.MOB;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.WP;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Mobile.MobileToERP;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WP;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using static SCM.WMS7.Service.Common.CommonMethod;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        ///  取消明细质检
        /// </summary>
        public List<SyncResult> CancelDetailQc(string guids, string qcid, WHConfigQueryDTO wh = null)
        {
            var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            List<SyncResult> result = new List<SyncResult>();
            var container = UnityTool.GetUnityContainer(ref wh);
            var qcDetailHistorys = container.Resolve<CrudRepository<qc_detail_history>>();
            var receipts = container.Resolve<CrudRepository<receipt>>();
            var receiptprocessresps = container.Resolve<CrudRepository<receipt_process_list>>();
            var qc = container.Resolve<CrudRepository<qc>>().GetByID(qcid);
            var receiptModel = receipts.GetByID(qc.RECEIPT_ID);
            // Picks the receipt's most recent process row by EXECUTE_E_DATE, descending; it is
            // null when the receipt has no process rows, and then the guard below is skipped.
            var lastProcess = receiptprocessresps.GetQueryableByQuery(r => r.RECEIPT_ID == receiptModel.RECEIPT_ID).OrderByDescending(r => r.EXECUTE_E_DATE).FirstOrDefault();
            // Cancelling is refused once the latest step is a completed QC check with a step code
            // above 160. For example, a complete step at 170 with that description returns one "N"
            // row, and no data is touched.
            if (lastProcess != null && lastProcess.PROCESS_STATUS == ProcessStatus.Complete
                && lastProcess.EXECUTE_RPSTEP_SC > 160
                && lastProcess.EXECUTE_RPSTEP_DESCR == C.R("质检检查"))
            {
                result.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = qcid,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("InboundInfoService_000021") + ":" + C.R("CancelDetailQc_Check")
                });
                return result;
            }
            // This is the header-level refusal. A QC that is not in the PreQc flow and is already
            // Complete cannot be cancelled, while a completed PreQc record passes on.
            if (qc.QC_FLOW_SC != QcFlow.PreQc && qc.QC_STATUS_SC == QcStatus.Complete)
            {
                result.Add(new SyncResult()
                {
                    DATA_ID = qcid,
                    IS_OK = "N",
                    ERROR_MSG = C.R("CancelDetailQc_Check")
                });

                return result;
            }

            InboundFunction inboundFunction = container.Resolve<InboundFunction>();
            var unitOfWork = container.Resolve<UnitOfWork<scmwmsContext>>();
            // The GUID list is comma-separated, and empty entries are dropped. So "a,,b," gives
            // two keys, and an empty string gives none, which leaves no groups and runs only the
            // status update.
            List<string> listKey = guids.Split(new Char[] { ',' },
          StringSplitOptions.RemoveEmptyEntries).ToList<string>().Select(s => s).ToList();
            ICache cache = CacheManager.GetCache();
            string sessionID = UserContext.GetUserSessionID();
            try
            {
                var whcfg = container.Resolve<WHConfigQueryDTO>();
                var qcs = qcDetailHistorys.GetByQuery(q => listKey.Contains(q.GUID), true);
                // Despite its name, this holds the distinct SKU_ID values. Each SKU becomes one
                // work item for the parallel run below.
                var clientIDs = qcs.Select(s => s.SKU_ID).ToList().Distinct().ToList<string>();

                List<SaveQcDelegate> saveQcDelegates = new List<SaveQcDelegate>();

                var operation = new List<Object>();
                List<IAsyncResult> jobProcess = new List<IAsyncResult>();
                foreach (var item in clientIDs)
                {

                    var qcDetailHistoryListTemp = qcs.Where(w => w.SKU_ID == item).OrderByDescending(o => o.QC_ID + o.QC_LINE_ID.ToString()).ToList();
                    SaveQcDelegate saveQcDelegate = CancelQcInfo;
                    operation.Add(qcDetailHistoryListTemp);
                    saveQcDelegates.Add(saveQcDelegate);
                }

                // Each per-SKU list is run through ThreadExecLimit and MultiTaskFactory.GetResult.
                // The lambda reads the login user and session ID on the worker side and shares the
                // outer whcfg, and the results of all groups replace the empty result list.
                result = MultiTaskFactory.GetResult<Object, SyncResult>(operation.ThreadExecLimit<qc_detail_history>(true), (item, index) =>
                {
                    var userTemp = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                    return CancelQcInfo(item, userTemp, UserContext.GetUserSessionID(), whcfg);
                });

                // After the per-SKU cancellations, the QC status is recomputed. A non-empty return
                // string is treated as an error message and appended, while the earlier per-group
                // rows stay in the result.
                var receiptHistoryResult = inboundFunction.UpdateQcStatus(qcid, wh, true, true);
                if (!string.IsNullOrEmpty(receiptHistoryResult))
                {
                    result.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = qcid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + receiptHistoryResult
                    });
                }

            }
            catch (Exception ex)
            {
                // Any exception adds a single failure row to whatever result holds at that point.
                // If GetResult itself throws, result is still the empty list.
                result.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = qcid,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("InboundInfoService_000021") + ":" + ex.Message
                });
            }


            return result;
        }
        /// <summary>
        /// Releases part of a defective quantity as qualified. qty must not exceed the remaining
        /// defective quantity of the history row identified by guid.
        /// </summary>
        public SyncResult QualifiedQc(string guid, string qcid, decimal qty, string reason, WHConfigQueryDTO wh = null)
        {
            var container = UnityTool.GetUnityContainer(ref wh);
            var qcDetailHistoryRepository = container.Resolve<CrudRepository<qc_detail_history>>();
            var qcRuleDetailRepository = container.Resolve<CrudRepository<qc_rule_detail>>();
            var qcDetailRepository = container.Resolve<CrudRepository<qc_detail>>();
            var receiptdetailRepository = container.Resolve<CrudRepository<receipt_detail>>();
            var receiptprocessresps = container.Resolve<CrudRepository<receipt_process_list>>();
            var unitOfWork = container.Resolve<UnitOfWork<scmwmsContext>>();
            var qcDetailHistory = qcDetailHistoryRepository.GetByID(guid);

            // This check sits outside the try, so the caller receives the BusinessException rather
            // than a failure SyncResult. For example, QC_QTY 5 with qty 6 throws.
            if (qty > qcDetailHistory.QC_QTY)
            {
                throw new BusinessException(C.R("放行数量不能大于不良品数量"));
            }
            try
            {
                var lastProcess = receiptprocessresps.GetQueryableByQuery(r => r.RECEIPT_ID == qcDetailHistory.RECEIPT_ID).OrderByDescending(r => r.EXECUTE_E_DATE).FirstOrDefault();
                // Releasing is allowed only while the receipt's latest step is the QC check or the
                // pre-check.
                if (lastProcess.EXECUTE_RPSTEP_DESCR != C.R("质检检查") && lastProcess.EXECUTE_RPSTEP_DESCR != C.R("预检"))
                {
                    throw new BusinessException(C.R("当前状态不允许此操作"));
                }

                //扣除不良项数量
                qcDetailHistory.QC_QTY = qcDetailHistory.QC_QTY - qty;
                // The defective row is deleted once it reaches zero. QC_QTY 5 minus qty 5 deletes
                // it, while qty 3 leaves 2 and updates the row.
                if (qcDetailHistory.QC_QTY <= 0)
                {
                    qcDetailHistoryRepository.Delete(qcDetailHistory);
                }
                else
                {
                    qcDetailHistoryRepository.Update(qcDetailHistory);
                }


                //更新预检合格数量
                var oKqcRuleDetail = qcDetailHistoryRepository.GetQueryableByQuery(q => q.QC_ID == qcid
                                                   && q.QC_LINE_ID == qcDetailHistory.QC_LINE_ID
                                                   && q.IS_SKIP_QC == "N"
                                                   && q.QC_RESULT_SC == "OK").FirstOrDefault();

                // When the line has no non-skipped OK row yet, the defective row is copied through
                // a round trip to QcDetailHistoryQueryDTO, giving a new object with the same
                // fields. It then gets a fresh GUID, the released qty, an OK result and the
                // reason.
                if (oKqcRuleDetail == null)
                {
                    QcDetailHistoryQueryDTO qcDetailHistoryQueryDTO = (WmsAutoMapper.Mapper.Map<qc_detail_history, QcDetailHistoryQueryDTO>(qcDetailHistory));
                    oKqcRuleDetail = WmsAutoMapper.Mapper.Map<QcDetailHistoryQueryDTO, qc_detail_history>(qcDetailHistoryQueryDTO);
                    oKqcRuleDetail.GUID = Guid.NewGuid().ToString("N");
                    oKqcRuleDetail.RECEIPT_ID = qcDetailHistory.RECEIPT_ID;
                    oKqcRuleDetail.QC_QTY = qty;
                    oKqcRuleDetail.IS_SKIP_QC = "N";
                    oKqcRuleDetail.QC_RESULT_SC = "OK";
                    oKqcRuleDetail.REMARK = reason;
                    qcDetailHistoryRepository.Insert(oKqcRuleDetail);
                }
                else
                {
                    // An existing OK row accumulates the quantity, and its remark grows as a comma
                    // list. For example, REMARK "a" plus reason "b" gives "a,b".
                    oKqcRuleDetail.QC_QTY = oKqcRuleDetail.QC_QTY + qty;
                    oKqcRuleDetail.REMARK += (string.IsNullOrEmpty(oKqcRuleDetail.REMARK) ? reason : ("," + reason));
                    qcDetailHistoryRepository.Update(oKqcRuleDetail);
                }
                //可退货合格数量
                var qcDetail = qcDetailRepository.GetByQuery(q => q.QC_ID == qcid && q.LINE_ID == qcDetailHistory.QC_LINE_ID, true).FirstOrDefault();
                // The released amount moves from DAMAGE_QTY to GOOD_QTY, so their sum is
                // unchanged.
                qcDetail.GOOD_QTY = qcDetail.GOOD_QTY + qty;
                qcDetail.DAMAGE_QTY = qcDetail.DAMAGE_QTY - qty;
                qcDetailRepository.Update(qcDetail);
                //送检记录退货数量
                var receiptdetail = receiptdetailRepository.GetQueryableByQuery(r => r.RECEIPT_ID == oKqcRuleDetail.RECEIPT_ID && r.LINE_ID == oKqcRuleDetail.QC_LINE_ID).FirstOrDefault();
                if (receiptdetail != null)
                {
                    // The receipt line's rejected quantity is lowered only when it covers qty.
                    // With REJECTED_QTY 2 and qty 3, the line is left unchanged without any error.
                    if (receiptdetail.REJECTED_QTY >= qty)
                    {
                        receiptdetail.REJECTED_QTY = receiptdetail.REJECTED_QTY - qty;
                        receiptdetailRepository.Update(receiptdetail);
                    }
                }
                 var inboundCommonMethod = container.Resolve<InboundCommonMethod>();
                // The operation log gets the receipt, resource keys and a message with {1}/{2}
                // placeholders followed by the SKU and quantity. It is passed this unitOfWork, so
                // the log is committed together with the QC changes.
                inboundCommonMethod.ReceiptOperationNew(qcDetailHistory.RECEIPT_ID, string.Empty, "InboundInfoService_000361", "{1}" + qcDetailHistory.SKU_ID + "{2}" + qty, "BaseInfoService_000104,InboundInfoService_000362", container, unitOfWork);

                // This is the only commit in the method, so an exception in any earlier step skips
                // it.
                unitOfWork.Commit(true);
                return new SyncResult { WH_ID = wh.WH_ID, DATA_ID = qcid, DATA_LINE_ID = "", IS_OK = "Y", ERROR_MSG = "" };
            }
            catch (Exception ex)
            {
                // Failures inside the try come back as one "N" row that carries the exception
                // message.
                return new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = qcid,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("错误")  + ":" + ex.Message
                };

            }
        }
    }
}
