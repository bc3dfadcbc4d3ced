/*
 * Reviews packing plans for a customs-declaration service. It loads a packing plan and its actual
 * packing details, checks them, works out review quantities, and then updates the plan and
 * work-order status. PackingPlanOneKeyReview runs the whole review under a case lock, then takes
 * per-SKU locks and runs follow-up processing inside a read-committed transaction. The steps share
 * state kept on the class, such as _packingPlan, _actualDetails, _reveiewType and _reviewQty, so
 * the review parameters and the plan must be set before the other steps run. Other helpers match
 * pick quantities to actual details that have no pick yet, splitting a detail when needed, and
 * copy plan sizes onto a shipping container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using FluentFTP;
using FunctionStatusProxyService;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Data;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.ProjectStatistic.Enum;
using SCM.WMS7.DTO.ViaWZ.Enum;
using SCM.WMS7.Model.Dtos;
using SCM.WMS7.Model.Dtos.ViaWZ;
using SCM.WMS7.Model.DynamicDataBase;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ShippingBilling;
using SCM.WMS7.Service.Common.ViaWZ;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.IService.Interface;
using SCM.WMS7.Service.IService.Load;
using SCM.WMS7.Service.IService.Loadpreparation;
using SCM.WMS7.Service.IService.Outbound;
using SCM.WMS7.Service.IService.Packing;
using SCM.WMS7.Service.IService.Picking;
using SCM.WMS7.Service.IService.Shipping;
using SCM.WMS7.Service.IService.Tally;
using SCM.WMS7.Service.IService.Utility;
using SCM.WMS7.Service.IService.ViaWZ;
using SCM.WMS7.Service.IService.Wave;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Xml.Serialization;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        /// <summary>
        /// Assigns a PICK_ID to actual details for each pick quantity and returns only the
        /// split-off records that must be inserted. Each split record is also appended to
        /// currentActualDetails, so later picks in the loop can claim it while its PICK_ID is still
        /// empty.
        /// </summary>
        private List<tally_packing_actual_detail> ProcessActualDetails(List<tally_packing_actual_detail> currentActualDetails, Dictionary<v_shipping_pick_list, decimal?> dicPickInfo)
        {
            var insertData = new List<tally_packing_actual_detail>();
            tally_packing_actual_detail newRecord = null;
            foreach (var pickInfo in dicPickInfo)
            {
                // Only details without a PICK_ID are offered. The filtered list is new, but it
                // holds the same objects, so PICK_IDs set inside GeneralActualDetail show up in
                // currentActualDetails.
                newRecord = GeneralActualDetail(pickInfo, currentActualDetails.Where(n => string.IsNullOrEmpty(n.PICK_ID)).ToList());
                if (newRecord != null)
                {
                    insertData.Add(newRecord);

                    currentActualDetails.Add(newRecord);
                }
            }
            return insertData;
        }

        /// <summary>
        /// Tries three matches in order: one detail whose PACKING_QTY equals the pick quantity,
        /// then a combination of REVIEW_QTY values from CombinationSumMinLength, then a walk
        /// through the details in order. Only the walk can return a new record; the first two just
        /// tag rows and return null. A null pick quantity counts as 0.
        /// </summary>
        private tally_packing_actual_detail GeneralActualDetail(KeyValuePair<v_shipping_pick_list, decimal?> pickInfo, List<tally_packing_actual_detail> actualDetails)
        {
            var res = (tally_packing_actual_detail)null;
            var processQty = pickInfo.Value ?? 0;

            // Example: a pick of 4 and a detail with PACKING_QTY 4 means that detail takes the
            // PICK_ID and no record is created.
            var sameQtyData = actualDetails.FirstOrDefault(n => n.PACKING_QTY == processQty);
            if (sameQtyData != null)
            {
                sameQtyData.PICK_ID = pickInfo.Key.PICK_ID;
                return res;
            }

            var combinationSum = CommonMethod.CombinationSumMinLength(actualDetails.Select(n => n.REVIEW_QTY ?? 0).ToArray(), processQty);
            if (combinationSum.Any())
            {
                foreach (var qty in combinationSum)
                {
                    // The empty-PICK_ID filter makes repeated values in the combination land on
                    // different rows that share the same REVIEW_QTY.
                    actualDetails.First(n => n.REVIEW_QTY == qty && string.IsNullOrEmpty(n.PICK_ID)).PICK_ID = pickInfo.Key.PICK_ID;
                }
                return res;
            }

            foreach (var actualDetail in actualDetails)
            {
                // A detail larger than what is left is cut down to the remaining quantity. The
                // rest, computed by GetDecReduce from its old REVIEW_QTY, moves to a cloned
                // record. Since processQty then becomes 0, the loop stops, so at most one clone is
                // made.
                if (actualDetail.PACKING_QTY > processQty)
                {
                    var newMoveQty = CommonMethod.GetDecReduce(actualDetail.REVIEW_QTY, processQty);

                    actualDetail.PACKING_QTY = processQty;
                    actualDetail.REVIEW_QTY = processQty;
                    processQty = 0;
                    res = BuildNewActualDetail(actualDetail, newMoveQty);
                }
                else
                {
                    // A detail that fits wholly goes to this pick, and its REVIEW_QTY is taken off
                    // the remaining quantity.
                    processQty = (decimal)CommonMethod.GetDecReduce(processQty, actualDetail.REVIEW_QTY);
                }
                actualDetail.PICK_ID = pickInfo.Key.PICK_ID;
                if (processQty == 0)
                    break;
            }
            return res;
        }

        /// <summary>
        /// Copies pickData into a new record through Extend, then gives it a fresh GUID and sets
        /// both quantities to newMoveQty.
        /// </summary>
        private tally_packing_actual_detail BuildNewActualDetail(tally_packing_actual_detail pickData, decimal newMoveQty)
        {
            var newActualDetail = new tally_packing_actual_detail();
            newActualDetail.Extend(pickData);
            newActualDetail.GUID = CommonMethod.GenerateGUID();
            newActualDetail.PACKING_QTY = newMoveQty;
            newActualDetail.REVIEW_QTY = newMoveQty;
            return newActualDetail;
        }

        private void UpdateShippingContainerByPlanCase(shipping_container shippingContainer)
        {
            shippingContainer.WIDTH = _packingPlan.WIDTH;
            shippingContainer.HEIGHT = _packingPlan.HEIGHT;
            shippingContainer.LENGTH = _packingPlan.LENGTH;
            // When the plan's VOLUME is null or 0, width × height × length is used instead; for
            // example, 2 × 3 × 4 gives 24.
            shippingContainer.TOTAL_VOLUME = _packingPlan.VOLUME == null || _packingPlan.VOLUME == 0 ? _packingPlan.WIDTH * _packingPlan.HEIGHT * _packingPlan.LENGTH : _packingPlan.VOLUME;
            shippingContainer.TOTAL_GROSS_WGT = _packingPlan.GROSS_WGT;
            shippingContainer.TOTAL_NET_WGT = _packingPlan.NET_WGT;
            shippingContainer.TOTAL_QTY = _packingPlan.ACTUAL_QTY;
            // Counts distinct CHILD_CASE_IDs among details of the plan's case; child cases A, A, B
            // give 2.
            shippingContainer.WHOLE_CASE_QTY = TallyPackingActualDetails.Where(n => n.CASE_ID == _packingPlan.CASE_ID).Select(n => n.CHILD_CASE_ID).Distinct().Count();
        }

        /// <summary>
        /// 装箱计划复核
        /// </summary>
        private void PackingPlanReview()
        {
            // The plan must be loaded first, because the next calls read its SHIPPING_ORDER_ID and
            // WORK_ORDER_ID. Quantities are worked out before the three status updates that follow
            // them.
            SetPackingPlan();
            CheckPackingPlan();
            CheckShippingDiseaseType(_packingPlan.SHIPPING_ORDER_ID);
            Init(_packingPlan.WORK_ORDER_ID);
            SetAllPackingActualDetail();
            SetPackingActualDetail();
            CheckPackingActualDetail();
            CheckPackingActualSerial();
            SetProcessPackingPlan();
            CalculatePackPlanReviewQty();
            UpdatePlanStatus();
            UpdateWorkOrderDetailStatus();
            UpdateWorkOrderStatus();
        }

        private void CheckPackingActualSerial()
        {
            // Applies only to serial-number review, and only when serial numbers were supplied.
            // The Select does not filter, so it compares the number of actual details with the
            // number of serials.
            if (_reveiewType != serialNo)
                return;
            if (_serialNos.Any())
            {
                if (_actualDetails.Select(a => a.SERIAL_NO).Count() != _serialNos.Count())
                {
                    throw new BusinessException(C.R("SE1612231152323056"));
                }
            }
        }

        private void CalculatePackPlanReviewQty()
        {
            // Any review type other than nine-code, empty included, marks every detail as fully
            // reviewed.
            if (string.IsNullOrEmpty(_reveiewType) || _reveiewType != nineCode)
            {
                _actualDetails.ForEach(n =>
                {
                    n.IS_REVIEW = "Y";
                    n.REVIEW_QTY = n.PACKING_QTY;

                    AutoFull(n);
                });

                return;
            }

            // For nine-code review, _reviewQty is spread over the details in order. Example: 5 to
            // spread over details with 3 and 4 still open gives the first +3 and Y, then gives the
            // second +2, which stays unreviewed because it is not full.
            _actualDetails.ForEach(n =>
            {
                if (_reviewQty != null && _reviewQty > 0)
                {
                    // The is-var pattern always matches; it only names the open quantity,
                    // PACKING_QTY minus REVIEW_QTY.
                    if (n.PACKING_QTY - n.REVIEW_QTY is var unitQty)
                    {
                        if (_reviewQty > unitQty)
                        {

                            _reviewQty = _reviewQty - unitQty;
                            n.REVIEW_QTY = unitQty + n.REVIEW_QTY;
                            n.IS_REVIEW = "Y";

                        }
                        else
                        {
                            //满足数量
                            n.REVIEW_QTY = n.REVIEW_QTY + _reviewQty;
                            _reviewQty = 0;
                            //如果实收数量=系统数量,那么一定需要把这条数据的复核状态改变.
                            n.IS_REVIEW = (n.REVIEW_QTY == n.PACKING_QTY) ? "Y" : n.IS_REVIEW;
                        }

                        AutoFull(n);
                    }
                }
            });

            // Any quantity left after every detail is full is an error. For example, 10 spread
            // over 3 and 4 open leaves 3, which throws.
            if (_reviewQty > 0)
            {
                throw new BusinessException(C.R("SE1612231145467949"));
            }
        }

        public void PackingPlanOneKeyReview(string caseId)
        {
            // The case lock stops the same case from being reviewed twice at once. An empty sn and
            // a review quantity of 0 are passed on.
            using (QuantumLockManagerProxy lockProxy = QuantumLockManagerProxy.GetQuantumLockManager("Review", caseId))
            {
                lockProxy.SetWhId(CommonMethod.GetWhGid(_unity));
                lockProxy.Lock();

                SetPackingPlanReviewParam(caseId, "", 0, null,"");
                PackingPlanReview();
                // Reloads every detail of the case, so the per-SKU locks below cover all of its
                // SKUs and not only those just reviewed.
                _actualDetails = TallyPackingActualDetails.Where(n => n.CASE_ID == _caseId).ToList();
                //添加订单分布式锁
                var orderActionLock = new List<OrderDetailAction>(_actualDetails.GroupBy(g => g.SKU_ID).Select(s => new OrderDetailAction()
                {
                    OrderId = s.Key,
                    LineId = 0
                }));
                using QuantumLockManagerProxy qLock = QuantumLockManagerProxy.GetQuantumLockManager("ReviewConfirm", orderActionLock);
                // Each SKU_ID becomes an OrderId with LineId 0 in the second lock. The lock is
                // held until the outer using block ends.
                qLock.SetWhId(CommonMethod.GetWhGid(_unity)); qLock.SetExpireTime(300000); qLock.Lock();

                using (var tran = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        // Follow-up work and both commits run in one transaction. On failure the
                        // unit of work is reset and rolled back, and only the exception message is
                        // rethrown.
                        ReviewAfterProcess(false);

                        _unitofWork.Commit(true);
                        tran.Commit();
                    }
                    catch (Exception e)
                    {
                        _unitofWork.Reset();
                        tran.Rollback();
                        throw new BusinessException(e.Message);
                    }
                }
            }

        }


        /// <summary>
        /// Returns true only when sn matches a NINE_CODE in the plan's actual details; a blank sn
        /// gives false. A serial-number match sets false, but the nine-code check comes after it,
        /// so a value matching both returns true.
        /// </summary>
        public bool CheckPackingPlanIsNineCode(string caseId,string sn)
        {
            bool result = false;
            if (string.IsNullOrWhiteSpace(sn))
            {
                return result;
            }
            SetPackingPlanReviewParam(caseId, sn, 0, null,"");

            SetPackingPlan();
            Init(_packingPlan.WORK_ORDER_ID);
            CheckPackingPlan();
            SetAllPackingActualDetail();

            
            if (_allActualDetails.Where(n => n.SERIAL_NO == _sn).Any())
            {
                result = false;
            }
            if (_allActualDetails.Where(n => n.NINE_CODE == _sn).Any())
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// 自动填充工厂仓库
        /// </summary>
        /// <param name="model"></param>
        private void AutoFull<T>(T model)
        {
            //基础数据G放在最后面，先对工序数据进行工厂，仓库，操作类型赋值

            AutoFillModelData(model);

            //判断该类是否存在WH_ID的属性
            var propertyInfo = ReflectionTool.GetPropertyInfosFromCache(typeof(T)).FirstOrDefault(n => n.Name == "WH_ID");
            // Runs after AutoFillModelData. It fills WH_ID from _whModel only when the model has
            // that property and its value is null or empty, and keeps any existing value.
            if (propertyInfo != null)
            {
                var whObject = propertyInfo.GetValue(model);

                //WH_ID不为空则不再赋值
                if (whObject != null && !string.IsNullOrEmpty(whObject.ToString()))
                {
                    return;
                }
                else
                {
                    propertyInfo.SetValue(model, _whModel.WH_ID);
                }

            }
        }


        /// <summary>
        /// 海关实名申报-校验选择数据的发票号和分配完成状态
        /// </summary>
        public string CheckLoadInvNumber(List<string> loadIds)
        {
            var loadOrders = _repo.GetByQuery<load_order>(c => loadIds.Contains(c.LOAD_ID), true, false);

            if (loadOrders.Count == 0)
            {
                throw new BusinessException(C.R("SE16882070195062856"));
            }

            // Every selected load must share one VIN_NUMBER; nulls form their own group.
            if (loadOrders.GroupBy(c => c.VIN_NUMBER).Count() > 1)
            {
                throw new BusinessException(C.R("SE16882070195072857"));
            }

            //装载计划明细
            var loadPlanDetail = _repo.GetQueryableByQuery<load_plan_detail>(c => loadIds.Contains(c.LOAD_ID), false);
           
           
            //是否存在数据
            if (!loadPlanDetail.Any())
            {
                throw new BusinessException(C.R("SE1667280753883414"));
            }
            //是否存在未完成分配的
            if (loadPlanDetail.Any(c => string.IsNullOrEmpty(c.O_UDF1)))
            {
                // Throws only when some plan details have O_UDF1 filled and others do not. All
                // empty or all filled passes, and an empty string is returned.
                if (loadPlanDetail.Any(c => !string.IsNullOrEmpty(c.O_UDF1)))
                {
                    throw new BusinessException(C.R("SE1688613663113234"));
                }
              
            }
            return string.Empty;
        }

    }
}
