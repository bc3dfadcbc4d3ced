/*
 * Refuses receiving a SKU with a produce date listed in the receiving restriction table. AddData
 * loads the restrictions for the distinct SKUs in Data and appends them to _twrrs, which is kept
 * across Check calls. Check then looks, row by row, for a restriction whose SKU and produce date
 * both equal the row's, and throws on the first match.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    /// <summary>
    /// 入库禁收生产日期检查模式
    /// </summary>
    public class ReceivingStrategyValidProductDate : ReceivingStrategyValidation
    {
        public ReceivingStrategyValidProductDate(IWmsWorkContext unity) : base(unity)
        {
            this._ownerInfo = unity.Resolve<CacheOwnerInfo>();
            // The receiving restrictions the checks gather across calls (added to, then read).
            this._twrrs = new List<tt_wmszfc_receiving_restriction>();
        }

        private CacheOwnerInfo _ownerInfo;
        private List<string> _lpnIds;
        private List<tt_wmszfc_receiving_restriction> _twrrs;
        private List<vinventory> _invs;

        public override DTO.Enum.ReceivingStrategy Strategy => SCM.WMS7.DTO.Enum.ReceivingStrategy.ValidSkuProduceDate;

        private void AddData()
        {
            var skuIDs = this.Data.Select(d => d.SKU_ID).Distinct().ToList();
            // Restrictions are loaded by SKU only. Dates are matched in memory in Check.
            var twrrs = repository.GetByQuery<tt_wmszfc_receiving_restriction>(x => skuIDs.Contains(x.SKU_ID), true).ToList();
            if (twrrs != null && twrrs.Count > 0)
            {
                _twrrs.AddRange(twrrs);
            }
        }

        public override void Check()
        {
            AddData();
            // With no restriction collected for any SKU so far, every row passes.
            if (this._twrrs.Count == 0) return;
            foreach (var rdh in this.Data)
            {
                // Restrictions from earlier calls can also match, since _twrrs is never cleared.
                var twrr = this._twrrs.FirstOrDefault(d => rdh.SKU_ID == d.SKU_ID && d.PRODUCE_DATE == rdh.PRODUCE_DATE);
                if (twrr != null)
                {
                    throw new BusinessException($"货品{twrr.SKU_ID}该生产日期{twrr.PRODUCE_DATE}禁止收货，请联系管理员！");
                }
            }
        }


    }
}
