/*
 * Init takes an sku_replenishment, and CalculatorToLoc returns a location string built from a
 * preview, an inventory row and options, with an optional pack id that defaults to null.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.SuggestLocProcessor
{
    public interface IReplenishmentSuggestLocProcessor
    {
        void Init(sku_replenishment skuRep);

        /// <summary>
        /// 调用接口
        /// </summary>
        string CalculatorToLoc(ReplenishmentPreViewDTO preView,
            DTO.Other.ReplenishmentRenturnInv inv,SuggestLocOptions options,string packId =null);
       
    }
}
