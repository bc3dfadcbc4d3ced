/*
 * Receives the not-yet-received LPN detail lines of one or more receipts as palletized receipts.
 * For each comma-separated receipt id it takes a lock and checks that the receipt exists and that
 * its status allows receiving. It then picks the detail lines, rejects the receipt if any SKU is
 * inactive, and runs PalletizedReceivingLines once per SKU group. If any group succeeds, it logs
 * the operation, updates the receipt status and commits, then may create a QC or putaway in its
 * own child scope depending on process flags and owner settings. Each failing receipt adds an
 * IS_OK "N" entry and the loop moves on; the private helpers at the end perform similar checks by
 * throwing BusinessException instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.LogInfo;
using SCM.WMS7.DTO.Enum;
using SCM.Contract.Configration.IService.EntityInterface;
using SCM.Contract.Common.IService;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.PDAAttribute.DTO;
using SCM.WMS7.Model.PDA.DTO.StandardInterface;
using Quantum.FrameWorkCore.EFEx;
using Panda.DynamicWebApi.Attributes;
using FunctionStatusProxyService;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.UserSession;
using AutoMapper;
using SCM.WMS7.Service.Inbound;
using Panda.DynamicWebApi;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Model.Models.StoredProceduresOutput;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.OperationRecord;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.JsonEx;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService,IInboundInfoService
    {
        #region 托盘化收货
        /// <summary>
        /// 托盘化收货（支持移动端）
        ///  调用位置：PDA托盘化收货码放功能(已提交)
        /// </summary>
        /// <param name="id">输入ASN号process_id，多订单以逗号隔开，如：id1,id2,id3</param>
        /// <param name="lineid">输入单行ID</param>
        /// <returns></returns>        
        public List<SyncResult> PalletizedBatchReceiving(string id,string lineid, WHConfigQueryDTO wh = null)
        {
            // Collects one failure entry per rejected receipt plus every per-SKU-group result; a
            // receipt can contribute both group results and a later follow-on failure.
            List<SyncResult> results = new List<SyncResult>();
           
            // All repositories and services below come from this scope's work context, so they
            // share the unit of work that is committed at 153.
            using (Quantum.Framework.IWorkContextScope workContextScope = UnityTool.GetCreateChildContainer(ref wh))
            {
                Quantum.Framework.IWmsWorkContext unity = Quantum.Framework.IWorkContextScopeExtensions.WorkContext<Quantum.Framework.IWmsWorkContext>(workContextScope);
                var scmwmsContextUnitWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                var crud = unity.Resolve<CrudRepository<receipt>>();
                var process_crud = unity.Resolve<CrudRepository<receipt_process>>();
                var sku_crud = unity.Resolve<CrudRepository<sku>>();
                var process_list_crud = unity.Resolve<CrudRepository<receipt_process_list>>();
                var details_crud = unity.Resolve<CrudRepository<receipt_detail_lpn>>();

                var inboundmethod = unity.Resolve<InboundCommonMethod>();//公共方法
                var inboundfunction = unity.Resolve<InboundFunction>();
                // Empty entries are dropped, so "A,,B" processes only A and B.
                foreach (var itemid in id.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList())
                {
                    // The lock is keyed on "Receiving" plus the receipt id and spans the whole
                    // per-receipt block, including commit and the follow-on QC or putaway.
                    using (var lockservice = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", itemid, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
                    {
                        lockservice.SetWhId(CommonMethod.GetWhGid(unity));
                        // 60 * 60 * 1000 = 3,600,000 ms; the warehouse id and expiry are set
                        // before Lock is called.
                        lockservice.SetExpireTime(60 * 60 * 1000);//1小时
                        lockservice.Lock();
                        // Kept per receipt, separate from results, so the success check at 145
                        // only looks at this receipt's SKU groups.
                        List<SyncResult> sycresultlist = new List<SyncResult>();

                        string msg = string.Empty;
                        
                        receipt r = crud.GetByID(itemid);
                        if (r == null)
                        {
                            // A missing receipt yields a failure with no DATA_ID.
                            results.Add(new SyncResult{ IS_OK = "N", ERROR_MSG = C.R("InboundInfoService_000170")});
                            continue;
                        }
                        try
                        {
                            // CheckReceiptStatus signals rejection by throwing; its message
                            // becomes ERROR_MSG for this receipt.
                            inboundfunction.CheckReceiptStatus(unity, itemid, ReceiptStep.Receiving, false, null, null);
                        }
                        catch (Exception ex)
                        {
                            msg = ex.Message;
                            results.Add(new SyncResult { DATA_ID = r.RECEIPT_ID, IS_OK = "N", ERROR_MSG = msg });
                            continue;
                        }
                        var mapping_details = new List<receipt_detail_lpn>();
                        // An empty lineid or "0" selects every line of the receipt. Otherwise
                        // lineid is a comma-separated list of LINE_ID values, and the same list is
                        // applied to each receipt id.
                        if (string.IsNullOrEmpty(lineid) || lineid.Equals("0"))
                        {
                            // Only lines whose IS_RECEIVED equals Y are excluded, so any other
                            // value counts as unreceived.
                            mapping_details = details_crud.GetByQuery(q => q.RECEIPT_ID == itemid && q.IS_RECEIVED != RECEIPT_LPN_RECEIPT_FLAG.Y.ToString(), true, false);
                        }
                        else
                        {
                            var linelist = lineid.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                            mapping_details = details_crud.GetByQuery(q => q.RECEIPT_ID == itemid && linelist.Contains(q.LINE_ID) && q.IS_RECEIVED != RECEIPT_LPN_RECEIPT_FLAG.Y.ToString(), true, false);
                        }
                        // Logs how many detail lines were selected.
                        LogEx.LogInfo(string.Format(C.R("InboundInfoService_000171"),mapping_details.Count));

                        if (mapping_details.Count == 0)
                        {
                            results.Add(new SyncResult { DATA_ID = r.RECEIPT_ID, IS_OK = "N", ERROR_MSG = C.R("InboundInfoService_000172") });
                            continue;
                        }

                        List<string> skull = new List<string>();
                        skull = mapping_details.Select(p => p.SKU_ID).ToList();
                        // Looks up the SKUs of all selected lines; the Contains list may hold
                        // duplicates.
                        var skulist = sku_crud.GetByQuery(p => skull.Contains(p.SKU_ID), true, false);
                        List<string> sku_disable = new List<string>();
                        foreach (var skudisableitem in skulist.Where(p=>p.IS_ACTIVE == "N"))
                        {
                            sku_disable.Add(skudisableitem.SKU_ID);
                        }
                        // One inactive SKU blocks the whole receipt. DATA_ID holds the JSON of the
                        // inactive ids. For SKUs A and B the loop builds "A,B," and Substring
                        // trims it to "A,B".
                        if (sku_disable.Count > 0)
                        {
                            string skusting = "";
                            foreach (var item in sku_disable)
                            {
                                skusting += item + ",";
                            }
                            results.Add(new SyncResult { DATA_ID = sku_disable.ToJson(), IS_OK = "N", ERROR_MSG = string.Format(C.R("SkuNotEnableStateNoAllowOperator"), skusting.Substring(0, skusting.Length - 1)) });
                            continue;
                        }
                        // msg is empty here, because its only assignment is followed by continue;
                        // mapping_details is also non-empty after the check at 105.
                        if (string.IsNullOrEmpty(msg))
                        {
                            if (mapping_details != null && mapping_details.Count > 0)
                            {
                                var skuids = mapping_details.Select(s => s.SKU_ID).Distinct().ToList();
                                List<object> list = new List<object>();
                                foreach (var item in skuids)
                                {
                                    List<receipt_detail_lpn> model = mapping_details.Where(w => w.SKU_ID == item).OrderByDescending(o => o.RECEIPT_ID + o.LINE_ID).ToList();
                                    list.Add(model);
                                }
                                // Each SKU group goes to PalletizedReceivingLines together with
                                // the current login user, session id and wh; the per-group
                                // SyncResults are gathered in order.
                                List<SyncResult> taskList1 = list.ThreadExecLimit<receipt_detail_lpn>(true, 0)
                                               .GetResult<object, SyncResult>((item, index) => PalletizedReceivingLines(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh));
                                sycresultlist.AddRange(taskList1);
                            }
                            results.AddRange(sycresultlist);
                            // Receipt-level logging, status update and commit happen only if at
                            // least one group returned "Y". If every group failed, this block is
                            // skipped and only the group failures are reported.
                            if (sycresultlist.FirstOrDefault(s => s.IS_OK == "Y") != null)
                            {
                                // Takes RECEIPT_LINE_ID from all selected lines, including those
                                // in failed groups. Ids 3 and 4 become "3,4" followed by the
                                // literal "{1},{2}".
                                IEnumerable<decimal> line_ids = mapping_details.Select(x => x.RECEIPT_LINE_ID);
                                inboundmethod.ReceiptOperationNew(r.RECEIPT_ID, string.Empty, "BaseInfoService_000062", string.Join(",", line_ids.ToArray()) + "{1},{2}", "VAS_001310,InboundInfoService_000173", unity, scmwmsContextUnitWork, null);
                                inboundmethod.UpdateReceiptStatusAsync(r.RECEIPT_ID, ReceiptStep.Receiving, wh);

                                LogEx.LogInfo(C.R("InboundInfoService_000174"));

                                // Commits the receiving changes before any follow-on step runs, so
                                // a later QC or putaway failure does not undo them. It is reported
                                // as an extra "N" entry with DATA_ID set to itemid.
                                scmwmsContextUnitWork.Commit();

                                // info gathers the labels of the attempted follow-on steps and is
                                // prefixed to the error message if one of them throws.
                                string info = string.Empty;
                                try
                                {
                                    //检查过账如果操作是未质检则需要创建，如果操作是质检和上架就需要同步
                                    var process_crudModel = process_crud.GetByID(r.RECEIPT_ID);
                                    //手动
                                    if (process_crudModel.IS_RECEIPT_QC == CHECK_STATE.Y.ToString())
                                    {
                                        //未质检
                                        var warehousModel = CacheMethod.GetSetting("SYS-10004", r.OWNER_ID);
                                        // A QC is created only when the process has IS_RECEIPT_QC
                                        // = Y and the owner's SYS-10004 setting is "Y". Because of
                                        // the else-if, a receipt flagged for QC never reaches the
                                        // putaway branch, even if that QC setting is off.
                                        if (warehousModel != null && warehousModel.VALUE == "Y")
                                        {
                                            info += C.R("InboundInfoService_000175") + ",";
                                            using (var _workContextScope = UnityTool.GetCreateChildContainer(ref wh))
                                            {
                                                var _unity = Quantum.Framework.IWorkContextScopeExtensions.WorkContext<Quantum.Framework.IWmsWorkContext>(_workContextScope);
                                                var context = _unity.Resolve<UnitOfWork<scmwmsContext>>();
                                                // Runs in a fresh child scope with automatic change
                                                // detection off, and commits independently of the
                                                // receiving unit of work.
                                                context.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
                                                //创建手动质检单
                                                inboundfunction.CreateReceivingQc(r.RECEIPT_ID, _unity,REC_PROCESS_QC_STATUS.N.ToString());
                                                context.Commit();
                                            }
                                        }
                                    }
                                    else if (process_crudModel.IS_RECEIPT_PUTAWAY == CHECK_STATE.Y.ToString())
                                    {
                                        //未上架
                                        var warehousModel = CacheMethod.GetSetting("SYS-10005", r.OWNER_ID);
                                        // Putaway requires IS_RECEIPT_PUTAWAY = Y and owner
                                        // setting SYS-10005 = "Y". After the putaway scope
                                        // commits, the PT status and the receipt's Putaway step
                                        // are updated outside that scope.
                                        if (warehousModel != null && warehousModel.VALUE == "Y")
                                        {
                                            info += C.R("InboundInfoService_000176") + ",";
                                            using (var _workContextScope = UnityTool.GetCreateChildContainer(ref wh))
                                            {
                                                var _unity = Quantum.Framework.IWorkContextScopeExtensions.WorkContext<Quantum.Framework.IWmsWorkContext>(_workContextScope);
                                                var context = _unity.Resolve<UnitOfWork<scmwmsContext>>();
                                                context.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
                                                //创建上架
                                                inboundfunction.CreatePutaway(r.RECEIPT_ID,_unity,context);
                                                context.Commit();
                                            }
                                            inboundfunction.UpdateReceiptPTStatus(r.RECEIPT_ID, wh);
                                            inboundmethod.UpdateReceiptStatusAsync(r.RECEIPT_ID, ReceiptStep.Putaway, wh);
                                        }
                                    }
                                    // Logs info, which stays empty when neither follow-on branch
                                    // ran.
                                    LogEx.LogInfo(info);
                                }
                                catch (Exception ex)
                                {
                                    results.Add(new SyncResult { DATA_ID = itemid, IS_OK = "N", ERROR_MSG = info + ex.Message });
                                }
                                finally
                                {
                                    // Queues sending of the interface event log on a scoped task
                                    // whether the follow-on steps succeeded or threw. This happens
                                    // only on the path where at least one group succeeded.
                                    ScopedTask.Run(taskUnity =>
                                    {
                                        //发送接口日志消息
                                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                                    });
                                }
                            }
                        }
                    }
                }
            }
            // Returns an empty list when id holds no non-empty entries.
            return results;
        }
        /// <summary>
        /// Throwing counterpart of the checks at 78–91. A null receipt raises the same resource
        /// message as 80, and a status failure is rethrown as a BusinessException carrying only the
        /// original message.
        /// </summary>
        void CheckReceipt(receipt receiptModel, IWmsWorkContext unity, InboundFunction _inboundfunction)
        {
           
            if (receiptModel == null)
            {
                throw new BusinessException(C.R("InboundInfoService_000170"));
            }
            
            try
            {
                _inboundfunction.CheckReceiptStatus(unity, receiptModel.RECEIPT_ID, ReceiptStep.Receiving, false, null, null);
            }
            catch(Exception ex)
            {
                throw new BusinessException(ex.Message);
            }
           
        }
        void CheckPalletizedDetail(List<receipt_detail_lpn>  details)
        {
            // A null or empty list raises the same message used at 107.
            if(details == null || !details.Any())
            {
                throw new BusinessException(C.R("InboundInfoService_000172"));
            }
        }
        /// <summary>
        /// Queries only inactive SKUs among the distinct detail SKUs, letting the database do the
        /// filtering. It joins their ids with commas, so no trailing comma needs trimming.
        /// </summary>
        void CheckSku(List<receipt_detail_lpn> details, CrudRepositoryBase crud)
        {
            var skuIds = details.Select(p => p.SKU_ID).Distinct().ToList();
            var skuNotEnableIds = crud.GetQueryableByQuery<sku>(p => skuIds.Contains(p.SKU_ID) && p.IS_ACTIVE == "N", false).Select(n => n.SKU_ID)
                .Distinct().ToList();
            if (skuNotEnableIds.Any())
            {
                throw new BusinessException(string.Format(C.R("SkuNotEnableStateNoAllowOperator"), string.Join(",", skuNotEnableIds)));
            }
        }
         #endregion
    }
}
