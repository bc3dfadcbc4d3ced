 /*
  * Runs a paged search over SKU location properties. Each dynamic-search condition field is
  * matched by name against the properties of three entity types and qualified with the alias A, B
  * or C. The generated WHERE clause, row offset and page size are then formatted into a SQL
  * template and run through the repository.
  */
 using System;
using System.Collections.Generic;
using System.Linq;

using Models = SCM.WMS7.Model.Models;
using DTO = SCM.WMS7.DTO;
using IService = SCM.WMS7.Service.IService;
using Common = SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ModelMapping;
using Quantum.FrameWorkCore.BaseClass.Service;
using Newtonsoft.Json;
using SCM.Contract.Configration;
using SCM.WMS7.DTO.Customization.Sony;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, IService.ISonyService, IService.ICustomizedImport
    {

        /// <summary>
        /// 动态查询
        /// </summary>
        public List<DTO.Customization.Sony.SonySkuLocPropertyDataQuery> SearchSkuLocPropertyDatas(SearchParameters search)
        {
            if (search == null)
            {
                search = new SearchParameters();
            }


            // Matching is tried in this order, so a name on more than one type takes the first
            // alias, A before B before C.
            var lotlocColumns = typeof(Models.inv_lot_loc_lpn_case).GetProperties().Select(s => s.Name).ToList();
            var lotattColumns = typeof(Models.lot_attribute).GetProperties().Select(s => s.Name).ToList();
            var skuColumns = typeof(Models.sku).GetProperties().Select(s => s.Name).ToList();

            foreach (var item in search.QueryModel.Items)
            {
                if (lotlocColumns.Contains(item.Field))
                {
                    // Rewrites the item in place, e.g. X becomes A.X, so the same SearchParameters
                    // cannot be passed twice: A.X matches no property and throws.
                    item.Field = $@"{"A"}.{item.Field}";
                }
                else
                if (lotattColumns.Contains(item.Field))
                {
                    item.Field = $@"{"B"}.{item.Field}";
                }
                else
                if (skuColumns.Contains(item.Field))
                {
                    item.Field = $@"{"C"}.{item.Field}";
                }
                else
                {
                    // Any unmatched field stops the search before any SQL is built.
                    throw new ArgumentException($"Unknown search field: {item.Field}", nameof(search));
                }
            }

            // With no conditions, an always-true 1 = 1 item is added so GetSqlWhere has a
            // condition to emit.
            if (!search.QueryModel.Items.Any())
            {
                search.QueryModel.Items.Add(new ConditionItem("1",
                               Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,"1"));
            }
            // The template slots are where, offset and page size; e.g. page 3 with size 20 gives
            // offset (3 - 1) * 20 = 40 and takes 20 rows.
            return _repo.SqlQuery<SonySkuLocPropertyDataQuery>(string.Format(Common.SonySql.SONY_SKU_LOC_SKU_PROPERTY_SEARCH, search.GetSqlWhere(), (search.PageInfo.CurrentPage - 1) * search.PageInfo.PageSize
                , search.PageInfo.PageSize));
        }
    }
}
