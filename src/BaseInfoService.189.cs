/*
 * Looks up shipping orders and their detail lines for one warehouse and maps the returned view
 * rows to DTOs. Each public method gets a container for the warehouse settings, takes repositories
 * or the data context from it, runs a query, and maps each entity with WmsAutoMapper. The
 * order-list query first turns any WAVE_ID and SKU_ID conditions into a set of shipping order ids.
 * It then removes those conditions and adds or narrows a SHIPPING_ORDER_ID condition before adding
 * authority, licence and identity filters. Several methods change the caller's SearchParameters
 * condition list in place, so the same object should not be reused and expected to be unchanged.
 */
using AutoMapper.Mappers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Linq;
using SCM.Contract.WMS7.IService;
using Quantum.Framework;

namespace SCM.WMS7.Service
{

    /// <summary>  
    /// 基本信息模块Service 
    /// </summary>  
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 出库单查询
        /// </summary>
        public List<ShippingOrderQueryDTO> GetShippingOrderListByQueryMain(SearchParameters queryparameters,WHConfigQueryDTO wh,string mercyType = null, AreaAuthFilterLevel filterLevel = AreaAuthFilterLevel.Default,bool isConvertValue =true,string lisenceType = "PK" ,string sqlWhere = null)
        {
            //1、如果WAVE_ID、SKU_ID 为查询参数，需要特殊处理，处理方式，读取对应单据ID，适用in 查询
            //   如果SKU_ID包含条码支持多线查询，需处理条码
            //2、不存在上述的WAVE_ID、SKU_ID，则需要增加不能出现波次的出库单
            var execskuids = new List<string>();
            // Both are reset again inside the SKU branch; ownerid is only read there, for barcode
            // conversion.
            var ownerid = string.Empty;
            //出货单集合
            List<ShippingOrderQueryDTO> _listdto = new List<ShippingOrderQueryDTO>();
            // The container comes from the warehouse settings passed by ref, and every repository
            // below is resolved from it.
            var unity = UnityTool.GetUnityContainer(ref wh);
            var crudRepository = unity.Resolve<CrudRepository<v_shipping_list>>();
            var detailRepository = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var waveDetailRepository = unity.Resolve<CrudRepository<wave_detail>>();
            // Holds the order ids matched by WAVE_ID and/or SKU_ID. Either filter returns early
            // when it finds nothing, so an empty list past those branches means neither filter was
            // given.
            List<string> shippingOrderids = new List<string>();  //波次关联的出库单集合 
            // The WAVE_ID condition is answered through wave_detail rows and removed afterwards,
            // so the paged query never sees it.
            var querywaveid = queryparameters.QueryModel.Items.FirstOrDefault(f => f.Field == "WAVE_ID");
            if (querywaveid != null)
            {
                List<string> waveids = new List<string>();
                // The value may be a string array or a comma-separated string. For example,
                // "W1,,W2" gives ["W1","W2"] because empty entries are dropped.
                if (querywaveid.Value.GetType() == typeof(string[]))
                {
                    waveids = (querywaveid.Value as string[]).ToList();
                }
                else {
                    waveids = querywaveid.Value.ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                }

                // Distinct is needed because one order can appear on several wave_detail rows.
                var querywaveshippingOrderids = waveDetailRepository.GetByQuery(q => waveids.Contains(q.WAVE_ID), true).Select(s => { return s.SHIPPING_ORDER_ID; }).Distinct().ToArray();
                if (querywaveshippingOrderids != null && querywaveshippingOrderids.Length > 0)
                {
                    shippingOrderids = shippingOrderids.Union(querywaveshippingOrderids).ToList();
                }
                else
                {
                    // If the given waves have no orders, the result must be empty, so it returns
                    // before any paged query runs.
                    return new List<ShippingOrderQueryDTO>();
                }
                queryparameters.QueryModel.Items.Remove(querywaveid);
            }
            var querysku = queryparameters.QueryModel.Items.FirstOrDefault(f => f.Field == "SKU_ID");
            if (querysku != null)
            {
                List<string> skuids = new List<string>();
                if (querysku.Value.GetType() == typeof(string[]))
                {
                    skuids = (querysku.Value as string[]).ToList();
                }
                else
                {
                    skuids = querysku.Value.ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                }
                execskuids = new List<string>();
                ownerid = string.Empty;
                // An owner is only taken from an OWNER_ID condition that uses Equal. Otherwise
                // ownerid stays empty for the barcode lookup.
                var queryowner = queryparameters.QueryModel.Items.FirstOrDefault(f => f.Field == "OWNER_ID" && f.Method == QueryMethod.Equal);
                if (queryowner != null && queryowner.Value != null) {
                    ownerid = queryowner.Value.ToString();
                }
                // Each typed value is passed to the barcode lookup with the owner and warehouse,
                // and every product id it returns is collected.
                skuids.ForEach(f=> {
                    //这里判断是否为条码，是则转换为货品ID
                    execskuids.AddRange(CommonMethod.GetSkuIDBySkuBarcode(ownerid,f,wh));
                });
                // When nothing converts (no owner given), the typed values are taken as product ids.
                if (execskuids.Count == 0) execskuids = skuids;
              
                // Collects the orders that have a detail line with one of the product ids.
                var queryskuids = detailRepository.GetByQuery(q => execskuids.Contains(q.SKU_ID),true).Select(s => { return s.SHIPPING_ORDER_ID; }).Distinct().ToArray();
                // With a wave filter, an order must match both filters. For example, waves giving
                // {A,B} and SKUs giving {B,C} leave {B}. Without a wave filter, the SKU matches
                // are used alone.
                shippingOrderids = querywaveid != null ? shippingOrderids.Intersect(queryskuids).ToList() : queryskuids.ToList();
                if (shippingOrderids.Count == 0)
                {
                    return new List<ShippingOrderQueryDTO>();
                }
                queryparameters.QueryModel.Items.Remove(querysku);
            }
            // Reached with a non-empty list only when a wave or SKU filter matched something.
            if (shippingOrderids.Count > 0)
            {
                var efShippingOrderids = queryparameters.QueryModel.Items.FirstOrDefault(f => f.Field == "SHIPPING_ORDER_ID");
                if (efShippingOrderids == null)
                {
                    // With no SHIPPING_ORDER_ID condition from the caller, the matched ids become
                    // a new In condition.
                    queryparameters.QueryModel.Items.Add(new ConditionItem("SHIPPING_ORDER_ID", QueryMethod.In, shippingOrderids));
                }
                else {
                    // Only Equal and In conditions are reconciled with the matched ids. A
                    // condition using any other method is left as it is.
                    if (efShippingOrderids.Method == QueryMethod.Equal || efShippingOrderids.Method == QueryMethod.In)
                    {
                        if (efShippingOrderids.Method == QueryMethod.Equal)
                        {
                            // An Equal id outside the matched set can match nothing. If it is
                            // inside the set, the existing Equal condition is already the narrower
                            // filter and stays.
                            if (!shippingOrderids.Contains(Convert.ToString(efShippingOrderids.Value)))
                                return new List<ShippingOrderQueryDTO>();
                        }
                        else {
                            // An In value is accepted as a string array or a List<string>. Any
                            // other value type leaves the condition unchanged.
                            IEnumerable<string> queryshippingids = null;
                            string[] queryshippingidArray = efShippingOrderids.Value as string[];
                            if (queryshippingidArray != null)
                            {
                                queryshippingids = queryshippingidArray.ToList();
                            }
                            else {
                                IEnumerable<string> queryshippingidList = efShippingOrderids.Value as List<string>;
                                if (queryshippingidList != null)
                                {
                                    queryshippingids = queryshippingidList;
                                }
                            }
                            if (queryshippingids != null) {
                                // Replaces the caller's list with the intersection. For example, a
                                // caller In [A,B,C] with matched [B,D] becomes [B].
                                shippingOrderids = shippingOrderids.Intersect(queryshippingids).ToList();
                                if (shippingOrderids.Count == 0)
                                    return new List<ShippingOrderQueryDTO>();
                                efShippingOrderids.Value = shippingOrderids;
                            }
                        }
                    }
                }
            }

            //增加员工数据权限过滤
            queryparameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(unity, "OWNER"));
            //查询过滤 增加用户批次和序列号同时存在情况下的过滤   为了不影响通用性以及效率，这里只添加一次过滤即可
            UserLisenceMethod.UserLisenceSearch<v_shipping_list>(lisenceType, queryparameters, wh, null, null, null, filterLevel);
            //查询过滤 增加按照身份过滤
            string shippingIdentityCondition = CommonMethod.FilterDataByUserIdentity<v_shipping_list, v_shipping_list>(queryparameters, mercyType != null ? mercyType : MercyType.Shipping, searchAllOwner: false).ToString();
            
