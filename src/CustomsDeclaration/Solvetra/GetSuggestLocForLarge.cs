/*
 * Tests whether a row-based location can take the current owner's SKU. If that SKU already has
 * stock here, one row's theoretical capacity is cut down to a multiple of the stock on hand and
 * must still reach _palletCellQty. Failing that, or when other SKUs are stocked, the width used by
 * every stocked owner and SKU's rows is summed, and the new SKU's rows must fit in the rest. An
 * empty location is accepted.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Solvetra
{
    public class GetSuggestLocForLarge : GetSuggestLocAbstract
    {
        /// <summary>
        /// Gap in location-width units added for each row of goods when used width is summed.
        /// </summary>
        decimal _rowWidth = 0.3m;
        public GetSuggestLocForLarge(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override bool CheckLocationIsValid()
        {
            bool result;
            var avaialbeTheoryCellQty = LocationOneRowTheoryInvQty(_ownerId, _skuId);
            CheckTheoryInvQty(avaialbeTheoryCellQty);

            var invQty = GetInventies();
            var avaialbeQty = invQty
                .Where(n => n.OWNER_ID == _ownerId && n.SKU_ID == _skuId)
                .Sum(n => n.INV_QTY);
            if (avaialbeQty > 0)
            {
                // Example: a row capacity of 30 with 7 on hand gives 30 - 2 = 28 against
                // _palletCellQty; once stock on hand exceeds the row capacity the left side
                // becomes 0.
                result = (avaialbeTheoryCellQty - (avaialbeTheoryCellQty % avaialbeQty)) >= _palletCellQty;
                if (result)
                {
                    return result;
                }
            }

            var inverties = invQty.ToList();
            if (inverties.Any())
            {
                result = LargerLocationWithSku(inverties);
                if (result)
                {
                    // Acceptance through the width test is reported as a new row through
                    // GetIsNewRow.
                    _isNowRow = true;
                }
                return result;
            }
            _isNowRow = true;
            return true;
        }

        bool LargerLocationWithSku(List<inv_lot_loc_lpn_case> inverties)
        {
            decimal useLocationWidth = 0;
            foreach (var item in inverties.GroupBy(n => n.OWNER_ID))
            {
                var ownerId = item.Key;
                var skuIds = item.Select(n => n.SKU_ID).Distinct().ToArray();
                _ownerInfo.AddSkuRules(ownerId, skuIds);
                _ownerInfo.AddSkus(ownerId, skuIds);
            }
            foreach (var item in inverties.GroupBy(n => new { n.OWNER_ID, n.SKU_ID }))
            {
                var skuOwnerId = item.Key.OWNER_ID;
                var skuId = item.Key.SKU_ID;
                var goodsInfo = _ownerInfo.GetSku(skuOwnerId, skuId, false);


                decimal goodsWidth = (decimal)goodsInfo.WIDTH.Value;
                if (goodsWidth == 0)
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("货品宽未维护");
                }

                var qty = item.Sum(n => n.INV_QTY);
                var oneRowTheoryInvQty = LocationOneRowTheoryInvQty(skuOwnerId, skuId);
                var rowCount = CalculateRowCount(_ownerInfo.GetSkuRule(skuOwnerId, skuId));
                // Rows are rounded up: 45 on hand at 30 per row take 2 rows of goods width × row
                // count plus _rowWidth, so width 0.4 with row count 2 adds 2 × 1.1 = 2.2; a row
                // capacity of 0 makes the decimal division throw.
                useLocationWidth += Math.Ceiling(qty / oneRowTheoryInvQty) * ((goodsWidth * rowCount) + _rowWidth);
            }
            var wantUseWidth = CalculateRowCount(_ownerInfo.GetSkuRule(_ownerId, _skuId));

            // wantUseWidth is a row count: with location width 3, 2.2 used, SKU width 0.4 and 2
            // rows, 2.2 + 0.8 = 3.0 still fits.
            return _loctionModel.WIDTH >= useLocationWidth + (_sku.WIDTH * wantUseWidth);
        }
    }
}
