/*
 * KPI data source for shipping orders, read through v_shipping_list. GetOrderIds applies a dynamic
 * query filter and returns only shipping order ids, and GetOrders loads the full rows for an id
 * list as IWhKPIData.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.WhKPIData;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository.Imp;
using System;
using System.Collections.Generic;
using System.Linq;
namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DataSourceRepository
{
    public class ShippingOrderDataSourceRepository : RepositoryBase<v_shipping_list>, IDataSourceRepository
    {
        public ShippingOrderDataSourceRepository(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(repo, unitOfWork) { }

        public List<String> GetOrderIds(QueryModel filter)
        {
            // Projecting to SHIPPING_ORDER_ID returns the ids alone, not whole rows.
            return this.GetQueryableByQuery().Where(filter).Select(x => x.SHIPPING_ORDER_ID).ToList();
        }

        /// <summary>
        /// Loads the orders of these ids; each row is one assessed order (IWhKPIData).
        /// </summary>
        public IList<IWhKPIData> GetOrders(List<string> orderIds)
        {
            // Rows are listed before the cast, so each row type must implement IWhKPIData or Cast
            // throws; an empty id list gives no rows.
            return this.GetQueryableByQuery().Where(x => orderIds.Contains(x.SHIPPING_ORDER_ID)).ToList().Cast<IWhKPIData>().ToList();
        }   
    }
}