            // 手工添加SQL条件
            if (!string.IsNullOrWhiteSpace(shippingIdentityCondition))
            {
                // Appends the caller's raw SQL to the identity condition as " AND (sqlWhere) ".
                shippingIdentityCondition += !string.IsNullOrWhiteSpace(sqlWhere) ? string.Format(" AND ({0}) ", sqlWhere) : "";
            }
            else
            {
                // With no identity condition, the raw SQL is used alone in parentheses. If both
                // are blank, the extra condition is an empty string.
                shippingIdentityCondition = !string.IsNullOrWhiteSpace(sqlWhere) ? string.Format(" ({0}) ", sqlWhere) : "";
            }
            //分页查询
            var _entitylist = crudRepository.GetByPage(queryparameters, shippingIdentityCondition);
            //数据转换为DTO
            foreach (var _entity in _entitylist.ToList())
            {
                ShippingOrderQueryDTO _dto = new ShippingOrderQueryDTO();
                WmsAutoMapper.Mapper.Map(_entity, _dto);
                if(isConvertValue)
                {
                    // ToConvertValue returns a converted object, so the result must be assigned
                    // back to _dto.
                    _dto = _dto.ToConvertValue<ShippingOrderQueryDTO>();
                }
                #region 覆盖转化之后的日期
                // After mapping and conversion, a date that was never set can hold
                // DateTime.MinValue. It is turned into null so callers see no date instead of year
                // one.
                if (_dto.REQUEST_SHIP_DATE == null || _dto.REQUEST_SHIP_DATE == DateTime.MinValue)
                {
                    _dto.REQUEST_SHIP_DATE = null;
                }
                if (_dto.ACTUAL_SHIP_DATE == null || _dto.ACTUAL_SHIP_DATE == DateTime.MinValue)
                {
                    _dto.ACTUAL_SHIP_DATE = null;
                }
                if (_dto.REQUEST_ARRIVAL_DATE == null || _dto.REQUEST_ARRIVAL_DATE == DateTime.MinValue)
                {
                    _dto.REQUEST_ARRIVAL_DATE = null;
                }
                #endregion
                _listdto.Add(_dto);
            }
            return _listdto; //返回DTO集合
        }

        /// <summary>
        /// 出库单明细查询
        /// </summary>
        public List<ShippingOrderDetailQueryDTO> GetShippingOrderDetailListByQuery(SearchParameters queryparameters, WHConfigQueryDTO wh, bool IsLotTempDetail = false)
        {
            // Detail query that also supports a WAVE_ID condition by translating it into shipping
            // order ids.
            var unity = UnityTool.GetUnityContainer(ref wh);
            var crudRepository = unity.Resolve<CrudRepository<v_shipping_detail_list>>();
            var wave_detailRepository = unity.Resolve<CrudRepository<wave_detail>>();
            AddLoggerUserSearchParameter(queryparameters, unity, true);

            // WAVE_ID is translated only when the caller gave no SHIPPING_ORDER_ID condition.
            // Otherwise the WAVE_ID condition stays in the list unchanged.
            if (queryparameters.QueryModel.Items.FirstOrDefault(f => f.Field == "SHIPPING_ORDER_ID") == null)
            {
                var querywaveid = queryparameters.QueryModel.Items.FirstOrDefault(f => f.Field == "WAVE_ID");
                if (querywaveid != null)
                {
                    List<string> waveids = new List<string>();
                    if (querywaveid.Value.GetType() == typeof(string[]))
                    {
                        waveids = (querywaveid.Value as string[]).ToList();
                    }
                    else
                    {
                        waveids = querywaveid.Value.ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    }

                    var queryshippingids = wave_detailRepository.GetByQuery(q => waveids.Contains(q.WAVE_ID), true).Select(s => { return s.SHIPPING_ORDER_ID; }).Distinct().ToArray();
                    if (queryshippingids != null && queryshippingids.Length > 0)
                    {
                        // Adds the orders on the given waves as an In condition on
                        // SHIPPING_ORDER_ID.
                        queryparameters.QueryModel.Items.Add(new ConditionItem("SHIPPING_ORDER_ID", QueryMethod.In, queryshippingids));
                    }
                    else
                    {
                        // Waves without any orders give an empty result without running the paged
                        // query.
                        return new List<ShippingOrderDetailQueryDTO>();
                    }
                    queryparameters.QueryModel.Items.Remove(querywaveid);
                }

            }

            // No extra SQL condition is passed to the paged query.
            var _entitylist = crudRepository.GetByPage(queryparameters, "");

            var _listdto = new List<ShippingOrderDetailQueryDTO>();
            //数据转换为DTO
            foreach (var _entity in _entitylist.ToList())
            {
                ShippingOrderDetailQueryDTO _dto = new ShippingOrderDetailQueryDTO();
                WmsAutoMapper.Mapper.Map(_entity, _dto);

                _dto = _dto.ToConvertValue<ShippingOrderDetailQueryDTO>();
                // When requested, every row triggers its own SKU and lot-template lookup. A SKU
                // without a template throws, which fails the whole call.
                if (IsLotTempDetail)
                {
                    _dto.lotTemplateDetailQueries = new List<LotTemplateDetailQueryDTO>();
                    // The SKU's own owner is preferred, with the order owner used when
                    // SKU_OWNER_ID is empty.
                    var ownerID = string.IsNullOrEmpty(_dto.SKU_OWNER_ID) ? _dto.OWNER_ID : _dto.SKU_OWNER_ID;
                    _dto.lotTemplateDetailQueries.AddRange(GetLotTemplateDetailQueryDTOs(ownerID, _dto.SKU_ID));
                }
                _listdto.Add(_dto);
            }

            return _listdto; //返回DTO集合
        }

        /// <summary>
        /// 出库单明细查询
        /// </summary>
        public List<ShippingOrderDetailQueryDTO> GetAllShippingOrderDetailListByQuery(SearchParameters queryparameters, WHConfigQueryDTO wh, bool IsLotTempDetail = false)
        {
            // Same mapping as the method above, but without adding the logger/user search
            // parameter and without WAVE_ID translation.
            var _listdto = new List<ShippingOrderDetailQueryDTO>();
            var unity =  UnityTool.GetUnityContainer(ref wh);
            var crudRepository = unity.Resolve<CrudRepository<v_shipping_detail_list>>();
            var entitylist = crudRepository.GetByPage(queryparameters,"").ToList();
            //数据转换为DTO
            foreach (var _entity in entitylist)
            {
                ShippingOrderDetailQueryDTO _dto = new ShippingOrderDetailQueryDTO();
                WmsAutoMapper.Mapper.Map(_entity, _dto);
                _dto = _dto.ToConvertValue<ShippingOrderDetailQueryDTO>();
                if(IsLotTempDetail)
                {
                    _dto.lotTemplateDetailQueries = new List<LotTemplateDetailQueryDTO>();
                    var ownerID = string.IsNullOrEmpty(_dto.SKU_OWNER_ID) ? _dto.OWNER_ID : _dto.SKU_OWNER_ID;
                    _dto.lotTemplateDetailQueries.AddRange(GetLotTemplateDetailQueryDTOs(ownerID, _dto.SKU_ID));
                }
                
                _listdto.Add(_dto);
            }
            return _listdto; //返回DTO集合
        }

        /// <summary>
        /// 获取出库单DETAIL，并更新或清空新建明细的分配库位
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <param name="wh"></param>
        /// <param name="allocateLocs">分配库位；首项为DeleteAllocateLocs时清空</param>
        /// <returns></returns>
        public List<ShippingOrderDetailEditDTO1> GetShippingOrderDetailListByUpdateLoc(SearchParameters queryparameters, WHConfigQueryDTO wh,string[] allocateLocs)
        {
            // Set when any detail line is changed, so the commit at the end runs only when there
            // is something to save.
            var _listdto = new List<ShippingOrderDetailEditDTO1>();
            bool isCommited = false;
            var unity =  UnityTool.GetUnityContainer(ref wh);
            var crudRepository = unity.Resolve<CrudRepository<shipping_order_detail>>();
            // The unit of work commits the updates queued through crudRepository.
            var unitOfwork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var entitylist = crudRepository.GetByPage(queryparameters, "").ToList();
            //数据转换为DTO
            foreach (var _entity in entitylist)
            {
                // Only lines with ORDER_STATUS_SC 10 are changed, and an empty array changes
                // nothing. Otherwise the locations are joined with commas, so ["L1","L2"] becomes
                // "L1,L2".
                if (allocateLocs.Length != 0 && (!allocateLocs[0].Equals("DeleteAllocateLocs")) && _entity.ORDER_STATUS_SC == 10)
                {
                    _entity.ALLOCATE_LOCS = string.Join(",", allocateLocs);
                    crudRepository.Update(_entity);
                    isCommited = true;
                }
                //如果传入DeleteAllocateLocs，且明细为新建状态，那么修改对应字段ALLOCATE_LOCS为空

                if (allocateLocs.Length != 0 && allocateLocs[0].Equals("DeleteAllocateLocs") && _entity.ORDER_STATUS_SC == 10)
                {
                    _entity.ALLOCATE_LOCS = string.Empty;
                    crudRepository.Update(_entity);
                    isCommited = true;
                }
                // Mapping happens after the update, so the returned DTOs already show the new
                // ALLOCATE_LOCS.
                ShippingOrderDetailEditDTO1 _dto = new ShippingOrderDetailEditDTO1();
                WmsAutoMapper.Mapper.Map(_entity, _dto);
                _listdto.Add(_dto);

            }
            // One commit after the loop saves all changed lines together.
            if (isCommited)
            {
                unitOfwork.Commit();
            }
            return _listdto; //返回DTO集合
        }

        /// <summary>
        /// 批次属性模板明细查询
        /// </summary>
        private List<LotTemplateDetailQueryDTO> GetLotTemplateDetailQueryDTOs(string ownerid, string skuid)
        {     
            //查询批次属性模板Detail
            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            // Looks up the SKU by owner and SKU id. A missing SKU gives null through ?., which is
            // then handled the same way as a missing template id.
            var skulottids = crudRepository.GetByID<sku>(ownerid,skuid)?.LOT_TEMPLATE_ID;
            if(string.IsNullOrEmpty(skulottids))
            {
                // The error message is built from resource texts via C.R, with the owner and SKU
                // ids placed between them.
                throw new BusinessException(C.R("OWNER_ID") + ":" + ownerid + "," + C.R("SKU_ID") + ":" + skuid + ","
                    + C.R("LOT_TEMPLATE") + C.R("NO_INFO"));
            }
            // Loads every detail row of the SKU's lot template and maps the whole list in one
            // call.
            var _entitylist = crudRepository.GetByQuery<lot_template_detail>(s => s.LOT_TEMPLATE_ID == skulottids).ToList();
            var _listdto = WmsAutoMapper.Mapper.Map<List<lot_template_detail>, List<LotTemplateDetailQueryDTO>>(_entitylist, new List<LotTemplateDetailQueryDTO>());
            return _listdto;
        }

        /// <summary>
        /// 根据出库单集合ShippingOrderIds获取出库详情集合
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="wh"></param>
        /// <param name="skuId">传入时查询指定SKU的明细</param>
        /// <returns></returns>
        public List<ShippingOrderDetailQueryDTO> GetShippingOrderDetails(List<string> ids, WHConfigQueryDTO wh, string skuId = null)
        {
            // Queries the data context directly with AsNoTracking, with no paging and no authority
            // filters, matching the ids through Contains.
            var unity =  UnityTool.GetUnityContainer(ref wh);
            var unitOfwork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var queryResults =
                   unitOfwork.DataContext.v_shipping_detail_list.
                   AsNoTracking().
                   Where(w => ids.Contains(w.SHIPPING_ORDER_ID))
                   ;

            // An optional SKU filter narrows the rows to one product across the given orders.
            if(!string.IsNullOrEmpty(skuId))
            {
                queryResults = queryResults.Where(n => n.SKU_ID == skuId);
            }    

            // The query runs here, with the SKU filter included when one was given.
            var entitylist = queryResults.ToList();

            // Maps the whole entity list at once rather than row by row, and applies no value
            // conversion.
            var _listdto = WmsAutoMapper.Mapper.Map<List<v_shipping_detail_list>, List<ShippingOrderDetailQueryDTO>>(entitylist);
            return _listdto; //返回DTO集合
        }
    }
}
