/*
 * Returns every pick detail of one shipping order, optionally narrowed by a dynamic filter, each
 * mapped to its whole picked quantity. Init registers the order with the shared cache, whose
 * OrderId the query reads, so it must run before GetProcessData, which also stores the loaded
 * details in that cache.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingPickProcess
{
    /// <summary>
    /// 拦截出库单数据生成加工
    /// </summary>
    public class InterceptOrderPickGenerateDataProcess : IGenerateShippingPickDetailProcess
    {
        private IWmsWorkContext unity;
        private CacheShippingOrderRelatedData relatedData;
        private QueryModel filter;

        public InterceptOrderPickGenerateDataProcess(IWmsWorkContext unity,
            CacheShippingOrderRelatedData relatedData)
        {
            this.unity = unity;
            this.relatedData = relatedData;
        }

        public void Init(string shippingOrderId, QueryModel filter = null)
        {
            this.filter = filter;
            relatedData.Register(shippingOrderId, null);
        }


        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            var repo = unity.Resolve<CrudRepositoryBase>();
            // There is no status or quantity condition here, so details with nothing picked are
            // included too.
            var queryData = repo.GetQueryableByQuery<shipping_pick_detail>(n =>
            n.SHIPPING_ORDER_ID == relatedData.OrderId);
            //高级筛选
            if (filter != null)
            {
                queryData = queryData.Where(filter);
            }
            var data = queryData.ToList();
            relatedData.SetData(picks: data);
            // A missing picked quantity is mapped to 0.
            var pickDic = data.ToDictionary(k => k, v => v.PICKED_QTY.GetValueOrDefault());
            return pickDic;
        }
    }
}
