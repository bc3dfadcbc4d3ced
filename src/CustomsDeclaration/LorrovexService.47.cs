/*
 * Handles the weighing and tally-confirmation steps for packing cases.
 * UpdateCaseContainerWithWeight loads a case together with its child cases and requires the case
 * to be in Review status. It checks the measured weight and volume against the case's active
 * carton limits. Then, in one ReadCommitted transaction, it stamps every loaded plan, moves order
 * details and the order to Weigh, and copies the figures onto the shipping container. The two
 * ScanningPkgNo methods only validate a scanned package and throw when nothing matches.
 * TallyConfirmNew locks the case, checks nine-code scans against pick quantities, then writes scan
 * records and sets the work order to Tally inside a transaction.
 */
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Linq;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.CustomsDeclaration.LORROVEX;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.SCMCrypto;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.CommonModels;
using System.Data;
using static SCM.WMS7.Service.CommonService;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.IService.Base;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Applications.Cache;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        /// <summary>
        /// 重量外箱芯片绑定
        /// </summary>
        /// <param name="caseId"></param>
        /// <param name="weighingVolume"></param>
        public void UpdateCaseContainerWithWeight(string caseId, WeighingVolumeDTO weighingVolume)
        {
            // && binds tighter than ||, so this returns child rows whose PARENT_CASE_ID is caseId,
            // plus the case's own row when it is not itself a child; passing a child case id
            // therefore matches neither branch for that row.
            var packingPlans = _repo.GetByQuery<tally_work_packing_plan>(c => c.PARENT_CASE_ID == caseId && c.IS_CHILD_CASE_ID == "Y" || c.CASE_ID == caseId && c.IS_CHILD_CASE_ID != "Y");
            if (packingPlans.IsEmpty())
            {
                throw new BusinessException(C.R(""));
            }
            // The list can hold only child rows, so the parent row looked up here may be absent
            // and is checked on the next line.
            var packingPlan = packingPlans.FirstOrDefault(c => c.CASE_ID == caseId);
            packingPlan.CheckExists(DTO.Enum.Tips.Error, C.R("箱号不存在"));

            // Only the parent row's status is checked; child rows are weighed whatever their
            // status.
            CheckPackingPlanStatusIsReview(packingPlan);
            Init(packingPlan.WORK_ORDER_ID);

            // A missing or inactive carton yields null, and VerifyDataIsConformity then skips all
            // limit checks.
            var cartonGroupData = _repo.Get<carton>(q => q.CARTON_ID == packingPlan.CASE_TYPE && q.IS_ACTIVE == "Y");
            VerifyDataIsConformity(weighingVolume, cartonGroupData);

            using (var tran = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    // The parent and all of its child cases receive the same measured weight and
                    // volume.
                    foreach (var plan in packingPlans)
                    {
                        UpdatePackingPlanAndWeight(plan, weighingVolume);
                    }

                    // These unit-of-work commits run inside the open database transaction, so
                    // nothing is durable until tran.Commit below.
                    _unitofWork.Commit(true); //事务-2 包材重量 order detail order

                    UpdateOrderDetailStatus(packingPlan.WORK_ORDER_ID, TallyWorkStatus.Weigh); //更新理货子任务下的包装任务/集货任务为重量
                    UpdateOrderStatus(TallyWorkOrder, TallyWorkStatus.Weigh, true);
                    // Only the parent case id is used, so child cases get no shipping container
                    // update.
                    UpdateShippingContainer(packingPlan.CASE_ID, weighingVolume);
                    _unitofWork.Commit(true);

                    tran.Commit(); //事务-2 包材重量 order detail order
                }
                catch (Exception ex)
                {
                    ex.Message.LogInfo();
                    try
                    {
                        // Pending tracked changes are discarded before the rollback; a failure
                        // here is logged at debug and swallowed so the original exception is
                        // rethrown with its stack intact.
                        _unitofWork.Reset();
                        tran.Rollback();
                    }
                    catch (Exception e)
                    {
                        e.Message.LogDebug();
                    }
                    throw;
                }
            }
        }

        private void CheckPackingPlanStatusIsReview(tally_work_packing_plan packingPlan)
        {
            if (packingPlan.WORK_STATUS != TallyWorkStatus.Review)
            {
                throw new BusinessException(string.Format(C.R(""), packingPlan.CASE_ID));
            }
        }

        /// <summary>
        /// 验证数据是否符合规范(托盘)
        /// </summary>
        /// <param name="weighingVolume"></param>
        /// <param name="cartonGroupData"></param>
        private void VerifyDataIsConformity(WeighingVolumeDTO weighingVolume, carton cartonGroupData)
        {
            // With no carton row there is nothing to validate against, so any weight and volume
            // pass.
            if (cartonGroupData == null)
            {
                return;
            }

            // A limit of zero or less means unlimited. With WEIGHT_LIMIT 50, a weight of 52 throws
            // and 50 passes.
            if (cartonGroupData.WEIGHT_LIMIT > 0 && weighingVolume.WEIGHT > cartonGroupData.WEIGHT_LIMIT)
            {
                throw new BusinessException(C.R(""));
            }
            // Compared in the DTO's own unit, before the scaling that UpdatePackingPlanAndWeight
            // applies.
            if (cartonGroupData.VOLUME_LIMIT > 0 && weighingVolume.VOLUME > cartonGroupData.VOLUME_LIMIT)
            {
                throw new BusinessException(C.R(""));
            }
        }

        private void UpdatePackingPlanAndWeight(tally_work_packing_plan packingPlan, WeighingVolumeDTO weighingVolume)
        {
            // The explicit assignments after Extend overwrite any same-named values it copied.
            packingPlan.Extend(weighingVolume);
            // Multiplies by 10^9, which turns cubic metres into cubic millimetres; for example,
            // 0.02 becomes 20,000,000.
            packingPlan.VOLUME = weighingVolume.VOLUME * 1000 * 1000 * 1000; // 米=>毫米
            packingPlan.WORK_STATUS = TallyWorkStatus.Weigh;
            packingPlan.GROSS_WGT = weighingVolume.WEIGHT;
            packingPlan.WEIGH_DATE = DateTime.Now;
            packingPlan.WEIGH_BY = _user.UserID;
            AutoFillModelData(packingPlan);
            _repo.Update(packingPlan);
        }

        private void UpdateShippingContainer(string caseId, WeighingVolumeDTO weighingVolume)
        {
            // A case without a shipping container is skipped silently, while the plan rows are
            // still updated.
            var shippingContainer = _repo.GetByID<shipping_container>(caseId);
            if (shippingContainer == null)
            {
                return;
            }

            shippingContainer.Extend(weighingVolume);
            shippingContainer.TOTAL_GROSS_WGT = weighingVolume.WEIGHT;
            shippingContainer.TOTAL_VOLUME = weighingVolume.VOLUME * 1000 * 1000 * 1000;// 米=>毫米
            AutoFillModelData(shippingContainer);
            _repo.Update(shippingContainer);
        }

        public void ScanningPkgNoByTally(string caseId, string nineCode, string pkgNo)
        {
            // Looked up by case id alone, regardless of work order; the first match is used.
            var plan = _repo.GetQueryableByQuery<tally_work_packing_plan>(x => x.CASE_ID == caseId, false).FirstOrDefault();
            if (plan == null)
            {
                throw new BusinessException(C.R(""));
            }
            var tallyWorkOrder = _repo.GetByID<tally_work_order>(plan.WORK_ORDER_ID);

            // Passes only if the order's shipping pick list has a row whose LOT_ATTR06 equals the
            // nine code and whose TO_CASE_ID equals the package number.
            if (!_repo.GetQueryableByQuery<v_shipping_pick_list>(n =>
                n.SHIPPING_ORDER_ID == tallyWorkOrder.SHIPPING_ORDER_ID &&
                n.LOT_ATTR06 == nineCode &&
                n.TO_CASE_ID == pkgNo, false).Any())
            {
                throw new BusinessException(C.R("Outbound_000336") ?? "");
            }
        }

        public void ScanningPkgNoByReview(string caseId, string nineCode, string pkgNo)
        {
            // Validates against what was actually packed into this case, rather than against the
            // pick list as the tally variant does.
            if (!_repo.GetQueryableByQuery<tally_packing_actual_detail>(n =>
                n.CASE_ID == caseId &&
                n.NINE_CODE == nineCode &&
                n.PKG_NO == pkgNo, false).Any())
            {
                throw new BusinessException(C.R("") ?? "");
            }
        }

        public void TallyConfirmNew(List<TallyPackingConfirmDTO> ScanningInfos, string CaseId, string OrderId)
        {
            // Quantities are validated before any database read or lock.
            CheckScanningQty(ScanningInfos);
            var plan = _repo.GetQueryableByQuery<tally_work_packing_plan>(x => x.WORK_ORDER_ID == OrderId && x.CASE_ID == CaseId, false).FirstOrDefault();
            CheckCase(CaseId, plan);
            // The named lock keyed by case id serialises concurrent confirmations of the same
            // case; the using declaration releases it when the method exits.
            using var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("TallyConfirm", plan.CASE_ID);
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                quantumLockManager.SetExpireTime(300000);
                quantumLockManager.Lock();
                var shippingOrderId = plan.SHIPPING_ORDER_ID;
                CheckShippingDiseaseType(shippingOrderId);
                // Scans are split by SN_TYPE; entries of any other type are neither validated nor
                // written.
                var ChildCaseList = ScanningInfos.Where(x => x.SN_TYPE == "CHILD_CASE").ToList();
                var numberInfos = ScanningInfos.Where(x => x.SN_TYPE == "SERIAL_NO").ToList();
                //校验序列号是否存在且唯一
                if (numberInfos.Any())
                {
                    CheckSerialNoDiff(OrderId, numberInfos.Select(x => x.SN).ToList(), true);
                }
                // Nine-code scans are appended to numberInfos so that BatchInsert writes them
                // together with serial numbers.
                if (ScanningInfos.Where(x => x.SN_TYPE == "NINE_CODE") is var numbers && numbers != null && numbers.Any())
                {
                    //纯整箱没有序列号
                    numberInfos.AddRange(numbers);
                    var skuids = numbers.Select(s => s.SKU_ID).Distinct().ToList();
                    var nineCodeNOs = numbers.Select(s => s.SN).Distinct().ToList();
                    // SKUs and nine codes are filtered independently, so a row may pair a SKU from
                    // one scan with a code from another.
                    var shippingPickLists = _repo.GetByQuery<v_shipping_pick_list>(x =>
                       x.SHIPPING_ORDER_ID == shippingOrderId
                       && skuids.Contains(x.SKU_ID)
                       && nineCodeNOs.Contains(x.LOT_ATTR06), true);

                    if (shippingPickLists == null || !shippingPickLists.Any())
                    {
                        throw new BusinessException("SN" + string.Join(",", nineCodeNOs.ToArray()) + C.R("NOT_MATCH_DATA"));
                    }
                    // The in-memory Contains is an ordinal, case-sensitive comparison, so a row
                    // the database matched with different letter case is rejected here.
                    if (shippingPickLists.Select(s => s.LOT_ATTR06).Distinct().Any(a => !nineCodeNOs.Contains(a)))
                    {
                        throw new BusinessException("SN" + string.Join(",", nineCodeNOs.ToArray()) + C.R("NOT_MATCH_UPPER_LOWER"));
                    }
                    // Earlier packing records for these codes and SKUs supply the already-packed
                    // quantities for the limit check below.
                    var actualDetail = _repo.GetByQuery<tally_packing_actual_detail>(x =>
                        x.WORK_ORDER_ID == OrderId && nineCodeNOs.Contains(x.NINE_CODE) && skuids.Contains(x.SKU_ID), true);
                    //校验扫描的历史记录中序列号是否与当前扫描的序列号一致
                    if (plan.IS_CHILD_CASE_ID == "Y")
                    {
                        // For a child-case plan, each CHILD_CASE_ID group may carry only one
                        // distinct SN: "A","A" passes, while "A","B" throws.
                        if (ScanningInfos.GroupBy(g => g.CHILD_CASE_ID)
                            .Select(s => s.Select(a => a.SN).Distinct().ToList()).Any(a => a.Count() > 1))
                        {
                            throw new BusinessException(C.R("PACK_ERROR_NOT_09_TO_ONE_SKU"));
                        }
                    }
                    // Rejects the scan if this case already has recorded nine codes that are
                    // absent from the current scan, which keeps a case bound to its existing
                    // codes.
                    if (_repo.GetByQuery<tally_packing_actual_detail>(x =>
                        x.WORK_ORDER_ID == OrderId
                        && !string.IsNullOrWhiteSpace(x.CHILD_CASE_ID)
                        && x.CHILD_CASE_ID == CaseId
                        && !string.IsNullOrWhiteSpace(x.NINE_CODE), true).Where(w => !nineCodeNOs.Contains(w.NINE_CODE)).Any())
                    {
                        throw new BusinessException(C.R("PACK_ERROR_NOT_09_TO_ONE_SKU"));
                    }
                    //校验扫描的数量是否超出出库拣配的数量
                    foreach (var item in shippingPickLists.GroupBy(g => new { g.SKU_ID, g.LOT_ATTR06, g.TO_CASE_ID }))
                    {
                        // The ceiling is everything allocated, picked or shipped for the group.
                        var allocatedQty = item.Sum(s => s.ALLOCATED_QTY + s.PICKED_QTY + s.SHIPPED_QTY);

                        var short_picked_qty = actualDetail.Where(w => w.SKU_ID == item.Key.SKU_ID
                                                              && w.NINE_CODE == item.Key.LOT_ATTR06
                                                              && w.PKG_NO == item.Key.TO_CASE_ID
                                                              ).Sum(s => s.PACKING_QTY);

                        var scanningQty = numbers.Where(w => w.SKU_ID == item.Key.SKU_ID
                                                             && w.SN == item.Key.LOT_ATTR06
                                                             && w.PKG_NO == item.Key.TO_CASE_ID).Sum(s => s.SCANNING_QTY);
                        // For example, allocated 5, picked 3 and shipped 0 give 8; with 6 already
                        // packed, a scan of 3 (total 9) throws, while a scan of 2 passes.
                        if (allocatedQty < (short_picked_qty + scanningQty))
                        {
                            throw new BusinessException(C.R(""));
                        }
                    }
                }
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        // Rows are written before CalculationState and the status updates so that
                        // those steps read the new records.
                        BatchUpdate(ChildCaseList, OrderId);
                        BatchInsert(numberInfos, OrderId);
                        //试用改造前的去计算理货状态
                        CalculationState(plan, false);
                        //更新理货子任务下的包装任务/集货任务为TALLY
                        UpdateOrderDetailTallyStatus(plan.WORK_ORDER_ID);

                        UpdateOrderTallyStatus(plan.WORK_ORDER_ID, TallyWorkStatus.Tally);
                        // The message and the success operation record are part of the transaction
                        // and are rolled back with it on failure.
                        SendMessage(plan.WORK_ORDER_ID, C.R("理货完成"), TallyWorkStatus.Tally);
                        AddTallyWorkOrderOperation(plan.WORK_ORDER_ID, "{1}{2}:" + CaseId, TallyWorkOrderOperation.Tally_Work_Order_Tallying + ",CASE_ID", "", true, "", true);
                        tran.Commit();
                    }
                    catch (Exception ex)
                    {
                        ex.LogError();
                        try
                        {
                            _unitofWork.Reset();
                            tran.Rollback();
                            // After rollback, a failure record (flag false) is written outside the
                            // rolled-back work; if that also fails, it is only logged.
                            AddTallyWorkOrderOperation(plan.WORK_ORDER_ID, "{1}{2}:" + CaseId, TallyWorkOrderOperation.Tally_Work_Order_Tallying + ",CASE_ID", "", false, "", true);
                        }
                        catch (Exception e)
                        {
                            e.Message.LogDebug();
                        }
                        throw;
                    }
                }
            }
        }
    }
}
