/*
 * Preallocates stock to a shipping order line by line and can roll that preallocation back.
 * Processor resolves one rule per detail (explicit ID, then the detail's own ID, then the
 * owner's), hands each detail to outboundfunction, and accumulates the change in preallocated
 * quantity in aiqd. CancelProcessor deletes preallocation rows and folds their quantities into
 * aiqd the same way. UpdateOrderInfo then applies aiqd to the order total, with a sign taken from
 * IsForward, and derives the order's preallocation status. SetPreAllocateRuleId and
 * SetShippingPreallocateDetail only take effect if called before the run.
 */
using SCM.Configration.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.CommonLibrary;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Function;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using System;
using System.Linq;
using System.Collections.Generic;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Data;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor
{
    public class PreAllocationProcessor : OutboundFlowAbstratorProcessor
    {
        public PreAllocationProcessor(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
            this._unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }

        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        /// <summary>
        /// Rules loaded once by BuildPreallocatedRule; each detail's rule ID is looked up in this
        /// list, so an ID absent from it fails that line.
        /// </summary>
        private List<preallocate_rule> _rules;

        //订单货主预分配策略
        private string ownerPreAllocateRuleId;

        //出库单传入的预分配明细
        private List<shipping_preallocate_detail> _preallocateDetails;

        public override int Step
        {
            get { return 11; }
        }


        private string preAllocateRuleId;

        /// <summary>
        /// 设置策略ID
        /// </summary>
        /// <param name="preAllocateRuleId"></param>
        public void SetPreAllocateRuleId(string preAllocateRuleId)
        {
            this.preAllocateRuleId = preAllocateRuleId;
        }

        /// <summary>
        /// Only orders in New status pass; when IsForward is false the preallocation status must
        /// also be New or Processing, so an order already fully preallocated is rejected.
        /// </summary>
        protected override void CheckShippingOrderStatus()
        {
            if (!Order.ORDER_STATUS_SC.Equals(OrderStatus.New))
            {
                throw new BusinessException(string.Format("{0}," + C.R("订单不是[开放]状态,不能预分配"),
                    Order.SHIPPING_ORDER_ID));
            }

            if (!IsForward)
            {
                if (Order.PREALLOCATED_STATUS_SC != ProcessStatus.New &&
                    Order.PREALLOCATED_STATUS_SC != ProcessStatus.Processing)
                {
                    throw new BusinessException(string.Format("{0}," + C.R("订单预分配状态不是[开放]或[进行中]状态,不能预分配"),
                    Order.SHIPPING_ORDER_ID));
                }
            }
        }

        /// <summary>
        /// 有备货流程不允许预分配
        /// </summary>
        private void CheckStockFlow()
        {
            if ("Y" == OrderProcess.IS_ORDER_STOCKUP)
            {
                throw new BusinessException("有备货流程不能执行预分配");
            }
        }

        /// <summary>
        /// 构建货主预分配策略
        /// </summary>
        private void BuildOwnerPreAllocateRuleId()
        {
            // The owner is looked up only while no ID is held; a missing owner data source or
            // owner leaves the field null.
            if (string.IsNullOrEmpty(ownerPreAllocateRuleId))
            {
                ownerPreAllocateRuleId = ownerData?.GetOwner(Order.OWNER_ID, false)?.PREALLOCATE_RULE_ID;
            }
        }

        /// <summary>
        /// 构建预分配策略信息
        /// 优先级:传入策略>商品策略>货主策略
        /// </summary>
        private void BuildPreallocatedRule()
        {
            List<string> preallocatedIds = new List<string>();
            // An explicit rule ID replaces all others, so only that rule is loaded; otherwise the
            // distinct rule IDs of all details plus the owner's rule are fetched in one query.
            if (string.IsNullOrEmpty(preAllocateRuleId))
            {
                preallocatedIds = relatedData.GetDetails().Select(n => n.PREALLOCATE_RULE_ID).Distinct().ToList();
                if (!string.IsNullOrEmpty(ownerPreAllocateRuleId)) preallocatedIds.Add(ownerPreAllocateRuleId);
            }
            else
            {
                preallocatedIds.Add(preAllocateRuleId);
            }

            _rules = repo.GetByQuery<preallocate_rule>(n => preallocatedIds.Contains(n.PREALLOCATE_RULE_ID), true, true);
        }

        /// <summary>
        /// Picks one line's rule by priority. Example: with no explicit ID, a detail carrying R2
        /// under owner rule R1 resolves to R2, and a detail with an empty ID falls back to R1.
        /// </summary>
        string BuildCurrentRuleId(shipping_order_detail detail)
        {
            if (!StringHelper.IsEmpty(preAllocateRuleId)) return preAllocateRuleId;

            if (!StringHelper.IsEmpty(detail.PREALLOCATE_RULE_ID)) return detail.PREALLOCATE_RULE_ID;

            return ownerPreAllocateRuleId;
        }

        protected override void Processor()
        {
            //1.检查是否有备货流程
            CheckStockFlow();

            //2.构建下配置信息
            BuildOwnerPreAllocateRuleId();
            BuildPreallocatedRule();

            string tempPreallocateRuleId = string.Empty;
            List<shipping_preallocate_detail> oldPreallocateDetails = new List<shipping_preallocate_detail>();

            // Lines run in order and the first failure aborts the loop before any commit below, so
            // this method commits nothing for a failed run.
            foreach (var detail in relatedData.GetDetails())
            {
                //3.按单据明细逐一预分配
                try
                {
                    tempPreallocateRuleId = BuildCurrentRuleId(detail);
                    var rule = _rules.FirstOrDefault(n => n.PREALLOCATE_RULE_ID == tempPreallocateRuleId);
                    if (rule == null) throw new BusinessException(C.R("PREALLOCATE_RULE_ID") + ",未设置");

                    // An empty process logic is treated as ConfigureRule; the default is written
                    // back onto the rule object, so later lines sharing that rule see it too.
                    rule.PROCESS_LOGIC_SC = string.IsNullOrEmpty(rule.PROCESS_LOGIC_SC) ? "ConfigureRule" : rule.PROCESS_LOGIC_SC;

                    //逻辑处理逻辑
                    switch (rule.PROCESS_LOGIC_SC)
                    {
                        case "ConfigureRule":

                            //根据预分配策略，逐个分配。
                            decimal qtyBefore = detail.PREALLOCATED_QTY ?? 0;
                            // Rows produced by earlier lines are passed in so this line's
                            // allocation can account for them; a non-empty returned string is an
                            // error message and becomes a BusinessException.
                            string str = outboundfunction.PreallocateByOrderDetail(detail, rule, unity, oldPreallocateDetails);
                            if (!string.IsNullOrEmpty(str)) throw new BusinessException(str);

                            oldPreallocateDetails.AddRange(outboundfunction.GetPreallocateDetail());
                            // aiqd grows by this line's change in preallocated quantity. Example:
                            // PREALLOCATED_QTY going from 2 to 5 adds 3; a null value counts as 0.
                            aiqd += (detail.PREALLOCATED_QTY ?? 0) - qtyBefore;
                            break;
                        case "CustomizedFunction":

                            break;
                        case "CustomizedDll":
                            break;
                        case "CustomizedProc":
                            break;
                        default:
                           
                            break;
                    }
                }
                catch(Exception ex)
                {
                    // Logs the order ID with the exception and rethrows, so UpdateOrderDetailInfo
                    // is skipped for the failing line.
                    LogEx.LogError(string.Format("{0},预分配失败,{1}", orderId, ex));
                    throw ex;
                }

                UpdateOrderDetailInfo(detail);
            }

            // Detail changes are committed first; the order header is then updated and committed
            // separately unless IsUsedNewUpdateOrder is set.
            if (IsAutoCommit)
            {
                _unitOfWorkWrap.Commit();
            }
            if (!IsUsedNewUpdateOrder)
            {
                UpdateOrder();
                if (IsAutoCommit)
                {
                    _unitOfWorkWrap.Commit();
                }
            }
        }

        /// <summary>
        /// 设置预分配明细
        /// </summary>
        /// <param name="preallocateDetails"></param>
        public void SetShippingPreallocateDetail(List<shipping_preallocate_detail> preallocateDetails)
        {
            _preallocateDetails = preallocateDetails;
        }

        protected override void CancelProcessor()
        {
            //获取预分配明细
            var lineIds = relatedData.GetDetails().Select(n => n.LINE_ID).ToList();

            // Without rows supplied through SetShippingPreallocateDetail, only Complete rows for
            // this order's current lines are loaded; supplied rows are used as given, whatever
            // their status.
            if (_preallocateDetails == null)
            {
                _preallocateDetails = repo.GetByQuery<shipping_preallocate_detail>(n => n.SHIPPING_ORDER_ID == orderId
                                                                                               && lineIds.Contains(n.ORDER_LINE_ID.Value)
                                                                                               && n.PREALLOCATED_STATUS_SC == PreallocateStatus.Complete, true, false);
            }

            foreach (var detail in relatedData.GetDetails())
            {
                //4.做预分配回滚
                var tempList = _preallocateDetails.Where(n => n.ORDER_LINE_ID == detail.LINE_ID).ToList();
                if (tempList != null && tempList.Any())
                {
                    foreach (var item in tempList)
                    {
                        // Only Complete rows give back quantity, reducing the line's
                        // PREALLOCATED_QTY and adding to aiqd (rows of 3 and 2 add 5), while every
                        // matched row is deleted regardless of status.
                        if (item.PREALLOCATED_STATUS_SC == PreallocateStatus.Complete)
                        {
                            detail.PREALLOCATED_QTY = CommonMethod.GetDecReduce(detail.PREALLOCATED_QTY, item.PREALLOCATED_QTY);
                            aiqd += item.PREALLOCATED_QTY.Value;
                        }
                        repo.Delete(item);
                    }
                    // Lines with no matching row keep their detail status untouched.
                    UpdateOrderDetailInfo(detail);
                }
                
            }

            if (IsAutoCommit)
            {
                _unitOfWorkWrap.Commit();
            }
            if (!IsUsedNewUpdateOrder)
            {
                UpdateOrder();
                if (IsAutoCommit)
                {
                    _unitOfWorkWrap.Commit();
                }
            }

        }

        protected override void UpdateOrderInfo()
        {
            // aiqd is subtracted when IsForward is true and added otherwise. Example: total 4 with
            // aiqd 6 and IsForward false gives 10; with IsForward true and aiqd 4 it gives 0.
            Order.TOTAL_PREALLOCATED_QTY = Order.TOTAL_PREALLOCATED_QTY + aiqd * (IsForward ? -1 : 1);
            // Equal to TOTAL_ORDER_QTY means Complete, zero means New, anything else Processing;
            // Complete is tested first, so an order quantity of 0 with a zero total ends Complete.
            if (Order.TOTAL_ORDER_QTY == Order.TOTAL_PREALLOCATED_QTY)
            {
                Order.PREALLOCATED_STATUS_SC = PreallocateStatus.Complete;//完全预分配
            }
            else
            {
                if (Order.TOTAL_PREALLOCATED_QTY == 0)
                {
                    Order.PREALLOCATED_STATUS_SC = PreallocateStatus.New;
                }
                else
                {
                    Order.PREALLOCATED_STATUS_SC = PreallocateStatus.Processing;
                }
            }
            CommonMethod.AutoFillModelData(Order, unity, true, true);
        }

        private void UpdateOrderDetailInfo(shipping_order_detail detail)
        {
            // The line status depends only on direction, not on how much was allocated: New when
            // IsForward is true, Complete otherwise.
            detail.PREALLOCATED_STATUS_SC = IsForward ? PreallocateStatus.New : PreallocateStatus.Complete;
            CommonMethod.AutoFillModelData(detail, unity, true, true);
        }

        /// <summary>
        /// 获取已被分配总量
        /// </summary>
        public decimal TotalAllocatedQty { get { return aiqd; }}

        protected override void UpdateOrderStatus()
        {
            //预分配结果与订单无关
        }

        protected override void SaveOtherInfo()
        {
            // The comma-joined line IDs go into the operation log, with a different message key
            // pair for each direction.
            var resultstr = string.Join(",", relatedData.GetDetails().Select(x => x.LINE_ID).ToArray());
            if (IsForward)
            {
                outcommonmethod.ShippingOrderOperationNew(orderId, string.Empty, "OutboundInfoService_000102",
                    resultstr + "{1},{2}", "VAS_001310,OutboundInfoService_000103", unity, unitofWork, operationType: "SHIPPING_ORDER", unitOfWorkWrap: unitOfWorkWrap);
            }
            else
            {
                outcommonmethod.ShippingOrderOperationNew(orderId, string.Empty, "OutboundInfoService_000032",
                    resultstr + "{1},{2}", "VAS_001310,OutboundInfoService_000099", unity, unitofWork, operationType: "SHIPPING_ORDER", unitOfWorkWrap: unitOfWorkWrap);
            }

        }
    }
}
