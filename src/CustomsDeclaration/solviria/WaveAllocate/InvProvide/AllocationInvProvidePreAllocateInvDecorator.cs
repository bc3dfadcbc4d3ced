/*
 * Merges the wrapped provider's inventory rows into one row per SKU and key, where the key comes
 * from the fields given to Init. Quantities are totalled across lots and locations, and Init must
 * run before GetInvs.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.AdditionalProcess;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using SCM.WMS7.Service.Inv.TempUsed;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.InvProvide
{
    /// <summary>
    /// 指定订单预占库存做为库存数据
    /// </summary>
    public class AllocationInvProvidePreAllocateInvDecorator : AllocationInvProvideDecorator
    {
        private string[] uniqueKeyFields;
        public void Init(List<string> uniqueKeyFields)
        {
            this.uniqueKeyFields = uniqueKeyFields.ToArray();
        }

        public override List<vinventory> GetInvs(List<string> skuIds)
        {
            if (provide == null) { return new List<vinventory>(); }
            List<vinventory> preInvs = provide.GetInvs(skuIds);

            if (preInvs.Count == 0){ return preInvs; }

            List<vinventory> invs = new List<vinventory>();
            Dictionary<string, Dictionary<string, vinventory>> skuInvs = new Dictionary<string, Dictionary<string, vinventory>>();
            StockupRuleDetailFieldDTO defaultInv = new StockupRuleDetailFieldDTO();
            foreach (vinventory preInv in preInvs)
            {
                string key = CommonMethod.GenerateUniqueKey(preInv, uniqueKeyFields);
                if (!skuInvs.ContainsKey(preInv.SKU_ID))
                {
                    skuInvs.Add(preInv.SKU_ID, new Dictionary<string, vinventory>());
                }

                vinventory inv = null;
                // A later row with the same SKU and key adds its INV_QTY and AVAILABLE_QTY to the
                // merged row created for the first one.
                if (skuInvs[preInv.SKU_ID].ContainsKey(key))
                {
                    inv = skuInvs[preInv.SKU_ID][key];
                    inv.INV_QTY += preInv.INV_QTY;
                    // A null running quantity or a null incoming quantity is treated as zero.
                    inv.AVAILABLE_QTY = (preInv.AVAILABLE_QTY ?? 0) + (inv.AVAILABLE_QTY ?? 0);
                }
                else
                {
                    // The first row for a key is copied and then reset from an empty
                    // StockupRuleDetailFieldDTO. Its LOT and LOC are cleared, and it is extended
                    // again from the source row with the key fields passed in.
                    inv = preInv.Map<vinventory, vinventory>();
                    inv.Extend(defaultInv);
                    inv.LOT = null;
                    inv.LOC = null;
                    inv.Extend(preInv, string.Empty, false, null, uniqueKeyFields);
                    // Merged rows keep the order in which their keys first appear.
                    invs.Add(inv);
                    skuInvs[preInv.SKU_ID].Add(key, inv);
                }
            }
            // Merged rows whose total available quantity is zero or less are dropped. Example: two
            // rows with the same key and 3 and null available become one row with 3.
            return invs.Where(n => n.AVAILABLE_QTY > 0).ToList();
        }
    }
}
