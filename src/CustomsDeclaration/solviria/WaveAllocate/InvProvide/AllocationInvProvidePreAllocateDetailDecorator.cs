/*
 * Subtracts quantities already set aside by preallocation details from the inventory rows supplied
 * by the wrapped provider. Init fixes the key fields with SPDL_UDF1 first, and SetFilterProcess
 * can optionally narrow the details; Init must run before GetInvs. For each SKU, GetInvs groups
 * its details by a key built from all those fields. It then matches each inventory row to a group
 * by a key built from the remaining fields plus the row's area. Finally it consumes the row's
 * available quantity against the matching details through the reduce-used service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using SCM.WMS7.Service.Inv.TempUsed;
using SCM.WMS7.Service.Outbound.Inv;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.InvProvide
{
    /// <summary>
    /// 指定出库单明细做为订单预占
    /// </summary>
    public class AllocationInvProvidePreAllocateDetailDecorator : AllocationInvProvideDecorator
    {
        private string[] uniqueKeyFields;
        private ISkuPreAllocateInv skuPreAllocateInv;
        private ReduceUsedService<shipping_preallocate_detail> reduceUsed;
        private CacheLocationData locationData;
        private Quantum.Applications.Process.GenerateData.IDataProcess<List<shipping_preallocate_detail>> filters;

        public AllocationInvProvidePreAllocateDetailDecorator(CacheLocationData locationData, ReduceUsedService<shipping_preallocate_detail> reduceUsed)
        {
            this.locationData = locationData;
            this.reduceUsed = reduceUsed;
        }

        /// <summary>
        /// 设置过滤数据
        /// </summary>
        /// <param name="filters"></param>
        public void SetFilterProcess(Quantum.Applications.Process.GenerateData.IDataProcess<List<shipping_preallocate_detail>> filters)
        {
            this.filters = filters;
        }


        /// <summary>
        /// The caller's list is reordered in place, and First throws if the list is empty.
        /// </summary>
        public void Init(ISkuPreAllocateInv skuPreAllocateInv, List<string> uniqueKeyFields)
        {
            this.skuPreAllocateInv = skuPreAllocateInv;
            //出库单明细关联批次建在第一位
            if (uniqueKeyFields.First() != "SPDL_UDF1")
            {
                uniqueKeyFields.Remove("SPDL_UDF1");
                uniqueKeyFields.Insert(0, "SPDL_UDF1");
            }
            this.uniqueKeyFields = uniqueKeyFields.ToArray();
        }

        public override List<vinventory> GetInvs(List<string> skuIds)
        {
            if (provide == null) { return new List<vinventory>(); }
            List<vinventory> invs = provide.GetInvs(skuIds);
            if (invs.Count == 0) { return invs; }
            // The owner of the first row is used for all of the requested SKUs.
            string ownerId = invs.First().OWNER_ID;

            skuPreAllocateInv.Init(null, ownerId, skuIds);
            // SPDL_UDF1 is left out of the inventory key, and the other fields are renamed to
            // their inventory columns. The row's area id is supplied separately through the areas
            // argument.
            string[] keys = uniqueKeyFields.Skip(1).Select(n => ConvertToInvField(n)).ToArray();
            foreach (string skuId in skuIds)
            {
                List<shipping_preallocate_detail> details = skuPreAllocateInv.GetSkuDetails(skuId);
                if (filters != null)
                {
                    details = filters.Process(details);
                }
                if (details.Count == 0) { continue; }

                List<vinventory> skuInvs = invs.Where(n => n.SKU_ID == skuId).ToList();
                Dictionary<string, List<shipping_preallocate_detail>> cacheDetails = details.GroupBy(n => CommonMethod.GenerateUniqueKey(n, uniqueKeyFields)).ToDictionary(n => n.Key, n => n.ToList());
                // A single-element buffer that is reused for every row of the SKU.
                string[] areas = new string[1];
                foreach (vinventory inv in skuInvs)
                {                    
                    if (inv.AVAILABLE_QTY <= 0) { continue; }
                    // GetArea is read right after registering this row's LOC; a null area gives a
                    // null area id in the key.
                    locationData.Register(inv.LOC);
                    areas[0] = locationData.GetArea()?.AREA_ID;
                    string key = CommonMethod.GenerateUniqueKeyNew(inv, keys, null, areas);

                    if (cacheDetails.ContainsKey(key))
                    {
                        foreach (shipping_preallocate_detail detail in cacheDetails[key])
                        {
                            // Each detail can only give up what the reduce-used service still
                            // reports as free, starting from its PREALLOCATED_QTY. Example: a row
                            // with 10 available and details with 4 and 8 free uses 4, then 6, and
                            // stops at zero.
                            decimal detailCanUsedQty = reduceUsed.GetAvailableQty(detail, detail.PREALLOCATED_QTY ?? 0);
                            if (detailCanUsedQty <= 0) { continue; }
                            decimal useQty = Math.Min(inv.AVAILABLE_QTY ?? 0, detailCanUsedQty);
                            reduceUsed.Reduce(detail, useQty);
                            inv.AVAILABLE_QTY -= useQty;

                            if (inv.AVAILABLE_QTY == 0) { break; }
                        }
                    }
                }
            }

            // All rows are returned, including rows reduced to zero available and rows whose SKU
            // had no details.
            return invs;
        }

        /// <summary>
        /// Maps preallocation detail field names to the matching inventory columns; any other name
        /// passes through unchanged.
        /// </summary>
        private string ConvertToInvField(string preDetailField)
        {
            switch (preDetailField)
            {
                case "SPDL_UDF2": return "PRODUCE_DATE";
                case "SPDL_UDF3": return "LOT_ATTR03";
                case "SPDL_UDF4": return "LOT_ATTR04";
                default: return preDetailField;
            }
        }

    }
}
