/*
 * Decides, one pallet at a time, whether an LPN's inventory may be allocated, and counts allocated
 * LPNs per SKU group. IsCanAllocate rejects pallets with mixed SKUs, unknown SKUs, SKUs without
 * weight, or that the process passed to Init reports as overweight. It then seeds the allowed
 * groups from the first SKU that has a group, and checks the per-group and total caps. Counts rise
 * only through AddLpnInv, and Init must run before IsCanAllocate because it supplies the weight
 * check.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.Allocate;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;
using Quantum.Framework;

namespace SCM.WMS7.Service.CustomsDeclaration.Dradera.Allocate.TransferOrder.AllocateLpnInv
{
    public class AllocateLpnFilter : IAllocateLpnFilter
    {
        private CacheOwnerInfo ownerInfo;
        /// <summary>
        /// Allocated LPN count per SKU group. Its keys also form the set of groups allowed on this
        /// order, plus a "NULL" key for pallets whose SKU has no group.
        /// </summary>
        private Dictionary<string, int> skuProductLpnAllocated;
        private GenerateShippingAllocateDetailAndPreProcess generateProcess;
        /// <summary>
        /// Per-group LPN caps: A and B allow 20 each, and C, D and E are effectively unlimited.
        /// </summary>
        private readonly Dictionary<string, int> skuGroupLimit;

        public AllocateLpnFilter(CacheOwnerInfo ownerInfo)
        {
            this.ownerInfo = ownerInfo;

            skuGroupLimit = new Dictionary<string, int>
            {
                {"A", 20},{"B", 20},{"C", int.MaxValue},{"D", int.MaxValue},{"E",int.MaxValue}
            };
            skuProductLpnAllocated = new Dictionary<string, int>();

        }

        public void Init(GenerateShippingAllocateDetailAndPreProcess generateProcess)
        {
            this.generateProcess = generateProcess;
        }

        public bool IsCanAllocate(string loc,string lpnId, List<vinventory> invs)
        {
            // Order matters here. IsUnqiueSku is false for an empty list (zero distinct SKUs), so
            // the First() calls after it never run on empty input. IsSkuExist also ensures GetSku
            // is non-null before IsSkuHasWeight reads GROSS_WGT.
            if (!IsUnqiueSku(invs) || !IsSkuExist(invs.First()) || !IsSkuHasWeight(invs.First())
                || generateProcess.IsOverWeight(invs))
            {
                return false;
            }
            // Seeding runs before the limit check, so the first pallet's own group is already
            // allowed when it is tested.
            SetProductLpnAllocated(invs.First());
            return IsSkuProductLpnUnderLimit(invs.First()) && !IsOverInvLpnCount();
        }

        public void SetProductLpnAllocated(vinventory inv)
        {
            // Runs only once: after any group key exists, the allowed set stays as the first pallet
            // decided.
            if(skuProductLpnAllocated.Keys.Any(k => k != "NULL"))
            {
                return;
            }
            var sku = ownerInfo.GetSkuRule(inv.SKU_OWNER_ID ?? inv.OWNER_ID, inv.SKU_ID);
            //加贸件拣25/更换箱子需要判断此值是否为空
            if (string.IsNullOrEmpty(sku.SKU_GROUP1))
            {
                return;
            }
            // A and B exclude each other. An A pallet seeds A, C, D and E; a B pallet seeds B, C,
            // D and E; any other group seeds only C, D and E. A later pallet of an unseeded group
            // then fails IsSkuProductLpnUnderLimit.
            if (sku.SKU_GROUP1 == "A")
            {
                //判断是否是A类的SKU
                skuGroupLimit.Where(w => w.Key != "B").ForEach(f => skuProductLpnAllocated.Add(f.Key,0));
            }
            else if (sku.SKU_GROUP1 == "B")
            {
                //判断是否是B类的SKU
                skuGroupLimit.Where(w => w.Key != "A").ForEach(f => skuProductLpnAllocated.Add(f.Key, 0));
            }
            else
            {
                List<string> keys = new List<string>() { "A", "B" };
                skuGroupLimit.Where(w => !keys.Contains(w.Key)).ForEach(f => skuProductLpnAllocated.Add(f.Key, 0));
            }
        }

        #region Rule Checks
        //必须是同一个商品
        private bool IsUnqiueSku(List<vinventory> invs)
            => invs.Select(n => n.SKU_ID).Distinct().Count() == 1;

        //商品必须存在
        private bool IsSkuExist(vinventory inv)
            => ownerInfo.GetSku(inv.SKU_OWNER_ID ?? inv.OWNER_ID, inv.SKU_ID) != null;

        private bool IsSkuHasWeight(vinventory vinventory)
            => ownerInfo.GetSku(vinventory.SKU_OWNER_ID ?? vinventory.OWNER_ID, vinventory.SKU_ID).GROSS_WGT > 0;

        //同类sku小于限制
        private bool IsSkuProductLpnUnderLimit(vinventory vinventory)
        {
            var sku = ownerInfo.GetSkuRule(vinventory.SKU_OWNER_ID ?? vinventory.OWNER_ID, vinventory.SKU_ID);
            //加贸件拣25/更换箱子需要判断此值是否为空
            if (string.IsNullOrEmpty(sku.SKU_GROUP1))
            {
                return true; ;
            }
            // An unseeded group is refused, for example a B pallet after the first grouped pallet
            // was A.
            if (!skuProductLpnAllocated.ContainsKey(sku.SKU_GROUP1))
            {
                return false;
            }
            // Example: with A at 19 the pallet passes (20 > 19); at 20 it fails.
            return skuGroupLimit.ContainsKey(sku.SKU_GROUP1) && skuGroupLimit[sku.SKU_GROUP1] > skuProductLpnAllocated[sku.SKU_GROUP1];
        }

        /// <summary>
        /// Counts every group, "NULL" included, so 40 allocated LPNs of any mix stop further
        /// allocation.
        /// </summary>
        private bool IsOverInvLpnCount()
            => skuProductLpnAllocated.Sum(s => s.Value) >= 40;
        #endregion

        public void AddLpnInv(vinventory vinventory)
        {
            var sku = ownerInfo.GetSkuRule(vinventory.SKU_OWNER_ID ?? vinventory.OWNER_ID, vinventory.SKU_ID);
            // Blank groups are counted under "NULL". SetProductLpnAllocated ignores that key when
            // deciding whether seeding has already happened.
            string skuGroup1 = string.IsNullOrWhiteSpace(sku.SKU_GROUP1) ? "NULL" : sku.SKU_GROUP1;
            if (skuProductLpnAllocated.ContainsKey(skuGroup1))
            {
                skuProductLpnAllocated[skuGroup1]++;
            }
            else
            {
                skuProductLpnAllocated.Add(skuGroup1, 1);
            }
        }
    }
}
