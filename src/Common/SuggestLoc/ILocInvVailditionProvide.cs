/*
 * Read-only view of one location: its id, SKU, SKU rule, location entity and inventory info, plus
 * an LPN lookup by id.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ConvertValue;

namespace SCM.WMS7.Service.Common.SuggestLoc
{
    public interface ILocInvVailditionProvide
    {
        string LocId { get; }
        sku Sku { get;}
        sku_rule SkuRule { get; }
        location Loc { get; }

        /// <summary>
        /// 获得库位的库存信息
        /// </summary>
        LocInvValid LocInvInfo { get; }

        lpn GetLpn(string lpnId);
    }
}
