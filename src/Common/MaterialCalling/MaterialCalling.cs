/*
 * Turns a material call request into stock movements, in one of two forms: move lines that bring
 * stock from each material's PFEP storage location to its consume station, or a single urgent
 * shipping order with its pick details. Both classes hold the same three inputs (the request, a
 * SKU-to-PFEP map and an inventory snapshot). `Init` must be called before any `GetProcessData`
 * overload. For shipping, the order built by the first overload is expected to be saved before the
 * second overload allocates picks for its saved detail rows.
 */
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api.MaterialCalling;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.MaterialCalling
{
    public class GenerateMoveOrderProcess
    {
        private IWmsWorkContext unity;

        private MaterialCallingDTO request;
        private Dictionary<string, pfep_production_line> skuPFEPMap;
        private List<vinventory> invs;

        public GenerateMoveOrderProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// The map must hold every `SkuId` in `request.Materials`; a missing key throws
        /// `KeyNotFoundException` in `GetProcessData`.
        /// </summary>
        public void Init(MaterialCallingDTO request, Dictionary<string, pfep_production_line> skuPFEPMap, List<vinventory> invs)
        {
            this.request = request;
            this.skuPFEPMap = skuPFEPMap;
            this.invs = invs;
        }

        /// <summary>
        /// The move lines of the call: each material's call quantity taken from its stock on the PFEP storage
        /// location, row by row, to the PFEP consume station.
        /// </summary>
        public List<InvMoveDetailEditDTO> GetProcessData()
        {
            var details = new List<InvMoveDetailEditDTO>();
            foreach (var material in request.Materials)
            {
                var skuPFEP = skuPFEPMap[material.SkuId];
                // A null `CallQty` becomes 0, so the inner loop stops at once and that material
                // yields no move lines.
                decimal restQty = material.CallQty.GetValueOrDefault();
                // Rows are used in list order, and only rows with positive quantity on the PFEP
                // storage location count. If they sum to less than the call quantity, the lines
                // cover only what is there and no error is raised.
                foreach (var inv in invs.Where(x => x.SKU_ID == skuPFEP.SKU_ID && x.LOC == skuPFEP.STORAGE_LOC && x.INV_QTY > 0))
                {
                    if (restQty <= 0) break;
                    // Example: call 30 against rows of 20 and 15 gives a move of 20, then a move
                    // of 10; rest becomes 0 and the loop breaks before any third row.
                    var qty = System.Math.Min(inv.INV_QTY, restQty);
                    var detail = new InvMoveDetailEditDTO();
                    detail.Extend(inv);
                    detail.TO_LOC = skuPFEP.MATERIAL_CONSUME_STATION;
                    // The destination keeps the source LPN and case, so the stock arrives at the
                    // consume station on the same container.
                    detail.TO_LPN_ID = inv.LPN_ID;
                    detail.TO_CASE_ID = inv.CASE_ID;
                    detail.MOVE_QTY = qty;
                    details.Add(detail);
                    restQty -= qty;
                }
            }
            return details;
        }
    }

    public class GenerateShippingOrderProcess : IGenerateBatchShippingOrderProcess
    {
        private AllocationProcessor allocationProc;

        private MaterialCallingDTO request;
        private Dictionary<string, pfep_production_line> skuPFEPMap;
        private List<vinventory> invs;

        public GenerateShippingOrderProcess(AllocationProcessor allocationProc)
        {
            this.allocationProc = allocationProc;
        }

        public void Init(MaterialCallingDTO request, Dictionary<string, pfep_production_line> skuPFEPMap, List<vinventory> invs)
        {
            this.request = request;
            this.skuPFEPMap = skuPFEPMap;
            this.invs = invs;
        }

        public List<ShippingOrderEditDTO> GetProcessData()
        {
            // The owner comes from the first inventory row; an empty `invs` makes `First()` throw
            // `InvalidOperationException`.
            var order = new ShippingOrderEditDTO
            {
                OWNER_ID = invs.First().OWNER_ID,
                ORDER_TYPE_SC = "UrgentMaterialCall",
                EXTERNAL_ORDER_ID = request.ExternalId,
            };
            foreach (var material in request.Materials)
            {
                // One detail per material, with no check against stock here. `LOC` is set to the
                // PFEP storage location so that the later allocation looks only there.
                order.ShippingOrderDetailList.Add(new ShippingOrderDetailEditDTO
                {
                    SKU_ID = material.SkuId,
                    ORDER_QTY = material.CallQty,
                    LOC = skuPFEPMap[material.SkuId].STORAGE_LOC,
                });
            }
            return new List<ShippingOrderEditDTO> { order };
        }

        public List<ShippingPickDetailQueryDTO> GetProcessData(List<shipping_order_detail> orderDetails)
        {
            var pickDetails = new List<ShippingPickDetailQueryDTO>();
            foreach (var detail in orderDetails)
            {
                // Allocation for each detail is limited to inventory rows of the same SKU and
                // location, and is done one detail at a time.
                var invsBySkuLoc = invs.Where(x => x.SKU_ID == detail.SKU_ID && x.LOC == detail.LOC).ToList();
                // `ORDER_QTY.Value` throws if a saved detail has no quantity.
                pickDetails.AddRange(allocationProc.GenerateShippingPickDetails(new List<shipping_order_detail> { detail }, invsBySkuLoc, detail.ORDER_QTY.Value, false));
            }
            return pickDetails;
        }
    }
}
