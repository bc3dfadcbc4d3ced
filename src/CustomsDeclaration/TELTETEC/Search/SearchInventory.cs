/*
 * Runs paged inventory queries in two ways: through an EF IQueryable from GetData, or through raw
 * SQL from GetDataSql with a #LIMIT# placeholder. Each subclass picks its path with SetIsUseSql
 * and post-processes fetched rows in FillData. Callers may call SetPage first and then
 * GetPageResult. SearchInventoryByLoc uses EF: it joins inventory to locations, adds lot
 * attributes and groups the rows by location with volume figures. SearchInventoryBySku uses SQL to
 * total one day's receipts and shipments per SKU.
 */
using SCM.WMS7.Proxy.ApiClientEx;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Common.Extend;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels.ApiRequest;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using System;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Common.Enum;
using SCM.WMS7.Model.StateFlow;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Search
{
    public abstract partial class SearchInventory<T> where T : class, new()
    {
        protected IWmsWorkContext _unity;
        protected scmwmsContext _dbContext;
        protected CrudRepositoryBase _repo;
        /// <summary>
        /// 分页信息
        /// </summary>
        protected PageInfo _pageInfo;
        /// <summary>
        /// 是否使用SQL
        /// </summary>
        private bool _isUseSql;
        /// <summary>
        /// _isUseSql starts false, so a subclass that never calls SetIsUseSql takes the EF path.
        /// </summary>
        protected SearchInventory(IWmsWorkContext unity)
        {
            _unity = unity;
            _dbContext = unity.Resolve<scmwmsContext>();
            _repo = unity.Resolve<CrudRepositoryBase>();
        }
        /// <summary>
        /// 获取数据
        /// </summary>
        /// <returns></returns>
        protected abstract IQueryable<T> GetData();
        
        /// <summary>
        /// 设置分页
        /// </summary>
        /// <param name="pageInfo">分页信息</param>
        public void SetPage(PageInfo pageInfo)
        {
            //分页
            _pageInfo = pageInfo;
            // A null PageInfo is allowed and means no paging and no total count.
            if (_pageInfo != null)
            {
                // The caller's PageInfo is changed in place: a page of 0 or below becomes 1 and a
                // size of 0 or below becomes 9999, so {CurrentPage=0, PageSize=0} reads the first
                // 9999 rows.
                _pageInfo.CurrentPage = _pageInfo.CurrentPage > 0 ? _pageInfo.CurrentPage : 1;
                _pageInfo.PageSize = _pageInfo.PageSize > 0 ? _pageInfo.PageSize : 9999;
            }
        }
        protected void SetIsUseSql(bool isUseSql)
        {
            _isUseSql = isUseSql;
        }
        /// <summary>
        /// 获取结果
        /// </summary>
        /// <returns></returns>
        public PageResult<T> GetPageResult()
        {
            // The path is fixed by whatever SetIsUseSql last set, normally in the subclass
            // constructor.
            if(!_isUseSql)
            {
                return GetPageResultByEF();
            }
            return GetPageResultBySql();
        }
        /// <summary>
        /// 获取EF方式的分页结果
        /// </summary>
        /// <returns></returns>
        private PageResult<T> GetPageResultByEF()
        {
            var query = GetData();
            if (_pageInfo != null)
            {
                // The count is taken on the query before Page is applied, so TotalCount is the
                // number of all matching rows, not just the current page.
                _pageInfo.TotalCount = query.Count();
            }
            return new PageResult<T>()
            {
                Page = _pageInfo,
                ListValue = FillData(query.Page(_pageInfo).ToList())
            };
        }
        /// <summary>
        /// 获取返回数据的SQL语句
        /// </summary>
        /// <returns></returns>
        protected virtual string GetDataSql()
        {
            // An empty default; SQL-path subclasses override it with a statement containing
            // #LIMIT#.
            return "";
        }
        /// <summary>
        /// 获取返回总条数的SQL
        /// </summary>
        /// <returns></returns>
        protected virtual string GetTotalCountSql()
        {
            return "";
        }    /// <summary>
        /// 获取SQL方式分页结果
        /// </summary>
        /// <returns></returns>
        public PageResult<T> GetPageResultBySql()
        {
            var sql = GetDataSql();
            if (_pageInfo != null)
            {
                // The offset is (CurrentPage - 1) * PageSize, so page 3 of size 20 gives LIMIT
                // 40,20. TotalCount takes the first int returned by GetTotalCountSql, or 0 when it
                // returns no row.
                sql = sql.Replace("#LIMIT#", $"LIMIT {(_pageInfo.CurrentPage - 1) * _pageInfo.PageSize},{_pageInfo.PageSize}");
                //总数
                _pageInfo.TotalCount = _repo.SqlQuery<int>(GetTotalCountSql()).FirstOrDefault();
            }
            else
            {
                // Without paging the placeholder is removed and every row is returned.
                sql = sql.Replace("#LIMIT#", "");
            }
            return new PageResult<T>()
            {
                Page = _pageInfo,
                ListValue = FillData(_repo.SqlQuery<T>(sql))
            };
        }
        /// <summary>
        /// 填充数据
        /// </summary>
        /// <param name="datas"></param>
        protected virtual List<T> FillData(List<T> datas)
        {
            // The default passes rows through unchanged; subclasses override it to enrich or
            // regroup them.
            return datas;
        
        }
        /// <summary>
        /// 根据SearchParameters，获取区分是否匹配Model的QueryModel
        /// </summary>
        /// <typeparam name="T">模型类型</typeparam>
        /// <param name="search">SearchParameters对象</param>
        /// <returns>QueryModel</returns>
        protected QueryModel GetQueryModelByModel<T>(SearchParameters search) where T : class
        {
            // The method's own T shadows the class's T. It keeps only query items whose Field
            // names a public property of that type, and a null search or null QueryModel gives an
            // empty QueryModel.
            QueryModel em = new QueryModel();
            if (search?.QueryModel == null)
                return em;
            //不是T的字段自动移除
            em.Items = search.QueryModel.Items.Where(x => typeof(T).GetProperty(x.Field) != null).ToList();
            return em;
        }
    }
    /// <summary>
    /// 按库位查询库存
    /// </summary>
    public partial class SearchInventoryByLoc : SearchInventory<InventoryQueryByLocDTO>
    {
        /// <summary>
        /// A null or empty _loc means every location is searched.
        /// </summary>
        private string _loc;
        private SCM.WMS7.Service.Common.Cache.CacheLocationData _locationData;

        public SearchInventoryByLoc(IWmsWorkContext unity) : base(unity)
        {
            _locationData = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheLocationData>();
        }

        public void SetSearchInfo(string loc)
        {
            _loc = loc;
        }

        /// <summary>
        /// The stock rows (INV_QTY above zero) at the searched location (every location when none is set),
        /// with the location's length, width and height for the volume figures.
        /// </summary>
        protected override IQueryable<InventoryQueryByLocDTO> GetData()
        {
            // The inner join drops stock rows whose LOC has no location record, and a null
            // AVAILABLE_QTY becomes 0.
            return from inv in _dbContext.vinventory
                   join l in _dbContext.location on inv.LOC equals l.LOC
                   where inv.INV_QTY > 0 && (string.IsNullOrEmpty(_loc) || inv.LOC == _loc)
                   select new InventoryQueryByLocDTO
                   {
                       SKU_ID = inv.SKU_ID,
                       LOC = inv.LOC,
                       INV_QTY = inv.INV_QTY,
                       AVAILABLE_QTY = inv.AVAILABLE_QTY ?? 0,
                       LPN_ID = inv.LPN_ID,
                       LOT = inv.LOT,
                       KEY_LOT = inv.KEY_LOT,
                       SKU_PROPERTY = inv.SKU_PROPERTY,
                       PRODUCE_DATE = inv.PRODUCE_DATE,
                       EXPIRE_DATE = inv.EXPIRE_DATE,
                       VENDOR_ID = inv.VENDOR_ID,
                       LENGTH = l.LENGTH,
                       WIDTH = l.WIDTH,
                       HEIGHT = l.HEIGHT
                   };
        }

        protected override List<InventoryQueryByLocDTO> FillData(List<InventoryQueryByLocDTO> datas)
        {
            //LOT属性
            List<string> lots = datas.Select(x => x.LOT).Distinct().RemoveNull().ToList();
            // Lots are de-duplicated with nulls removed, and the lookup is skipped when the page
            // has none.
            if (!StringHelper.IsEmpty(lots))
            {
                // All lot attributes for the page are fetched in one call and then matched per row
                // by LOT.
                List<lot_attribute> lotAttributes = _repo.GetByIDs<lot_attribute>(x => x.LOT, lots);
                foreach (InventoryQueryByLocDTO data in datas)
                {
                    lot_attribute a = lotAttributes.FirstOrDefault(x => x.LOT == data.LOT);
                    // A row without a matching lot attribute keeps the values read from inventory.
                    if (a != null)
                    {
                        data.Extend(a);
                    }
                }
            }
            return datas.ToConvertValue<List<InventoryQueryByLocDTO>>();
        }
        /// <summary>
        /// 获取最终结果
        /// </summary>
        /// <returns></returns>
        public List<LocInventoryInfo> GetResult()
        {
            // Grouping works on the current page only, so a location whose rows span two pages
            // appears in each page's result with just that page's rows.
            List<InventoryQueryByLocDTO> detailData = GetPageResult()?.ListValue;
            if (!StringHelper.IsEmpty(detailData))
            {
                // LPN_COUNT counts distinct LPN_IDs, so rows with LPNs A, A, B give 2.
                // TOTAL_VOLUME uses the first row because every row of a location carries the same
                // dimensions from the join.
                return detailData.GroupBy(x => x.LOC).Select(x => new LocInventoryInfo()
                {
                    LOC = x.Key,
                    LPN_COUNT = x.Select(y => y.LPN_ID).Distinct().Count(),
                    TOTAL_VOLUME = GetTotalVolume(x.FirstOrDefault()),
                    OCCUPIED_VOLUME = GetOccupiedVolume(x.Key, x.ToList()),
                    DATAS = x.ToList()
                }).ToList();
            }
            return new List<LocInventoryInfo>();
        }
        /// <summary>
        /// 获取库位总体积
        /// </summary>
        /// <returns></returns>
        public decimal GetTotalVolume(InventoryQueryByLocDTO locInventoryInfo)
        {
            // Total volume is the location's length, width and height passed together to
            // GetDecMultiply.
            return CommonMethod.GetDecMultiply(locInventoryInfo.LENGTH, locInventoryInfo.WIDTH, locInventoryInfo.HEIGHT);
        }
        /// <summary>
        /// 获取库位已用体积
        /// </summary>
        /// <returns></returns>
        public decimal GetOccupiedVolume(string loc, List<InventoryQueryByLocDTO> datas)
        {
            // Register must come before GetLocation because each group registers its own loc on
            // the shared cache.
            _locationData.Register(loc);
            //体积
            decimal? width = _locationData.GetLocation().WIDTH;
            List<string> lpnIds = datas.Select(x => x.LPN_ID).Distinct().RemoveNull().ToList();
            // Each distinct LPN contributes its length times the location width times its height.
            // Two LPNs of 1.2×1.0 and 0.8×0.5 (length×height) at width 1.0 give 1.2 + 0.4 = 1.6.
            return _repo.GetByIDs<lpn>(x => x.LPN_ID, lpnIds).Sum(x => CommonMethod.GetDecMultiply(x.LENGTH, width, x.HEIGHT));
        }
    }




    public class SearchInventoryBySku : SearchInventory<InventoryQueryBySkuDTO>
    {
        private DateTime _searchFromDate;
        private DateTime _searchEndDate;
        private string _skuId;
        public SearchInventoryBySku(IWmsWorkContext unity):base(unity)
        {
            // Choosing SQL here sends GetPageResult to GetPageResultBySql for this search.
            SetIsUseSql(true);
        }
        public void SetSearchInfo(DateTime searchDate, string skuId)
        {
            // The time part is dropped, so a search at 15:30 covers that midnight up to, but not
            // including, the next midnight.
            _searchFromDate = searchDate.Date;
            _searchEndDate = _searchFromDate.AddDays(1);
            _skuId = skuId;
        }
        /// <summary>
        /// 获取数据SQL
        /// </summary>
        /// <returns></returns>
        protected override string GetDataSql()
        {
            // Receipts and shipments are read as two grouped halves joined by UNION. Each half
            // fills only its own columns with zeros in the other, so one SKU can come back as two
            // rows, which the outer query sums into one row per SKU before paging.
            string sql = "SELECT SKU_ID,CAST(SUM(RECEIVED_LPN_COUNT) AS SIGNED) AS RECEIVED_LPN_COUNT,SUM(RECEIVED_QTY) AS RECEIVED_QTY,CAST(SUM(SHIPPED_LPN_COUNT) AS SIGNED) AS SHIPPED_LPN_COUNT,SUM(SHIPPED_QTY) AS SHIPPED_QTY FROM (" +
                       $"SELECT SKU_ID,COUNT(DISTINCT LPN_ID) AS RECEIVED_LPN_COUNT,SUM(PUTAWAY_QTY) AS RECEIVED_QTY,0 AS SHIPPED_LPN_COUNT,0 AS SHIPPED_QTY FROM putaway_task_detail WHERE PT_STATUS_SC = 30 AND CONFIRM_DATE >='{_searchFromDate}' AND CONFIRM_DATE < '{_searchEndDate}' #WHERE1# GROUP BY SKU_ID" +
                       " UNION " + $"SELECT SKU_ID, 0 AS RECEIVED_LPN_COUNT,0 AS RECEIVED_QTY,COUNT(DISTINCT LPN_ID) AS SHIPPED_LPN_COUNT,SUM(SHIPPED_QTY) AS SHIPPED_QTY FROM shipping_detail_history WHERE SHIPPED_DATE >='{_searchFromDate}' AND SHIPPED_DATE < '{_searchEndDate}' #WHERE2# GROUP BY SKU_ID" +
                       ") t GROUP BY SKU_ID #LIMIT#";

            // Backslashes are doubled first and single quotes doubled next so the SKU sits inside
            // a single-quoted literal, e.g. O'B becomes O''B. The same condition goes into both
            // halves of the UNION.
            if (_skuId.IsNotNullOrEmpty())
            {
                string skuId = _skuId.Replace("\\", "\\\\").Replace("'", "''");
                sql = sql.Replace("#WHERE1#", "AND SKU_ID = '" + skuId + "'").Replace("#WHERE2#", "AND SKU_ID = '" + skuId + "'");
            }
            else
            {
                // Without a SKU both placeholders are removed, so every SKU with a confirmed
                // putaway (PT_STATUS_SC 30) or a shipment in the day is returned. #LIMIT# is left
                // for the base class to fill.
                sql = sql.Replace("#WHERE1#", "").Replace("#WHERE2#", "");
            }
            return sql;
        }
        protected override string GetTotalCountSql()
        {
            return string.Empty;
        }
        protected override IQueryable<InventoryQueryBySkuDTO> GetData()
        {
            return null;
        }
        protected override List<InventoryQueryBySkuDTO> FillData(List<InventoryQueryBySkuDTO> datas)
        {
            // The SQL already gives one row per SKU, so this regrouping keeps those totals. Its
            // main effect is to set DATE, which the SQL does not select, to the start of the
            // searched day.
            return datas.GroupBy(x => x.SKU_ID).Select(x => new InventoryQueryBySkuDTO()
            {
                DATE = _searchFromDate,
                SKU_ID = x.Key,
                RECEIVED_QTY = x.Sum(y => y.RECEIVED_QTY),
                RECEIVED_LPN_COUNT = x.Sum(y => y.RECEIVED_LPN_COUNT),
                SHIPPED_QTY = x.Sum(y => y.SHIPPED_QTY),
                SHIPPED_LPN_COUNT = x.Sum(y => y.SHIPPED_LPN_COUNT),
            }).ToList();
        }
    }
}
