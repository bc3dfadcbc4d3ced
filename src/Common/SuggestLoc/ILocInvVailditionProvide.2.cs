/*
 * Read-only view for location inventory validation: location ID, SKU, SKU rule, location record
 * and a LocInvValid result, plus GetLpn to fetch an lpn by ID.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.SuggestLoc
{
    public interface ILocInvVailditionProvide
    {
        string LocId { get; }

        sku Sku { get; }

        sku_rule SkuRule { get; }

        /// <summary>
        /// 获取库位的信息
        /// </summary>
        location Loc { get; }

        /// <summary>
        /// 错误信息
        /// </summary>
        LocInvValid LocInvInfo { get; }

        lpn GetLpn(string lpnId);
    }
}
