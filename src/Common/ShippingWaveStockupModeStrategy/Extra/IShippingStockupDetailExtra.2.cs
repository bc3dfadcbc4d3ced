/*
 * Extra hooks for stockup detail processing: an IAssignInv service plus per-stockup lookups of an
 * inventory key condition, UDF settings and pack detail, each keyed by a RepeatKeyValuePair of
 * stockup detail and decimal. GetExtraMethod returns nothing and only receives the pick detail
 * list, so any result it has shows up through that list or the implementation's own state.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Extra
{
    public interface IShippingStockupDetailExtra
    {
        /// <summary>
        /// 分配库存服务
        /// </summary>
        IAssignInv AssignInv { get; }

        /// <summary>
        /// 获取分配库存条件
        /// </summary>
        InvKeyDTO GetExtraCondition(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup);

        /// <summary>
        /// 获取附加的处理方式
        /// </summary>
        void GetExtraMethod(List<shipping_pick_detail> pickDetails);

        /// <summary>
        /// 获取Udf
        /// </summary>
        UDFSettingDTO GetExtraUdf(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup);

        /// <summary>
        /// 获取箱规
        /// </summary>
        PackDetailDTO GetExtraPackDetail(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup);
    }
}
