/*
 * Runs automatic receiving for one or more receipts named in a comma-separated id string,
 * optionally limited to chosen line ids. It locks every receipt id, loads the receipts, their
 * unreceived detail lines, the lot rows and the SKUs, and stops the whole batch if any SKU is
 * inactive. For each receipt it checks the receipt status, groups its lines by effective owner and
 * SKU, and hands each group to ReceivingLines. If any group succeeds, it updates the receipt
 * status and may create putaway and receiving QC tasks in their own child containers. It then
 * writes operation logs and sends event messages, and returns one list of per-receipt and
 * per-group SyncResult entries.
 */
using SCM.WMS7.DTO;
using Autofac.Core;
using Dapper;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Configuration;
using Quantum.FrameWorkCore.Dto;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.IOCResolve;
using Quantum.FrameWorkCore.SignalR;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Utility.Export;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Avo.Cross;
using SCM.WMS7.DTO.Cross;
using SCM.WMS7.DTO.Cross.MobileCross;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.QueryModel;
using SCM.WMS7.DTO.QueryModel.PC.V4Cross;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.OptionsProcess;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Mobile.Processor.ShipmentAPI;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.V4ApiService;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using static SCM.WMS7.Service.FunctionStatusProxyService.QuantumLockManagerProxy;
using JsonConvert = Newtonsoft.Json.JsonConvert;
using Quantum.FrameWorkCore.JsonEx;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// 自动收货
        /// </summary>
        /// <param name="id"></param>
        /// <param name="unity"></param>
        /// <param name="wh"></param>
        public List<SyncResult> BatchReceiving(string id,string lineid, IWmsWorkContext unity, WHConfigQueryDTO wh = null)
        {
            // Collects every outcome for the whole batch: per-group results from ReceivingLines
            // plus per-receipt errors. It is returned even when only some receipts fail.
            var result = new List<SyncResult>();

            //id末尾是逗号时避免切分出来的最后一个为空字符串
            var idlist = id.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // The login user and session id are read once here and passed into every
            // ReceivingLines call, so each group is received under the caller's identity.
            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();

            // The using block disposes the lock manager on every exit from this method, including
            // the two early returns below.
            using (var qlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(KeyType.Receiving.ToString()))
            {
                // The warehouse id is set before any Init, so every per-receipt lock is taken in
                // the context of that warehouse; it is null when wh is null.
                qlock.SetWhId(wh?.WH_GID);
                foreach (var item in idlist)
                {
                    // Each receipt id gets its own Init, expiry and Lock call, so every id in the
                    // batch is locked before any data is read.
                    qlock.Init(item);
                    qlock.SetExpireTime(3600000);
                    qlock.Lock();
                }

                var rservice = unity.Resolve<CrudRepository<receipt>>();
                var sservice = unity.Resolve<CrudRepository<sku>>();
                var rdservice = unity.Resolve<CrudRepository<receipt_detail>>();
                var rdpservice = unity.Resolve<CrudRepository<receipt_detail_lot>>();
                var repositoryBase = unity.Resolve<CrudRepositoryBase>();
                var common = unity.Resolve<InboundCommonMethod>();
                var function = unity.Resolve<InboundFunction>();
                // The receipts found here drive the rest of the method; ids in the input with no
                // matching receipt are simply absent from this list.
                var rglist = rservice.GetByQuery(q => idlist.Contains(q.RECEIPT_ID));
                // Only when none of the ids exist is a single error returned, and that error has
                // no DATA_ID.
                if (!rglist.Any())
                {
                    return new List<SyncResult>()
                    {
                        new SyncResult() {IS_OK="N",ERROR_MSG= C.R("InboundInfoService_000224")}//订单不存在
                    };
                }

                #region 根据 id 得到 idlist
                // Narrows idlist to existing receipts, so later queries use only real ids.
                // Example: input "R1,R2," with only R1 stored gives idlist [R1].
                idlist = rglist.Select(s => s.RECEIPT_ID).ToList();
                // Process rows for all receipts are loaded in one query and filtered per receipt
                // when the status check runs below.
                var rplist = repositoryBase.GetByQuery<receipt_process_list>(q => idlist.Contains(q.RECEIPT_ID));
                #endregion         
                //行一行收货
                List<receipt_detail> rdlist = new List<receipt_detail>();
                List<receipt_detail_lot> rdplist = new List<receipt_detail_lot>();

                // An empty lineid or "0" means receive every line of the selected receipts that is
                // still below Received.
                if (string.IsNullOrEmpty(lineid) || lineid.Equals("0"))
                {
                    rdlist = rdservice.GetByQuery(q => idlist.Contains(q.RECEIPT_ID) && q.RECEIPT_STATUS_SC < ReceiptStatus.Received).ToList();
                    var linelist = rdlist.Select(s => s.LINE_ID).Distinct().ToList();
                    rdplist = rdpservice.GetByQuery(q => idlist.Contains(q.RECEIPT_ID) && linelist.Contains(q.LINE_ID));
                }
                else
                {
                    // Line ids are parsed as Int32 and cast to decimal so they compare with
                    // LINE_ID; a non-numeric entry makes Convert.ToInt32 throw. Example: "1,3"
                    // gives [1m, 3m].
                    var linelist = lineid.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => (decimal)Convert.ToInt32(s)).ToList();
                    rdlist = rdservice.GetByQuery(d => idlist.Contains(d.RECEIPT_ID) && linelist.Contains(d.LINE_ID) && d.RECEIPT_STATUS_SC < ReceiptStatus.Received).ToList();
                    // Reassigns linelist to the lines that actually matched and are unreceived, so
                    // the lot query only fetches lots for lines that will be received.
                    linelist = rdlist.Select(s => s.LINE_ID).Distinct().ToList();
                    rdplist = rdpservice.GetByQuery(d => idlist.Contains(d.RECEIPT_ID) && linelist.Contains(d.LINE_ID));
                }

                #region SKU状态判断
                var vs = new List<string>();
                // The inactive-SKU check takes its SKU and owner ids from the lot rows, not from
                // the detail rows.
                vs = rdplist.Select(p => p.SKU_ID).ToList();
                var ownerIds = rdplist.Select(p => p.OWNER_ID).Distinct().ToList();
                var skuqlist = sservice.GetByQuery(p => vs.Contains(p.SKU_ID) && ownerIds.Contains(p.OWNER_ID));
                var lstSkuId = new List<string>();
                foreach (var sku in skuqlist.Where(p => p.IS_ACTIVE == "N"))
                {//sku不启用
                    lstSkuId.Add(sku.SKU_ID);
                }
                // One inactive SKU fails the entire batch before any receipt is processed, and
                // none of the receipts are received.
                if (lstSkuId.Count > 0)
                {
                    string skus = "";
                    foreach (var sku in lstSkuId)
                    {
                        skus += sku + ",";
                    }
                    // The SKU ids are joined with commas and the trailing comma is cut off.
                    // Example: A and B give "A,B", and DATA_ID holds the ids as JSON.
                    result.Add(new SyncResult() { DATA_ID = lstSkuId.ToJson(), IS_OK = "N", ERROR_MSG = string.Format(C.R("SkuNotEnableStateNoAllowOperator"), skus.Substring(0, skus.Length - 1)) });
                    return result;
                }
                #endregion

                // The effective owner of a line is SKU_OWNER_ID when it is set, otherwise
                // OWNER_ID; the same rule groups the lines further below.
                var ownerids = rdlist.Select(s => (string.IsNullOrEmpty(s.SKU_OWNER_ID) ? s.OWNER_ID : s.SKU_OWNER_ID)).Distinct().ToList();
                var skuids = rdlist.Select(s => s.SKU_ID).Distinct().ToList();
                var skulist = repositoryBase.GetByQuery<sku>(q => ownerids.Contains(q.OWNER_ID) && skuids.Contains(q.SKU_ID)).ToList();

                var lottemplateids = skulist.Where(w => !string.IsNullOrEmpty(w.LOT_TEMPLATE_ID)).Select(s => s.LOT_TEMPLATE_ID).Distinct().ToList();
                var lottemplatedetaillist = repositoryBase.GetByQuery<lot_template_detail>(d => lottemplateids.Contains(d.LOT_TEMPLATE_ID));
                // Maps the concatenation of OWNER_ID and SKU_ID to that SKU's lot template detail
                // rows. If the same key occurs twice, the first entry is kept.
                var skulottemplateDic = new Dictionary<string, List<lot_template_detail>>();
                skulist.ForEach(w =>
                {
                    if (!string.IsNullOrEmpty(w.LOT_TEMPLATE_ID))
                    {
                        var templatedetaillist = lottemplatedetaillist.Where(d => d.LOT_TEMPLATE_ID == w.LOT_TEMPLATE_ID).ToList();
                        if (!skulottemplateDic.ContainsKey(w.OWNER_ID + w.SKU_ID))
                        {
                            skulottemplateDic.Add(w.OWNER_ID + w.SKU_ID, templatedetaillist);
                        }
                    }
                });
                foreach (var item in rglist)
                {
                    var receiptid = item.RECEIPT_ID;
                    // options is null when generateRecevingOptionsProcess is null, because of the
                    // null-conditional call; otherwise it is generated per receipt and passed to
                    // every ReceivingLines call for that receipt.
                    Common.Processor.ReceiptOptions options = generateRecevingOptionsProcess?.Generate(receiptid); ;
                    var skus = new List<SyncResult>();
                    var errors = string.Empty;
                    try
                    {
                        // A failed status check records an error for this receipt but does not
                        // stop the loop; the non-empty errors value makes the receiving block
                        // below be skipped.
                        function.CheckReceiptStatus(unity, receiptid, ReceiptStep.Receiving, false, rplist.Where(c => c.RECEIPT_ID == receiptid).ToList());


                    }
                    catch (Exception sc)
                    {
                        errors = sc.Message;
                        result.Add(new SyncResult() { DATA_ID = item.RECEIPT_ID, IS_OK = "N", ERROR_MSG = errors });
                    }
                    // Detail and lot rows loaded for the whole batch are split per receipt here.
                    var mytotallist = rdlist.Where(d => d.RECEIPT_ID == receiptid).ToList();
                    var mytotallotlist = rdplist.Where(t => t.RECEIPT_ID == receiptid).ToList();
                    // Adds an error and moves to the next receipt when no unreceived line is left.
                    // A receipt that also failed the status check then has two error entries.
                    if (mytotallist.Count == 0)
                    {
                        result.Add(new SyncResult() { DATA_ID = item.RECEIPT_ID, IS_OK = "N", ERROR_MSG = C.R("InboundInfoService_000172") });//当前单据没有可用的收货行
                        continue;
                    }
                    if (string.IsNullOrEmpty(errors))
                    {
                        if (mytotallist != null && mytotallist.Count > 0)
                        {
                            var lines = mytotallist.Select(s => new { OWNER_ID = (string.IsNullOrEmpty(s.SKU_OWNER_ID) ? s.OWNER_ID : s.SKU_OWNER_ID), s.SKU_ID }).Distinct().ToList();
                            var runningstatus = new List<RecevingDelegate>();
                            var threadparam = new List<object>();
                            foreach (var item2 in lines)
                            {
                                //按LINE_ID 顺序 倒序,会保证lot的收货数量顺序对应   
                                var rd = mytotallist.Where(d => (string.IsNullOrEmpty(d.SKU_OWNER_ID)
                                ? d.OWNER_ID == item2.OWNER_ID && d.SKU_ID == item2.SKU_ID
                                : d.SKU_OWNER_ID == item2.OWNER_ID && d.SKU_ID == item2.SKU_ID)).OrderByDescending(o => o.LINE_ID).ToList();
                                var lineids = rd.Select(s => s.LINE_ID).Distinct().ToList();

                                //因为一个rd可能对应多个lot,因此rdp是多行
                                var rdp = mytotallotlist.Where(w => lineids.Contains(w.LINE_ID)).OrderByDescending(o => o.LINE_ID).ToList();
                                var meDelegate = new RecevingDelegate(ReceivingLines);
                                // Each parameter is a two-element list, detail rows first and then
                                // lot rows. ReceivingLines receives it with the user, session,
                                // warehouse and options captured above, and every group adds its
                                // own SyncResult to skus.
                                threadparam.Add(new List<object>() { rd, rdp });
                                runningstatus.Add(meDelegate);
                            }
                            //等待线程执行完毕
                            skus = MultiTaskFactory.GetResult<Object, SyncResult>(CommonMethod.ThreadExecLimit<List<object>>(threadparam, false, 0), (c, index) => ReceivingLines(c, user, userssid, wh, options));
                        }

                        // The group results are added to the batch result before any status
                        // change, so they are reported even if the later task creation fails.
                        result.AddRange(skus);

                        //有收货成功的就 更改单据状态
                        if (skus.FirstOrDefault(s => s.IS_OK == "Y") != null)
                        {
                            #region 收货完成后，自动创建上架和收货质检待办任务
                            // Runs as soon as at least one group has IS_OK "Y", even when other
                            // groups of the same receipt failed.
                            common.UpdateReceiptStatusAsync(item.RECEIPT_ID, ReceiptStep.Receiving, wh);

                            // processName is used to prefix any exception message in the catch
                            // below, so the reported error shows which follow-up step was running.
                            string processName = string.Empty;
                            try
                            {
                                #region 根据是否上架、是否质检判断需要自动创建的任务
                                // Child containers give each task-creation step its own work
                                // context and unit of work, separate from the receiving work.
                                using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                                {
                                    var childUnity = scope.WorkContext as IWmsWorkContext;
                                    //查询预约单是否要收货、上架
                                    var receiptEntity = childUnity.Resolve<CrudRepository<Model.Models.receipt_process>>().GetByID(item.RECEIPT_ID);
                                    // The branches are checked in order. Putaway combined with
                                    // putaway QC comes first, then receiving QC alone, then
                                    // putaway alone, so a receipt matches at most one of them.
                                    if (receiptEntity.IS_RECEIPT_PUTAWAY.Equals("Y") && !string.IsNullOrEmpty(receiptEntity.IS_RECEIPT_PTQC)
                                        && receiptEntity.IS_RECEIPT_PTQC.Equals("Y"))
                                    {
                                        processName = C.R("InboundReceivingService_Check3") + ",";
                                        //收货质检                            
                                        using (var ch = UnityTool.GetCreateChildContainer(ref wh))
                                        {
                                            #region 独立的转运事物创建上架任务
                                            var putawayUnity = ch.WorkContext as IWmsWorkContext;
                                            var putawayUOW = putawayUnity.Resolve<UnitOfWork<scmwmsContext>>();
                                            putawayUOW.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
                                            // Putaway is committed before receiving QC is created,
                                            // and the event log is sent only after both commits on
                                            // the same child context.
                                            function.CreatePutaway(item.RECEIPT_ID, putawayUnity, putawayUOW);
                                            putawayUOW.Commit(true);
                                            #endregion

                                            #region 独立的转运事物创建收货质检任务
                                            function.CreateReceivingQc(item.RECEIPT_ID, putawayUnity, "Y");
                                            putawayUOW.Commit(true);
                                            #endregion

                                            #region 发MQ 收货质检任务和上架任务的创建
                                            putawayUnity.Resolve<MessageTool>().SendEventLog(putawayUnity);
                                            #endregion
                                        }

                                        // The putaway status update and the move to the Putaway
                                        // step happen after the child container is disposed, using
                                        // the outer warehouse config.
                                        function.UpdateReceiptPTStatus(item.RECEIPT_ID, wh);
                                        #region 更改预约单的状态为  上架指派中
                                        common.UpdateReceiptStatusAsync(item.RECEIPT_ID, ReceiptStep.Putaway, wh);
                                        #endregion
                                    }
                                    else if (receiptEntity.IS_RECEIPT_QC == "Y")
                                    {
                                        //获取prod_info_src=2质检设置
                                        var ownerSetting = CacheMethod.GetSetting("SYS-10004",
                                        item.OWNER_ID, unity);
                                        if (ownerSetting != null && ownerSetting.VALUE == "Y")
                                        {
                                            processName = C.R("InboundInfoService_000175") + ",";
                                            //收货质检
                                            using (var ch = UnityTool.GetCreateChildContainer(ref wh))
                                            {
                                                #region 独立的转运事物创建收货质检任务，SYNC_INPUT_RECEIPT_QC不通知MQ发送
                                                var receivingqcUnity = ch.WorkContext as IWmsWorkContext;
                                                var receivingqcUOW = receivingqcUnity.Resolve<UnitOfWork<scmwmsContext>>();
                                                receivingqcUOW.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
                                                function.CreateReceivingQc(item.RECEIPT_ID, receivingqcUnity, "N");
                                                receivingqcUOW.Commit(true);
                                                #endregion
                                            }
                                        }
                                    }
                                    else if (receiptEntity.IS_RECEIPT_PUTAWAY == "Y")
                                    {
                                        //获取prod_info_src=2上架设置
                                        var ownerSetting = CacheMethod.GetSetting("SYS-10005",
                                                item.OWNER_ID, unity);
                                        if (ownerSetting != null && ownerSetting.VALUE == "Y")
                                        {
                                            processName = C.R("InboundInfoService_000176") + ",";
                                            using (var ch = UnityTool.GetCreateChildContainer(ref wh))
                                            {
                                                #region 独立的转运事物创建上架任务
                                                var putawayUnity = ch.WorkContext as IWmsWorkContext;
                                                var putawayUOW = putawayUnity.Resolve<UnitOfWork<scmwmsContext>>();
                                                putawayUOW.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
                                                function.CreatePutaway(item.RECEIPT_ID, putawayUnity, putawayUOW);
                                                putawayUOW.Commit(true);
                                                #endregion

                                                #region 发MQ收货质检任务和上架任务的创建
                                                putawayUnity.Resolve<MessageTool>().SendEventLog(putawayUnity);
                                                #endregion
                                            }
                                            function.UpdateReceiptPTStatus(item.RECEIPT_ID, wh);
                                            #region 更改预约单的状态为  上架指派中
                                            common.UpdateReceiptStatusAsync(item.RECEIPT_ID, ReceiptStep.Putaway, wh);
                                            #endregion

                                        }
                                    }
                                }
                                #endregion
                            }
                            catch (Exception ecp)
                            {
                                // A task-creation failure does not undo the receiving or the
                                // status update above. It adds an extra "N" entry for the receipt
                                // to result but not to skus, so the checks below ignore it.
                                result.Add(new SyncResult()
                                {
                                    DATA_ID = item.RECEIPT_ID,
                                    IS_OK = "N",
                                    ERROR_MSG = processName + ecp.Message
                                });
                            }
                            #endregion
                        }

                        // When every group succeeded, the operation log is written and the TMS
                        // message is sent in a scoped background task with the receipt id passed
                        // in.
                        if (skus.All(c => c.IS_OK == ResultMessage.Y.ToString()))
                        {
                            ReceiptOperationNew(item.RECEIPT_ID, "BaseInfoService_000062", string.Empty, "InboundInfoService_000173", wh);

                            ScopedTask.Run((s, receiptId) =>
                               {
                                   s.Resolve<InboundCommonMethod>().SendJsonByTMS(receiptId, wh);
                               }, item.RECEIPT_ID);
                        }
                        // A receipt whose groups all failed gets the operation log with the
                        // BaseInfoService_000216 code. Any other mix gets the
                        // BillingService_001190 code, so a fully successful receipt is logged both
                        // here and above.
                        if (skus.All(c => c.IS_OK == ResultMessage.N.ToString()))
                        {
                            //收货数量为0，订单状态改变
                            ReceiptOperationNew(item.RECEIPT_ID, "BaseInfoService_000062", string.Empty, "InboundInfoService_000173", wh, "BaseInfoService_000216");
                        }
                        else
                        {
                            //全库明细:收货操作
                            ReceiptOperationNew(item.RECEIPT_ID, "BaseInfoService_000062", string.Empty, "InboundInfoService_000173", wh, "BillingService_001190");

                        }
                        #region 发MQ
                        // An event log is sent in its own scoped task for every receipt that
                        // passed the status check and had unreceived lines, whatever the receiving
                        // outcome.
                        ScopedTask.Run(taskUnity =>
                        {
                            taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                        });
                        #endregion
                    }
                }
            }
            // Receipts are handled one after another, so an error in one receipt does not keep the
            // remaining receipts from being processed.
            return result;
        }
    }
}
