/*
 * Turns a container id into the shipping orders that the review step works on. It reads
 * container-detail or pick-detail rows whose container column matches, then filters the matching
 * orders by order status and, in some paths, by review flags. The container lookups throw a
 * BusinessException with a Chinese message when any stage finds nothing, so callers get either a
 * result or an error. The class also reads pick rows by container and packing rows by order and
 * SKU, and it writes two UDF fields on an order, committing at once.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.ConvertValue;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.Configration;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Input;
using SCM.WMS7.DTO.Input.PICK;
using SCM.WMS7.DTO.Output;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models.PoLog;
using SCM.Contract.Configration.IService;
using static System.Guid;
using SCM.WMS7.DTO.Enum;
using System.Linq.Expressions;
using SCM.Contract.WMS7.IService;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 自动生成服务 - 实现接口：IReviewService 业务操作实现
    /// </summary>
    public partial class ReviewService : BaseService, IReviewService
    {
        #region 人工自定义添加

        #region 通过容器获取订单
        /// <summary>
        /// 通过容器号获取订单
        /// </summary>
        /// <param name="containerId"></param>
        /// <returns></returns>
        public string GetOrderIdByContainerId(string containerId)
        {
            // Collects the distinct order ids named by the container's detail rows; the checks
            // below require exactly one, so zero rows and rows spread over two orders are both
            // rejected.
            var pickOrders = _repo.GetQueryableByQuery<shipping_container_detail>(x => x.SHIPPING_CONTAINER_ID == containerId, false).Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();

            if (!pickOrders.Any())
            {
                throw new BusinessException(string.Format("容器不存在"));
            }
            if (pickOrders.Count > 1)
            {
                throw new BusinessException(string.Format("容器明细存在多个出库订单"));
            }
            var shippingOrderId = pickOrders.First();
            // The order must have a process row for the Review step, otherwise the container
            // cannot be reviewed.
            var reviewProcess = _repo.Get<shipping_process_list>(x => x.ORDER_ID == shippingOrderId && x.EXECUTE_OPSTEP_SC == OrderOptionStep.Review, false);
            if (reviewProcess == null)
            {
                throw new BusinessException(string.Format("容器明细里的订单没有复核流程"));
            }
            // A PROCESS_STATUS of 30 only blocks when CheckIsNull reports the end date text as
            // present; a 30 with no end date falls through to the order status check.
            if (reviewProcess.PROCESS_STATUS == 30)
            {
                if (!CommonMethod.CheckIsNull(reviewProcess.EXECUTE_E_DATE?.ToString()))
                {
                    throw new BusinessException(string.Format("当前容器已复核完成"));
                }
            }
            // Last gate: the order itself must still be in Picked status, so a container whose
            // order has moved on or back is refused.
            if (_repo.GetByID<shipping_order>(shippingOrderId).ORDER_STATUS_SC != OrderStatus.Picked)
            {
                throw new BusinessException(string.Format("容器明细里的订单不是拣货状态"));
            }
            return shippingOrderId;
        }
        #endregion

        #region 通过容器获取订单Lst
        /// <summary>
        /// 通过容器号获取订单Lst
        /// </summary>
        /// <returns></returns>
        public string GetShippingOrderId(string id, string isContainerId = "N", bool isCancelReview = false)
        {
            // The normal path accepts PartReviewed or Picked orders, and the cancel-review path
            // accepts PartReviewed or Reviewed ones.
            int[] status = new[]
            {
                OrderStatus.PartReviewed,
                OrderStatus.Picked
            };

            int[] reviewedStatus = new[]
            {
                 OrderStatus.PartReviewed,
                OrderStatus.Reviewed
            };
            // Candidate orders come from pick rows whose target container (TO_LPN_ID) equals the
            // given id.
            var shippingOrderIds = _repo.GetQueryableByQuery<shipping_pick_detail>(s => s.TO_LPN_ID == id, false).Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            if (shippingOrderIds == null || !shippingOrderIds.Any())
            {
                throw new BusinessException("根据容器号未找到分配明细");
            }
            // The candidate list is rebuilt from shipping_order rows in the status set chosen
            // here, sorted by status code descending.
            if (isCancelReview)
            {
                shippingOrderIds = _repo.GetQueryableByQuery<shipping_order>(s => shippingOrderIds.Contains(s.SHIPPING_ORDER_ID) && (reviewedStatus).Contains(s.ORDER_STATUS_SC), false).OrderByDescending(s => s.ORDER_STATUS_SC).Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            }
            else
            {
                shippingOrderIds = _repo.GetQueryableByQuery<shipping_order>(s => shippingOrderIds.Contains(s.SHIPPING_ORDER_ID) && (status).Contains(s.ORDER_STATUS_SC), false).OrderByDescending(s => s.ORDER_STATUS_SC).Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            }
            if (shippingOrderIds == null || !shippingOrderIds.Any())
            {
                throw new BusinessException("根据容器号未找到符合条件的出库单");
            }
            // With "Y" every matching id is returned comma-joined, e.g. "A,B". Any other value,
            // including the default "N", returns a single id.
            if (isContainerId == "Y")
            {
                return string.Join(",", shippingOrderIds);
            }
            else
            {
                return shippingOrderIds.First();
            }
        }
        /// <summary>
        /// 通过容器号获取订单Lst
        /// </summary>
        /// <returns></returns>
        public List<v_shipping_list> GetShippingOrderIdEX(string id, List<string> skuIDs, string isContainerId = "N", bool isCancelReview = false)
        {
            int[] status = new[]
            {
                OrderStatus.PartReviewed,
                OrderStatus.Picked
            };

            int[] reviewedStatus = new[]
            {
                 OrderStatus.PartReviewed,
                OrderStatus.Reviewed
            };
            // Pick rows are narrowed to the given SKU ids and to the PartReviewed or Picked set in
            // both modes, before the cancel flag picks the order-level status set.
            var shippingOrderIds = _repo.GetQueryableByQuery<shipping_pick_detail>(s => skuIDs.Contains(s.SKU_ID) && s.TO_LPN_ID == id && status.Contains(s.ORDER_STATUS_SC), false).Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            if (shippingOrderIds == null || !shippingOrderIds.Any())
            {
                throw new BusinessException("根据容器号未找到分配明细");
            }
            List<v_shipping_list> shippings = new List<v_shipping_list>(); 
            if (isCancelReview)
            {
                shippings = _repo.GetQueryableByQuery<v_shipping_list>(s => shippingOrderIds.Contains(s.SHIPPING_ORDER_ID) && (reviewedStatus).Contains(s.ORDER_STATUS_SC), false).OrderByDescending(s => s.ORDER_STATUS_SC).ToList();
            }
            else
            {
                // Only the normal path also requires IS_ORDER_REVIEW to be "Y" and DISEASE_TYPE_SC
                // to be empty; the cancel path checks status alone.
                shippings = _repo.GetQueryableByQuery<v_shipping_list>(s => shippingOrderIds.Contains(s.SHIPPING_ORDER_ID) && s.IS_ORDER_REVIEW == "Y" && (status).Contains(s.ORDER_STATUS_SC) && string.IsNullOrEmpty(s.DISEASE_TYPE_SC), false).OrderByDescending(s => s.ORDER_STATUS_SC).ToList();
            }
            if (shippings == null || !shippings.Any())
            {
                throw new BusinessException("根据容器号未找到符合条件的出库单");
            }
                return shippings;
        }

        /// <summary>
        /// 通过容器号获取待复核订单Lst
        /// </summary>
        /// <returns></returns>
        public List<v_shipping_list> GetShippingOrderListEX(string id, string skuID = null)
        {
            // Reviewed is included here, so already reviewed orders on the container are listed
            // too.
            int[] status = new[] { OrderStatus.PartReviewed, OrderStatus.Picked, OrderStatus.Reviewed };
            var pickDetlist = _repo.GetQueryableByQuery<shipping_pick_detail>(
                s => s.TO_LPN_ID == id && status.Contains(s.ORDER_STATUS_SC), false).ToList();
            if (pickDetlist == null || !pickDetlist.Any())
            {
                throw new BusinessException("根据容器号未找到分配明细");
            }
            if (!string.IsNullOrEmpty(skuID))
            {
                // The barcode is resolved to SKU ids using the owner of the first pick row. The
                // pick rows are then cut to those SKUs, which can leave none and end in the "no
                // matching order" error below.
                var skuIDs = CommonMethod.GetSkuIDBySkuBarcode(pickDetlist.First().OWNER_ID, skuID, _unity);
                pickDetlist = pickDetlist.FindAll(d => skuIDs.Contains(d.SKU_ID));
            }
            var shippingOrderIds = pickDetlist.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            // Orders must be flagged for review, have an empty DISEASE_TYPE_SC and be in one of
            // the three statuses; the list is sorted by status code descending.
            var shippings = _repo.GetQueryableByQuery<v_shipping_list>(s => shippingOrderIds.Contains(s.SHIPPING_ORDER_ID) && s.IS_ORDER_REVIEW == "Y" && status.Contains(s.ORDER_STATUS_SC) && string.IsNullOrEmpty(s.DISEASE_TYPE_SC), false).OrderByDescending(s => s.ORDER_STATUS_SC).ToList();
            if (shippings == null || !shippings.Any())
            {
                throw new BusinessException("根据容器号未找到符合条件的出库单");
            }
            List<v_shipping_list> skuShippings = null;
            // With a barcode, the quantity check runs only if some order's reviewed quantity
            // differs from its picked quantity. Then at least one order must still have reviewed
            // below ordered, or the call throws. Example: reviewed 2, picked 3, ordered 3 gives
            // 2≠3, and 2<3 keeps the order, so nothing is thrown.
            if (!string.IsNullOrEmpty(skuID))
            {
                var orderIds = pickDetlist.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
                skuShippings = shippings?.Where(d => orderIds.Contains(d.SHIPPING_ORDER_ID)).ToList();
                if (!skuShippings.All(p => p.TOTAL_REVIEWED_QTY == p.TOTAL_PICKED_QTY))
                {
                    skuShippings = skuShippings?.Where(d => d.TOTAL_REVIEWED_QTY < d.TOTAL_ORDER_QTY).ToList();
                    if (skuShippings == null || !skuShippings.Any())
                    {
                        throw new BusinessException("该货品没有需要爆款打印的订单");
                    }
                }
            }
            // The result is the full order list from the narrowed pick rows; the quantity check
            // above only decides whether to throw.
            return shippings;
        }

        /// <summary>
        /// Writes SO_UDF8 and SO_UDF29 on the order's shipping_udf row and commits through the unit
        /// of work straight away, so the values are saved when the method returns.
        /// </summary>
        public void UpdateBPOrderPrintFlag(string orderID, string udf8, string udf29)
        {
            var shipping=_repo.Get<shipping_udf>(d=>d.SHIPPING_ORDER_ID == orderID,false);
            shipping.SO_UDF8 = udf8;shipping.SO_UDF29 = udf29;
            _repo.Update(shipping);
            _unitOfWork.Commit(true);
        }

        #endregion

        #region 获取待打印订单明细
        
        /// <summary>
        /// 获取待打印订单明细
        /// </summary>
        /// <returns></returns>
        public List<shipping_pick_detail> GetPickListEX(string id, string skuID)
        {
            // Uses the same container and status filter as the single-argument overload and
            // returns the raw pick rows, throwing when none match.
            int[] status = new[] { OrderStatus.PartReviewed, OrderStatus.Picked, OrderStatus.Reviewed };
            var pickDetlist = _repo.GetQueryableByQuery<shipping_pick_detail>(
                s => s.TO_LPN_ID == id && status.Contains(s.ORDER_STATUS_SC), false).ToList();
            if (pickDetlist == null || !pickDetlist.Any())
            {
                throw new BusinessException("根据容器号未找到分配明细");
            }
            return pickDetlist;
        }
        public List<shipping_packing_detail_list> GetReviewListEX(string ownerID, List<string> orderID, List<string> skuIds)
        {
            int[] status = new[] { OrderStatus.PartReviewed, OrderStatus.Picked };
            // With no SKU list, every packing row of the given orders is returned; otherwise only
            // rows for those SKUs. An empty result is returned as is, not thrown.
            if (skuIds == null || !skuIds.Any())
            {
                return _repo.GetQueryableByQuery<shipping_packing_detail_list>(s => orderID.Contains(s.SHIPPING_ORDER_ID),
                    false).ToList();
            }

            return _repo.GetQueryableByQuery<shipping_packing_detail_list>(s => skuIds.Contains(s.SKU_ID) && orderID.Contains(s.SHIPPING_ORDER_ID), false).ToList();

        }
        #endregion

        #region 通过容器获取分配Lst
        /// <summary>
        /// 通过容器号获取分配Lst
        /// </summary>
        /// <returns></returns>
        public List<shipping_pick_detail> GetPickListEX(string id)
        {
            // Returns every pick row placed in the container whose order is PartReviewed, Picked
            // or Reviewed, and throws if there are none.
            int[] status = new[] { OrderStatus.PartReviewed, OrderStatus.Picked, OrderStatus.Reviewed };
            var pickDetlist = _repo.GetQueryableByQuery<shipping_pick_detail>(
                s => s.TO_LPN_ID == id && status.Contains(s.ORDER_STATUS_SC), false).ToList();
            if (pickDetlist == null || !pickDetlist.Any())
            {
                throw new BusinessException("根据容器号未找到分配明细");
            }
            return pickDetlist;
        }
        #endregion

        #endregion
    }
}
