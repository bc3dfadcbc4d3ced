/*
 * Variant for small locations: only the SKU being put away may be stored here, and it fits if
 * stock on hand plus one pallet quantity stays within PALLET_QTY times SKU_UDF6; no width check is
 * made.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Solvetra
{
    public class GetSuggestLocForSmall : GetSuggestLocAbstract
    {
        public GetSuggestLocForSmall(IWmsWorkContext unity) : base(unity)
        {
        }
        protected override bool CheckLocationIsValid()
        {
            var inverties = InvQty();
            var skuKey = _ownerId + "|" + _skuId;
            // Throws regardless of the Operation setting.
            if (inverties.Keys.Any(n => n != skuKey))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("存在其他货品");
            }

            inverties.TryGetValue(skuKey, out decimal qty);
            var currentLocTheoreticalAvaialableQty = LocationOneRowTheoryInvQty(_ownerId, _skuId);
            CheckTheoryInvQty(currentLocTheoreticalAvaialableQty);
            var invQty = (decimal)currentLocTheoreticalAvaialableQty;
            // Example: PALLET_QTY 4 and SKU_UDF6 5 give 20; 12 on hand plus 4 is 16, so the
            // location fits.
            var result = invQty >= (qty + _skuRule.PALLET_QTY);
            if (qty == 0 && result)
            {
                // A new row is reported only when the SKU has no stock here yet.
                _isNowRow = true;
            }
            return result;
        }

        public override decimal LocationOneRowTheoryInvQty(string ownerId, string skuId)
        {
            var skuUdf = _ownerInfo.GetSkuUdf(ownerId, skuId);
            int.TryParse(skuUdf?.SKU_UDF6, out int udf6);
            if (udf6 == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("货品SKU_UDF6未维护");
            }
            var skuRule = _ownerInfo.GetSkuRule(ownerId, skuId);
            // Ignores the location's length and leaves _rowCount untouched.
            return (int)skuRule.PALLET_QTY.Value * udf6;
        }

        protected override void CheckLocationWidth() { }
    }
}
