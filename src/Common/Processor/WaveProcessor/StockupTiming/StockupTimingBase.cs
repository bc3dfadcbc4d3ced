/*
 * Shared base for stock-up timing checks: holds the repository, loads the replenishments into a
 * location, and supplies the field lists from which stock-up and replenishment grouping keys are
 * built. The pallet-aware field arrays are cached per instance on first use.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor.StockupTiming
{
    public abstract class StockupTimingBase : IStockupTiming
    {
        protected CrudRepositoryBase repo;

        public abstract StockupTimingData Calc(replenishment rep, List<wave_stockup_detail> stockups);

        protected StockupTimingBase(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        /// <summary>
        /// The replenishments into the location for the owner (and item, when given), cancelled ones
        /// left out; their confirmed quantity is what covers the stock-up.
        /// </summary>
        protected List<replenishment> GetReplenishments(string loc, string ownerId, string skuId = null)
        {
            // Replenishments whose status equals the Cancel name are excluded.
            var cancel = SCM.WMS7.DTO.Enum.ReplenishmentStatus.Cancel.ToString();
            // A null item id leaves the query at owner and location level, covering all items.
            return repo.GetQueryableByQuery<replenishment>(n => n.TO_LOC == loc && n.OWNER_ID == ownerId
                    && (skuId == null || n.SKU_ID == skuId) && n.REPLENISHMENT_STATUS_SC != cancel)
                .ToList();
        }

        /// <summary>
        /// 扎货属性
        /// </summary>
        /// <returns></returns>
        protected string[] GetLotAttributeFields()
        {
            // The lot-attribute fields are the public property names of the stock-up edit DTO.
            return typeof(LotAttributeStockupDetailEditDTO).GetProperties().Select(n => n.Name).ToArray();
        }

        /// <summary>
        /// Cached after the first pallet case, so later calls reuse it even if a different array is
        /// passed in.
        /// </summary>
        string[] stockupTraceFields;
        /// <summary>
        /// 依据拣货出库单明细标识扎货属性和扎货拆分依据获取指定标签
        /// </summary>
        /// <param name="lotAttrFields">扎货属性</param>
        /// <param name="stockup">拣货出库单明细</param>
        /// <returns></returns>
        protected string[] GetStockupTraceFields(string[] lotAttrFields, wave_stockup_detail stockup)
        {
            // Lines without an LPN are keyed on lot attributes only; pallet lines also add LPN_ID.
            if (string.IsNullOrEmpty(stockup.LPN_ID))
            {
                return lotAttrFields;
            }
            return stockupTraceFields ?? (stockupTraceFields =
                (lotAttrFields.Concat(new string[] { nameof(wave_stockup_detail.LPN_ID) })).ToArray());
        }

        string[] repTraceFields;
        /// <summary>
        /// 依据拣货出库单明细标识扎货属性和扎货拆分依据获取指定标签
        /// </summary>
        /// <param name="lotAttrFields">扎货属性</param>
        /// <param name="stockup">拣货出库单明细</param>
        /// <returns></returns>
        protected string[] GetRepTraceFields(string[] lotAttrFields, wave_stockup_detail stockup)
        {
            if (string.IsNullOrEmpty(stockup.LPN_ID))
            {
                return lotAttrFields;
            }
            // The replenishment side adds FROM_LPN_ID as the counterpart of the stock-up LPN_ID,
            // cached the same way.
            return repTraceFields ?? (repTraceFields =
                (lotAttrFields.Concat(new string[] { nameof(replenishment.FROM_LPN_ID) })).ToArray());
        }
    }
}
