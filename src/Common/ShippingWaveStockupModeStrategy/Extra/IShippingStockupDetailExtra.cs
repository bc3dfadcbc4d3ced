/*
 * Supplies per-stock-up extras: for a stock-up detail paired with a decimal quantity it yields an
 * inventory key condition, a UDF setting and a pack detail. GetExtraMethod works over a list of
 * shipping pick details and returns nothing, and AssignInv exposes an IAssignInv.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Extra
{
    public interface IShippingStockupDetailExtra
    {
        IAssignInv AssignInv { get; }

        /// <summary>
        /// 处理生成Udf
        /// </summary>
        InvKeyDTO GetExtraCondition(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup);

        /// <summary>
        /// 处理方法
        /// </summary>
        void GetExtraMethod(List<shipping_pick_detail> pickDetails);

        /// <summary>
        /// 额外Udf
        /// </summary>
        UDFSettingDTO GetExtraUdf(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup);

        PackDetailDTO GetExtraPackDetail(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup);
    }
}
