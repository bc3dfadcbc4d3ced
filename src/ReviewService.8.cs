/*
 * Turns a scanned barcode into a SKU id and finds the order, pick or view detail rows for that SKU
 * that are still open for review, meaning not reviewed, cancelled or closed. It also records a
 * review quantity against a single order line. Every barcode lookup goes through
 * GetSkuIdByBarcode, which reads the order head from the BarCodeSingle cache and, on a miss, loads
 * it and adds it to the cache. The wave variants walk the wave's orders and return the rows of the
 * first order that has a match. UpdateOrderDetialStatusByReview changes the line and head reviewed
 * quantities, recomputes the line and head status, moves the review process step, commits, and
 * only then updates the wave status.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Applications.Core;
using Quantum.Framework;
using Quantum.Framework.Infrastructure.Log;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonConfigure;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.MVC.Component.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.Transactions;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.List;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Review;
using SCM.WMS7.Service.RuleBase.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;

namespace SCM.WMS7.Service
{
    public partial class ReviewService : BaseService, IReviewService
    {
        /// <summary>
        /// 根据Barcode获取出库复核明细
        /// </summary>
        /// <param name="unity">上下文</param>
        /// <param name="waveId"></param>
        /// <param name="skuBarCode"></param>
        /// <returns></returns>
        private List<shipping_order_detail> GetWaveOrderDetailByBarCode(IWmsWorkContext unity, string waveId, string skuBarCode)
        {
            // Wave lines are visited in LINE_ID order and the first order with open rows wins, so
            // a later order holding the same SKU is reached only when every earlier order has
            // none.
            foreach (var item in _repo.GetQueryableByQuery<wave_detail>(q => q.WAVE_ID == waveId).OrderBy(o => o.LINE_ID).ToList())
            {
                // The SKU is resolved separately for each order because the owner used for the
                // barcode lookup comes from that order's head.
                string _skuId = GetSkuIdByBarcode(unity, item.SHIPPING_ORDER_ID, skuBarCode);
                if (!string.IsNullOrEmpty(_skuId))
                {
                    int[] notIncludeStatus = { OrderStatus.Reviewed, CommonStatus.Cancelled, CommonStatus.Closed };
                    var getList = _repo.GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && q.SKU_ID == _skuId && !notIncludeStatus.Contains(q.ORDER_STATUS_SC), false, false).ToList();
                    if (getList != null && getList.Count > 0)
                    {
                        return getList;
                    }
                }
            }
            // Returns null when no order matches, whereas the pick-detail overload returns an
            // empty list, so callers of this overload must check for null.
            return null;
        }

        /// <summary>
        /// 根据Barcode获取波次复核明细
        /// </summary>
        /// <param name="unity">上下文</param>
        /// <param name="waveId"></param>
        /// <param name="skuBarCode"></param>
        /// <param name="pickId"></param>
        /// <returns></returns>
        private List<shipping_pick_detail> GetWaveOrderDetailByBarCode(IWmsWorkContext unity, string waveId, string skuBarCode, string pickId)
        {
            foreach (var item in _repo.GetQueryableByQuery<wave_detail>(q => q.WAVE_ID == waveId).OrderBy(o => o.LINE_ID).ToList())
            {
                string _skuId = GetSkuIdByBarcode(unity, item.SHIPPING_ORDER_ID, skuBarCode);
                if (!string.IsNullOrEmpty(_skuId))
                {
                    int[] notIncludeStatus = { OrderStatus.Reviewed, CommonStatus.Cancelled, CommonStatus.Closed };
                    // The query stays an IQueryable, so the pick id filter below is composed into
                    // it before anything is loaded.
                    var res = _repo.GetQueryableByQuery<shipping_pick_detail>(q => q.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && q.SKU_ID == _skuId && !notIncludeStatus.Contains(q.ORDER_STATUS_SC));

                    if (!string.IsNullOrEmpty(pickId))
                    {
                        // pickId is a comma-separated list with empty entries dropped; for example
                        // "P1,,P2" filters to PICK_ID in {P1, P2}.
                        List<string> pickIds = pickId.Split(new[] { ",", }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        res = res.Where(n => pickIds.Contains(n.PICK_ID));
                    }

                    var getList = res.ToList();

                    if (getList != null && getList.Count > 0)
                    {
                        return getList;
                    }
                }
            }
            // Returns an empty list rather than null when no order in the wave has a matching open
            // pick row.
            return new List<shipping_pick_detail>();
        }

        /// <summary>
        /// 根据条码获取订单拣货明细: as GetWaveOrderDetailByBarCode, for the one order.
        /// </summary>
        private List<shipping_pick_detail> GetPickDetailByBarCode(IWmsWorkContext unity, string shippingOrderId, string skuBarCode, string pickId = null)
        {
            // An unresolved barcode gives an empty list and no pick query is run.
            string _skuId = GetSkuIdByBarcode(unity, shippingOrderId, skuBarCode);
            if (string.IsNullOrEmpty(_skuId))
            {
                return new List<shipping_pick_detail>();
            }

            int[] notIncludeStatus = { OrderStatus.Reviewed, CommonStatus.Cancelled, CommonStatus.Closed };
            var res = _repo.GetQueryableByQuery<shipping_pick_detail>(q => q.SHIPPING_ORDER_ID == shippingOrderId && q.SKU_ID == _skuId && !notIncludeStatus.Contains(q.ORDER_STATUS_SC));
            if (!string.IsNullOrEmpty(pickId))
            {
                List<string> pickIds = pickId.Split(new[] { ",", }, StringSplitOptions.RemoveEmptyEntries).ToList();
                res = res.Where(n => pickIds.Contains(n.PICK_ID));
            }
            return res.ToList();
        }

        /// <summary>
        /// The view rows are loaded with AsNoTracking, so edits to them are not saved by the
        /// context. With no lineIds the Contains test matches nothing and the list is empty.
        /// </summary>
        public List<v_shipping_detail_list> GetShippingDetails(string shippingOrderId, params decimal[] lineIds)
        {
            int[] notIncludeStatus = { OrderStatus.Reviewed, CommonStatus.Cancelled, CommonStatus.Closed };
            return _repo.GetQueryableByQuery<v_shipping_detail_list>(q => q.SHIPPING_ORDER_ID == shippingOrderId && lineIds.Contains(q.LINE_ID) && !notIncludeStatus.Contains(q.ORDER_STATUS_SC)).AsNoTracking().ToList();
        }

        /// <summary>
        ///  根据BarCode获取明细
        /// </summary>
        /// <param name="unity">上下文</param>
        /// <param name="shippingOrderId"></param>
        /// <param name="_skuId"></param>
        /// <param name="externalLot"></param>
        /// <returns></returns>
        public v_shipping_detail_list GetDetailByBarCode(IWmsWorkContext unity, string shippingOrderId, string _skuId, string externalLot)
        {
            v_shipping_detail_list shippingDetailList = null;
            if (!string.IsNullOrEmpty(_skuId))
            {
                int[] notIncludeStatus = { OrderStatus.Reviewed, CommonStatus.Cancelled, CommonStatus.Closed };
                var getList = _repo.GetByQuery<v_shipping_detail_list>(q => q.SHIPPING_ORDER_ID == shippingOrderId && q.SKU_ID == _skuId && !notIncludeStatus.Contains(q.ORDER_STATUS_SC), false, false).ToList();
                // The external lot filter runs in memory on rows that were already loaded, and
                // only when a non-blank lot is given.
                if(!string.IsNullOrWhiteSpace(externalLot))
                {
                    getList = getList.Where(q => q.EXTERNAL_LOT == externalLot).ToList();
                }
                if (getList != null && getList.Count > 0)
                {
                    // Only the first matching row is returned. The result is null when _skuId is
                    // empty or no row survives the filters.
                    shippingDetailList = getList.FirstOrDefault();
                }
            }
            return shippingDetailList;
        }

        /// <summary>
        /// 根据Barcode取SkuId
        /// </summary>
        /// <param name="unity">工作上下文</param>
        /// <param name="shippingOrderId"></param>
        /// <param name="skuBarCode"></param>
        /// <returns></returns>
        public string GetSkuIdByBarcode(IWmsWorkContext unity, string shippingOrderId, string skuBarCode)
        {
            // Stays empty when neither lookup below finds a SKU, and callers treat an empty result
            // as no match.
            var _skuId = string.Empty;
            var storerKey = string.Empty;
            var skuOwnerId = string.Empty;

            // The cached order head saves a database read for every scan after the first on the
            // same order.
            var odrInfo = BarCodeSingle.GetInstance().GetOrder(shippingOrderId);
            if (odrInfo == null)
            {
                // On a cache miss, an empty SKU_OWNER_ID is converted from OWNER_ID as on a hit.
                var orderHead = unity.CR(_shippingOrderCrud).GetByID(shippingOrderId);
                storerKey = orderHead.OWNER_ID;
                if (string.IsNullOrEmpty(orderHead.SKU_OWNER_ID))
                {
                    skuOwnerId = CommonMethod.ConvertSkuOwner(orderHead.OWNER_ID, unity);
                }
                else
                {
                    skuOwnerId = orderHead.SKU_OWNER_ID;
                }
                // The head is cached as an edit DTO so that later scans of this order take the
                // cache-hit branch.
                BarCodeSingle.GetInstance().AddOrderDic(shippingOrderId, WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderEditDTO>(orderHead));
            }
            else
            {
                storerKey = odrInfo.OWNER_ID;
                if (string.IsNullOrEmpty(odrInfo.SKU_OWNER_ID))
                {
                    skuOwnerId = CommonMethod.ConvertSkuOwner(odrInfo.OWNER_ID, unity);
                }
                else
                {
                    skuOwnerId = odrInfo.SKU_OWNER_ID;
                }
            }

            // Without a SKU owner no lookup is made and the empty id is returned.
            if (!string.IsNullOrEmpty(skuOwnerId))
            {
                //先取条码表，关联sku
                var skuBarInfo = unity.CR(_skuBarcodeListCrud).GetByQuery(q => q.OWNER_ID == skuOwnerId && q.BARCODE == skuBarCode).FirstOrDefault();
                // A row in the barcode list table takes priority over the SKU table.
                if (skuBarInfo != null)
                {
                    _skuId = skuBarInfo.SKU_ID;
                }
                //取sku表，sku== barcode
                if (StringHelper.IsEmpty(_skuId))
                {
                    // As a fallback, the barcode is taken as the SKU id itself; for example,
                    // barcode "ABC" with no barcode-list row but a SKU "ABC" for the owner
                    // resolves to "ABC".
                    var skuInfo = unity.CR(_skuCrud).GetByQuery(q => q.OWNER_ID == skuOwnerId && q.SKU_ID == skuBarCode).FirstOrDefault();
                    if (skuInfo != null)
                    {
                        _skuId = skuInfo.SKU_ID;
                    }
                }
            }
            return _skuId;
        }

        /// <summary>
        /// 根据检查 情况 明细  检查状态 2015-03-27 update 
        /// 检查数字保存到其他字段上，然后在更新状态上
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="lineId"></param>
        /// <param name="reviewQty"></param>
        /// <param name="reviewStatus"></param>
        private void UpdateOrderDetialStatusByReview(string Id, decimal lineId, decimal reviewQty, int reviewStatus)
        {
            // Reads and changes go through a repository resolved from _unity and are saved by the
            // _punitOfWork commit at the end of this method.
            var repositoryBase = _unity.Resolve<CrudRepositoryBase>();
            var shippingOrderHead = repositoryBase.GetByID<shipping_order>(Id);
            if (shippingOrderHead == null)
            {
                throw new BusinessException(string.Format(C.R("ReviewService_000037"), Id));
            }
            // All lines of the order are loaded so that the head status can be worked out over
            // them later. The line edited here is one of these objects, so its new status is
            // counted in that result.
            var shippingOrderDetails = repositoryBase.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID.Equals(Id));
            var shippingOrderDetail = shippingOrderDetails.FirstOrDefault(n => n.LINE_ID == lineId);
            if (shippingOrderDetail == null)
            {
                throw new BusinessException(string.Format(C.R("ReviewService_000038"), Id, lineId));
            }
            // 订单明细为不用处理的状态，则直接返回，不保存 订单明细 状态和 订单头表状态。
            int[] noProcessStatus = { CommonStatus.Closed, CommonStatus.Cancelled };
            // Closed or cancelled lines return early, and nothing is changed or committed.
            if (noProcessStatus.Contains(shippingOrderDetail.ORDER_STATUS_SC))
            {
                return;
            }

            // Passing Picked as reviewStatus means an undo of review rather than an added review.
            if (reviewStatus == OrderStatus.Picked)//撤销标识
            {
                // reviewQty is counted in packs and scaled to base units by PACK_QTY; for example,
                // 2 packs × 12 = 24.
                decimal? undoQty = reviewQty * shippingOrderDetail.PACK_QTY;
                // On an undo, a quantity of zero means that the line's whole reviewed quantity is
                // taken back.
                if (reviewQty == 0)//全部复核 复核数量为0
                {
                    //撤销的时候：检查数量未0则设置为原始复核数量
                    undoQty = shippingOrderDetail.REVIEWED_QTY ?? 0;
                }
                // The same undo quantity comes off both the line and the head total, which keeps
                // the two in step.
                shippingOrderDetail.REVIEWED_QTY = (CommonMethod.GetDecReduce(new[] { shippingOrderDetail.REVIEWED_QTY, undoQty }));
                //更新检查数量
                shippingOrderHead.TOTAL_REVIEWED_QTY = (CommonMethod.GetDecReduce(new[] { shippingOrderHead.TOTAL_REVIEWED_QTY, undoQty }));
            }
            else
            {
                // The scaled quantity is added to both the line and the head total.
                shippingOrderDetail.REVIEWED_QTY = (CommonMethod.GetDecPlus(new[] { shippingOrderDetail.REVIEWED_QTY, reviewQty * shippingOrderDetail.PACK_QTY }));
                //更新检查数量
                shippingOrderHead.TOTAL_REVIEWED_QTY = (CommonMethod.GetDecPlus(new[] { shippingOrderHead.TOTAL_REVIEWED_QTY, reviewQty * shippingOrderDetail.PACK_QTY }));
                //判断检查数量不能大于拣货数量 (what was picked includes what a scan review shipped already)

                if (shippingOrderDetail.REVIEWED_QTY > CommonMethod.GetDecPlus(shippingOrderDetail.PICKED_QTY, shippingOrderDetail.SHIPPED_QTY))
                {
                    // Thrown before the commit, so the over-review is not saved; for example,
                    // picked 10, shipped 0 and a new reviewed total of 12 lands here.
                    throw new BusinessException(C.R("ReviewService_000039"));
                }
            }
            // 检查数量判断
            if (shippingOrderDetail.REVIEWED_QTY < 0)
            {
                // Reviewed quantities are clamped at zero after an undo, so an undo larger than
                // what was reviewed cannot leave a negative value.
                shippingOrderDetail.REVIEWED_QTY = 0;
            }
            //用于更新整单的复核状态,第一次扫描时候复核数量可能为空，如果没有这个判断，整单的状态会有问题
            if (shippingOrderHead.TOTAL_REVIEWED_QTY < 0)
            {
                shippingOrderHead.TOTAL_REVIEWED_QTY = 0;
            }
            // The line status follows from reviewed against picked; for example, with picked 10,
            // reviewed 4 gives PartReviewed, 10 or more gives Reviewed and 0 gives Picked.
            if (shippingOrderDetail.REVIEWED_QTY > 0)
            {
                //复核数量大于等于拣货数量   已复核
                if (shippingOrderDetail.REVIEWED_QTY >= shippingOrderDetail.PICKED_QTY)
                {
                    shippingOrderDetail.ORDER_STATUS_SC = OrderStatus.Reviewed;
                }
                //复核数量小于拣货数量 部分复核
                else if (shippingOrderDetail.REVIEWED_QTY < shippingOrderDetail.PICKED_QTY)
                {
                    shippingOrderDetail.ORDER_STATUS_SC = OrderStatus.PartReviewed;
                }
            }
            // 未复核
            else
            {
                shippingOrderDetail.ORDER_STATUS_SC = OrderStatus.Picked;
            }

            //更新主表状态
            var ststus = shippingOrderDetails.Where(n => !noProcessStatus.Contains(n.ORDER_STATUS_SC)).Select(s => s.ORDER_STATUS_SC).Distinct().ToList();
            // When all active lines share one status, the head takes it; for example, lines
            // Reviewed and Reviewed give Reviewed. Mixed statuses with no reviewed or
            // part-reviewed line leave the head status unchanged.
            if (ststus.Count == 1)
            {
                shippingOrderHead.ORDER_STATUS_SC = ststus.FirstOrDefault();
            }
            //如果有部分复核或者复核，状态 = 部分复核
            else if (ststus.FirstOrDefault(f => f == OrderStatus.Reviewed || f == OrderStatus.PartReviewed) > 0)
            {
                // Any mix that contains a reviewed or part-reviewed line makes the head
                // PartReviewed; for example, lines Reviewed and Picked give PartReviewed.
                shippingOrderHead.ORDER_STATUS_SC = OrderStatus.PartReviewed;
            }

            // From here on, reviewStatus holds the head status, and it drives the process step
            // update below.
            reviewStatus = shippingOrderHead.ORDER_STATUS_SC;
            //打开复核的流程 
            var originalProcessList = repositoryBase.GetByQuery<shipping_process_list>(d => d.ORDER_ID == Id).OrderBy(o => o.SEQ_NO).ToList();

            // The step whose operation is Reviewed is the one whose progress follows the head
            // status.
            var shippingProcessListReview = originalProcessList.Find(q => q.EXECUTE_OPSTEP_SC == OrderStatus.Reviewed);
            if (reviewStatus == OrderStatus.Reviewed)
            {
                //执行完成
                shippingProcessListReview.PROCESS_STATUS = ProcessStatus.Complete;
                shippingProcessListReview.EXECUTE_E_DATE = DateTime.Now;
                // A completed step keeps its earlier begin time and is given one only if it never
                // started.
                shippingProcessListReview.EXECUTE_B_DATE = shippingProcessListReview.EXECUTE_B_DATE ?? DateTime.Now;
            }
            else if (reviewStatus == OrderStatus.PartReviewed)
            {
                //正在复核部分
                shippingProcessListReview.PROCESS_STATUS = ProcessStatus.Processing;
                // A head still in part review marks the step as processing and restarts its begin
                // time.
                shippingProcessListReview.EXECUTE_B_DATE = DateTime.Now;
            }
            else if (reviewStatus == OrderStatus.Picked)
            {
                //取消或者都未复核，状态回退到新建
                shippingProcessListReview.PROCESS_STATUS = ProcessStatus.New;
                // Going back to Picked resets the step to New. Any other head status leaves the
                // step unchanged.
                shippingProcessListReview.EXECUTE_B_DATE = DateTime.Now;
                shippingProcessListReview.EXECUTE_E_DATE = DateTime.Now;
            }
            var shippingProcess = repositoryBase.GetByID<shipping_process>(Id);

            // The order's operation flow is recomputed from the process list, including the step
            // changed above.
            shippingProcess.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(Id, shippingProcess.ORDER_OPERATION_FLOW, originalProcessList, "OT", false);
            // Saves the line, head and process changes together. The wave status is updated after
            // this, so it reads the committed state.
            _punitOfWork.Commit(true);

            // 更新波次状态
            _unity.Resolve<OutboundCommonMethod>().UpdateWaveStatus(Id, string.Empty, null, _unity, true);
        }
    }
}
