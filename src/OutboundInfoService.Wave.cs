/*
 * Keeps wave-template run options and fills template DTO defaults, and saves a template's four
 * filter-constraint sets: SKU, order, customer and location. SaveWaveTemplateConstraint handles
 * each set in turn. It deletes the template's existing rows, deserializes the JSON list into rows
 * numbered from 1 and validates the SKU and order rows. It then adds the rows to the shared data
 * context, and a single Commit runs after all four sets. Location filters are also mirrored into a
 * cache under a key built from the warehouse GID and the template id. That cache entry is evicted
 * first, so an emptied set leaves no stale entry behind. Any exception is turned into a
 * BusinessException carrying only the original message.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Cache.Interface;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService
    {

        /// <summary>
        /// 设置执行选项
        /// </summary>
        /// <param name="options"></param>
        public void SetOptions(WaveTemplateOptions options)
        {
            this._options = options;
        }
        /// <summary>
        /// Creates the options lazily, so callers never receive null; after SetOptions(null) the
        /// next call makes a fresh default instance.
        /// </summary>
        private WaveTemplateOptions GetOptions()
        {
            if (_options == null)
            {
                _options = new WaveTemplateOptions();
            }

            return _options;
        }

        /// <summary>
        /// 设置适应的默认值
        /// </summary> 
        private WaveTemplateEditDTO SetDefaultValue(WaveTemplateEditDTO waveDto)
        {
            // Each of these seven flags becomes "N" only when it is null or empty; any other
            // value, including whitespace, is kept. The same instance is changed in place and
            // returned.
            waveDto.IS_ACTIVE = string.IsNullOrEmpty(waveDto.IS_ACTIVE) ? "N" : waveDto.IS_ACTIVE;
            waveDto.IS_ALLOCATE_WAYBILL = string.IsNullOrEmpty(waveDto.IS_ALLOCATE_WAYBILL) ? "N" : waveDto.IS_ALLOCATE_WAYBILL;
            waveDto.IS_REPLENISHMENT = string.IsNullOrEmpty(waveDto.IS_REPLENISHMENT) ? "N" : waveDto.IS_REPLENISHMENT;
            waveDto.IS_WAVE_AFTER_ALLOCATE = string.IsNullOrEmpty(waveDto.IS_WAVE_AFTER_ALLOCATE) ? "N" : waveDto.IS_WAVE_AFTER_ALLOCATE;
            waveDto.IS_PRINT_ORDERDETAIL = string.IsNullOrEmpty(waveDto.IS_PRINT_ORDERDETAIL) ? "N" : waveDto.IS_PRINT_ORDERDETAIL;
            waveDto.IS_PRINT_ORDERINVOICE = string.IsNullOrEmpty(waveDto.IS_PRINT_ORDERINVOICE) ? "N" : waveDto.IS_PRINT_ORDERINVOICE;
            waveDto.IS_PRINT_WAYBILL = string.IsNullOrEmpty(waveDto.IS_PRINT_WAYBILL) ? "N" : waveDto.IS_PRINT_WAYBILL;
            return waveDto;
        }
        /// <summary>
        /// 设置额外其它值
        /// </summary>
        /// <param name="waveDto"></param>
        /// <param name="carrier"></param>
        /// <param name="printPoint"></param>
        /// <returns></returns>
        private WaveTemplateEditDTO SetOtherValue(WaveTemplateEditDTO waveDto, CarrierEditDTO carrier, PrintPointEditDTO printPoint)
        {
            // Carrier and print-point id and name are copied only from a non-null source; a null
            // argument leaves the DTO's existing values unchanged.
            if (carrier != null)
            {
                waveDto.CARRIER_ID = carrier.CARRIER_ID;
                waveDto.CARRIER_NAME = carrier.CARRIER_NAME;
            }
            if (printPoint != null)
            {
                waveDto.PRINT_POINT_ID = printPoint.PRINT_POINT_ID;
                waveDto.PRINT_POINT_NAME = printPoint.PRINT_POINT_NAME;
            }
            return waveDto;
        }

        /// <summary>
        /// 保存出库策略相关约束
        /// </summary>
        public string SaveWaveTemplateConstraint(WaveTemplateEditDTO waveDto, string orderfilterstr, string skufilterstr, string customerfilterstr, string locationfilters)
        {
            List<SyncResult> syncResult = new List<SyncResult>();
            ICache _cache = CacheManager.GetCache();
            // The warehouse comes from the session and may be null; every row's WH_ID then becomes
            // an empty string, and the cache key starts with "_".
            DTO_WMS_WAREHOUSE_INFO TempwhModel = CommonHelper.GetWarehouseFromSession();
            var uow = UnityTool.GetUnityContainer();
            var _repSkuFilter = uow.Resolve<CrudRepository<wave_template_sku_filter>>();
            var _repOrderFilter = uow.Resolve<CrudRepository<wave_template_order_filter>>();
            var _repCustomerFilter = uow.Resolve<CrudRepository<wave_template_customer_filter>>();
            var _repLocationFilter = uow.Resolve<CrudRepository<wave_template_location_filter>>();
            var UnitOfWork = uow.Resolve<UnitOfWork<scmwmsContext>>();
            try
            {
                // The old rows are deleted before the new string is checked, so a null or empty
                // skufilterstr clears the template's SKU filters.
                _repSkuFilter.Delete(d => d.WAVE_TEMPLATE_ID == waveDto.WAVE_TEMPLATE_ID);
                List<wave_template_sku_filter> skufilterModelList = new List<wave_template_sku_filter>();
                if (!string.IsNullOrEmpty(skufilterstr))
                {
                    // Each ConstraintSetValue maps op, filedValue, group, logic and val onto one
                    // filter row.
                    List<ConstraintSetValue> skuFilterList = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(skufilterstr);
                    if (skuFilterList != null && skuFilterList.Count > 0)
                    {
                        // LINE_ID starts again at 1 for each filter set and goes up by one per
                        // entry, so three entries get 1, 2 and 3.
                        decimal line_id = 1M;
                        foreach (var item in skuFilterList)
                        {
                            wave_template_sku_filter skufilterModel = new wave_template_sku_filter();
                            skufilterModel.WH_ID = TempwhModel != null ? TempwhModel.WH_GID : string.Empty;
                            skufilterModel.WAVE_TEMPLATE_ID = waveDto.WAVE_TEMPLATE_ID;
                            skufilterModel.LINE_ID = line_id;
                            skufilterModel.OPERATOR = item.op;
                            skufilterModel.WAVE_FILTER_TABLE = "SHIPPING_ORDER_DETAIL";
                            skufilterModel.WAVE_FILTER_FIELD = item.filedValue;
                            skufilterModel.WAVE_GROUP = item.group;
                            skufilterModel.WAVE_LOGIC = item.logic;
                            skufilterModel.WAVE_FILTER_VALUE = item.val;
                            AutoFillModelData(skufilterModel);
                            CommonMethod.ConvertNULL(skufilterModel);
                            skufilterModelList.Add(skufilterModel);
                            line_id++;
                        }
                        // The whole SKU list is checked against the template's order-detail filter
                        // fields before anything is added. A throw here goes to the catch below,
                        // and nothing is committed.
                        CheckOrderDetailFilterFields(uow, waveDto.WAVE_TEMPLATE_ID, skufilterModelList);

                        UnitOfWork.DataContext.wave_template_sku_filter.AddRange(skufilterModelList);
                    }
                }
                _repOrderFilter.Delete(d => d.WAVE_TEMPLATE_ID == waveDto.WAVE_TEMPLATE_ID);
                if (!string.IsNullOrEmpty(orderfilterstr))
                {
                    List<ConstraintSetValue> orderfilterList = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(orderfilterstr);
                    if (orderfilterList != null && orderfilterList.Count > 0)
                    {
                        List<wave_template_order_filter> orderfilterModelList = new List<wave_template_order_filter>();
                        decimal line_id = 1M;
                        // These four operators need a comparison value; any other operator may
                        // have an empty val.
                        HashSet<string> opSet = new HashSet<string> { "≥", "≤", "IN", "NOTIN" };
                        foreach (var item in orderfilterList)
                        {
                            // Validation happens inside the loop, so the first bad entry aborts
                            // the whole save before Commit.
                            if (opSet.Contains(item.op) &&
                                string.IsNullOrEmpty(item.val))
                            {
                                throw new BusinessException(C.R("当运算符为 大于等于，小于等于，其中之一，非其中之一时校验值不能为空"));
                            }
                            // A field name is required for every order filter, whatever its
                            // operator.
                            if (string.IsNullOrEmpty(item.filedValue))
                            {
                                throw new BusinessException(C.R("订单约束字段不能为空!"));
                            }
                            wave_template_order_filter orderfilterModel = new wave_template_order_filter();
                            orderfilterModel.WH_ID = TempwhModel != null ? TempwhModel.WH_GID : string.Empty;
                            orderfilterModel.WAVE_TEMPLATE_ID = waveDto.WAVE_TEMPLATE_ID;
                            orderfilterModel.LINE_ID = line_id;
                            orderfilterModel.OPERATOR = item.op;
                            orderfilterModel.WAVE_FILTER_TABLE = "SHIPPING_ORDER";
                            orderfilterModel.WAVE_FILTER_FIELD = item.filedValue;
                            orderfilterModel.WAVE_GROUP = item.group;
                            orderfilterModel.WAVE_LOGIC = item.logic;
                            orderfilterModel.WAVE_FILTER_VALUE = item.val;
                            AutoFillModelData(orderfilterModel);
                            CommonMethod.ConvertNULL(orderfilterModel);
                            orderfilterModelList.Add(orderfilterModel);
                            line_id++;
                        }
                        // The built order rows are checked as a group before they are added to the
                        // context.
                        CheckOrderFilterFields(orderfilterModelList);
                        UnitOfWork.DataContext.wave_template_order_filter.AddRange(orderfilterModelList);
                    }
                }
                // Customer filters get no validation beyond the JSON parse, so any op, field or
                // value is stored as given.
                _repCustomerFilter.Delete(d => d.WAVE_TEMPLATE_ID == waveDto.WAVE_TEMPLATE_ID);
                if (!string.IsNullOrEmpty(customerfilterstr))
                {
                    List<ConstraintSetValue> customerfilterList = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(customerfilterstr);
                    if (customerfilterList != null && customerfilterList.Count > 0)
                    {
                        List<wave_template_customer_filter> customerfilterModelList = new List<wave_template_customer_filter>();
                        decimal line_id = 1M;
                        foreach (var item in customerfilterList)
                        {
                            wave_template_customer_filter customerfilterModel = new wave_template_customer_filter();
                            customerfilterModel.WH_ID = TempwhModel != null ? TempwhModel.WH_GID : string.Empty;
                            customerfilterModel.WAVE_TEMPLATE_ID = waveDto.WAVE_TEMPLATE_ID;
                            customerfilterModel.LINE_ID = line_id;
                            customerfilterModel.OPERATOR = item.op;
                            customerfilterModel.WAVE_FILTER_TABLE = "CUSTOMER";
                            customerfilterModel.WAVE_FILTER_FIELD = item.filedValue;
                            customerfilterModel.WAVE_GROUP = item.group;
                            customerfilterModel.WAVE_LOGIC = item.logic;
                            customerfilterModel.WAVE_FILTER_VALUE = item.val;
                            AutoFillModelData(customerfilterModel);
                            CommonMethod.ConvertNULL(customerfilterModel);
                            customerfilterModelList.Add(customerfilterModel);
                            line_id++;
                        }
                        UnitOfWork.DataContext.wave_template_customer_filter.AddRange(customerfilterModelList);
                    }
                }
                _repLocationFilter.Delete(d => d.WAVE_TEMPLATE_ID == waveDto.WAVE_TEMPLATE_ID);
                // The cached location list is evicted even when no new location filters follow, so
                // clearing the set also clears its cache entry.
                string locKey = $"{TempwhModel?.WH_GID}_{waveDto.WAVE_TEMPLATE_ID}";
                if (_cache.Get<List<wave_template_location_filter>>(locKey) != null)
                {
                    _cache.Remove(locKey);
                }
                if (!string.IsNullOrEmpty(locationfilters))
                {
                    List<ConstraintSetValue> locationFilter = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(locationfilters);
                    if (locationFilter != null && locationFilter.Count > 0)
                    {
                        List<wave_template_location_filter> locationFilterModelList = new List<wave_template_location_filter>();
                        decimal line_id = 1M;
                        foreach (var item in locationFilter)
                        {
                            wave_template_location_filter locationFilterModel = new wave_template_location_filter();
                            locationFilterModel.WH_ID = TempwhModel != null ? TempwhModel.WH_GID : string.Empty;
                            locationFilterModel.WAVE_TEMPLATE_ID = waveDto.WAVE_TEMPLATE_ID;
                            locationFilterModel.LINE_ID = line_id;
                            locationFilterModel.OPERATOR = item.op;
                            locationFilterModel.WAVE_FILTER_TABLE = "LOCATION";
                            locationFilterModel.WAVE_FILTER_FIELD = item.filedValue;
                            locationFilterModel.WAVE_GROUP = item.group;
                            locationFilterModel.WAVE_LOGIC = item.logic;
                            locationFilterModel.WAVE_FILTER_VALUE = item.val;
                            AutoFillModelData(locationFilterModel);
                            CommonMethod.ConvertNULL(locationFilterModel);
                            locationFilterModelList.Add(locationFilterModel);
                            line_id++;
                        }
                        UnitOfWork.DataContext.wave_template_location_filter.AddRange(locationFilterModelList);
                        // The cache is filled with the same list that was just added to the
                        // context.
                        SetLocCache(waveDto, _cache, TempwhModel, locationFilterModelList);
                    }
                }
                // This single Commit writes the SKU, order, customer and location rows added
                // above.
                UnitOfWork.Commit();
                syncResult.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = waveDto.WAVE_TEMPLATE_ID,
                    DATA_LINE_ID = "",
                    IS_OK = "Y",
                    ERROR_MSG = ""
                });
            }
            catch (Exception e)
            {
                // The failure entry goes only into the local list. The exception thrown next
                // carries e.Message without the localized prefix.
                syncResult.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = waveDto.WAVE_TEMPLATE_ID,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("OutboundInfoService_000081") + ":" + e.Message
                });
                throw new BusinessException(e.Message);
            }

            // On success the caller gets back the template id from the DTO.
            return waveDto.WAVE_TEMPLATE_ID;
        }

        /// <summary>
        /// Replaces the cached location filter list for one template, removing any existing entry
        /// first and then storing the given list.
        /// </summary>
        private static void SetLocCache(WaveTemplateEditDTO waveDto, ICache cache, DTO_WMS_WAREHOUSE_INFO TempwhModel, List<wave_template_location_filter> locationFilterModelList)
        {
            // Key is warehouse GID and template id, e.g. "WH01_T5"; a null TempwhModel gives an
            // empty warehouse part.
            string key = $"{TempwhModel?.WH_GID}_{waveDto.WAVE_TEMPLATE_ID}";
            if (cache.Get<List<wave_template_location_filter>>(key) != null)
            {
                cache.Remove(key);
            }
            // The stored value is the list reference passed in, not a copy built here.
            cache.Set(key, locationFilterModelList);
        }


    }
}
