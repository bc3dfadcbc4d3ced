using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

using System;
using System.Collections.Generic;
using SCM.WMS7.Service.Common.Processor.OrderSkuSimilarity;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.WaveTemplateFunction
{
    /// <summary>
    /// 订单内相似度
    /// </summary>
    public class SkuSimilarityFunction : IWaveTemplateFunction
    {
        /// <summary>
        /// Orders whose similarity rate is at least 80 count as invalid data.
        /// </summary>
        private readonly static decimal invalidDatasThreshold = new decimal(80);

        private CrudRepositoryBase repo;

        private IOrderSkuSimilarity orderSkuSimilarity;

        private wave_template template;

        /// <summary>
        /// Filled elsewhere; GetInvalidDatas reads it, so it must be set before that call or the
        /// lookup throws on null.
        /// </summary>
        private Dictionary<WaveTemplateFunctionResult, OrderSkuSimilarityGroupResult> resultMap;

        // key:订单id,value:sku id明细
        private Dictionary<string, List<string>> allOrderSkuDetails;

        public void Init(wave_template template)
        {
            this.template = template;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="orderSkuSimilarity">订单相似度计算</param>
        /// <param name="repo">基础仓储</param>
        public SkuSimilarityFunction(IOrderSkuSimilarity orderSkuSimilarity, CrudRepositoryBase repo)
        {
            this.orderSkuSimilarity = orderSkuSimilarity;

            this.repo = repo;

            this.allOrderSkuDetails = new Dictionary<string, List<string>>();
        }

        public List<WavePreViewDTO> GetInvalidDatas(WaveTemplateFunctionResult result, List<WavePreViewDTO> resultInvalidDatas)
        {
            // A result with no similarity group yields the caller's list unchanged.
            if (!resultMap.ContainsKey(result))
            {
                return resultInvalidDatas;
            }
            // Collected into a set so the later filter on shipping order id is a constant-time
            // lookup per row.
            var orderIds = resultMap[result].Results.Where(n => n.SimilarityRate >= invalidDatasThreshold).Select(n => n.OrderId).ToHashSet();

            // Keeps every row of each matching shipping order, so one order can contribute several
            // rows.
            return result.Data.Where(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
        }
    }
}
