/*
 * Removes requested quantities of SKUs from the current shipping container's detail lines and
 * keeps the order header totals consistent with what remains. DeleteDetailsBySku runs the
 * existence, status and SKU checks before reading _order, then consumes each SKU's lines in
 * sequence. Lines whose quantity reaches zero are deleted, and the removed amounts are collected
 * as DTOs. Those DTOs are subtracted from the header through UpdateOrderTotal, unless nothing is
 * left and ResetOrderInfo zeroes everything. All of this is committed through _unitofWork before
 * pick details of deleted lines are handed to ResetLoadForPickDetails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.API;
using SCM.WMS7.DTO.ApiRequest;
using SCM.WMS7.DTO.ApiResponse;
using SCM.WMS7.DTO.Bse;
using SCM.WMS7.DTO.Context;
using SCM.WMS7.DTO.Cri;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Excel;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.Validation;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.WebUI;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebApi;
using SCM.WMS7.DTO.Implementation;
using SCM.WMS7.DTO.ValueConverter;
using SCM.WMS7.DTO.Mapper.Report;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Outbound
{
    public partial class ShippingContainerService : BaseService, IShippingContainerService
    {
        public List<ShippingContainerDetailEditDTO> DeleteDetailsBySku(List<ShippingContainerMoveSkuDTO> skus)
        {
            var result = new List<ShippingContainerDetailEditDTO>();
            CheckExist();
            CheckOrderStatus(ShippingContainerStatus.New, ShippingContainerStatus.PartPick, ShippingContainerStatus.Pick);
            var skuIds = skus.Select(n => n.SkuId).ToList();
            CheckSkuExist(skus);
            CheckSkuQuantity(skus, true);
            var details = GetDetailsById(_order.SHIPPING_CONTAINER_ID);
            // Snapshots each detail entity's quantity before the loop below mutates those same
            // objects in place.
            orgDetailMap = details.ToDictionary(n => n, n => n.SCONTAINER_QTY.GetValueOrDefault());
            var skuDetails = details.Where(n => skuIds.Contains(n.SKU_ID)).ToList().GroupBy(n => n.SKU_ID)
                .ToDictionary(n => n.Key, n => n.ToList());
            result = new List<ShippingContainerDetailEditDTO>();
            var deleteDetails = new List<shipping_container_detail>();
            var pickIds = details.Select(n => n.PICK_ID).ToList();
            // Loads every pick detail for the container in one query, so each detail can find its
            // order line without a query of its own.
            var pickdetails = _repo.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID));
            // Caches order detail rows under an "orderId,lineId" key, so each order line is
            // fetched once however many container lines point at it.
            var updateOrderMap = new Dictionary<string, shipping_order_detail>();
            foreach (var sku in skus)
            {
                // Consumes lines of the SKU in list order until the requested quantity is used up.
                // Example: request 5 against lines holding 3 and 4. The first line is fully
                // removed (remainQty becomes 2); the second keeps 2, and its DTO carries 2.
                var skuDetail = skuDetails[sku.SkuId];
                var remainQty = sku.Qty;
                ShippingContainerDetailEditDTO deleteShippingContainerDetail = null;
                foreach (var detail in skuDetail)
                {
                    deleteShippingContainerDetail = AutoMapperTool.Map<shipping_container_detail, ShippingContainerDetailEditDTO>(detail);
                    deleteShippingContainerDetail.CREATED_BY = null;
                    deleteShippingContainerDetail.CREATED_DATE = null;
                    deleteShippingContainerDetail.SHIPPING_CONTAINER_ID = null;
                    // Partial removal: only here are the weights and volume recomputed from the
                    // order line's per-unit values. In the else branch, the DTO keeps the whole
                    // line's mapped quantity and totals.
                    if (detail.SCONTAINER_QTY >= remainQty)
                    {
                        detail.SCONTAINER_QTY = detail.SCONTAINER_QTY - remainQty;
                        deleteShippingContainerDetail.SCONTAINER_QTY = remainQty;
                        var pickdetail = pickdetails.First(n => n.PICK_ID == detail.PICK_ID);
                        var orderKey = string.Format("{0},{1}", pickdetail.SHIPPING_ORDER_ID, pickdetail.ORDER_LINE_ID);
                        if (!updateOrderMap.ContainsKey(orderKey))
                            updateOrderMap.Add(orderKey, _repo.GetByID<shipping_order_detail>(pickdetail.SHIPPING_ORDER_ID, pickdetail.ORDER_LINE_ID));
                        var updateOrder = updateOrderMap[orderKey];
                        // Removed weight is the unit weight times the removed quantity. A
                        // GROSS_WGT of 1.5 with remainQty 2 gives 3.0, which is then taken off the
                        // line's own total.
                        deleteShippingContainerDetail.TOTAL_GROSS_WGT = updateOrder.GROSS_WGT.GetValueOrDefault() * remainQty;
                        deleteShippingContainerDetail.TOTAL_NET_WGT = updateOrder.NET_WGT.GetValueOrDefault() * remainQty;
                        deleteShippingContainerDetail.TOTAL_VOLUME = updateOrder.VOLUME.GetValueOrDefault() * remainQty;


                        detail.TOTAL_GROSS_WGT = detail.TOTAL_GROSS_WGT - deleteShippingContainerDetail.TOTAL_GROSS_WGT;
                        detail.TOTAL_NET_WGT = detail.TOTAL_NET_WGT - deleteShippingContainerDetail.TOTAL_NET_WGT;
                        detail.TOTAL_VOLUME = detail.TOTAL_VOLUME - deleteShippingContainerDetail.TOTAL_VOLUME;
                        remainQty = 0;
                    }
                    else
                    {
                        remainQty = remainQty - detail.SCONTAINER_QTY.GetValueOrDefault();
                        detail.SCONTAINER_QTY = 0;
                    }
                    result.Add(deleteShippingContainerDetail);
                    // A line emptied by either branch is deleted and remembered, so its pick
                    // details can be reset after the commit.
                    if (detail.SCONTAINER_QTY == 0)
                    {
                        _repo.Delete(detail);
                        deleteDetails.Add(detail);
                    }
                    if (remainQty == 0)
                        break;
                }
            }

            // details still holds the in-memory entities, including the deleted ones now at zero,
            // so this checks whether any quantity remains in the container at all.
            if (!details.Any(n => n.SCONTAINER_QTY > 0))
            {
                ResetOrderInfo();
            }
            else
                UpdateOrderTotal(result, false);
            _unitofWork.Commit();

            ResetLoadForPickDetails(deleteDetails);
            return result;
        }

        /// <summary>
        /// Zeroes every header total, including container weight and case quantity, which
        /// UpdateOrderTotal does not touch.
        /// </summary>
        private void ResetOrderTotal()
        {
            _order.TOTAL_QTY = 0;
            _order.TOTAL_GROSS_WGT = 0;
            _order.TOTAL_NET_WGT = 0;
            _order.TOTAL_VOLUME = 0;
            _order.CONTAINER_WGT = 0;
            _order.TOTAL_CASE_QTY = 0;
        }

        private void ResetOrderInfo()
        {
            ResetOrderTotal();
            _order.IS_ORDER_LOAD = "N";
        }

        /// <summary>
        /// Nulls are replaced with 0 first, because lifted arithmetic on a null nullable yields
        /// null and the totals would stay null. The isAdd flag chooses whether the DTO sums are
        /// added or subtracted. When the quantity lands on exactly 0, the status is moved back
        /// through CancelOrderStatus.
        /// </summary>
        private void UpdateOrderTotal(List<ShippingContainerDetailEditDTO> details, bool isAdd)
        {
            if (!_order.TOTAL_QTY.HasValue)
                _order.TOTAL_QTY = 0;
            if (!_order.TOTAL_GROSS_WGT.HasValue)
                _order.TOTAL_GROSS_WGT = 0;
            if (!_order.TOTAL_NET_WGT.HasValue)
                _order.TOTAL_NET_WGT = 0;
            if (!_order.TOTAL_VOLUME.HasValue)
                _order.TOTAL_VOLUME = 0;
            if (isAdd)
            {
                _order.TOTAL_QTY = _order.TOTAL_QTY + details.Sum(n => n.SCONTAINER_QTY);
                _order.TOTAL_GROSS_WGT = _order.TOTAL_GROSS_WGT + details.Sum(n => n.TOTAL_GROSS_WGT);
                _order.TOTAL_NET_WGT = _order.TOTAL_NET_WGT + details.Sum(n => n.TOTAL_NET_WGT);
                _order.TOTAL_VOLUME = _order.TOTAL_VOLUME + details.Sum(n => n.TOTAL_VOLUME);
            }
            else
            {
                _order.TOTAL_QTY = _order.TOTAL_QTY - details.Sum(n => n.SCONTAINER_QTY);
                _order.TOTAL_GROSS_WGT = _order.TOTAL_GROSS_WGT - details.Sum(n => n.TOTAL_GROSS_WGT);
                _order.TOTAL_NET_WGT = _order.TOTAL_NET_WGT - details.Sum(n => n.TOTAL_NET_WGT);
                _order.TOTAL_VOLUME = _order.TOTAL_VOLUME - details.Sum(n => n.TOTAL_VOLUME);
            }
            if (_order.TOTAL_QTY == 0)
                CancelOrderStatus(ShippingContainerStatus.New);
        }

        /// <summary>
        /// Adds detail entity sums to the header, treating null totals as 0. Unlike
        /// UpdateOrderTotal, it only adds and never changes the status.
        /// </summary>
        private void UpdateOrderTotalQty(List<shipping_container_detail> details)
        {
            _order.TOTAL_QTY = _order.TOTAL_QTY.GetValueOrDefault() + details.Sum(n => n.SCONTAINER_QTY);
            _order.TOTAL_NET_WGT = _order.TOTAL_NET_WGT.GetValueOrDefault() + details.Sum(n => n.TOTAL_NET_WGT);
            _order.TOTAL_GROSS_WGT = _order.TOTAL_GROSS_WGT.GetValueOrDefault() + details.Sum(n => n.TOTAL_GROSS_WGT);
            _order.TOTAL_VOLUME = _order.TOTAL_VOLUME.GetValueOrDefault() + details.Sum(n => n.TOTAL_VOLUME);
        }



    }
}
