/*
 * Undoes shipping-container work and rebuilds container contents and dimensions. CancelReview
 * checks the container's status, rejects it if any reviewed pick is found at status 150, and then
 * follows one of two paths: it removes review quantities directly, or it only clears the review
 * records when the pick step was executed. After that it resets sampling, refreshes express-sheet
 * data, sends a message and writes an operation log. CancelPickToNew returns a picking container
 * to New. The remaining helpers count cancelled cases, split a picked quantity into container
 * detail rows, and recompute volume and weight from case packs or SKU master data.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.Model.DTO.Entity;
using SCM.Contract.WMS7.Model.QueryEntity;
using SCM.Contract.WMS7.Model.QueryEntity.Outbound;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Dapper;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.QueryModels;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Process.OperationIO;
using SCM.WMS7.Service.ShippingConfirm;
using SCM.WMS7.Service.SkuManage;
using SCM.WebWork.Contract.Helper;
using SCM.WebWork.Contract.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;
using System.Web;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 出库发运大类 容器操作
    /// </summary>
    public partial class ShippingContainerService : BaseService, IShippingContainerService
    {
        /// <summary>
        /// 只做本容器有检查项，a,b容器，抛出异常
        /// </summary>
        /// <param name="details"></param>
        private void CheckClosedPickDetail(List<shipping_container_detail> details)
        {
            // Looks up the pick records behind the given detail rows. Finding even one of them at
            // ORDER_STATUS_SC 150 stops the whole operation, so nothing is changed when a single
            // row fails.
            var pickIds = details.Select(x => x.PICK_ID).ToList();
            // The trailing true is passed exactly as other status lookups in this class pass it.
            // The ID list is captured in the lambda, so the query matches on every PICK_ID of the
            // detail rows.
            var pdDetails = this._repo.GetByQuery<shipping_pick_detail>(q => pickIds.Contains(q.PICK_ID) && q.ORDER_STATUS_SC == 150, true);
            if (pdDetails != null && pdDetails.Count > 0)   //如果查询出来的数据大于零那么证明你选的这个订单已经存在复核操作了
            {
                throw new BusinessException(string.Format(C.R("Outbound_000357"), this._order.SHIPPING_CONTAINER_ID));  //里面包含已复核或未处理的明细
            }
        }

        /// <summary>
        /// 取消复核
        /// </summary>
        /// <param name="lineIds">明细</param>
        /// <param name="isDelDetail">是否删除明细如果全部取消复核，则是删除包括容器本身,默认为删除</param>
        /// <returns></returns>
        public string CancelReview(List<decimal> lineIds, bool isDelDetail = true)
        {
            const int whole = 1;
            _status = ShippingContainerStatus.Review;
            CheckExist();
            CheckOrderStatus(ShippingContainerStatus.PartReview, ShippingContainerStatus.Review);
        
            //获取容器未取消复核前的所有明细
            var orginalDetails = this.GetDetailsById(_order.SHIPPING_CONTAINER_ID).Where(n => n.REVIEW_QTY.HasValue && n.REVIEW_QTY.Value > 0).ToList();

            //检查出库订单是否被挪用
            this.CheckClosedPickDetail(orginalDetails);

            // Looks for the container's Pick or PartPick status record. Its execution fields
            // decide whether the detail rows are rolled back or only the review record is reset.
            var skipProcess = _repo.Get<shipping_container_status>(s => s.ORDER_ID == _shippingContainerId && (s.STATUS == ShippingContainerStatus.Pick || s.STATUS == ShippingContainerStatus.PartPick), false);
            // Because && binds tighter than ||, the direct path runs when no pick status record
            // exists, or when the record has no begin date, no end date and no executor.
            if (skipProcess == null || skipProcess.EXECUTE_B_DATE == null && skipProcess.EXECUTE_E_DATE == null && string.IsNullOrEmpty(skipProcess.EXECUTE_BY))   //如果复核前的有拣货则直接取消复核
            {
                List<shipping_container_detail> details = null;
                if (lineIds != null && lineIds.Count > 0) //部分取消复核
                {
                    // Keeps only the reviewed rows whose LINE_ID is in lineIds. IDs that match no
                    // reviewed row are ignored.
                    details = orginalDetails.Where(n => lineIds.Any(m => m == n.LINE_ID)).ToList();

                    //混箱改为需要全部勾选,取消复核只能针对整个混箱进行操作
                    var mixContainers = details.Where(n => n.IS_MIX_CONTAINER == "Y").GroupBy(n => n.MIX_CONTAINER_FLAG);
                    foreach (var item in mixContainers)
                    {
                        // For each mixed box that was partly selected, this takes every reviewed
                        // row carrying the same flag and removes the rows already chosen. Whatever
                        // is left gets added, so the box is always cancelled as a whole. Example:
                        // box F holds rows 1, 2 and 3, and only row 1 is selected, so rows 2 and 3
                        // are appended.
                        var exceptContainerList = orginalDetails.Where(n => n.MIX_CONTAINER_FLAG == item.Key).Except(item.ToList());//差集如果存在说明未全选需要全选
                        if (exceptContainerList.Count() > 0)
                        {
                            details.AddRange(exceptContainerList);
                        }
                    }
                }
                else
                {
                    details = orginalDetails;
                }

                // This is true when the selection, after mixed-box expansion, covers every
                // reviewed row. With a null or empty lineIds it is always true.
                var wholeCancel = details.Count == orginalDetails.Count;
                // An RF-created container that is fully cancelled, with isDelDetail set, is
                // deleted together with its scan serials. The method then returns null instead of
                // the container ID, before the sampling reset, express-sheet refresh, message and
                // log.
                if (wholeCancel && _order.CONTAINER_CREATION_MODE == ShippingContainerCreateMode.RFReview && isDelDetail)   //为RF复核生成的容器则直接删除
                {
                    this.Delete();
                    this.ShippingContainerCancelScanSerial(_order.SHIPPING_CONTAINER_ID, new List<string>());
                    return null;
                }
                else
                {
                    //取消记录流水号
                    ShippingContainerCancelScanSerial(details);
                    decimal mixedCaseQty = 0; decimal wholeCaseQty = 0;
                    // Case counts must be taken before the loop below nulls IS_MIX_CONTAINER and
                    // MIX_CONTAINER_FLAG. CalcMixedCaseQty groups by that flag, and both filters
                    // depend on the mark.
                    if (!wholeCancel)   //部分取消复核要计算出来一共取消了复核了多少
                    {
                        mixedCaseQty = CalcMixedCaseQty(details.Where(n => n.IS_MIX_CONTAINER == "Y").ToList());
                        wholeCaseQty = CalcWholeCaseQty(details.Where(n => n.IS_MIX_CONTAINER == "N").ToList());
                    }
                    foreach (var item in details)   //进行取消复核操作
                    {
                        // The rows stay in the container with a zero review quantity. Clearing the
                        // mix fields lets them be boxed again later.
                        item.REVIEW_QTY = 0;
                        item.IS_MIX_CONTAINER = null;
                        item.MIX_CONTAINER_FLAG = null;
                    }

                    // This first commit saves the detail resets before the container's case totals
                    // and status change.
                    _unitofWork.Commit();

                    if (wholeCancel)    //如果已经全部取消复核那么恢复到未操作状态
                    {
                        // A full cancel zeroes all three case counters and returns the status to
                        // New.
                        _order.WHOLE_CASE_QTY = 0;
                        _order.MIXED_CASE_QTY = 0;
                        _order.TOTAL_CASE_QTY = 0;
                        CancelOrderStatus(ShippingContainerStatus.New); //取消容器状态
                    }
                    else
                    {
                        // Example: the container holds 5 whole, 2 mixed and 7 total cases, and 2
                        // whole and 1 mixed are cancelled. That leaves 3, 1 and 4.
                        _order.WHOLE_CASE_QTY -= (int)wholeCaseQty;
                        _order.MIXED_CASE_QTY -= (int)mixedCaseQty;
                        _order.TOTAL_CASE_QTY -= (wholeCaseQty + mixedCaseQty);
                        // If the subtraction leaves the total at zero or below, it is set to the
                        // constant 1.
                        if (_order.TOTAL_CASE_QTY <= 0) _order.TOTAL_CASE_QTY = whole;   //至少保留一箱
                        UpdateOrderStatus(ShippingContainerStatus.Review, false);
                    }
                    _unitofWork.Commit();
                }
            }
            else  //如果复核前进行拣货则将复核状态取消
            {
                // Pick-first path. Every reviewed row gets a zero review quantity, but its mix
                // fields are kept. Each row update is committed on its own.
                orginalDetails.ForEach(n =>
                {
                    n.REVIEW_QTY = 0;
                    n.UPDATED_BY = User.TTID;
                    n.UPDATED_DATE = DateTime.Now;
                    _repo.Update(n);
                    _unitofWork.Commit();
                });

                // Among all status records of the container, only the Review and PartReview ones
                // lose their executor and dates. The pick record keeps its execution history.
                var skipProcesses = _repo.GetByQuery<shipping_container_status>(s => s.ORDER_ID == _shippingContainerId, true);
                foreach (var item in skipProcesses)
                {
                    if (item.STATUS == ShippingContainerStatus.PartReview || item.STATUS == ShippingContainerStatus.Review)
                    {
                        item.EXECUTE_BY = null;
                        item.EXECUTE_B_DATE = null;
                        item.EXECUTE_E_DATE = null;
                        item.UPDATED_BY = User.TTID;
                        item.UPDATED_DATE = DateTime.Now;
                        _repo.Update(item);
                        _unitofWork.Commit();
                    }
                }
                // The container status is set to 12 directly, not through CancelOrderStatus as in
                // the other path.
                Order.STATUS = 12;
                _repo.Update(Order);
                _unitofWork.Commit();
            }

            //重置抽检信息--用于发运面单打印时候判断是否抽检和生成抽检打印数据
            this.RevokeSamplingContainerInfo();

            //取消复核生成快递面单 拼接快递面单参数会根据状态判断，数据库还没更新，此时是状态还是复核中
            this._unity.Resolve<OutboundInfoService>().ShippingOrderAutoFillModelData(orginalDetails.Select(c => c.SHIPPING_ORDER_ID).Distinct().ToList());

            // Commits whatever the express-sheet refresh changed. The cancel message and the log
            // are produced only after that.
            this._unitofWork.Commit();

            this.SendCancelReviewMessage();

            // The log is written for the single container ID with a fixed resource key and table
            // name.
            this.OperationLog(new List<string>() { _order.SHIPPING_CONTAINER_ID }, "OutboundInfoService_000425", "SHIPPING_CONTAINER", true);

            return _order.SHIPPING_CONTAINER_ID;
        }

        /// <summary>
        /// 取消拣货，恢复到未开始拣货状态
        /// </summary>
        public void CancelPickToNew()
        {
            // CancelPickToNew accepts only containers in PartPick or Pick status. It sets the
            // container back to New and wipes the executor, dates and updater on the current
            // process record.
            this._status = ShippingContainerStatus.Pick;
            this.CheckExist();
            this.CheckOrderStatus(ShippingContainerStatus.PartPick, ShippingContainerStatus.Pick);

            //状态置回到原状态
            this.Order.STATUS = ShippingContainerStatus.New;
            //处理状态记录
            var status = CurrentProcess;
            status.EXECUTE_BY = null;
            status.EXECUTE_B_DATE = null;
            status.EXECUTE_E_DATE = null;
            status.UPDATED_BY = this.User.TTID;
            status.UPDATED_DATE = DateTime.Now;

            // The status record and the container are saved in one commit, so the status change
            // and the process reset persist together.
            this._repo.Update(status);
            this._repo.Update(this.Order);
            this._unitofWork.Commit();
        }

        /// <summary>
        /// 计算整箱的数量
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        private decimal CalcWholeCaseQty(List<shipping_container_detail> list)
        {
            // The constant 1 is the threshold. A case pack holding more than one unit divides the
            // reviewed quantity, otherwise each row counts as one case.
            const int whole = 1;
            decimal rs = 0;
            // Rows are grouped per owner and SKU so that each case pack is fetched once and the
            // quantities are summed before division.
            var lDetails = list.GroupBy(n => new { n.OWNER_ID, n.SKU_ID });

            SkuPackService packService = new SkuPackService(_unity);
            foreach (var item in lDetails)
            {
                packService.SetData(item.Key.OWNER_ID, item.Key.SKU_ID);
                var packModel = packService.GetPack("3");   //获取箱级单位
                if (packModel.PACK_QTY > whole)    //判断是否混箱，同件的情况
                {
                    // Example: a case pack of 12 and reviewed rows totalling 30 give floor(30/12)
                    // = 2 whole cases. The leftover 6 units are not counted.
                    rs += Math.Floor((item.Sum(n => n.REVIEW_QTY.Value)) / packModel.PACK_QTY.Value);
                }
                else
                {
                    // When the case pack holds one unit or fewer, every detail row of the group
                    // counts as one case.
                    rs += item.Count();
                }
            }
            return rs;
        }

        /// <summary>
        /// 计算混箱的数量
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        private decimal CalcMixedCaseQty(List<shipping_container_detail> list)
        {
            decimal rs = 0;
            // Each distinct MIX_CONTAINER_FLAG is one mixed case. Example: rows flagged A, A and B
            // give 2. Rows with a null flag together form one group.
            var mixedDetails = list.GroupBy(n => n.MIX_CONTAINER_FLAG);
            rs = mixedDetails.Count();
            return rs;
        }
        private List<shipping_container_detail> GenerateContainerDetails(ShippingContainerPickSkuDTO pickSku, List<shipping_pick_detail> usedPickDetails)
        {
            // Spreads pickSku.Qty over the picked lines, grouped by shipping order, creating one
            // container detail per line that is used. The running qty shrinks as it goes.
            var details = new List<shipping_container_detail>();
            var qty = pickSku.Qty;
            var usedPickDetailOfOrders = usedPickDetails.GroupBy(n => n.SHIPPING_ORDER_ID);
            var shippingOrderIds = usedPickDetailOfOrders.Select(n => n.Key).ToList();
            // Wave membership is loaded once for all involved orders. Each order's first wave row
            // supplies WAVE_ID, which is null when there is none.
            var waveDetails = _repo.GetQueryableByQuery<wave_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID), false);

            SkuPackService ps = new SkuPackService(_unity);
            foreach (var pickDetails in usedPickDetailOfOrders)
            {
                var pickOrder = PickShippingOrders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == pickDetails.Key);
                // Order lines are fetched per order so each pick line can be matched by LINE_ID
                // and SKU to get unit volume and weights.
                var orderLines = GetUsedPickShippingOrderDetails(pickDetails.Key);   //有些订单明细已经到第三个订单上来了必须取全部，合在一次订单的时候
                var waveDetail = waveDetails.FirstOrDefault(n => n.SHIPPING_ORDER_ID == pickDetails.Key);
                foreach (var pickDetail in pickDetails)
                {
                    //箱子的数量
                    var scontainerQty = 0m;
                    // Starts from the pick line's remaining quantity. Any quantity already booked
                    // for this PICK_ID in _tempOtherPickContainer during the current run is
                    // subtracted, so the same units are not counted twice.
                    var pickQty = GetPickSurplusQty(pickDetail);
                    //为防止sale_io 第一次到第二次进入时，进来二次会把上次的数量获取到，搞一个临时记录obj
                    if (_tempOtherPickContainer.ContainsKey(pickDetail.PICK_ID))
                    {
                        pickQty = pickQty - _tempOtherPickContainer[pickDetail.PICK_ID];
                    }
                    // Each pick line takes as much as it can. Example: qty 10 against remaining
                    // amounts of 6 and 8 gives 6 and then 4, and qty reaches 0.
                    if (qty > pickQty)
                    {
                        scontainerQty = pickQty;
                        qty -= pickQty;
                    }
                    else
                    {
                        scontainerQty = qty;
                        qty = 0;
                    }
                    var shippingOrderDetail = orderLines.FirstOrDefault(n => n.LINE_ID == pickDetail.ORDER_LINE_ID && n.SKU_ID == pickDetail.SKU_ID);
                    if (shippingOrderDetail != null)
                    {
                        // The initial totals are the unit volume and weights of the order line
                        // multiplied by the quantity placed in this container. Missing values
                        // count as zero.
                        var detail = new shipping_container_detail
                        {
                            SHIPPING_CONTAINER_ID = this._order.SHIPPING_CONTAINER_ID,
                            LOT = pickDetail.LOT,
                            LINE_ID = this.GetMaxLineId(),
                            OWNER_ID = pickDetail.OWNER_ID,
                            SKU_ID = pickDetail.SKU_ID,
                            SKU_NAME = pickDetail.SKU_NAME,
                            SHIPPING_ORDER_ID = pickDetail.SHIPPING_ORDER_ID,
                            SCONTAINER_QTY = scontainerQty,
                            PICK_ID = pickDetail.PICK_ID,
                            EXTERNAL_ORDER_ID = pickOrder.EXTERNAL_ORDER_ID,
                            WAVE_ID = waveDetail?.WAVE_ID,
                            TOTAL_VOLUME = scontainerQty * shippingOrderDetail.VOLUME.GetValueOrDefault(),
                            TOTAL_GROSS_WGT = scontainerQty * shippingOrderDetail.GROSS_WGT.GetValueOrDefault(),
                            TOTAL_NET_WGT = scontainerQty * shippingOrderDetail.NET_WGT.GetValueOrDefault()
                        };
                        // An optional hook can adjust the new row from its PACK_ID. It runs before
                        // the common case-dimension calculation.
                        if (this.CustomizedDimension != null)
                        {
                            this.CustomizedDimension(detail, pickDetail.PACK_ID);
                        }
                        // Non-blank CapsLackNum text from the request is copied onto every row
                        // created for this SKU.
                        if (!string.IsNullOrWhiteSpace(pickSku.CapsLackNum)) detail.SCONTAINER_DUDF1 = pickSku.CapsLackNum; //按箱拆分的缺件数量
                    

                        //改用共通方法
                        ComputeDimensionForCase(detail, pickDetail.PACK_ID, ps);
                        details.Add(detail);
                        // Once the requested quantity is used up, the loop over this order's pick
                        // lines stops.
                        if (qty == 0)
                        {
                            break;
                        }
                    }
                }
            }
            return details;
        }

        /// <summary>
        /// 重新换算发运容器体积、毛重、净重
        /// </summary>
        /// <param name="conorder"></param>
        private void ComputeDimensionByCase(shipping_container conorder, SkuPackService service)
        {
            // The SYS-10042 switch chooses the calculation. When it is on, figures come from the
            // case pack. When it is off, they come from SKU master dimensions multiplied by unit
            // quantity.
            bool batch = CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10042");
            // Uses the cached _containerDetails, mapped to query DTOs, when they hold the
            // container's complete list. Otherwise the details are read for the given container.
            var containerDetails = _isAllContainerDetails && _containerDetails != null ?
               WmsAutoMapper.Mapper.Map<List<shipping_container_detail>, List<ShippingContainerDetailQueryDTO>>(_containerDetails) :
               GetDetails(conorder.SHIPPING_CONTAINER_ID);
            if (batch)
            {
                //当前条码无箱级规格需要初始化
                if (!containerDetails.IsEmpty())
                {
                    // Registers the distinct PACK_IDs in one call before the loop. Init then
                    // selects each row's pack, and rows whose pack has no case level are skipped.
                    service.Register2(containerDetails.Select(s => s.PACK_ID).Distinct().ToList());
                }

                foreach (var detail in containerDetails)
                {
                    //初始化一个SKU单位数 
                    service.Init(detail.PACK_ID);
                    if (service.CasePack != null)
                    {
                        // Example: 24 units in a case pack of 12 give 2 cases. A 50×40×30 case
                        // gives 60000/1000000 = 0.06, so the volume is 0.12 and the gross weight
                        // is 2 × TARE.
                        decimal CaseQty = detail.SCONTAINER_QTY.GetValueOrDefault() / service.CasePack.PACK_QTY.Value;
                        decimal volume = (service.CasePack.LENGTH ?? 0) *
                                         (service.CasePack.WIDTH ?? 0) *
                                         (service.CasePack.HEIGHT ?? 0) / 1000000;
                        detail.TOTAL_VOLUME = CaseQty * volume;
                        detail.TOTAL_GROSS_WGT = CaseQty * service.CasePack.TARE.GetValueOrDefault();
                        // Net weight is always set to zero in this calculation, on both paths.
                        detail.TOTAL_NET_WGT = 0;
                    }
                }
            }
            else
            {
                foreach (var detail in containerDetails)
                {
                    // Takes the SKU from the owner cache when it exists, otherwise from the
                    // repository. Volume is length × width × height / 1000000 per unit.
                    var sku = cacheOwnerInfo != null? cacheOwnerInfo.GetSku(detail.OWNER_ID, detail.SKU_ID) 
                        :_repo.Get<sku>(n => n.OWNER_ID == detail.OWNER_ID && n.SKU_ID == detail.SKU_ID, false);
                    decimal volume = (sku.LENGTH ?? 0) * (sku.WIDTH ?? 0) * (sku.HEIGHT ?? 0) / 1000000;
                    detail.TOTAL_VOLUME = detail.SCONTAINER_QTY.GetValueOrDefault() * volume;
                    detail.TOTAL_GROSS_WGT = detail.SCONTAINER_QTY.GetValueOrDefault() * sku.GROSS_WGT.GetValueOrDefault();
                    detail.TOTAL_NET_WGT = 0;
                }
            }
            // The container totals are the sums over the recalculated detail rows. Rows skipped in
            // the case-pack path keep their earlier values.
            conorder.TOTAL_VOLUME = containerDetails.Sum(s => s.TOTAL_VOLUME);
            conorder.TOTAL_GROSS_WGT = containerDetails.Sum(s => s.TOTAL_GROSS_WGT);
            conorder.TOTAL_NET_WGT = containerDetails.Sum(s => s.TOTAL_NET_WGT);
        }
    }

}
