/*
 * Prices the loading fee of each receipt history line and records the outcome on the line itself.
 * Exceute runs Init, the owner check, the unit check and the calculation, in that order. Each
 * check marks failing lines with RDH_UDF11 = "N", and every later step skips lines marked that
 * way. A line that gets priced receives the fee, rounded to two decimals, in RDH_UDF5 and "Y" in
 * RDH_UDF11. The price comes from the owner's OWNER_UDF2, and a handler chosen by owner, SKU and
 * unit converts the quantity.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomsDeclaration.TALDEVAN.Fee.CalculateFee;
using SCM.WMS7.Service.CustomsDeclaration.Processor;
using SCM.WMS7.Service.CustomsDeclaration.Unity;
using System;
using System.Collections.Generic;
using System.Linq;

using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using System.Linq.Expressions;
using Quantum.Framework;

namespace SCM.WMS7.Service.CustomsDeclaration.TALDEVAN.Fee
{
    public partial class CalculateLoadingFeesProcess : IDataProcessor<receipt_detail_history>
    {
        CacheOwnerInfo cacheOwnerInfo;

        CalculateFeeProcessFactory factory;

        /// <summary>
        /// The unit ids the factory can handle; CheckHistoryUom compares each line's lowercased
        /// EA_UOM_ID against this list.
        /// </summary>
        List<string> AllUomIds => factory.AllUomIds;

        List<receipt_detail_history> historyList;

        // RDH_UDF11 of a line that could not be priced: the failed counterpart of the "Y" a priced line gets.
        const string errorFlag = "N";

        public CalculateLoadingFeesProcess(CacheOwnerInfo cacheOwnerInfo, CalculateFeeProcessFactory factory)
        {
            this.cacheOwnerInfo = cacheOwnerInfo;
            this.factory = factory;
        }

        public void Exceute(List<receipt_detail_history> list)
        {
            if (list.Count == 0)
                return;

            Init(list);
            CheckeOwnerUdf();
            CheckHistoryUom();
            CalculateFees();
        }

        private void Init(List<receipt_detail_history> historys)
        {
            historyList = historys;

            // Owners and their SKUs are loaded into the cache before GetOwner is used in the
            // checks and the calculation.
            cacheOwnerInfo.AddOwners(historys.Select(c => c.OWNER_ID).Distinct().ToArray(), false);
            historys.GroupBy(c => c.OWNER_ID).ForEach(item =>
            {
                cacheOwnerInfo.AddSkus(item.Key, item.Select(c => c.SKU_ID).Distinct().ToArray());
            });

            // Lines that failed in an earlier run have their "N" cleared so they are checked
            // again; lines marked "Y" are left alone and get priced again.
            historyList.Where(c => c.RDH_UDF11 == errorFlag).ForEach(c =>
            {
                c.RDH_UDF11 = string.Empty;
            });
        }

        private void CheckeOwnerUdf()
        {
            var ownerGroups = historyList.Where(c => c.RDH_UDF11 != errorFlag).GroupBy(c => c.OWNER_ID);

            foreach (var group in ownerGroups)
            {
                var owner = cacheOwnerInfo.GetOwner(group.Key);

                decimal outCh;

                // An owner whose OWNER_UDF2 is empty or not numeric has no usable price, so every
                // line of that owner is marked "N" and logged.
                if (string.IsNullOrEmpty(owner.OWNER_UDF2) || !decimal.TryParse(owner.OWNER_UDF2, out outCh))
                {
                    group.ForEach(c =>
                    {
                        c.RDH_UDF11 = errorFlag;
                        LogEx.LogError($"入库单{c.RECEIPT_ID}收货行号{c.RECEIPT_LINE_ID}对应货主{owner.OWNER_ID}自定义2值维护错误");
                    });
                }
            }
        }

        private void CheckHistoryUom()
        {
            // A line whose unit, once lowercased, is not one the factory knows is marked "N" and
            // logged.
            historyList.Where(c => c.RDH_UDF11 != errorFlag && !AllUomIds.Contains(c.EA_UOM_ID.ToLower())).ToList().ForEach(item =>
            {
                item.RDH_UDF11 = errorFlag;
                LogEx.LogError($"入库单{item.RECEIPT_ID}收货行号{item.RECEIPT_LINE_ID}收货单位代码{item.EA_UOM_ID}错误");
            });
        }

        private void CalculateFees()
        {
            var ownerGroups = historyList.Where(c => c.RDH_UDF11 != errorFlag).GroupBy(c => c.OWNER_ID);

            foreach (var group in ownerGroups)
            {
                var owner = cacheOwnerInfo.GetOwner(group.Key);
                // CheckeOwnerUdf has already marked every line of an owner whose OWNER_UDF2 does
                // not parse, so only owners with numeric values reach this line.
                decimal price = Convert.ToDecimal(owner.OWNER_UDF2);

                group.ForEach(_item =>
                {
                    var handler = factory.CreateInstance(_item.OWNER_ID, _item.SKU_ID, _item.EA_UOM_ID);
                    // Math.Round on a decimal rounds half to even, so a fee of 12.345 is stored as
                    // "12.34".
                    var loadingFee = handler.CalculateFee(_item.RECEIVED_QTY.Value, price);
                    _item.RDH_UDF5 = Math.Round(loadingFee, 2).ToString();
                    _item.RDH_UDF11 = "Y";
                });
            }
        }
    }
}
