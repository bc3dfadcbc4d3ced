/*
 * Scores an area group for every SKU in every area. Each SKU adds the number of production dates
 * from its MinProductDate to the end of its ProductDates list, and the total is stored as the
 * group's Weights.
 */
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.PreAllocateSku;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.DecideSelectAreaProcess
{
    /// <summary>
    /// 计算权重，可配置
    /// </summary>
    public class AreaWeightProcessor
    {
        /// <summary>
        /// 计算权重
        /// </summary>
        /// <remark>
        /// 跟据“用于订单SKU共用批次数”数据进行计算，由于存在批次使用时限判断，需要考虑未使用的SKU批次
        /// </remark>
        public void Calcuator(AreaGroupResult areaGroupResult)
        {
            int shareCount = 0;
            foreach (AreaAllocateInfo area in areaGroupResult.AreaInfos.Values)
            {
                foreach (AreaSkuAllocateInfo sku in area.SkuInfos)
                {
                    int beginIndex = sku.ProductDates.IndexOf(sku.MinProductDate);
                    // If MinProductDate is not in the list, all of its dates count. Example: three
                    // dates with the minimum at index 1 add 2 to the total.
                    if (beginIndex < 0) { beginIndex = 0; }
                    shareCount += sku.ProductDates.Count - beginIndex; 
                }
            }

            areaGroupResult.Weights = shareCount;
        }
    }
}
