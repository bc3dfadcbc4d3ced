/*
 * Serves warehouse operations: grouping pick-list rows for a horizontal warehouse view, moving
 * filtered pick details to shipped, receiving several receipts by case IDs, confirming putaway by
 * LPN, and checking inventory transfer approval. Receiving by cases does its steps in order. It
 * locks every case, rejects cases already holding stock, loads the receipts through a cache and
 * requires a single owner and contract type. It then builds and executes detail history per
 * receipt and commits, with follow-up flows run asynchronously after the commit. All methods share
 * the injected _repo for queries and _unity for resolving services.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ApiExt.SCMWMSClient;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using VELTETRA.Framework.Utility;
using SCM.WMS7.Contract.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Enums;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.Common;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Contract.IService.Query;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.PropertyEngine.AllocateStrategySvr;
using SCM.WMS7.Service.PropertyEngine.LocationBestSvr;
using SCM.WMS7.Common.Modes.Base;
using SCM.WMS7.Common.Enums.Base;
using Quantum.Framework.ProxyClient;
using System.Linq.Expressions;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common.Processor.PropertyEngine;
using Quantum.FrameWorkCore.EFEx.Query;
using System.Data.Common;
using Dapper;
using SCM.WMS7.DTO.GeneratePlan;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.GeneratePlan;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.Processor.DetailProcessor.ReceivingPropertyEngine;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.KeyBuilder;
using SCM.WMS7.Service.Common.Processor;
using FunctionStatusProxyService;
using static FunctionStatusProxyService.QuantumLockManagerProxy;
using Newtonsoft.Json;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.ApplicationService.Inventory;
using SCM.WMS7.Model.Models.Inv;
using SCM.WMS7.Model.Models.Receipt;
using SCM.WMS7.Proxy.Licenses;
using SCM.WMS7.Service.Common.ASNSplit;
using Quantum.FrameWorkCore.ApiExt.Models;
using SCM.WMS7.Service.IService.BasicData_Common;
using SCM.WMS7.DTO.TMS;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class PELRIRELService : BaseService, ICYTJFService, IAppService, ICustomizedAllocateStrategy
    {
        /// <summary>
        /// 获取横版仓库拣货单（按分组字段分组）
        /// </summary>
        /// <param name="sodUdf13"></param>
        /// <param name="locCategorySc"></param>
        /// <param name="queryModel"></param>
        /// <param name="groupFields"></param>
        /// <returns></returns>
        public List<PickDetailGroupDTO> GetHorizontalWarehousePicks(List<string> sodUdf13, List<string> locCategorySc, QueryModel queryModel, List<string> groupFields)
        {
            // Only the distinct PICK_IDs of these filtered rows are used below; the full view rows
            // are reloaded for them.
            var filterPicks = GetFilterPicks(sodUdf13, locCategorySc, queryModel);
            if (filterPicks == null || !filterPicks.Any())
            {
                return new List<PickDetailGroupDTO>();
            }

            List<string> pickIds = filterPicks.Select(p => p.PICK_ID).Distinct().ToList();



            // Rows whose values in groupFields give the same generated key merge into one DTO,
            // e.g. two rows sharing LOC and SKU with ALLOCATED_QTY 3 and 5 become one entry with
            // ALLOCATED_QTY 8.
            return _repo.GetByQuery<v_shipping_pick_list>(p =>
           pickIds.Contains(p.PICK_ID)).Select(n => new { Key = CommonMethod.GenerateUniqueKey(n, groupFields.ToArray()), Obj = n })
              .GroupBy(n => n.Key).Select(n =>
              {
                  // Non-summed fields of the group come from its first row only.
                  var obj = n.First().Obj; var data = new PickDetailGroupDTO();
                  data.Extend(obj);
                  // Keeps every pick ID behind the merged row.
                  data.PICK_IDS = n.Select(p => p.Obj.PICK_ID).Distinct().ToList();
                  data.ALLOCATED_QTY = n.Sum(m => m.Obj.ALLOCATED_QTY);
                  data.PICKED_QTY = n.Sum(m => m.Obj.PICKED_QTY);
                  data.SHIPPED_QTY = n.Sum(m => m.Obj.SHIPPED_QTY);
                  data.REVIEWED_QTY = n.Sum(m => m.Obj.REVIEWED_QTY);

                  return data;
              }).OrderBy(o => o.PK_LOGICAL_LOC).ThenBy(t => t.LOC).OrderByDescending(t => t.ASSIGN_DATE).ToList();
        }


        /// <summary>
        /// 通过拣货单拣货
        /// </summary>
        /// <param name="pickIds"></param>
        public void ShippedByPick(string ownerId, string skuId, string loc, List<string> pickIds, decimal pickQty)
        {
            // Only details that still have allocated quantity and whose PICK_UDF9 is "Y" are
            // eligible.
            var pickDetails = _repo.GetByQuery<shipping_pick_detail>(p => pickIds.Contains(p.PICK_ID) && p.ALLOCATED_QTY > 0 && p.PICK_UDF9 == "Y");
            CheckListExists(pickDetails);
            // Null ALLOCATED_QTY counts as 0, and the requested quantity must match the whole
            // remaining total. For example, a request of 10 against details of 6 and 2 fails.
            CheckPickQty(pickQty, pickDetails.Sum(p => p.ALLOCATED_QTY ?? 0));

            PickToShipped(pickDetails);
        }

        private void CheckPickQty(decimal pickQty, decimal unPickedQty)
        {
            // Exact equality, so both partial and excess picks are rejected.
            if (pickQty != unPickedQty)
            {
                throw new BusinessException(C.R($"拣货数量不等于{pickQty}待拣货数量{unPickedQty},请检查!"));
            }
        }

        private void CheckOwnerUnqiue(List<receipt> receips)
        {
            // Duplicates collapse, so any number of receipts of one owner pass; an empty list also
            // passes.
            var ownerIds = receips.Select(n => n.OWNER_ID).Distinct().ToList();
            if (ownerIds.Count > 1)
            {
                throw new BusinessException(string.Format(C.R("入库单存在多个货主")));
            }
        }

        private void CheckConcractTypeUnqiue(List<receipt_udf> receipUdfs)
        {
            // Despite the variable name, this collects distinct R_UDF10 values, the contract type
            // checked here.
            var ownerIds = receipUdfs.Select(n => n.R_UDF10).Distinct().ToList();
            if (ownerIds.Count > 1)
            {
                throw new BusinessException("入库单存在多个合同类型");
            }
        }

        private List<ReceiptDetailHistoryEditDTO> GetProcessData(ReceiptRelatedData relatedData, string lpnId)
        {
            // One processor instance is reused, so Init and SetRelatedData must run for each
            // detail before GenerateRDH; results from every detail are appended into one list.
            var processor = _unity.Resolve<SCM.WMS7.Service.Common.Processor.DetailProcessor.ReceivingProcessor>();
            List<ReceiptDetailHistoryEditDTO> result = new List<ReceiptDetailHistoryEditDTO>();
            foreach (var item in relatedData.GetDetails())
            {

                processor.Init(item);
                processor.SetRelatedData(relatedData);
                result.AddRange(processor.GenerateRDH(qtyEa: null, lpnId: lpnId));
            }
            return result;
        }

        private void CheckHasRdhs(List<ReceiptDetailHistoryEditDTO> rdhs, string receiptId = null)
        {
            // With a receiptId, the "{0}[{1}]" prefix is filled with the RECEIPT_ID label and the
            // id. Without one, the message has no placeholders and the extra arguments are unused.
            if (!rdhs.Any())
            {
                string msg = "没有可收货明细数据";
                if (!string.IsNullOrEmpty(receiptId))
                {
                    msg = "{0}[{1}]" + msg;
                }
                throw new BusinessException(String.Format(C.R(msg), C.R("RECEIPT_ID"), receiptId));
            }
        }

        /// <summary>
        /// 多个箱号，指定箱号码验证
        /// </summary>
        /// <param name="caseIds"></param>
        /// <returns></returns>
        private void CheckInv(List<string> caseIds)
        {
            // The same filter runs twice: first as a cheap existence test, then to list the
            // distinct offending case IDs for the error message. An empty caseIds list matches
            // nothing.
            bool isExist = _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => caseIds.Contains(n.CASE_ID) && n.INV_QTY > 0).Any();
            if (isExist)
            {
                var cases = _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => caseIds.Contains(n.CASE_ID) && n.INV_QTY > 0).Select(n => n.CASE_ID).Distinct().ToList();
                throw new BusinessException($"箱号{string.Join(",", cases)}已收货，不可用");
            }
        }

        /// <summary>
        /// 根据箱号收货
        /// </summary>
        /// <param name="lpnId">LPNID</param>
        public void ReceivingMulitPOByCases(string lpnId, List<ReceivingProcessData> receivingProcessData)
        {
            var processor = _unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor>();
            var cache = _unity.Resolve<CacheReceiptRelatedData>();


            ReceiptOptions options = null;
            // Every case is locked against its receipt before any validation, and the using block
            // keeps the locks until the commit below has run.
            using (var functionStatusProxy = QuantumLockManagerProxy.GetQuantumLockManager("Receiving", lockCondition: QuantumLockManagerProxy.LockCondition.NoWait))
            {
                functionStatusProxy.SetWhId(_unity.GetWhGid());
                //检查箱号是否已被收货，若已收货的根据箱号不允许收货
                foreach (var item in receivingProcessData)
                {
                    // Null CaseIds are treated as no cases here; they are replaced with empty
                    // lists further down.
                    foreach (var cse in item.CaseIds ?? new List<string>())
                    {
                        functionStatusProxy.Init(item.ReceiptId, null, QuantumLockManagerProxy.LockCondition.NoWait, caseId: cse);
                        functionStatusProxy.Lock();
                    }
                }
                var allCasesIds = receivingProcessData.SelectMany(n => n.CaseIds ?? new List<string>()).ToList();
                var receiptIds = receivingProcessData.Select(n => n.ReceiptId).ToList();
                // Rejects the whole batch if any requested case already has inventory quantity
                // above zero.
                CheckInv(caseIds: allCasesIds);
                processor.InitProcess(options: options);

                List<receipt> receipts = new List<receipt>();
                List<receipt_udf> receipUdfs = new List<receipt_udf>();
                List<receipt_process> receiptProcesses = new List<receipt_process>();
                List<receipt_process_list> receiptProcessLists = new List<receipt_process_list>();
                // Only the receipt, receipt_udf and process lists are requested; the lists passed
                // in are the ones validated right after.
                cache.Fill(receiptIds, receipts, null, null, null, receipUdfs, receiptProcesses, receiptProcessLists, null, null);
                // Owner and contract type must each be uniform across all receipts in the batch
                // before any receiving starts.
                CheckOwnerUnqiue(receips: receipts);
                CheckConcractTypeUnqiue(receipUdfs: receipUdfs);

                // Called after all batch-level validation and before any receipt is processed.
                UnitOfWorkWrap.ProhibitCommit();

                // Only details in New or PartReceived status can be received by case.
                var volidStatus = new List<int> { ReceiptStatus.New, ReceiptStatus.PartReceived };

                var doNextRdhs = new List<receipt_detail_history>();
                foreach (var item in receivingProcessData)
                {
                    // The filter below calls Contains on CaseIds, which would throw on a null
                    // list, so null becomes an empty list that matches no detail.
                    if (item.CaseIds == null)
                    {
                        item.CaseIds = new List<string>();
                    }
                    // Narrows the cached details of this receipt to its requested cases in a
                    // receivable status; the same cache object is re-registered for each receipt.
                    cache.Register(item.ReceiptId, detailExp: n => item.CaseIds.Contains(n.CASE_ID) && volidStatus.Contains(n.RECEIPT_STATUS_SC));
                    var rdhs = GetProcessData(cache, lpnId);
                    // A receipt with no matching details throws and aborts the whole batch before
                    // the commit.
                    CheckHasRdhs(rdhs, item.ReceiptId);
                    processor.SetProcessData(rdhs);
                    processor.Exceute(receiptId: item.ReceiptId);
                    // Collects the rows produced for each receipt so the post-commit flow can use
                    // them.
                    doNextRdhs.AddRange(processor.Data);

                }

                // The follow-up work is passed to Commit and run in a separate task context, so it
                // does not run inside the receiving loop.
                this.Commit(() =>
                {
                    TaskContextExtensions.RunAsync(new TaskContextWithWh(_unity), (taskUnity) =>
                    {
                        // The auto-exec flow runs once per receipt, with only that receipt's
                        // history rows.
                        foreach (var item in doNextRdhs.GroupBy(n => n.RECEIPT_ID))
                        {
                            CommonMethod.ReceivingDoNextAutoExecFlowSync(taskUnity, item.Key, item.ToList(), null);//用于收货自动主单指令刷新功能
                        }

                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity, null);
                    });
                });
            }

        }

        /// <summary>
        /// 根据LPN确认上架
        /// </summary>
        public void ConfirmPutawayByLpnId(string lpnId, string suggestLoc)
        {
            // Delegates entirely to the putaway service, passing a zero quantity and nulls for the
            // remaining arguments.
            _unity.Resolve<ReceiptPutawayAppService>().ConfirmPutawayByLpn(lpnId, suggestLoc, decimal.Zero, null, null, null);

        }





        /// <summary>
        /// 库存转移单审核时校验
        /// 创建人和确认人不能是同一个
        /// </summary>
        public void InvConfirmCheck(string transferId, string transferConfirmBy)
        {
            // A transfer ID that does not exist skips the check without error.
            var transferInfo = _repo.Get<inv_transfer>(p => p.TRANSFER_ID == transferId);
            if (transferInfo == null) return;

            // Looks up the confirming user by exact UserID through the role management client.
            SearchParameters parameters = SCM.WMS7.Service.Common.CommonMethod.BuildSearchParameters(new ConditionItem[] { new ConditionItem { Field = "UserID", Method = QueryMethod.Equal, Value = transferConfirmBy } });

            var users = SCMRoleManageClinet.GetInstance().GetUsers(parameters);

            // If the confirmer cannot be found, the check is skipped rather than failing.
            if (users == null || !users.Any())
            {
                return;
            }

            // Only the first returned user is considered.
            var user = users.First();

            //系统用户不需要验证
            if (user.IsSys == "Y")
                return;

            // Non-system users may not confirm a transfer they created themselves.
            if (transferInfo.CREATED_BY == user.UserID)
            {
                throw new BusinessException(C.R($"库存转移单[{transferId}]创建人和确认人不能是同一人,请检查!"));
            }
        }

    }
}
