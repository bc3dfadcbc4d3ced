/*
 * Builds load-order detail rows from pick records and keeps their load status in step with loaded
 * and planned quantities. GenerateLoadOrderDetailByPickDetail loads the existing details, pick
 * records, trade partners, lots and shipping orders for the requested pick ids once. It then
 * matches them in memory to fill one detail per pick record. SetPickDetails merges fetched pick
 * records into a per-instance cache that the PickDetails property exposes, so picks loaded by
 * earlier calls stay available. New details are also appended to LoadOrderDetails, which is where
 * the next line number is taken from.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Applications.WebUIServices;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Repository;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class LoadOrderService : BaseService, ILoadOrderService, IUdfEntity
    {
        /// <summary>
        /// 根据拣货记录生成发运路线单明细
        /// </summary>
        private List<load_order_detail> GenerateLoadOrderDetailByPickDetail(List<string> pickIdList, bool isCompleteLoad = false, List<LoadOrderDetailQueryDTO> odDto=null)
        {
            // Holds only the details created by this call; LoadOrderDetails is updated alongside
            // it.
            var loadOrderDetailList = new List<load_order_detail>();
            // Matches on PICK_ID with no LOAD_ID filter, so a pick that already has a detail on
            // any load is found here.
            var oldLoadOrderDetail = _repo.GetByQuery<load_order_detail>(s => pickIdList.Contains(s.PICK_ID)) ?? new List<load_order_detail>();
            // Merges these picks into the shared cache, so the lookups below run against
            // PickDetails rather than this query result alone.
            SetPickDetails(_repo.GetByQuery<shipping_pick_detail>(p => pickIdList.Contains(p.PICK_ID)) ?? new List<shipping_pick_detail>());
            var shippingOrderIds = PickDetails.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            var shippingOrderTrans = _repo.GetByQuery<shipping_trade_partner>(p => shippingOrderIds.Contains(p.SHIPPING_ORDER_ID)) ?? new List<shipping_trade_partner>();
            var lotIds = PickDetails.Select(p => p.LOT).Distinct().ToList();
            var lotDatas = _repo.GetByQuery<inv_lot>(p => lotIds.Contains(p.LOT)).ToList() ?? new List<inv_lot>();
            var soList = _repo.GetQueryableByQuery<shipping_order>(s => shippingOrderIds.Contains(s.SHIPPING_ORDER_ID));
            // Projects only the two columns needed for the external order id fallback and reads
            // them untracked in one round trip.
            var soGroupList = soList.Select(p => new { p.SHIPPING_ORDER_ID, p.EXTERNAL_ORDER_ID }).AsNoTracking().ToList();
            // Numbering continues after the highest LINE_ID already in LoadOrderDetails, or starts
            // at one. For example, with a current maximum of 3, two new picks get 4 and 5.
            decimal lineId = LoadOrderDetails != null && LoadOrderDetails.Count > 0 ? LoadOrderDetails.Max(p => p.LINE_ID) : decimal.Zero;
            foreach (var pickId in pickIdList)
            {
                // A pick that already has a detail stops the whole call with a business error
                // instead of being skipped.
                if (oldLoadOrderDetail.FirstOrDefault(s => s.PICK_ID == pickId) != null)
                {
                    //当前拣货记录已经生成过了
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Outbound_000086"), pickId));
                }
                var pickModel = PickDetails.FirstOrDefault(s => s.PICK_ID == pickId);
                // Requested pick ids with no matching pick record produce no detail and no error.
                if (pickModel != null)
                {
                    var detailModel = new load_order_detail();
                    detailModel.LOAD_ID = _loadOrder.LOAD_ID;
                    lineId++;
                    detailModel.LINE_ID = lineId;
                    detailModel.PICK_ID = pickId;
                    detailModel.WH_ID = pickModel.WH_ID;
                    detailModel.SHIPPING_ORDER_ID = pickModel.SHIPPING_ORDER_ID;
                    detailModel.ORDER_LINE_ID = pickModel.ORDER_LINE_ID;
                    detailModel.OWNER_ID = pickModel.OWNER_ID;
                    detailModel.SKU_ID = pickModel.SKU_ID;
                    detailModel.SKU_NAME = pickModel.SKU_NAME;
                    detailModel.LPN_ID = pickModel.TO_LPN_ID;
                    detailModel.CASE_ID = pickModel.TO_CASE_ID;
                    // Caller-supplied UDF values and external order id are copied only when the
                    // current user's TTID equals this literal and the DTO list has an entry for
                    // the pick.
                    if (User.TTID == "jalvavia")
                    {
                        if (odDto != null && odDto.Any())
                        {
                            var dtoModel = odDto.Find(x => x.PICK_ID == pickId);
                            if (dtoModel != null)
                            {
                                detailModel.LOD_UDF1 = dtoModel.LOD_UDF1;
                                detailModel.LOD_UDF2 = dtoModel.LOD_UDF2;
                                detailModel.LOD_UDF3 = dtoModel.LOD_UDF3;
                                detailModel.LOD_UDF4 = dtoModel.LOD_UDF4;
                                detailModel.EXTERNAL_ORDER_ID = dtoModel.EXTERNAL_ORDER_ID;
                            }
                        }
                    }
                    // Only a complete load records the picked quantity as already loaded;
                    // otherwise LOAD_QTY is left as the new model has it.
                    if (isCompleteLoad)
                    {
                        detailModel.LOAD_QTY = pickModel.PICKED_QTY;
                    }
                    detailModel.PLAN_LOAD_QTY = pickModel.PICKED_QTY;
                    //状态
                    if (detailModel.LOAD_QTY.GetDecValue() == decimal.Zero)
                    {
                        detailModel.LOAD_STATUS = DTO.Enum.LoadOrderStatus.New.ToString();
                    }
                    else if (detailModel.PLAN_LOAD_QTY.GetDecValue() == detailModel.LOAD_QTY.GetDecValue())
                    {
                        detailModel.LOAD_STATUS = DTO.Enum.LoadOrderStatus.Load.ToString();
                    }
                    else if (detailModel.LOAD_QTY.GetDecValue() > detailModel.PLAN_LOAD_QTY.GetDecValue())
                    {
                        detailModel.LOAD_STATUS = DTO.Enum.LoadOrderStatus.PartLoad.ToString();
                    }
                    detailModel.EA_UOM_ID = pickModel.EA_UOM_ID;
                    detailModel.UOM_ID = pickModel.UOM_ID;
                    detailModel.PACK_ID = pickModel.PACK_ID;
                    detailModel.PACK_QTY = pickModel.PACK_QTY;
                    var so = soGroupList.FirstOrDefault(s => s.SHIPPING_ORDER_ID == pickModel.SHIPPING_ORDER_ID);
                    // A value taken from the DTO above wins; the shipping order's external id
                    // fills it only when it is still null.
                    detailModel.EXTERNAL_ORDER_ID = detailModel.EXTERNAL_ORDER_ID ?? so?.EXTERNAL_ORDER_ID;
                    var lotD = lotDatas.FirstOrDefault(p => p.LOT == pickModel.LOT);
                    // Totals are picked quantity times the lot's per-unit figures, for example 10
                    // × 2.5 net weight gives 25. They are zero when the lot is not found.
                    detailModel.TOTAL_NET_WGT = (lotD != null) ? (pickModel.PICKED_QTY * lotD.NET_WGT).GetDecValue() : decimal.Zero;
                    detailModel.TOTAL_GROSS_WGT = (lotD != null) ? (pickModel.PICKED_QTY * lotD.GROSS_WGT).GetDecValue() : decimal.Zero;
                    detailModel.TOTAL_VOLUME = (lotD != null) ? (pickModel.PICKED_QTY * lotD.VOLUME).GetDecValue() : decimal.Zero;
                    detailModel.LOT = pickModel.LOT;
                    //客户信息
                    var temp_so = shippingOrderTrans.FirstOrDefault(p => p.SHIPPING_ORDER_ID == pickModel.SHIPPING_ORDER_ID);
                    if (temp_so != null)
                    {
                        detailModel.CUSTOMER_ID = temp_so.CUSTOMER_ID;
                        detailModel.CUSTOMER_NAME = temp_so.CUSTOMER_NAME;
                    }
                    // Runs after every field is set, just before the detail is returned and
                    // cached.
                    AutoFillModelData(detailModel);
                    loadOrderDetailList.Add(detailModel);
                    LoadOrderDetails.Add(detailModel);
                }
            }
            return loadOrderDetailList;
        }

        /// <summary>
        /// 更新发运路线单明细的状态
        /// </summary>
        private void UpdateLoadOrderDetailStatus(load_order_detail loadDetailModel)
        {
            //状态
            if (loadDetailModel.LOAD_QTY.GetDecValue() == decimal.Zero)
            {
                // Zero loaded maps to New, loaded equal to planned maps to Load, and loaded below
                // planned maps to PartLoad. For example, plan 10 and load 4 gives PartLoad.
                loadDetailModel.LOAD_STATUS = DTO.Enum.LoadOrderStatus.New.ToString();
            }
            else if (loadDetailModel.PLAN_LOAD_QTY.GetDecValue() == loadDetailModel.LOAD_QTY.GetDecValue())
            {
                // When LOAD_QTY exceeds PLAN_LOAD_QTY, none of the branches match and LOAD_STATUS
                // keeps its previous value.
                loadDetailModel.LOAD_STATUS = DTO.Enum.LoadOrderStatus.Load.ToString();
            }
            else if (loadDetailModel.LOAD_QTY.GetDecValue() < loadDetailModel.PLAN_LOAD_QTY.GetDecValue())
            {
                loadDetailModel.LOAD_STATUS = DTO.Enum.LoadOrderStatus.PartLoad.ToString();
            }
        }

        public void SetPickDetails(List<shipping_pick_detail> pickDatas)
        {
            if (_pickDetailList == null)
            {
                // On the first call the passed list itself becomes the cache, so later AddRange
                // calls extend that same list object.
                _pickDetailList = pickDatas;
            }
            else
            {
                var pickIds = _pickDetailList.Select(s => s.PICK_ID).ToList();
                // Only records whose PICK_ID is not cached yet are added, so reloading a pick
                // never replaces the cached record. Duplicates inside pickDatas itself are not
                // filtered.
                _pickDetailList.AddRange(pickDatas.Where(w => !pickIds.Contains(w.PICK_ID)).ToList());
            }
        }

        private List<shipping_pick_detail> PickDetails
        {
            get
            {
                // Creating the list on first read lets callers query and add to PickDetails
                // without null checks, even before SetPickDetails has run.
                if (_pickDetailList == null)
                {
                    _pickDetailList = new List<shipping_pick_detail>();
                }
                return _pickDetailList;
            }
        }
    }
}
