/*
 * Builds pick-detail rows that allocate located inventory to chosen shipping order lines, and
 * gathers the ids of lines that end up fully covered or sit in a WRC zone. The caller constructs
 * it, calls Init with the order id and per-line allocation DTOs, then Picked, then reads PickDatas
 * and CloseLineIds. Picked loads the order, its lines and their UDF rows from the cached order
 * data and validates the request in CheckParam. It then loads candidate inventory in GetInvs and,
 * for each DTO, hands the matching inventory rows to GenerateDetails, which spreads the requested
 * quantity across them. Everything is passed between these steps through instance fields.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
namespace SCM.WMS7.Service.CustomsDeclaration.Prilalix
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using SCM.WMS7.DTO.Api;
    using static SCM.WMS7.DTO.AutoMapper;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.Cache;
    using SCM.WMS7.Service.Common.EFEx;
    using SCM.WMS7.Service.IService;
    
    public class OneKeyAllocateToClosePickProcess
    {
        /// <summary>
        /// Work context used to resolve every collaborator, both here and per call in
        /// GenerateDetails.
        /// </summary>
        IWmsWorkContext _unity;
        CrudRepositoryBase _repo;
        CacheOwnerInfo _ownerInfo;
        UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        CacheShippingOrderRelatedData orderRelatedData;
        /// <summary>
        /// Rows produced by the last Picked call; null until Picked runs.
        /// </summary>
        List<shipping_pick_detail> nowPickDatas;
        List<vinventory> nowInvDats;
        List<ShippingOrderDetailEditDTO> detailDtos;
        List<shipping_order_detail> details;
        List<shipping_detail_udf> udfs;
        string shippingOrderId;
        shipping_order order;
        /// <summary>
        /// Set by GetInvs and read by the inventory filter in Picked, so GetInvs must run before
        /// that filter.
        /// </summary>
        string ownerId;
        /// <summary>
        /// Created once here and only appended to, so repeated Picked calls on one instance add to
        /// the same list.
        /// </summary>
        List<decimal> closeLineIds;

        public OneKeyAllocateToClosePickProcess(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _ownerInfo = _unity.Resolve<CacheOwnerInfo>();
            unitOfWorkWrap =
                _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            orderRelatedData = _unity.Resolve<CacheShippingOrderRelatedData>();
            closeLineIds = new List<decimal>();
        }

        /// <summary>
        /// Only stores the inputs; nothing is loaded until Picked, which needs both values set.
        /// </summary>
        public void Init(string shippingOrderId,
                         List<ShippingOrderDetailEditDTO> shippingOrderDetailList)
        {
            this.detailDtos = shippingOrderDetailList;
            this.shippingOrderId = shippingOrderId;
        }

        
        public List<shipping_pick_detail> PickDatas
        {
            get { return nowPickDatas; }
        }
        
        public void Picked()
        {
            // Register must come first: the Get calls below read the data registered for this
            // order id.
            orderRelatedData.Register(shippingOrderId, null);
            details = orderRelatedData.GetDetails();
            udfs = orderRelatedData.GetDetailUdfs();
            order = orderRelatedData.GetOrder();

            List<string> processZoneIds = new List<string>() { "WRC" };

            // Zone ids are upper-cased only for this test, so a DTO zone of "wrc" still counts,
            // but the original spelling is what gets matched below.
            var wrcZoneIds = detailDtos.Where(p => ! string.IsNullOrEmpty(p.ZONE_ID)
                                                   && processZoneIds.Contains(p.ZONE_ID.ToUpper())).Select(s => s.ZONE_ID).Distinct().ToList();

            if (wrcZoneIds != null && wrcZoneIds.Any())
            {
                // details is still the full line list here, before the narrowing further down, so
                // every order line in such a zone is added, not only the lines named in the DTOs.
                List<decimal> wrcLineIds = details.Where(p => wrcZoneIds.Contains(p.ZONE_ID)).Select(p => p.LINE_ID).ToList();
                closeLineIds.AddRange(wrcLineIds);
            }

            // CheckParam reads details and udfs, so it must run after they are loaded above.
            CheckParam();
            var lineIds = detailDtos.Select(p => p.LINE_ID).Distinct().ToList();
            // Keeps only the lines the DTOs name; CheckParam has already required each of them to
            // exist.
            details = details.Where(p => lineIds.Contains(p.LINE_ID)).ToList();

            List<vinventory> invs = GetInvs();
            CommonMethod.CheckMsg(invs == null
                                  || ! invs.Any(), "库存不存在,请检查!");
            // Several DTOs may target one line, for example one per location or lot, so they are
            // handled together per line.
            var dtoGrps = detailDtos.GroupBy(p => p.LINE_ID)
                                    .ToDictionary(k => k.Key, v => v.ToList());
            nowPickDatas = new List<shipping_pick_detail>();
            foreach (var detailDtoGrp in dtoGrps)
            {
                shipping_order_detail orderDetail = details.FirstOrDefault(p => p.LINE_ID
                                                                                == detailDtoGrp.Key);
                shipping_detail_udf udf = udfs.FirstOrDefault(p => p.LINE_ID
                                                                   == detailDtoGrp.Key);
                
                
                
                List<ShippingOrderDetailEditDTO> _detailDtoGrp = detailDtoGrp.Value;
                if (udf != null)
                {
                    // Every DTO of the line is treated alike here: the line's UDF takes SOD_UDF25
                    // from the first DTO of the group. CheckParam rejects lines where this value
                    // is already set.
                    udf.SOD_UDF25 = _detailDtoGrp.FirstOrDefault()?.SOD_UDF25;
                    CommonMethod.AutoFillModelData(udf, _unity);
                }

                List<shipping_pick_detail> pickDetails = new List<shipping_pick_detail>();

                foreach (ShippingOrderDetailEditDTO detailDto in _detailDtoGrp)
                {
                    // Narrows the shared inventory list to this DTO's exact SKU and location pair,
                    // since GetInvs matched SKUs and locations independently. The AVAILABLE_QTY
                    // test matters because GenerateDetails lowers quantities on these same
                    // objects, so stock used by an earlier DTO in this call is not offered again.
                    var invsTem = invs.Where(p =>
                                             {
                                                 return p.OWNER_ID == ownerId
                                                        && p.SKU_ID
                                                        == detailDto.SKU_ID
                                                        && p.LOC
                                                        == detailDto.LOC
                                                        && p.AVAILABLE_QTY
                                                        > 0;
                                             });
                    // Without a LOT_ATTR06 on the DTO, any fetched lot value is accepted,
                    // including rows with an empty one.
                    if (! string.IsNullOrEmpty(detailDto.LOT_ATTR06))
                    {
                        invsTem = invsTem.Where(p => p.LOT_ATTR06
                                                     == detailDto.LOT_ATTR06);
                    }

                    List<vinventory> invListTem = invsTem.ToList();

                    CommonMethod.CheckMsg(invs == null
                                          || ! invs.Any(), "库存不存在,请检查!");

                    var allAvailableQty = invListTem.Sum(p => p.AVAILABLE_QTY
                                                                     .GetValueOrDefault());

                    // The nullable Sum skips nulls and yields 0 for no rows. If the DTO has no
                    // ALLOCATED_QTY, the lifted comparison is false and the check does not fire.
                    CommonMethod.CheckMsg(invListTem.Sum(p => p.AVAILABLE_QTY)
                                          < detailDto.ALLOCATED_QTY,
                                          string.Format("剩余可用库存{0}小于分配数量{1},请检查!",
                                                        allAvailableQty,
                                                        detailDto.ALLOCATED_QTY));

                    // A missing quantity becomes 0, which makes GenerateDetails stop before
                    // creating any row.
                    decimal need = detailDto.ALLOCATED_QTY.GetValueOrDefault();

                    var mc = GenerateDetails(orderDetail, invListTem, need,
                                             null);
                    pickDetails.AddRange(mc);
                    nowPickDatas.AddRange(mc);
                }

                // The exact-case Contains means a lower-case "wrc" DTO still gets this
                // full-allocation test.
                if (_detailDtoGrp.All(p => ! processZoneIds.Contains(p.ZONE_ID)))
                {
                    // 检查是否完全分配
                    decimal? totalInWH = pickDetails.Sum(p => p.ALLOCATED_QTY);
                    // Adds this call's allocation to the line's existing allocated, picked and
                    // shipped quantities. The line is collected only when the total equals
                    // ORDER_QTY exactly.
                    decimal alreadyQty = CommonMethod.GetDecPlus(totalInWH, orderDetail.ALLOCATED_QTY, orderDetail.PICKED_QTY, orderDetail.SHIPPED_QTY);
                    if (alreadyQty == orderDetail.ORDER_QTY)
                    {
                        closeLineIds.Add(orderDetail.LINE_ID);
                    }
                }
            }
        }

        public List<decimal> CloseLineIds
        {
            get { return closeLineIds; }
        }

        /// <summary>
        /// Fills the requested quantity from the inventory rows in list order, taking as much as
        /// each row has. For example, needing 10 from rows with 6 and 8 gives a row of 6, then
        /// min(4, 8) = 4 once the remainder is reduced, and stops. Each used inventory object has
        /// its AVAILABLE_QTY lowered in place. The call in Picked passes null for udf.
        /// </summary>
        private List<shipping_pick_detail> GenerateDetails(shipping_order_detail shippOrderDetail,
                                                           List<vinventory> invs,
                                                           decimal canAllocatedQty,
                                                           UDFSettingDTO udf)
        {
            // One pack service is re-initialised for each row's PACK_ID rather than resolved per
            // row.
            ISkuPackService skuPackService = _unity.Resolve<ISkuPackService>();
            List<shipping_pick_detail> shippOrderPickDetails = new List<shipping_pick_detail>();

            decimal temQty = canAllocatedQty;
            foreach (var inv in invs)
            {
                decimal temAllocatedQty = Math.Min(temQty, inv.AVAILABLE_QTY.GetValueOrDefault());
                // The check runs after Math.Min, so when the remainder is already 0 the loop ends
                // before emitting a zero-quantity row.
                if (temQty == 0M)
                {
                    break;
                }

                shipping_pick_detail shippOrderPickDetail = new shipping_pick_detail();
                shippOrderPickDetail.OWNER_ID = shippOrderDetail.OWNER_ID;
                shippOrderPickDetail.SKU_OWNER_ID = shippOrderDetail.SKU_OWNER_ID;
                shippOrderPickDetail.SKU_ID = shippOrderDetail.SKU_ID;
                shippOrderPickDetail.SKU_NAME = shippOrderDetail.SKU_NAME;
                shippOrderPickDetail.WH_ID = shippOrderDetail.WH_ID;
                shippOrderPickDetail.SHIPPING_ORDER_ID = shippOrderDetail.SHIPPING_ORDER_ID;
                shippOrderPickDetail.ORDER_LINE_ID = shippOrderDetail.LINE_ID;

                shippOrderPickDetail.ORDER_STATUS_SC = OrderStatus
                                                      .New;

                shippOrderPickDetail.LOT = inv.LOT;
                shippOrderPickDetail.KEY_LOT = inv.KEY_LOT;
                shippOrderPickDetail.LPN_ID = inv.LPN_ID;
                shippOrderPickDetail.CASE_ID = inv.CASE_ID;
                shippOrderPickDetail.LOC = inv.LOC;

                // Source and target are set to the same LPN, case and location, so the row picks
                // in place.
                shippOrderPickDetail.TO_LPN_ID = inv.LPN_ID;
                shippOrderPickDetail.TO_CASE_ID = inv.CASE_ID;
                shippOrderPickDetail.TO_LOC = inv.LOC;

                shippOrderPickDetail.PACK_ID = shippOrderDetail.PACK_ID;
                skuPackService.Init(shippOrderPickDetail.PACK_ID);
                // Pack quantity and unit are taken from the EA pack of the line's pack, not from
                // the inventory row.
                shippOrderPickDetail.PACK_QTY = skuPackService.EAPack.PACK_QTY;
                shippOrderPickDetail.UOM_ID = skuPackService.EAPack.UOM_ID;

                shippOrderPickDetail.ALLOCATED_QTY = temAllocatedQty;

                if (udf != null)
                {
                    // Copies UDF settings onto the pick row using the "PICK_" prefix; skipped
                    // whenever udf is null.
                    shippOrderPickDetail.Extend(udf, "PICK_");
                }
                CommonMethod.AutoFillModelData(shippOrderPickDetail, _unity);
                shippOrderPickDetails.Add(shippOrderPickDetail);

                // Both the remaining need and the row's availability drop by the same amount. This
                // keeps later DTOs in this Picked call from reusing the stock.
                temQty = CommonMethod.GetDecReduce(temQty, temAllocatedQty);
                inv.AVAILABLE_QTY = CommonMethod.GetDecReduce(inv.AVAILABLE_QTY, temAllocatedQty);
            }

            return shippOrderPickDetails;
        }

        private List<vinventory> GetInvs()
        {
            // Inventory belongs to the SKU owner when the order names one; otherwise it belongs to
            // the order owner.
            ownerId = ! string.IsNullOrEmpty(order.SKU_OWNER_ID)
                          ? order.SKU_OWNER_ID
                          : order.OWNER_ID;

            // 获得库存
            var skuIds = detailDtos.Select(p => p.SKU_ID).Distinct().ToList();
            var locs = detailDtos.Select(p => p.LOC).Distinct().ToList();
            var lotAttr06s = detailDtos.Select(p => p.LOT_ATTR06).Distinct().ToList();

            // Matches SKU, location and lot attribute lists independently, so combinations no DTO
            // asked for can come back; Picked filters per DTO afterwards. Rows with an empty
            // LOT_ATTR06 are always included.
            List<vinventory> invs = _repo.GetByQuery<vinventory>(p => p
                                                                          .OWNER_ID
                                                                     == ownerId
                                                                     && skuIds.Contains(p.SKU_ID)
                                                                     && locs.Contains(p.LOC)
                                                                     && (lotAttr06s
                                                                        .Contains(p.LOT_ATTR06)
                                                                         || string
                                                                            .IsNullOrEmpty(p.LOT_ATTR06))
                                                                     && p.AVAILABLE_QTY > 0);
            return invs;
        }

        /// <summary>
        /// Public, but it needs details and udfs loaded by Picked, so calling it before Picked
        /// finds no data.
        /// </summary>
        public void CheckParam()
        {
            // Sums the requested quantity of all DTOs on a line. Nulls are skipped, so a line
            // whose DTOs all lack a quantity totals 0.
            var dtoGrps = detailDtos.GroupBy(p => p.LINE_ID)
                                    .ToDictionary(k => k.Key, v => v.Sum(p => p.ALLOCATED_QTY));
            decimal remainQty = 0;
            foreach (var detailDtoGrp in dtoGrps)
            {
                shipping_order_detail detail = details.FirstOrDefault(p => p.LINE_ID
                                                                           == detailDtoGrp.Key);
                shipping_detail_udf udf = udfs.FirstOrDefault(p => p.LINE_ID
                                                                   == detailDtoGrp.Key);
                CommonMethod.CheckMsg(detail == null,
                                      string.Format("行号{0}不存在,请检查!", detailDtoGrp.Key));

                // A null UDF row passes this check, because the null-conditional gives null, which
                // counts as empty.
                CommonMethod.CheckMsg(! string.IsNullOrEmpty(udf?.SOD_UDF25),
                                      string.Format("行号{0}已回写过,请检查!", detailDtoGrp.Key));
                // The remainder is the ordered quantity minus what is already allocated, picked
                // and shipped. The requested total must not exceed it.
                remainQty = CommonMethod.GetDecReduce(detail.ORDER_QTY, detail.ALLOCATED_QTY, detail.PICKED_QTY, detail.SHIPPED_QTY);

                CommonMethod.CheckMsg(remainQty
                                      < detailDtoGrp.Value,
                                      string.Format("行号{0}本次分配数量{1}大于可分配数量{2},请检查!",
                                                    detailDtoGrp.Key,
                                                    detailDtoGrp.Value,
                                                    remainQty));
            }
        }
    }
}
