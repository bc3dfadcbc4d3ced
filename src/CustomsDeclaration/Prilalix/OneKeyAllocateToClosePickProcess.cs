/*
 * Turns a one-key allocation request for a shipping order into pick detail rows, and works out
 * which order lines can then be closed. Init stores the order id and the edited detail rows, and
 * must run before Picked. Picked reads the order, its details and its UDF rows from the shared
 * order cache. It collects the closable lines of the WRC zone. For every other requested row it
 * matches stock by owner, SKU, location and optional lot attribute, then builds pick rows through
 * GenerateDetails. The results are read back through PickDatas and CloseLineIds after Picked.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;


namespace SCM.WMS7.Service.CustomsDeclaration.Prilalix
{
    public partial class OneKeyAllocateToClosePickProcess
    {
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private CacheOwnerInfo _ownerInfo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        private CacheShippingOrderRelatedData orderRelatedData;

        /// <summary>
        /// Pick rows built by the latest Picked call; it is replaced with a new list each time
        /// Picked runs.
        /// </summary>
        private List<shipping_pick_detail> nowPickDatas;

        private List<vinventory> nowInvDats;

        /// <summary>
        /// Edited rows passed to Init; several rows can share one LINE_ID when a line is taken from
        /// more than one location or lot.
        /// </summary>
        private List<ShippingOrderDetailEditDTO> detailDtos;
        /// <summary>
        /// Holds every detail of the order at first, then only the lines named in detailDtos once
        /// Picked narrows it.
        /// </summary>
        private List<shipping_order_detail> details;
        private List<shipping_detail_udf> udfs;

        private string shippingOrderId;
        private shipping_order order;

        private string ownerId;

        /// <summary>
        /// Line ids to close; Picked only appends to it, so it must already hold a list before
        /// Picked runs.
        /// </summary>
        private List<decimal> closeLineIds;

        public void Init(string shippingOrderId, List<ShippingOrderDetailEditDTO> shippingOrderDetailList)
        {
            detailDtos = shippingOrderDetailList;
            this.shippingOrderId = shippingOrderId;
        }


        public List<shipping_pick_detail> PickDatas
        {
            get { return nowPickDatas; }
        }


        public void Picked()
        {

            orderRelatedData.Register(shippingOrderId);
            details = orderRelatedData.GetDetails();
            udfs = orderRelatedData.GetDetailUdfs();
            order = orderRelatedData.GetOrder();

            #region 只取WRC

            var processZoneIds = new List<string>()
            {
                "WRC",
            };
            // Zone ids are matched case-insensitively against the list but are kept in their
            // original spelling for the lookup below.
            var wrcZoneIds = detailDtos
                .Where(p => !string.IsNullOrEmpty(p.ZONE_ID) && processZoneIds.Contains(p.ZONE_ID.ToUpper()))
                .Select(s => s.ZONE_ID).Distinct().ToList();

            if (wrcZoneIds != null && wrcZoneIds.Any())
            {
                // This runs before details is narrowed, so every order line in a WRC zone is
                // marked for closing, not only the requested ones.
                var tmpLineIds = details.Where(p => wrcZoneIds.Contains(p.ZONE_ID)).Select(p => p.LINE_ID).ToList();
                closeLineIds.AddRange(tmpLineIds);
            }

            #endregion

            CheckParam();
            var lineIds = detailDtos.Select(p => p.LINE_ID).Distinct().ToList();
            // Limits the details to requested lines, so the per-line lookups below see only these.
            details = details.Where(p => lineIds.Contains(p.LINE_ID)).ToList();
            var invData = GetInvs();
            CommonMethod.CheckMsg(invData == null || !invData.Any(), "库存不存在,请检查!");

            var detailDtoGroup = detailDtos.GroupBy(p => p.LINE_ID)
                .ToDictionary(k => k.Key, v => v.ToList());
            nowPickDatas = new List<shipping_pick_detail>();


            foreach (var detailDtoGrp in detailDtoGroup)
            {
                var detail = details.FirstOrDefault(p => p.LINE_ID == detailDtoGrp.Key);
                var udf = udfs.FirstOrDefault(p => p.LINE_ID == detailDtoGrp.Key);

                var detailDtoItems = detailDtoGrp.Value;

                udf.SOD_UDF25 = detailDtoItems.FirstOrDefault()?.SOD_UDF25;
                //根据字段规则自动获取自定义字段值
                CommonMethod.AutoFillModelData(udf, _unity);

                List<shipping_pick_detail> currentPickDatas = new List<shipping_pick_detail>();
                foreach (var detailDto in detailDtoItems)
                {
                    // Candidate stock must belong to the order's owner, match the row's SKU and
                    // location, and have a positive available quantity.
                    IEnumerable<vinventory> availInvItems = invData.Where(p =>
                        p.OWNER_ID == ownerId
                        && p.SKU_ID == detailDto.SKU_ID
                        && p.LOC == detailDto.LOC
                        && p.AVAILABLE_QTY > 0);
                    // An empty LOT_ATTR06 leaves the lot open, so stock of any lot at that
                    // location qualifies.
                    if (!string.IsNullOrEmpty(detailDto.LOT_ATTR06))
                    {
                        availInvItems = availInvItems.Where(p => p.LOT_ATTR06 == detailDto.LOT_ATTR06);
                    }

                    var availInvData = availInvItems.ToList();

                    CommonMethod.CheckMsg(invData == null || !invData.Any(), "库存不存在,请检查!");
                    var inventoryBalance = availInvData.Sum(p => p.AVAILABLE_QTY.GetValueOrDefault());
                    var availableQty = availInvData.Sum(p => p.AVAILABLE_QTY);
                    // Rejects the row when the summed available stock is short; stock rows of 3
                    // and 4 give 7, so a request of 8 fails and 7 passes.
                    CommonMethod.CheckMsg(availableQty < detailDto.ALLOCATED_QTY, $"剩余可用库存{inventoryBalance}小于分配数量{detailDto.ALLOCATED_QTY},请检查!");
                    var availableQty1 = detailDto.ALLOCATED_QTY.GetValueOrDefault();
                    // GenerateDetails gets the whole requested quantity together with the
                    // candidate stock rows, and its rows count toward both this line and the
                    // overall result.
                    var pickDatas = GenerateDetails(detail, availInvData, availableQty1);
                    currentPickDatas.AddRange(pickDatas);
                    nowPickDatas.AddRange(pickDatas);
                }

                #region 判断是否还存在拣货，如执行一键后剩余数量是否为0，是则加入到关闭行号

                // Lines whose rows include a WRC zone are skipped here, because they were already
                // added to the close list above.
                if (detailDtoGrp.Value.All(p => !processZoneIds.Contains(p.ZONE_ID)))
                {
                    var allocatedQty = currentPickDatas.Sum(p => p.ALLOCATED_QTY);

                    // The quantity allocated in this run is combined with the line's existing
                    // allocated, picked and shipped quantities, and the result is compared with
                    // ORDER_QTY.
                    var totalOpenQty = CommonMethod.GetDecPlus(allocatedQty, detail.ALLOCATED_QTY, detail.PICKED_QTY,
                            detail.SHIPPED_QTY);
                    if (totalOpenQty == detail.ORDER_QTY)
                    {
                        closeLineIds.Add(detail.LINE_ID);
                    }
                }
                #endregion
            }
        }


        public List<decimal> CloseLineIds => closeLineIds;
    }
}
