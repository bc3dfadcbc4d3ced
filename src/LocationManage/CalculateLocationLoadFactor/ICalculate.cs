using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.LocationManage.CalculateLocationLoadFactor;



/// <summary>
/// 计算储位负载因子
/// </summary>
interface ICalculate
{
    /// <summary>
    /// 初始化对象
    /// </summary>
    /// <param name="skuInfo">sku</param>
    /// <param name="invs">库存</param>
    /// <param name="packDetails">包装明细</param>
    /// <param name="isFromSku">是否来自货品档案</param>
    void Init(List<sku> skuInfo, List<inv_sku_loc> invs, List<pack_detail> packDetails,bool isFromSku);

    /// <summary>
    /// 计算储位负载因子
    /// </summary>
    /// <param name="locationInfo">储位信息</param>
    /// <returns>返回储位负载因子</returns>
    decimal Calculate(location locationInfo);
}
