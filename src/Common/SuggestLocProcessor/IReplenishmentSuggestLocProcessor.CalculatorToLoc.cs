/*
 * Replenishment processor: Init binds a sku_replenishment, and CalculatorToLoc returns a location
 * string from preview, inventory and options, with packId defaulting to null.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.SuggestLocProcessor
{
    /// <summary>
    /// 补货差异解析处理接口
    /// </summary>
    public interface IReplenishmentSuggestLocProcessor
    {
        void Init(sku_replenishment skuRep);

        string CalculatorToLoc(ReplenishmentPreViewDTO preView, ReplenishmentRenturnInv inv, SuggestLocOptions options, string packId = null);
    }
}
