/*
 * Builds a sampling shipping order from a qc record and its split detail lines, then allocates
 * pick details for saved order lines against inventory at the same lot, location, LPN and case.
 * Init must follow construction to supply the order and qc ids, the function that returns split qc
 * details, and the unit of measure. GetProcessData copies the qc header and converts each detail's
 * QC_QTY into units of uomId. The overload that takes order details queries vinventory, groups
 * both sides by InvKeyFields, and checks quantities before allocating.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor
{
    public class QcGenerateShippingOrderDetailProcess : IGenerateShippingOrderProcess
    {
        CrudRepositoryBase repo;
        OrderProcessor.AllocationProcessor allocationProc;

        /// <summary>
        /// Invoked anew wherever details are needed, so GetDetailProcessData and the pick overload
        /// each make their own call to it.
        /// </summary>
        Func<List<qc_detail>> getSplitQcDetailFun;
        string qcId;
        string shippingOrderId;
        ISkuPackService skuPackService;
        string uomId;
        CacheLocationData cacheLocationData;

        public QcGenerateShippingOrderDetailProcess(CrudRepositoryBase repo,
            OrderProcessor.AllocationProcessor allocationProc,
            ISkuPackService skuPackService,
            CacheLocationData cacheLocationData)
        {
            this.repo = repo;
            this.allocationProc = allocationProc;
            this.skuPackService = skuPackService;
            this.cacheLocationData = cacheLocationData;
        }

        public void Init(string shippingOrderId, string qcId, Func<List<qc_detail>> getSplitQcDetailFun, string uomId)
        {
            this.getSplitQcDetailFun = getSplitQcDetailFun;
            this.qcId = qcId;
            this.shippingOrderId = shippingOrderId;
            this.uomId = uomId;
        }

        public ShippingOrderEditDTO GetProcessData()
        {
            var result = new ShippingOrderEditDTO();
            var qcEntity = repo.GetByID<qc>(qcId);
            result.Extend<ShippingOrderEditDTO, qc>(qcEntity);
            result.ORDER_TYPE_SC = "Sampling";
            result.EXTERNAL_ORDER_ID = qcId;
            result.ShippingOrderDetailList = GetDetailProcessData();

            return result;
        }

        public List<ShippingOrderDetailEditDTO> GetDetailProcessData()
        {
            GetMaxShippingDetialLineId();
            var qcDetails = getSplitQcDetailFun().Select(s =>
            {
                var location = cacheLocationData.GetLocation(s.LOC);
                // Null when the location is not found, in which case the LPN is kept; only "Y"
                // triggers the substitution.
                var isLoseIdLoc = location?.IS_LOSE_ID;

                var detail = new ShippingOrderDetailEditDTO();
                detail.Extend<ShippingOrderDetailEditDTO, qc_detail>(s);

                // The shared pack service is re-initialised for each line, so the pack lookup
                // always uses that line's PACK_ID.
                skuPackService.Init(s.PACK_ID);
                // Converts the sampled quantity into uomId units; for example, 24 sampled with a
                // pack quantity of 6 gives 4. A null PACK_QTY becomes a divisor of 0.
                detail.ORDER_QTY = s.QC_QTY / skuPackService.GetPackByUom(uomId).PACK_QTY.GetValueOrDefault();

                detail.LPN_ID = isLoseIdLoc == "Y" ? "N/A" : detail.LPN_ID; //如果是失密的库位默认一个N/A

                return detail;
            });

            return qcDetails.ToList();
        }

        public List<ShippingPickDetailQueryDTO> GetProcessData(List<shipping_order_detail> orderDetails)
        {
            // Search parameters are built from the split qc details on LOT, LOC, LPN_ID and
            // CASE_ID with grouping on. The selector maps each field name to the detail's value,
            // and any other name falls through to CASE_ID.
            var sp = CommonMethod.BuildKeyOrGroupSearchParameters(getSplitQcDetailFun(), (field, d) =>
              {
                  var location = cacheLocationData.GetLocation(d.LOC);
                  var isLoseIdLoc = location?.IS_LOSE_ID;

                  switch (field)
                  {
                      case "LOT":
                          return d.LOT;
                      case "LOC":
                          return d.LOC;
                      case "LPN_ID":
                          // Uses the same N/A substitution as GetDetailProcessData, so stock on
                          // such locations is searched under the LPN the order detail carries.
                          return isLoseIdLoc == "Y" ? "N/A" : d.LPN_ID;
                      default: return d.CASE_ID;
                  }
              }, needGroup: true, "LOT", "LOC", "LPN_ID", "CASE_ID");

            // Matching inventory is keyed by InvKeyFields, the same key used for the order details
            // below, so each group finds its stock by dictionary lookup.
            var invs = repo
                .GetByPage<vinventory>(sp)
                .ToList()
                .GroupBy(n => n.GenerateUniqueKey(SCM.WMS7.DTO.Const.ModelMutilKeyFields.InvKeyFields))
                .ToDictionary(n => n.Key, n => n.ToList());
            var result = new List<ShippingPickDetailQueryDTO>();
            var group = orderDetails.GroupBy(n => n.GenerateUniqueKey(SCM.WMS7.DTO.Const.ModelMutilKeyFields.InvKeyFields))
                .ToDictionary(k => k.Key, n => n.ToList());

            foreach (var item in group)
            {
                var curOrderDetails = item.Value;
                var orderDetail = item.Value.First();
                // With no inventory under the key, the message reports the available quantity as
                // 0.
                if (!invs.ContainsKey(item.Key))
                    throw new BusinessException(C.R("货主") + ":" + orderDetail.OWNER_ID + C.R("货品") + ":" + orderDetail.SKU_ID + "库存[" + item.Key + "]数量不足" + "[0]");
                var curvs = invs[item.Key];
                // For example, 8 available against orders totalling 10 throws, and the message
                // cites 8.
                if (curvs.Sum(n => n.AVAILABLE_QTY) < curOrderDetails.Sum(n => n.ORDER_QTY))
                    throw new BusinessException($"{C.R("货主")}:{orderDetail.OWNER_ID}{C.R("货品")}:{orderDetail.SKU_ID}库存[{item.Key}]数量不足[{curvs.Sum(n => n.AVAILABLE_QTY)}]");
                // Each key group is allocated with its own rows and summed quantity, where a null
                // ORDER_QTY counts as 0.
                result.AddRange(allocationProc.GenerateShippingPickDetails(curOrderDetails,
                         curvs,
                         curOrderDetails.Sum(s => s.ORDER_QTY.GetValueOrDefault()),
                         false));
            }
            return result;

        }

        /// <summary>
        /// Returns zero when no shipping order id is set; otherwise returns the largest LINE_ID
        /// among that order's existing detail lines.
        /// </summary>
        private decimal GetMaxShippingDetialLineId()
        {
            if (String.IsNullOrEmpty(shippingOrderId))
                return decimal.Zero;
            return repo.GetQueryableByQuery<shipping_order_detail>(s => s.SHIPPING_ORDER_ID == shippingOrderId).Max(m => m.LINE_ID);
        }
    }
}
