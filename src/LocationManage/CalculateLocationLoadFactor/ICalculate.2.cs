/*
 * Declares a load-factor calculator. Init first gives it SKUs, per-location SKU inventory, pack
 * details and a from-SKU flag, and it then computes a decimal factor for each location.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.LocationManage.CalculateLocationLoadFactor
{
    internal interface ICalculate
    {
        /// <summary>
        /// 计算负载系数
        /// </summary>
        /// <param name="locationInfo"></param>
        decimal Calculate(location locationInfo);
        void Init(List<sku> skuInfo, List<inv_sku_loc> invs, List<pack_detail> packDetails, bool isFromSku);
    }
}
