/*
 * Manages packing plans for tally work orders, where an outer case ("N") can hold child cases
 * ("Y") and loose item rows in tally_packing_actual_detail. GetTallkedInfo lists what is packed in
 * a case, tagging each row with a flag and GUID. DeleteTallkedDetailInfo takes those rows back and
 * routes them by flag to child-case or item deletion. It then recalculates case state, per-line
 * tally quantities and order status. The create and delete methods for plans and plan details each
 * take a warehouse-scoped lock before opening a ReadCommitted transaction. On failure they reset
 * the unit of work and roll back.
 */
using Microsoft.EntityFrameworkCore;
using FluentFTP;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Messaging.Events.Serviceside;
using Quantum.FrameWorkCore.WebUI;
using SCM.Common;
using SCM.Contract.ConvertValue;
using SCM.Contract.WMS7.IService.Common;
using SCM.RoleManage.Contact.IRepository;
using SCM.RoleManage.DTO;
using SCM.WMS7.Contract.IRepository.Common;
using SCM.WMS7.Contract.IRepository.CustomsDeclaration;
using SCM.WMS7.Contract.IRepository.Inventory;
using SCM.WMS7.Contract.IRepository.IMsg;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.AllocationStrategy;
using SCM.WMS7.DTO.Business.Write;
using SCM.WMS7.DTO.CustomsDeclaration.LORROVEX;
using SCM.WMS7.DTO.CustomsDeclaration.CommonLORROVEX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.GridPageInit.WmsAppClient;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.AToSConfig;
using SCM.WMS7.DTO.Query.AutoEllipsis;
using SCM.WMS7.DTO.Query.AutoField;
using SCM.WMS7.DTO.Query.AutoReport;
using SCM.WMS7.DTO.Query.Common;
using SCM.WMS7.DTO.Query.CustomerEnterprise;
using SCM.WMS7.DTO.Query.CustomsDeclaration;
using SCM.WMS7.DTO.Query.CustomsDeclaration.LORROVEX;
using SCM.WMS7.DTO.Query.Inventory;
using SCM.WMS7.DTO.Query.ManifestConfig;
using SCM.WMS7.DTO.Query.OfflineTask;
using SCM.WMS7.DTO.Query.Tally;
using SCM.WMS7.DTO.Query.WebUserGrid;
using SCM.WMS7.DTO.ReportInputParam.StockAgeAnalyze;
using SCM.WMS7.DTO.ReportInputParam.Transaction;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.IService.ITallyWorkOrderService;
using SCM.WMS7.Service.IService.Mobile;
using SCM.WMS7.Service.IService.WMS_Confg;
using SCM.WMS7.Service.Repository.Inventory;
using SCM.WMS7.Service.Services.BaseService;
using SCM.WMS7.Service.Services.Common;
using SCM.WMS7.Service.Services.Development;
using SCM.WMS7.Service.Services.RCF_Expression;
using SCM.WMS7.Service.Services.STS.NetCore.Template;
using SCM.WMS7.Service.Services.WMS_Confg;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 包装方案做业
    /// 包装方案做业
    /// 1、包装方案做业 -》 大箱
    /// 2、包装方案做业 -》 小箱
    /// </summary>
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        #region 计泡做业2021 11 11-06


        /// <summary>
        /// 获取上次集包信息
        /// </summary>
        /// <param name="CASE_ID"></param>
        /// <param name="SerialNo"> 箱号或者 SKU 码</param>
        /// <returns></returns>
        ///
        public List<Object> GetTallkedInfo(string CASE_ID, string SerialNo)
        {
            List<object> pjList = new List<object>();
            var packingPlan = _repo.GetQueryableByQuery<tally_work_packing_plan>(x => x.CASE_ID == CASE_ID, true).FirstOrDefault(); 
            // If no plan has this CASE_ID, FirstOrDefault returns null and an empty list is
            // returned.
            if (packingPlan == null)
            {
                return pjList;
            }
            // "N" marks an outer case: its packed child cases are listed first, then the items
            // packed directly into it.
            if (packingPlan.IS_CHILD_CASE_ID == "N")
            { //说明是 大箱，里面有子箱的则全部查询，无子箱直接查 detail 表
              // Only child cases already packed (IS_PACKING "Y") are listed. Each becomes a row
              // with quantity 1, flag "Y" and the child plan's GUID, so a later delete removes
              // that whole child case.
              var childCases =  _repo.GetQueryableByQuery<tally_work_packing_plan>(x => x.PARENT_CASE_ID == CASE_ID && x.IS_PACKING == "Y", true).ToList();  
              foreach (var item in childCases){
                    pjList.Add(new { SKU_ID = "", SKU_NAME = "", PACKING_QTY = 1, SERIAL_NO = "", IS_CHILD_CASE_ID = "Y", item.GUID, item.CASE_ID });
                }
                // Only rows with no CHILD_CASE_ID are read, so items inside a child case are
                // covered by that child's row above rather than listed again.
                var dtlList = _repo.GetByQuery<tally_packing_actual_detail>(x => x.CASE_ID == CASE_ID && (string.IsNullOrEmpty(x.CHILD_CASE_ID) ||x.CHILD_CASE_ID ==null), true, true).ToList();
                // The SerialNo filter narrows only the item rows; child-case rows already added
                // stay in the result.
                if (!string.IsNullOrEmpty(SerialNo))
                {
                    dtlList = dtlList.Where(x => x.SERIAL_NO == SerialNo ||x.NINE_CODE== SerialNo ).ToList();
                }
                foreach (var item in dtlList)
                {
                    // Flag "N" plus the detail row's own GUID lets DeleteTallkedSkuInfo delete
                    // exactly this row. SERIAL_NO falls back to NINE_CODE when empty, matching
                    // either field as the filter above does.
                    pjList.Add(new { item.SKU_ID, item.SKU_NAME, item.PACKING_QTY,
                        SERIAL_NO = string.IsNullOrEmpty(item.SERIAL_NO)?item.NINE_CODE: item.SERIAL_NO , IS_CHILD_CASE_ID = "N", item.GUID, item.CASE_ID });
                }
            }
            else if(packingPlan.WORK_STATUS == TallyWorkStatus.Tally)
            {
                // A child case in Tally status returns itself as a single row. A child case in any
                // other status yields an empty list.
                pjList.Add(new { SKU_ID = "", SKU_NAME = "", PACKING_QTY = 1, SERIAL_NO = "", IS_CHILD_CASE_ID = "Y", packingPlan.GUID, CASE_ID });
 
            }
            return pjList;
        }

        /// <summary>
        /// 删除集包信息
        /// </summary>
        /// <param name="CaseId"></param>
        public void DeleteTallkedDetailInfo(string CaseId,List<DeleteTallyPackingDTO> Datas)
        {
            // The deletions and every recalculation share this transaction, so a failure at any
            // step rolls back both removed rows and status changes.
            using (IDbContextTransaction transaction = (_unitofWork.DataContext as DbContext).Database.BeginTransaction(IsolationLevel.ReadCommitted))
             {
                try
                {
                    // Rows whose flag is neither "Y" nor "N" land in neither list and are ignored.
                    var ChildCases = Datas.Where(x => x.IS_CHILD_CASE_ID == "Y").ToList();
                    var skuCases = Datas.Where(x => x.IS_CHILD_CASE_ID == "N").ToList();
                    DeleteTallkedChildInfo(ChildCases,CaseId);
                    DeleteTallkedSkuInfo(skuCases,CaseId);
                    // 保存删除 计泡信息
                    _unitofWork.Commit();
                    // The plan is reread after the deletions are committed inside the transaction,
                    // so the recalculations that follow see only the remaining rows. The order of
                    // steps is case state, line tally quantities, line statuses, then order status
                    // set to Tally.
                    tally_work_packing_plan packingPlan =_repo.GetByQuery<tally_work_packing_plan>(x => x.CASE_ID == CaseId).FirstOrDefault();
                    CalculationState(packingPlan);
                    UpdatePlanDetailTallyQty(packingPlan.WORK_ORDER_ID);
                    UpdateOrderDetailTallyStatus(packingPlan.WORK_ORDER_ID);
                    UpdateOrderTallyStatus(packingPlan.WORK_ORDER_ID, TallyWorkStatus.Tally);
                    transaction.Commit();
                } catch (Exception e)
                {
                    // Errors raised while resetting or rolling back are only logged at debug
                    // level; the bare throw rethrows the original exception with its stack.
                    LogEx.LogInfo(e.Message);
                    try
                    {
                        _unitofWork.Reset();
                        transaction.Rollback();
                    } catch (Exception up)
                    {
                        LogEx.LogDebug(up.Message);
                    }
                    throw;
                }
            }
        }


        /// <summary>
        /// 删除订单集包子箱集包信息
        /// </summary>
        public void DeleteTallkedChildInfo(List<DeleteTallyPackingDTO> ChildCases, string CaseId)
        {
            // 处理上次集包信息
            if (ChildCases != null && ChildCases.Any())
            {
                // These GUIDs are packing plan GUIDs of child cases, as produced by
                // GetTallkedInfo, so detail rows are matched on PACKING_PLAN_GUID.
                var guids = ChildCases.Select(x => x.GUID).ToList();
                //先删除实际表，再重置计划表
                _repo.Delete<tally_packing_actual_detail>(x => guids.Contains(x.PACKING_PLAN_GUID));
                //最好一次性查询整单的集包计划
                var tallyPackingPlans = _repo.GetByIDs<tally_work_packing_plan>(x => x.GUID, guids, false);
                // Reset plans get WORK_STATUS New and IS_PACKING "N", so GetTallkedInfo no longer
                // lists them under the outer case and they can be packed again.
                foreach (var nPlan in tallyPackingPlans)
                {
                    //重置状态为新增
                    nPlan.WORK_STATUS = TallyWorkStatus.New;
                    nPlan.IS_PACKING = "N";
                     _repo.Update(nPlan);
                }
                _unitofWork.Commit();
            }
        }
        /// <summary>
        /// 删除订单集包单商品信息 
        /// </summary>
        public void DeleteTallkedSkuInfo(List<DeleteTallyPackingDTO> nChildCases,string CaseId)
        {
            if (nChildCases != null && nChildCases.Any())
            {
                // Unlike the child-case path, these GUIDs belong to the detail rows themselves, so
                // only the chosen item rows are removed.
                var guids = nChildCases.Select(x => x.GUID).ToList();
                _repo.Delete<tally_packing_actual_detail>(x => guids.Contains(x.GUID));

            }
            // The commit runs even when the list is null or empty.
            _unitofWork.Commit();
        }
          /// <summary>
        /// 更新商品做业信息
        /// </summary>
        /// <param name="OrderId"></param>

        private void UpdatePlanDetailTallyQty(string OrderId)
        {
            // TALLY_QTY is rebuilt from scratch for every plan line of the order, not adjusted by
            // the deleted amounts.
            var resDetailList = _repo.GetByQuery<tally_packing_plan_detail>(x => x.WORK_ORDER_ID == OrderId);
            var tallyDetailList = _repo.GetByQuery<tally_packing_actual_detail>(x => x.WORK_ORDER_ID == OrderId, true, true);
            foreach (var item in resDetailList)
            {
                // Lines with no matching packed rows are set to 0. For example, packed rows of 3
                // and 2 on the same ORDER_LINE_ID give TALLY_QTY 5.
                decimal? totalQty = 0;
                var rightRow = tallyDetailList.Where(x => x.ORDER_LINE_ID == item.ORDER_LINE_ID);
                if (rightRow != null && rightRow.Any())
                {
                    totalQty = rightRow.Sum(x => x.PACKING_QTY);
                }
                item.TALLY_QTY = totalQty;
                AutoFillModelData(item);
                _repo.Update(item);
            }
            // All line updates are saved in one commit after the loop.
            _unitofWork.Commit();
        }



        #endregion

        #region 集包计划
        /// <summary>
        /// 批量创建集包计划
        /// </summary>
        /// <param name="packingPlans">集包计划</param>
        /// <param name="tallyWorkOrderDetail">所有商品</param>
        /// <param name="isAllMak">是否计算全部商品的集包信息</param>
        /// <returns></returns>
        public string BatchCreateTallyPackingPlan(List<TallyWorkPackingPlanEditDTO> packingPlans, List<TallyPackingPlanDetailEditDTO> tallyWorkOrderDetail, bool isAllMak = true)
        {
            string returnStr = null;
            // The lock, the status check and the operation log use only the first plan's
            // WORK_ORDER_ID; an empty list gives a null id.
            string orderId = packingPlans.FirstOrDefault()?.WORK_ORDER_ID;
            // The lock is named "TallyWorkProcess" and keyed on the order id with the NoWait
            // condition, whereas the other creators here use RetyThreeTimes.
            FunctionStatusProxyService.QuantumLockManagerProxy proxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("TallyWorkProcess",
                orderId,
                null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            try
            {
                proxy.SetWhId(CommonMethod.GetWhGid(_unity));
                proxy.Lock();
                using (IDbContextTransaction transaction = (_unitofWork.DataContext as DbContext).Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        // 由于每一个文件要设置不同的 CASE_ID 所以走在 service文件吧
                        packingPlans.GroupBy(n => new { n.IS_CHILD_CASE_ID, n.PARENT_ID }).ToList().ForEach(x =>
                        {
                            SetCaseId(x.ToList(), x.Key.IS_CHILD_CASE_ID);
                        });

                        _iTallyWorkPackingPlanService.BatchCreate(packingPlans, tallyWorkOrderDetail, isAllMak);
                        _unitofWork.Commit();
                        // The async read is blocked on with .Result. The message is sent only when
                        // the order's WORK_STATUS is 20.
                        tally_work_order tallyWorkOrder = _repo.GetByIDAsync<tally_work_order>(orderId).Result;
                        if (tallyWorkOrder != null && tallyWorkOrder.WORK_STATUS == 20)
                        {
                            // 发出 做业单已经制单的消息
                            SendMessage(orderId, C.R("制单完成"), TallyWorkStatus.Order);
                        }

                        AutoFull(tallyWorkOrder);

                        AddTallyWorkOrderOperation(orderId, String.Empty, TallyWorkOrderOperation.Tally_Work_Order_Create, "", true);

                        transaction.Commit();
                        // A successful run returns null.
                        return returnStr;
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            _unitofWork.Reset();
                            transaction.Rollback();
                            // The failed operation is recorded after the rollback, using the first
                            // plan's order id.
                            AddTallyWorkOrderOperation(packingPlans.FirstOrDefault()?.WORK_ORDER_ID, String.Empty, TallyWorkOrderOperation.Tally_Work_Order_Create, "", false);
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogDebug(ex.Message);
                        }
                        // Errors are returned as the message string instead of thrown, so callers
                        // must treat any non-null result as a failure.
                        return e.Message;
                    }
                }
            }
            finally
            {
                // The finally block disposes the lock proxy on both success and failure, including
                // when Lock throws.
                proxy?.Dispose();
            }
        }

        /// <summary>
        /// 设置箱号
        /// </summary>
        /// <param name="packingPlans"></param>
        /// <param name="isChildCaseId"></param>
        private void SetCaseId(List<TallyWorkPackingPlanEditDTO> packingPlans, string isChildCaseId)
        {
            // Groups built by BatchCreateTallyPackingPlan already share one flag, so this filter
            // keeps every entry. The number of case IDs below therefore matches the filtered list.
            List<TallyWorkPackingPlanEditDTO> chileCasePlans = packingPlans.Where(x => x.IS_CHILD_CASE_ID == isChildCaseId).ToList();
            if (chileCasePlans.IsEmpty())
            {
                return;
            }

            // 根据不同的类型获取 不同的CaseID
            List<string> caseIds = isChildCaseId == "Y" ? GetSkuCaseIds(packingPlans) : GetSpuCaseIds(packingPlans);
            for (int i = 0; i < caseIds.Count; i++)
            {
                chileCasePlans[i].CASE_ID = caseIds[i];
            }
        }

        /// <summary>
        /// 获取 Spu 的CaseID
        /// </summary>
        /// <param name="packingPlans"></param>
        /// <returns></returns>
        private List<string> GetSpuCaseIds(List<TallyWorkPackingPlanEditDTO> packingPlans)
        {
            // One number is requested per plan in the group, under the
            // "TALLY_WORK_PACKING_PLAN_SPU" rule.
            return _nextNumberGenService.GenNextNumStr("TALLY_WORK_PACKING_PLAN_SPU", packingPlans.Count, _unity, _whModel);
        }

        /// <summary>
        ///获取 Sku 的CaseId 
        /// </summary>
        /// <param name="packingPlans"></param>
        /// <returns></returns>
        private List<string> GetSkuCaseIds(List<TallyWorkPackingPlanEditDTO> packingPlans)
        {
            // 取当前的次序  001，002
            return packingPlans.Select(x => (packingPlans.IndexOf(x) +1).ToString("000")).ToList();
        }

        /// <summary>
        /// 生成集包编码 (买计划)
        /// </summary>
        /// <param name="packingPlan"></param>
        /// <param name="count">批量生成集包数量</param>
        /// <returns></returns>
        public List<string> CreateTallyPackingPlan(TallyWorkPackingPlanEditDTO packingPlan, int count)
        {
            // PARENT_ID is read as the case or SKU that the new plans belong to.
            string caseOrSku = packingPlan.PARENT_ID, caseType = packingPlan.CASE_TYPE, createMode = packingPlan.CREATE_MODE, orderId = packingPlan.WORK_ORDER_ID;
            List<string> list = new List<string>();
            FunctionStatusProxyService.QuantumLockManagerProxy proxy;
            // The lock is keyed by order id and case type, so creations for different case types
            // of one order do not block each other.
            using (proxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Create", packingPlan.WORK_ORDER_ID, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, caseType))
            {
                proxy.SetWhId(CommonMethod.GetWhGid(_unity));
                proxy.Lock();

                // The type check and the starting sequence read run under the lock but before the
                // transaction.
                _iTallyWorkPackingPlanService.CheckCaseType(caseOrSku, caseType, true);
                int seq = _iTallyWorkPackingPlanService.GetMaxSeq(caseOrSku, caseType, createMode, orderId);
                _iTallyWorkPackingPlanService.SetParam(true, false);

                using (IDbContextTransaction transaction = (_unitofWork.DataContext as DbContext).Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        // Sequence numbers are consecutive from the starting value; with seq 5 and
                        // count 3 the plans get SEQ_NO 5, 6 and 7. A count of 0 creates nothing
                        // but still updates the order and logs the operation.
                        for (int i = 0; i < count; i++)
                        {
                            packingPlan.SEQ_NO = seq + i;
                            // The same DTO instance is reused for every call with only SEQ_NO
                            // changed. The returned strings are collected in creation order.
                            list.Add(_iTallyWorkPackingPlanService.Create(packingPlan));
                        }

                        OrderUpdateWorkOrder(packingPlan.WORK_ORDER_ID);
                        AddTallyWorkOrderOperation(orderId, String.Empty, TallyWorkOrderOperation.Tally_Work_Order_Create, "", true);
                        _unitofWork.Commit();
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        _unitofWork.Reset();
                        transaction.Rollback();
                        AddTallyWorkOrderOperation(orderId, String.Empty, TallyWorkOrderOperation.Tally_Work_Order_Create, "", false);
                        // Only the original message is carried into the BusinessException.
                        throw new BusinessException($"{e.Message}");
                    }
                }
            }
            return list;
        }

        #endregion

        #region 集包计划明细


        /// <summary>
        /// 查询集包计划明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<TallyPackingPlanDetailQueryDTO> SearchTallyPackingPlanDetail(SearchParameters searchParameters)
        {
            return AutoMapperTool.Map(_iTallyWorkPackingPlanDetailService.Serach(searchParameters), new List<TallyPackingPlanDetailQueryDTO>());
        }

        /// <summary>
        /// 生成集包计划(买计划)
        /// </summary>
        /// <param name="tallyWorkOrderDetail">做业明细</param>
        /// <param name="packingPlanGuid">集包计划</param>
        /// <param name="packingQty">集包数量</param>
        /// <returns></returns>
        public string CreateTallyPackingPlanDetail(TallyWorkOrderDetailEditDTO tallyWorkOrderDetail, string packingPlanGuid, decimal packingQty)
        {
            string returnStr = string.Empty;
            FunctionStatusProxyService.QuantumLockManagerProxy proxy;
            // The lock is keyed by plan GUID and SKU, so different SKUs can be added to the same
            // plan concurrently.
            using (proxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreatePlanDetail", packingPlanGuid, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, tallyWorkOrderDetail.SKU_ID))
            {
                proxy.SetWhId(CommonMethod.GetWhGid(_unity));
                proxy.Lock();
                TallyPackingPlanDetailEditDTO data = new TallyPackingPlanDetailEditDTO();
                // Extend copies the work order detail into the new DTO first, so the fields set
                // after it take precedence.
                data.Extend(tallyWorkOrderDetail);
                data.PACKING_PLAN_GUID = packingPlanGuid;
                data.PACKING_QTY = packingQty;
                // ORDER_LINE_ID is the link UpdatePlanDetailTallyQty uses to total packed
                // quantities per plan line.
                data.ORDER_LINE_ID = tallyWorkOrderDetail.LINE_ID;

                using (IDbContextTransaction transaction = (_unitofWork.DataContext as DbContext).Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        // The result of the detail service's Create is what the method returns.
                        returnStr = _iTallyWorkPackingPlanDetailService.Create(data);
                        OrderUpdateWorkOrder(data.WORK_ORDER_ID);
                        _unitofWork.Commit();
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        _unitofWork.Reset();
                        transaction.Rollback();
                        throw new BusinessException($"{e.Message}");
                    }
                }
            }
            return returnStr;
        }

        /// <summary>
        /// 删除集包计划节点
        /// </summary>
        /// <param name="packingPlanGuids"></param>
        /// <exception cref="BusinessException"></exception>
        public void DeleteTallyPackingPlan(List<string> packingPlanGuids)
        {
            // The proxy is created with an empty key, then re-initialised and locked once per GUID
            // so that every targeted plan is locked before any is read.
            using (FunctionStatusProxyService.QuantumLockManagerProxy proxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("DeletePlan", string.Empty, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {
                proxy.SetWhId(CommonMethod.GetWhGid(_unity));
                foreach (string packingPlanGuid in packingPlanGuids)
                {
                    proxy.Init(packingPlanGuid);
                    proxy.Lock();
                }
                // Direct children of the chosen nodes are matched through PARENT_ID and deleted
                // with them.
                List<tally_work_packing_plan> planDetails = _repo.GetByQuery<tally_work_packing_plan>(n => packingPlanGuids.Contains(n.GUID) || packingPlanGuids.Contains(n.PARENT_ID));
                using (IDbContextTransaction transaction = (_unitofWork.DataContext as DbContext).Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        DeletePlan(planDetails);    // 删除计划
                        // The order is taken from the first matched plan. If nothing matches,
                        // First throws, and that error surfaces as a BusinessException after
                        // rollback.
                        OrderUpdateWorkOrder(planDetails.First().WORK_ORDER_ID);
                        _unitofWork.Commit();
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        _unitofWork.Reset();
                        transaction.Rollback();
                        throw new BusinessException($"{e.Message}");
                    }
                }
            }
        }
        #endregion
    }
}
