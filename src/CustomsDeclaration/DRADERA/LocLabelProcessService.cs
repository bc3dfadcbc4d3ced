/*
 * Tracks stock on labelled locations while shipments are posted, and sets or clears the location's
 * LOCATION_UDF1 mark from how many LPNs remain. SetLocs must run first, because it loads the stock
 * rows once into _vinventorys, and every later count and deduction works on those in-memory rows.
 * Register then selects the current location through the shared location cache. ProcessData lowers
 * INV_QTY per LPN, and ClearLocUdf empties the mark once no LPN with stock is left.
 * ModificationLocUdf sets the mark when the LPN count reaches the location's maximum. Both act
 * only on locations whose category matches LocCategory.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.DRADERA
{
    using Quantum.FrameWorkCore.EFEx;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.Cache;
    using SCM.WMS7.Service.LocationManage;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 打标
    /// </summary>
    public class LocLabelProcessService
    {
        private LocationService _locationService;
        private CacheLocationData _locationRelatedData;
        private CrudRepositoryBase _repo;
        private List<vinventory> _vinventorys;

        public LocLabelProcessService(CrudRepositoryBase repo, CacheLocationData locationRelatedData, LocationService locationService)
        {
            this._repo = repo;
            this._locationRelatedData = locationRelatedData;
            this._locationService = locationService;
        }

        private string _locCategory;

        private string LocCategory
        {
            get
            {
                // Falls back to the fixed category code whenever no non-empty value has been set.
                if (_locCategory.IsNullOrEmpty())
                {
                    _locCategory = "CSSHJ";
                }
                return this._locCategory;
            }
        }

        private string LocId => this._locationRelatedData.LocId;

        private location Location => this._locationRelatedData.GetLocation();

        /// <summary>
        /// 设置库位类型
        /// </summary>
        /// <param name="locCategory"></param>
        public void SetLocCategory(string locCategory)
        {
            // A null or empty value is ignored, leaving the earlier value or the default in place.
            if (locCategory.IsNullOrEmpty())
            {
                return;
            }
            this._locCategory = locCategory;
        }

        /// <summary>
        /// 注册库位
        /// </summary>
        /// <param name="loc"></param>
        public void Register(string loc)
        {
            // The cache registration comes first because it decides the LocId and Location that
            // every other member reads.
            this._locationRelatedData.Register(loc);
            this._locationService.Init(loc);
            this._locationService.CheckIsValidLoc();
        }

        /// <summary>
        /// 是否是对应打标的库位
        /// </summary>
        /// <returns></returns>
        public bool ValidLocCategory()
        {
            // With no location found, the null-conditional yields null, which never equals the
            // non-empty category, so the result is false.
            return this.Location?.LOC_CATEGORY_SC == this.LocCategory;
        }

        /// <summary>
        /// 获取库存
        /// </summary>
        /// <returns></returns>
        public List<vinventory> GetInventory()
        {
            // Rows that ProcessData brought to zero drop out here, so counts reflect the shipments
            // already deducted.
            return this._vinventorys.Where(x => x.LOC == this.LocId && x.INV_QTY > 0).ToList() ?? new List<vinventory>();
        }

        /// <summary>
        /// Lpn数量
        /// </summary>
        /// <returns></returns>
        public int InventoryLpnCount()
        {
            // Counts distinct LPN_IDs, so two stock rows of one LPN count once.
            return GetInventory().Select(x => x.LPN_ID).Distinct().Count();
        }

        /// <summary>
        /// 清除库位信息
        /// </summary>
        public void ClearLocUdf()
        {
            if (!this.ValidLocCategory())
            {
                return;
            }
            // The mark is cleared only once every LPN on the location has no stock left.
            if (this.InventoryLpnCount() == 0)
            {
                this.Location.LOCATION_UDF1 = null;
            }
        }

        /// <summary>
        /// 改变库位信息
        /// </summary>
        public void ModificationLocUdf(string value = "可出库")
        {
            // Sets the mark only when the category matches and the location holds exactly its
            // maximum number of LPNs.
            if (!this.ValidLocCategory() || !this.ValidLpnCount())
            {
                return;
            }
            this.Location.LOCATION_UDF1 = value;
        }

        /// <summary>
        /// 验证数量
        /// </summary>
        /// <returns></returns>
        public bool ValidLpnCount()
        {
            // A missing MAX_LPN_QTY reads as 0 and fails the check. With a maximum of 4, the check
            // holds only for exactly 4 distinct LPNs with stock.
            var maxLpn = this.Location.MAX_LPN_QTY.GetValueOrDefault();
            return maxLpn > 0 && this.InventoryLpnCount() == maxLpn;
        }

        public void ProcessData(Dictionary<string, decimal> lpnShippedQtyDic)
        {
            foreach (var item in lpnShippedQtyDic)
            {
                var quantity = item.Value;
                // Deducts the shipped quantity across the LPN's rows in order: shipping 15 against
                // rows of 10 and 8 leaves 0 and 3.
                foreach (var inv in this.GetInventory().Where(x => x.LPN_ID == item.Key).ToList())
                {
                    // Stops once the shipped quantity is used up, and any quantity beyond the
                    // LPN's stock is left undeducted.
                    if (quantity <= 0)
                    {
                        break;
                    }
                    if (inv.INV_QTY >= quantity)
                    {
                        inv.INV_QTY -= quantity;
                        quantity = 0;
                    }
                    else
                    {
                        quantity -= inv.INV_QTY;
                        inv.INV_QTY = 0;
                    }
                }
            }
        }

        /// <summary>
        /// 设置库位: reads the stock of these locations once; the LPN counts and the shipped
        /// deductions work on these rows.
        /// </summary>
        public void SetLocs(List<string> locs)
        {
            this._vinventorys = this._repo.GetByQuery<vinventory>(x => locs.Contains(x.LOC));
        }
    }
}
