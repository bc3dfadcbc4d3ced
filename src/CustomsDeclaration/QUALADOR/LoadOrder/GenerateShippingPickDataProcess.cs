/*
 * Collects the shipping pick detail rows tied to one load order. Init records the load id.
 * GetProcessData then filters the cached load order details by that id and gathers their distinct
 * pick ids. For each shipping order found, it queries the repository for that order's pick details
 * whose pick id is in the set, and appends each batch to one list. Init must run before
 * GetProcessData.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.QUALADOR.LoadOrder
{
    using System.Collections.Generic;
    using System.Linq;
    using Quantum.Framework;
    using Quantum.FrameWorkCore.EFEx;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.ApplicationService;
    using SCM.WMS7.Service.Common.Cache;

    /// <summary>
    /// 车辆发运出库拆单数据生成
    /// </summary>
    public class GenerateShippingPickDataProcess : IGenerateShippingPickDataProcess
    {
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private string loadId;
        private CacheLoadOrderRelatedData cacheRelatedData;


        public GenerateShippingPickDataProcess(IWmsWorkContext unity)
        {
            this._unity = unity;
            this._repo = unity.Resolve<CrudRepositoryBase>();
            this.cacheRelatedData = unity.Resolve<CacheLoadOrderRelatedData>();
        }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="loadOrder">装车单</param>
        public void Init(LoadOrderQueryDTO loadOrder)
        {
            this.loadId = loadOrder.LOAD_ID;
        }

        /// <summary>
        /// 获取数据处理集合
        /// </summary>
        /// <returns>返回数据处理集合</returns>
        public List<shipping_pick_detail> GetProcessData()
        {
            var result = new List<shipping_pick_detail>();

            var details = this.cacheRelatedData.GetDetails().AsQueryable().Where(c => c.LOAD_ID == loadId);

            var pickIds = details.Select(x => x.PICK_ID).Distinct().ToList();
            // One repository query runs per distinct shipping order, and the pick id list spans
            // all orders of the load, not just the current one. With no matching details the loop
            // never runs and an empty list is returned.
            details.GroupBy(x => x.SHIPPING_ORDER_ID).ToList().ForEach(x =>
            {
                result.AddRange(_repo.GetByQuery<shipping_pick_detail>(c => c.SHIPPING_ORDER_ID == x.Key && pickIds.Contains(c.PICK_ID)));
            });

            return result;
        }
    }
}
