/*
 * Validates and saves wave templates and their filter rows for the current warehouse. Init must
 * run first: it resolves the template cache and registers a template id, and the cached template
 * then backs the existence checks in Create, Edit and Delete. Create and Edit run a chain of
 * checks on the edit DTO, covering required fields, the wave type list, non-negative limits,
 * generate-time rules per distribution mode and replenishment-template rules. They then fill
 * defaults, map the DTO onto the entity and insert or update it. Filters arrive as JSON strings
 * keyed by kind through SetConstraint, and RefreshWaveTemplateFilter turns each known kind into
 * filter rows and batch-inserts them.
 */
using System;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.AutoMapperEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Bill;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.CommonInterface;
using SCM.WMS7.Service.Common.EFEx;
using Panda.DynamicWebApi.Attributes;
using DbModel = SCM.WMS7.Model.Models.wave_template;
using DTOEnum=SCM.WMS7.DTO.Enum;
using System.Linq.Expressions;
using System.Reflection;

namespace SCM.WMS7.Service.Outbound
{
    using DTO = SCM.WMS7.DTO.Edit.WaveTemplateEditDTOV1;
    public partial class WaveTemplateProcessService :  IWaveTemplateProcessService
    {
       
        #region ctr
        /// <summary>
        /// Work context from the container; every collaborator below is resolved from it, and the
        /// warehouse id written on new rows also comes from it.
        /// </summary>
        private IWmsWorkContext unity;
        /// <summary>
        /// Repository used for direct lookups, the Edit update and the filter row batch inserts.
        /// </summary>
        private CrudRepositoryBase repo;
        /// <summary>
        /// Unit of work used for the Create insert and for every batch delete by template id.
        /// </summary>
        private UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWork;
        /// <summary>
        /// Backing field for the template cache. It stays null until WaveTemplateData is first
        /// read, which Init does. WaveTemplate and CheckOrderDetailFilterFields read this field
        /// directly rather than the lazy property.
        /// </summary>
        private CacheWaveTemplateData waveTemplateData;
        /// <summary>
        /// Resolves the cache on first use and keeps it, so later reads share one instance.
        /// </summary>
        private CacheWaveTemplateData WaveTemplateData => waveTemplateData ??= unity.Resolve<CacheWaveTemplateData>();
        private BaseService baseService;
        /// <summary>
        /// Filter JSON keyed by kind (SHIPPING_ORDER_DETAIL, SHIPPING_ORDER, CUSTOMER, LOCATION,
        /// SKU), stored by SetConstraint and read by RefreshWaveTemplateFilter, so it must be set
        /// before the refresh runs.
        /// </summary>
        private Dictionary<string, string> dirContraints;

        /// <summary>
        /// Made by the container (registered for IWaveTemplateProcessService): the work context, its repository,
        /// unit of work and the model filler.
        /// </summary>
        public WaveTemplateProcessService(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.unitOfWork = unity.Resolve<UnitOfWorkWrap<Model.Models.scmwmsContext>>();
            this.baseService = unity.Resolve<BaseService>();
        }

        /// <summary>
        /// Maps a filter kind to a builder that turns parsed filter values into rows; rebuilt on
        /// each RefreshWaveTemplateFilter call.
        /// </summary>
        private Dictionary<string, Func<List<ConstraintSetValue>, object>> dirContraintsDelegate;
        /// <summary>
        /// Template id stamped on every generated filter row; only Init sets it.
        /// </summary>
        public string WaveTemplateId { get; private set; }

        /// <summary>
        /// Must run before any other member. It records the id, resolves the cache by reading
        /// WaveTemplateData, and registers the id with that cache, which later supplies the
        /// template and the id used in delete queries.
        /// </summary>
        public void Init(string waveTemplateId)
        {
            WaveTemplateId = waveTemplateId;
            WaveTemplateData.Register(waveTemplateId);
        }
        #endregion

        #region  CRUD
        /// <summary>
        /// The checks run before any mapping, so a rejected DTO writes nothing. CheckRepeatData
        /// needs the cache to hold no template for the Init id. Unlike Edit, Create does not check
        /// stored sku filters against the required-field setting.
        /// </summary>
        public void Create(WaveTemplateEditDTOV1 editDTO)
        {
            CheckRequired(editDTO);
            CheckRepeatData();
            CheckWaveType(editDTO);
            CheckWaveTemplateGenMode(editDTO);
            CheckWaveGenerateTimeRule(editDTO); //波次生成时机漏传;
            CheckRepAllocateMode(editDTO);
            // SetDefaultValue runs after every check and just before mapping, so the warehouse id
            // on the saved row always comes from the context, not from the DTO.
            SetDefaultValue(editDTO);

            var waveTemplate = new DbModel();
            // The DTO is mapped onto a fresh entity, and ConvertNULL and AutoFillModelData then
            // adjust it before the insert is queued.
            WmsAutoMapper.Mapper.Map(editDTO, waveTemplate);
            waveTemplate.ConvertNULL();
            baseService.AutoFillModelData(waveTemplate);

            // Create inserts through the unit of work, while Edit updates through the repository.
            unitOfWork.Insert(waveTemplate);
        }




    #region  补货分配方式预校验条件--SEWMS-15063

        /// <summary>
        /// Applies only to guided templates. CheckWaveGenerateTimeRule returns early when IS_GUIDED
        /// is Y, so a guided DTO gets its replenishment checks here and a non-guided one gets them
        /// there.
        /// </summary>
        private void CheckRepAllocateMode(WaveTemplateEditDTOV1 editDTO)
        {
            if (editDTO.IS_GUIDED != "Y")
            {
                return;
            }

            // Only REP_ALLOCATE_ORD_REQ and RESTRICTIVE_ALLOCATE need a replenishment template;
            // any other allocate mode passes unchecked.
            if (editDTO.REPLENISHMENT_ALLOCATE_MODE.IsIn(DTOEnum.ReplenishmentAllocateMode.REP_ALLOCATE_ORD_REQ.Code(),
                DTOEnum.ReplenishmentAllocateMode.RESTRICTIVE_ALLOCATE.Code()))
            {
                var replenishmentTemplate =
                    repo.GetByID<replenishment_template>(editDTO.REPLENISHMENT_TEMPLATE_ID);

                if (string.IsNullOrEmpty(editDTO.REPLENISHMENT_TEMPLATE_ID))
                {
                    editDTO.REPLENISHMENT_TEMPLATE_ID.CheckString("REPLENISHMENT_TEMPLATE_ID");
                }

                // A template id that matches no row is rejected, with the id in the message.
                if (replenishmentTemplate == null)
                {
                    throw new BusinessException(("补货模板不存在,模板ID:" + editDTO.REPLENISHMENT_TEMPLATE_ID).R());
                }

                // 在创建大套装规则时，选定的补货模板的补货类型必须为 1：整包装补货方式，补满方式 = 10：满足订单
                if (replenishmentTemplate.REPLENISHMENT_TYPE == "PACK" && replenishmentTemplate.REPLENISHMENT_FILL_MODE != "10")
                {
                    // On this guided path, a PACK template must use fill mode 10, while other
                    // replenishment types pass with any fill mode. The non-guided path in
                    // CheckWaveGenerateTimeRule is stricter and requires PACK itself.
                    throw new BusinessException(string.Format("补货类型为[整包装补货],补满方式必须等于[满足订单],模板ID:{0}".R(), editDTO.REPLENISHMENT_TEMPLATE_ID));
                }

                // At most one of these two checks does anything for a given DTO, since each
                // returns unless DISTRIBUTION_MODE is its own mode (Stockup or Allocate).
                CheckcStockupRepAllocateMode(editDTO, replenishmentTemplate);
                CheckcAllocateRepAllocateMode(editDTO, replenishmentTemplate);

            }
        }

        /// <summary>
        /// For Allocate mode with REP_ALLOCATE_ORD_REQ, the replenishment template must report
        /// IsNeedAllocatedInv. RESTRICTIVE_ALLOCATE and every other mode return early without a
        /// check.
        /// </summary>
        private void CheckcAllocateRepAllocateMode(WaveTemplateEditDTOV1 editDTO, replenishment_template replenishmentTemplate)
        {
            if (editDTO.DISTRIBUTION_MODE != DTOEnum.DistributionMode.Allocate.Code())
            {
                return;
            }

            if (editDTO.REPLENISHMENT_ALLOCATE_MODE.IsNotIn(DTOEnum.ReplenishmentAllocateMode.REP_ALLOCATE_ORD_REQ.Code()))
            {
                return;
            }

            //分配方式为超量分配时,补货设置需包含占库存禁止修改
            if (replenishmentTemplate != null && !replenishmentTemplate.IsNeedAllocatedInv())
            {
                throw new BusinessException("分配方式为超量分配时补货模板:补货修改设置必须包含[占库存禁止修改]".R());
            }
        }

        /// <summary>
        /// For Stockup mode, compares the stockup rule's tracked fields with the replenishment
        /// template's tracking list, then applies the LPN rule to both lists.
        /// </summary>
        private void CheckcStockupRepAllocateMode(WaveTemplateEditDTOV1 editDTO, replenishment_template replenishmentTemplate)
        {
            if (editDTO.DISTRIBUTION_MODE != DTOEnum.DistributionMode.Stockup.Code())
            {
                return;
            }

            if (string.IsNullOrEmpty(editDTO.STOCKUP_RULE_ID))
            {
                editDTO.STOCKUP_RULE_ID.CheckString("STOCKUP_RULE_ID");
            }

            // Collects the distinct FIELD_ID values of the stockup rule detail rows flagged
            // IS_STOCKUP_TRACKING = Y.
            var stockupTrackingField =
                    repo.GetQueryableByQuery<stockup_rule_detail>(n => n.STOCKUP_RULE_ID == editDTO.STOCKUP_RULE_ID && n.IS_STOCKUP_TRACKING == "Y")
                        .Select(n => n.FIELD_ID)
                        .Distinct()
                        .ToList();

            // TRACKING holds a comma-separated list; a null TRACKING gives a null list rather than
            // an empty one.
            var tracking = replenishmentTemplate.TRACKING?.Split(',').ToList();

            CheckTrackingField(editDTO, stockupTrackingField, tracking);

            CheckLpn(editDTO, replenishmentTemplate, stockupTrackingField, tracking);
        }
        #endregion
        /// <summary>
        /// An empty value or a single wave type passes as it is. A list of two or more may contain
        /// only Single and SingleContainMulti: for example, 'Single,SingleContainMulti' passes and
        /// 'Single,Multi' throws.
        /// </summary>
        private void CheckWaveType(DTO editDTO)
        {
            if (string.IsNullOrWhiteSpace(editDTO.WAVE_TYPE))
            {
                return;
            }

            var waveTypes = editDTO.WAVE_TYPE.Split(',');
            if (waveTypes.Length == 1)
            {
                return;
            }

            if (waveTypes.Any(w => w.IsNotIn("Single", "SingleContainMulti")))
            {
                throw new BusinessException("WAVE_TYPE".R() + ":" + "Outbound_001184".R());
            }
        }


        /// <summary>
        /// 用于修改波次模型
        /// </summary>
        /// <param name="editDTO"></param>
        public void Edit(WaveTemplateEditDTOV1 editDTO)
        {
            // Unlike Create, Edit requires the cached template to exist. It also checks the
            // already stored sku filters against the required-field setting before anything
            // changes.
            CheckRequired(editDTO);
            CheckWaveType(editDTO);
            CheckWaveTemplateExist();
            CheckOrderDetailFilterFields(); // 检查是否赋值必填字段
            CheckWaveTemplateGenMode(editDTO);
            CheckWaveGenerateTimeRule(editDTO);//波次生成时机漏传;
            CheckRepAllocateMode(editDTO);
            SetDefaultValue(editDTO);

            // Maps the DTO onto the cached template object returned by WaveTemplate and then
            // updates that same object.
            WmsAutoMapper.Mapper.Map(editDTO, WaveTemplate);
            WaveTemplate.ConvertNULL();
            baseService.AutoFillModelData(WaveTemplate);

            repo.Update(WaveTemplate);
        }

        /// <summary>
        /// 刪除波次模板，同时删除路由，constraintSet相关数据[启用状态下的数据不允许删除]
        /// </summary>
        public void Delete()
        {
            // Templates with IS_ACTIVE = Y cannot be deleted and must be deactivated first.
            CheckWaveTemplateExist();

            if (WaveTemplate.IS_ACTIVE == "Y")
            {
                throw new BusinessException("启用状态下的数据不允许删除".R());
            }

            // A single query keyed on the cache's template id serves each batch delete here and in
            // DeleteFilter.
            var query = GetQueryModel();

            // Filter rows of all four kinds are queued for deletion before the template and its
            // rotation rows.
            DeleteFilter();

            unitOfWork.BatchDelete<wave_template>(query);
            unitOfWork.BatchDelete<wave_template_rotation>(query);
        }



        /// <summary>
        /// 默认值为0的字段传默认值
        /// </summary>
        /// <param name="waveDto"></param>
        private void SetDefaultValue(DTO waveDto)
        {
            // WH_ID is always overwritten with the current warehouse, whatever the caller sent.
            waveDto.WH_ID = CommonMethod.GetWh(unity).WH_GID;
            waveDto.IS_ACTIVE = waveDto.IS_ACTIVE.ToEmptyConvert();
            waveDto.IS_REPLENISHMENT=waveDto.IS_REPLENISHMENT.ToEmptyConvert();
            waveDto.IS_WAVE_AFTER_ALLOCATE = waveDto.IS_WAVE_AFTER_ALLOCATE.ToEmptyConvert();
        }
        #endregion

        #region filter
        /// <summary>
        /// Constraint filter 条件
        /// </summary>
        /// <param name="dirContraints"></param>
        public void SetConstraint(Dictionary<string, string> dirContraints)
        {
            // Only stores the reference; the JSON is parsed later in RefreshWaveTemplateFilter.
            this.dirContraints = dirContraints;
        }


        /// <summary>
        /// Reads the backing cache field, so it needs Init to have run first.
        /// CheckWaveTemplateExist rejects a null result and CheckRepeatData requires one.
        /// </summary>
        private DbModel WaveTemplate
        {
            get
            {
                return waveTemplateData.GetWaveTemplate();
            }
        }


        T DeserializeObject<T>(string value)
        {
            return JsonConvert.DeserializeObject<T>(value);
        }

        /// <summary>
        /// Call order is Init, then SetConstraint, then this. Each value is a JSON array of filter
        /// values, and keys without a builder are ignored. A builder returns rows, an empty list or
        /// null (SKU), and only non-empty results reach BatchInsert. This method only inserts;
        /// removing earlier rows is left to DeleteFilter.
        /// </summary>
        public void RefreshWaveTemplateFilter()
        {
            // Rejects the call when every value is null or empty. An empty dictionary is rejected
            // as well, because All over no items is true.
            CheckConstraintExist();

            GenerateDirConstriantDelegate();

            foreach (var dsKeyVal in dirContraints)
            {
                if (dirContraintsDelegate.ContainsKey(dsKeyVal.Key))
                {
                    var cons = DeserializeObject<List<ConstraintSetValue>>(dsKeyVal.Value);
                    // The row lists survive this cast because a List of a class type converts to
                    // IEnumerable<object>. The SKU builder's null passes through the cast and is
                    // then skipped by the null test.
                    var objs = (IEnumerable<object>)dirContraintsDelegate[dsKeyVal.Key](cons);
                    if (objs != null && objs.Count() >= 1)
                    {
                        repo.BatchInsert(objs.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// 用于从DTO参数中解晰出需要生成的约束类型
        /// </summary>
        void GenerateDirConstriantDelegate()
        {
            // Each list builder returns an empty list for empty input, so nothing is inserted for
            // it. The SKU builder instead saves the filters as a constraint, writes the constraint
            // id onto the cached template and returns null.
            dirContraintsDelegate = new Dictionary<string, Func<List<ConstraintSetValue>, object>>()
            {
                {"SHIPPING_ORDER_DETAIL", (skufilters) =>
                    {
                        if (skufilters.IsEmpty())
                        {
                            return new List<ConstraintSetValue>();
                        }
                        var skuFilterItems = GeneratWaveTemplateSkuFilter(skufilters);
                        // Detail filters are checked against the required-field setting before
                        // they are returned, so a failing set inserts none of this kind's rows.
                        CheckOrderDetailFilterFields(skuFilterItems);
                        return skuFilterItems;
                    }
                },
                {"SHIPPING_ORDER", (orderFilter) =>
                    {
                        if (orderFilter.IsEmpty())
                        {
                            return new List<ConstraintSetValue>();
                        }
                        var orderFilterItems = GenerateWaveTemplateOrderFilter(orderFilter);
                        // Date operators in order filters must point at DateTime fields of the
                        // shipping order DTO.
                        CheckOrderFilterFields(orderFilterItems);
                        return orderFilterItems;
                    }
                },
                {"CUSTOMER", (customerFilter) =>
                    {
                        if (customerFilter.IsEmpty())
                        {
                            return new List<ConstraintSetValue>();
                        }
                        return GeneratWaveTemplateCustomerFilter(customerFilter);
                    }
                },
                {"LOCATION", (locationFilter) =>
                    {
                        if (locationFilter.IsEmpty())
                        {
                            return new List<ConstraintSetValue>();
                        }
                        return GeneratWaveTemplateLocationFilter(locationFilter);
                    }
                },
                {"SKU", (skuFilter) =>
                    {
                        var skuConstraintId = CreateContraint("SKU", skuFilter);
                        // The id is written onto the cached template object returned by
                        // WaveTemplate.
                        WaveTemplate.SKU_CONSTRAINT_ID = skuConstraintId;
                        return null;
                    }
                }
            };
        }

        /// <summary>
        /// Filters on WAVE_TEMPLATE_ID, using the id held by the cache that Init registered.
        /// </summary>
        QueryModel GetQueryModel()
        {
            return new QueryModel()
            {
                Items = new List<ConditionItem>
                {
                    new ConditionItem{ Field = $"WAVE_TEMPLATE_ID",  Value=WaveTemplateData.WaveTemplateId }
                }
            };
        }


        /// <summary>
        /// 2.1 SKU过滤
        /// </summary>
        /// <param name="skufilterList"></param>
        /// <returns></returns>
        List<wave_template_sku_filter> GeneratWaveTemplateSkuFilter(List<ConstraintSetValue> skufilterList)
        {
            var filters = new List<wave_template_sku_filter>();
            // LINE_ID numbers rows from 1 in input order, so three filters get 1, 2 and 3; the
            // numbering restarts on every call.
            var line_index = decimal.One;
            var modelTypes = CommonMethod.GetModelTypesByDTO<ShippingOrderDetailEditDTO>();
            foreach (var filter in skufilterList)
            {
                // The table name for each field is looked up among the model types behind
                // ShippingOrderDetailEditDTO, so a detail filter can point at any of those tables.
                var tableName = filter.filedValue.GetDBTableName(modelTypes);
                // Rejects an operator that needs a value when its value is empty, before any row
                // is built.
                CheckOpsValueExist(filter.op, filter.val);

                var item = new wave_template_sku_filter();
                item.WH_ID = unity.GetWhGid();
                item.WAVE_TEMPLATE_ID = WaveTemplateId;
                item.LINE_ID = line_index;
                //operator 保留关键字 改为op
                item.OPERATOR = filter.op;
                item.WAVE_FILTER_TABLE = tableName;
                item.WAVE_FILTER_FIELD = filter.filedValue;
                item.WAVE_GROUP = filter.group;
                item.WAVE_LOGIC = filter.logic;
                item.WAVE_FILTER_VALUE = filter.val;
                baseService.AutoFillModelData(item);
                item.ConvertNULL();
                filters.Add(item);
                line_index++;
            }
            return filters;
        }

        /// <summary>
        /// 添加订单相关过滤条件
        /// </summary>
        /// <param name="orderFilterList"></param>
        /// <returns></returns>
        List<wave_template_order_filter> GenerateWaveTemplateOrderFilter(List<ConstraintSetValue> orderFilterList)
        {
            var filters = new List<wave_template_order_filter>();
            var line_index = decimal.One;
            var modelTypes = CommonMethod.GetModelTypesByDTO<ShippingOrderEditDTO>();
            foreach (var filter in orderFilterList)
            {
                // Same row building as for the sku filters, but field tables are resolved against
                // the model types of ShippingOrderEditDTO.
                var tableName = filter.filedValue.GetDBTableName(modelTypes);
                CheckOpsValueExist(filter.op, filter.val);

                var item = new wave_template_order_filter();
                item.WH_ID = unity.GetWhGid();
                item.WAVE_TEMPLATE_ID = WaveTemplateId;
                item.LINE_ID = line_index;
                item.OPERATOR = filter.op;
                item.WAVE_FILTER_TABLE = tableName;
                item.WAVE_FILTER_FIELD = filter.filedValue;
                item.WAVE_GROUP = filter.group;
                item.WAVE_LOGIC = filter.logic;
                item.WAVE_FILTER_VALUE = filter.val;
                baseService.AutoFillModelData(item);
                item.ConvertNULL();
                filters.Add(item);
                line_index++;
            }
            return filters;
        }

        /// <summary>
        /// 生成客户过滤条件
        /// </summary>
        /// <param name="customerfilterList"></param>
        /// <returns></returns>
        List<wave_template_customer_filter> GeneratWaveTemplateCustomerFilter(List<ConstraintSetValue> customerfilterList)
        {
            var filters = new List<wave_template_customer_filter>();
            var index = decimal.One;
            foreach (var filter in customerfilterList)
            {
                CheckOpsValueExist(filter.op, filter.val);

                var item = new wave_template_customer_filter();
                item.WH_ID = unity.GetWhGid();
                item.WAVE_TEMPLATE_ID = WaveTemplateId;
                item.LINE_ID = index;
                item.OPERATOR = filter.op;
                // Customer rows use the fixed table name CUSTOMER instead of a lookup.
                item.WAVE_FILTER_TABLE = "CUSTOMER";
                item.WAVE_FILTER_FIELD = filter.filedValue;
                item.WAVE_GROUP = filter.group;
                item.WAVE_LOGIC = filter.logic;
                item.WAVE_FILTER_VALUE = filter.val;
                baseService.AutoFillModelData(item);
                item.ConvertNULL();
                filters.Add(item);
                index++;
            }

            return filters;
        }

        /// <summary>
        /// 生成装运单位过滤条件
        /// </summary>
        /// <param name="locationFilterList"></param>
        /// <returns></returns>
        List<wave_template_location_filter> GeneratWaveTemplateLocationFilter(List<ConstraintSetValue> locationFilterList)
        {
            var filters = new List<wave_template_location_filter>();
            var index = decimal.One;
            foreach (var filter in locationFilterList)
            {
                CheckOpsValueExist(filter.op, filter.val);

                var item = new wave_template_location_filter();
                item.WH_ID = unity.GetWhGid();
                item.WAVE_TEMPLATE_ID = WaveTemplateId;
                item.LINE_ID = index;
                item.OPERATOR = filter.op;
                // Location rows likewise use the fixed table name LOCATION.
                item.WAVE_FILTER_TABLE = "LOCATION";
                item.WAVE_FILTER_FIELD = filter.filedValue;
                item.WAVE_GROUP = filter.group;
                item.WAVE_LOGIC = filter.logic;
                item.WAVE_FILTER_VALUE = filter.val;
                baseService.AutoFillModelData(item);
                item.ConvertNULL();
                filters.Add(item);
                index++;
            }

            return filters;
        }

        /// <summary>
        /// 该方法用于删除约束过滤类型
        /// </summary>

        public void DeleteFilter()
        {
            // Requires the cached template, then queues deletes of its customer, order, location
            // and sku filter rows; Delete also calls this method.
            CheckWaveTemplateExist();

            var query = GetQueryModel();
            unitOfWork.BatchDelete<wave_template_customer_filter>(query);
            unitOfWork.BatchDelete<wave_template_order_filter>(query);
            unitOfWork.BatchDelete<wave_template_location_filter>(query);
            unitOfWork.BatchDelete<wave_template_sku_filter>(query);
        }

        /// <summary>
        /// 校验当前波次模板是否存在
        /// </summary>
        void CheckWaveTemplateExist()
        {
            if (WaveTemplate == null)
            {
                throw new BusinessException($"AllocationController_000004".R());
            }
        }

        /// <summary>
        /// 校正当前约束过滤条件是否存在
        /// </summary>
        void CheckConstraintExist()
        {
            if (dirContraints.Values.All(a => string.IsNullOrEmpty(a)))
            {
                throw new BusinessException($"Outbound_001185".R());
            }
        }

        /// <summary>
        /// 订单相关属性一定要填写
        /// </summary>
        /// <param name="skuFilter">波次模板Sku的过滤条件(新增时需要先过滤缓存数据)</param>
        void CheckOrderDetailFilterFields(List<wave_template_sku_filter> skuFilter = null)
        {
            //订单明细相关的过滤
            string filterfiledSetting = CacheSysSetting.GetSettingValue(unity, "SYS-Garbetro-10010");
            List<string> filedValues = new List<string>();
            // A blank setting turns the required-field check off entirely.
            if (string.IsNullOrWhiteSpace(filterfiledSetting))
            {
                return;
            }

            //必填项
            List<string> filterFields = filterfiledSetting.Split(',', StringSplitOptions.None).ToList();


            // With no list passed in (the Edit path), the stored sku filters from the cache are
            // checked; otherwise the check uses the rows about to be inserted.
            if (skuFilter == null)
            {
                // Cached fields are narrowed to the required set here, as in the branch below.
                filedValues = waveTemplateData.GetWaveTemplateSkuFilter().Where(n => filterFields.Contains(n.WAVE_FILTER_FIELD)).Select(s => s.WAVE_FILTER_FIELD).Distinct().ToList();
            }
            else
            {
                filedValues = skuFilter.Where(n => filterFields.Contains( n.WAVE_FILTER_FIELD)).Select(s => s.WAVE_FILTER_FIELD).Distinct().ToList();
            }


            // Fails only when some required fields are present but not all of them. With setting
            // 'A,B,C' and filters on A and X, the matched list is [A]; since 1 < 3, the message
            // names B and C. Filters that touch none of the required fields pass.
            if (filedValues.Any() && filedValues.Count < filterFields.Count)
            {
                var notmachedFields = filterFields.Except(filedValues).Select(n => n.R()).ToList();
                throw new BusinessException(string.Format("OutboundInfoService_000228".R(), string.Join(", ", notmachedFields)));
            }
        }


        /// <summary>
        /// 对Order的属性过滤字段校验
        /// </summary>
        /// <param name="orderFilters"></param>
        void CheckOrderFilterFields(List<wave_template_order_filter> orderFilters)
        {
            // Column metadata of ShippingOrderEditDTO supplies each field's property type.
            var orderProps = DDLHelper.GetDtoColumns("ShippingOrderEditDTO");
            // sdiff, ediff, plus, reduce and infewminute count as date operators, and the fields
            // they target are gathered here.
            var dateOperators = orderFilters.Where(w => new[] { "sdiff", "ediff", "plus", "reduce", "infewminute" }.Contains(w.OPERATOR)).Select(s => s.WAVE_FILTER_FIELD)
                                            .ToList();
            if (dateOperators.Any())
            {
                // Only fields found among the DTO columns are tested, so a date-operator field
                // that names no column is not rejected here. For example, plus on a DateTime?
                // column passes and plus on a string column throws.
                if (!orderProps.Where(w => dateOperators.Contains(w.Name)).All(a => a.PropertyType == typeof(DateTime) || a.PropertyType == typeof(DateTime?)))
                {
                    throw new BusinessException("Outbound_001182".R()); //过滤字段必须为时间类型
                }
            }
        }

        /// <summary>
        /// The filter operators that need a value; the operator list is shown nowhere in the tree.
        /// </summary>
        private ICollection<string> ops => throw new System.NotSupportedException("WaveTemplateProcessService.ops is not in this tree.");

        /// <summary>
        /// Saves the filter rows of one kind ("SKU") as a constraint and returns its id; the constraint's module, id and
        /// rows are shown nowhere in the tree.
        /// </summary>
        private string CreateContraint(string type, List<ConstraintSetValue> filters)
        {
            throw new System.NotSupportedException("WaveTemplateProcessService.CreateContraint is not in this tree.");
        }

        /// <summary>
        /// 校正过滤运算符是否为空
        /// </summary>
        /// <param name="op"></param>
        /// <param name="val"></param>
        void CheckOpsValueExist(string op, string val)
        {
            // Throws when the operator is one that needs a value and the value is null or empty;
            // other operators may carry no value.
            if (ops.Contains(op) && string.IsNullOrEmpty(val))
            {
                throw new BusinessException("Outbound_001183".R());
            }
        }

        void CheckWaveTemplateGenMode(DTO waveDto)
        {
            // Both limits may be null or zero. Only a negative count is rejected, with the
            // template id and the localized field name in the message.
            if (waveDto.WAVE_MAX_CUSTOMER_COUNT.HasValue)
            {
                if (waveDto.WAVE_MAX_CUSTOMER_COUNT.Value < decimal.Zero)
                {
                    throw new BusinessException(string.Format("OutboundInfoService_000225".R(), waveDto.WAVE_TEMPLATE_ID, "WAVE_MAX_CUSTOMER_COUNT".R()));
                }
            }

            if (waveDto.WAVE_ORDER_MAX_COUNT.HasValue)
            {
                if (waveDto.WAVE_ORDER_MAX_COUNT.Value < decimal.Zero)
                {
                    throw new BusinessException(string.Format("OutboundInfoService_000225".R(), waveDto.WAVE_TEMPLATE_ID, "WAVE_ORDER_MAX_COUNT".R()));
                }
            }
        }

        /// <summary>
        /// 校验重复数据
        /// </summary>
        void CheckRepeatData()
        {
            // Used by Create: a template already cached for the Init id means the id is taken.
            if (WaveTemplate != null)
            {
                throw new BusinessException(string.Format("OutboundInfoService_000224".R(), "WAVE_TEMPLATE_ID".R()));
            }
        }

        /// <summary>
        /// 自检基础数据
        /// </summary>
        /// <param name="editDTO"></param>
        void CheckRequired(WaveTemplateEditDTOV1 editDTO)
        {
            // A null DTO and a blank WAVE_TEMPLATE_ID throw outright. The other ids are passed to
            // CheckString only when their condition holds.
            if (editDTO == null)
            {
                throw new BusinessException(("Outbound_001181").R());
            }

            if (string.IsNullOrWhiteSpace(editDTO.WAVE_TEMPLATE_ID))
            {
                throw new BusinessException(string.Format("CustomsDeclaration_000260".R(), "WAVE_TEMPLATE_ID".R()));
            }


            // PRE_ALLOCATE_RULE_ID is needed only when the wave generate time is
            // PartAllocatePlanFinish.
            if (string.IsNullOrWhiteSpace(editDTO.PRE_ALLOCATE_RULE_ID) && DTOEnum.WaveGenerateTime.PartAllocatePlanFinish.OrdinalCode().Equals(editDTO.WAVE_GENERATE_TIME))
            {
                editDTO.PRE_ALLOCATE_RULE_ID.CheckString("PRE_ALLOCATE_RULE_ID");
            }

            // ALLOCATED_RULE_ID is needed once an allocated level other than NOT_SET is chosen; an
            // empty level needs no rule.
            if (!string.IsNullOrEmpty(editDTO.ALLOCATED_LEVEL) &&
                editDTO.ALLOCATED_LEVEL != DTOEnum.AllocatedLevel.NOT_SET.OrdinalCode() &&
                string.IsNullOrEmpty(editDTO.ALLOCATED_RULE_ID))
            {
                editDTO.ALLOCATED_RULE_ID.CheckString("ALLOCATED_RULE_ID");
            }

            if (string.IsNullOrEmpty(editDTO.WAVE_GENERATE_TIME))
            {
                editDTO.WAVE_GENERATE_TIME.CheckString("WAVE_GENERATE_TIME");
            }
        }

        /// <summary>
        ///  波次生成时机
        /// </summary>
        /// <param name="editDTO"></param>
        void CheckWaveGenerateTimeRule(WaveTemplateEditDTOV1 editDTO)
        {
            // Stockup allows the generate times WaveByOrdernumber, ShipDockOrderNumberWave,
            // OrderTimeAndSkuQtyWave and PartAllocatePlanFinish. Allocate allows
            // AllocatePlanFinish, PartAllocateGenWaveIndeed, IfInsufficiesGenWaveIndeedFinish and
            // PartAllocatePlanFinish. Other distribution modes are not restricted here.
            if (editDTO.DISTRIBUTION_MODE == DTOEnum.DistributionMode.Stockup.Code())
            {
                //分配方式为备货时，限制波次生成时机
                if (editDTO.WAVE_GENERATE_TIME.IsNotIn(DTOEnum.WaveGenerateTime.WaveByOrdernumber.OrdinalCode(),
                        DTOEnum.WaveGenerateTime.ShipDockOrderNumberWave.OrdinalCode(),
                        DTOEnum.WaveGenerateTime.OrderTimeAndSkuQtyWave.OrdinalCode(),
                        DTOEnum.WaveGenerateTime.PartAllocatePlanFinish.OrdinalCode()))
                {
                    throw new BusinessException(string.Format("{0}为{1}:{2}只能包含[{3},{4},{5},{6}]",
                        "DISTRIBUTION_MODE".R(),
                        DTOEnum.DistributionMode.Stockup.GetDescription(),
                        "WAVE_GENERATE_TIME".R(),
                        DTOEnum.WaveGenerateTime.ShipDockOrderNumberWave.GetDescription(),
                        DTOEnum.WaveGenerateTime.WaveByOrdernumber.GetDescription(),
                        DTOEnum.WaveGenerateTime.OrderTimeAndSkuQtyWave.GetDescription(),
                        DTOEnum.WaveGenerateTime.PartAllocatePlanFinish.GetDescription()));
                }
            }
            else if (editDTO.DISTRIBUTION_MODE == DTOEnum.DistributionMode.Allocate.Code())
            {
                //分配方式为分配时，限制波次生成时机
                if (editDTO.WAVE_GENERATE_TIME.IsNotIn(DTOEnum.WaveGenerateTime.AllocatePlanFinish.OrdinalCode(),
                        DTOEnum.WaveGenerateTime.PartAllocateGenWaveIndeed.OrdinalCode(),
                        DTOEnum.WaveGenerateTime.IfInsufficiesGenWaveIndeedFinish.OrdinalCode(),
                        DTOEnum.WaveGenerateTime.PartAllocatePlanFinish.OrdinalCode()))
                {
                    throw new BusinessException(string.Format("{0}为{1}:{2}只能包含[{3}、{4}、{5}、{6}]",
                        "DISTRIBUTION_MODE".R(),
                        DTOEnum.DistributionMode.Allocate.GetDescription(),
                        "WAVE_GENERATE_TIME".R(),
                        DTOEnum.WaveGenerateTime.AllocatePlanFinish.GetDescription(),
                        DTOEnum.WaveGenerateTime.PartAllocateGenWaveIndeed.GetDescription(),
                        DTOEnum.WaveGenerateTime.IfInsufficiesGenWaveIndeedFinish.GetDescription(),
                        DTOEnum.WaveGenerateTime.PartAllocatePlanFinish.GetDescription()));
                }
            }

            // The replenishment checks below need both a generate time and a replenishment
            // allocate mode. They are skipped for guided templates, which CheckRepAllocateMode
            // covers.
            if (string.IsNullOrEmpty(editDTO.WAVE_GENERATE_TIME) ||
                string.IsNullOrEmpty(editDTO.REPLENISHMENT_ALLOCATE_MODE) ||
                "Y" == editDTO.IS_GUIDED)
            {
                return;
            }
            #region  补货分配方式预校验条件--SEWMS-15063

            // Only WaveByOrdernumber combined with REP_ALLOCATE_ORD_REQ or RESTRICTIVE_ALLOCATE
            // reaches the template checks. On that path both the stockup rule id and the
            // replenishment template id are required.
            if (editDTO.WAVE_GENERATE_TIME == DTOEnum.WaveGenerateTime.WaveByOrdernumber.OrdinalCode())
            {

                if (editDTO.REPLENISHMENT_ALLOCATE_MODE == DTOEnum.ReplenishmentAllocateMode.REP_ALLOCATE_ORD_REQ.Code() ||
                    editDTO.REPLENISHMENT_ALLOCATE_MODE == DTOEnum.ReplenishmentAllocateMode.RESTRICTIVE_ALLOCATE.Code())
                {
                    if (string.IsNullOrEmpty(editDTO.STOCKUP_RULE_ID))
                    {
                        editDTO.STOCKUP_RULE_ID.CheckString("STOCKUP_RULE_ID");
                    }

                    if (string.IsNullOrEmpty(editDTO.REPLENISHMENT_TEMPLATE_ID))
                    {
                        editDTO.REPLENISHMENT_TEMPLATE_ID.CheckString("REPLENISHMENT_TEMPLATE_ID");
                    }

                    var repTemplate =
                        repo.GetByID<replenishment_template>(editDTO.REPLENISHMENT_TEMPLATE_ID);

                    if (repTemplate == null)
                    {
                        throw new BusinessException(("补货模板不存在,模板ID:" + editDTO.REPLENISHMENT_TEMPLATE_ID).R());
                    }

                    // 在创建大套装规则时，选定的补货模板的补货类型必须为 1：整包装补货方式，补满方式 = 10：满足订单
                    if (repTemplate.REPLENISHMENT_TYPE != "PACK")
                    {
                        // On this path the template must be PACK and must also use fill mode 10,
                        // so a non-PACK template fails even with fill mode 10.
                        throw new BusinessException(("补货类型应为：整包装补货,模板ID:" + editDTO.REPLENISHMENT_TEMPLATE_ID).R());
                    }

                    if (repTemplate.REPLENISHMENT_FILL_MODE != "10")
                    {
                        throw new BusinessException(("补满方式应为：满足订单,模板ID:" + editDTO.REPLENISHMENT_TEMPLATE_ID).R());
                    }

                    var stockupTrackingField =
                        repo.GetQueryableByQuery<stockup_rule_detail>(n =>
                                n.STOCKUP_RULE_ID == editDTO.STOCKUP_RULE_ID && n.IS_STOCKUP_TRACKING == "Y")
                            .Select(n => n.FIELD_ID)
                            .Distinct()
                            .ToList();

                    var tracking = repTemplate.TRACKING?.Split(',').ToList();

                    // These are the same tracking and LPN checks as the guided Stockup path, but
                    // here they apply whatever the distribution mode is.
                    CheckTrackingField(editDTO, stockupTrackingField, tracking);

                    CheckLpn(editDTO, repTemplate, stockupTrackingField, tracking);
                }
            }

            #endregion
        }

        /// <summary>
        /// 【SEWMS-10966】备货方式，补货模板需包含备货规则定义的追踪字段
        ///               1. 备货规则中跟踪的字段，补货模板必须包含这些字段
        /// </summary>
        /// <param name="editDTO"></param>
        /// <param name="stockupTrackingField"></param>
        /// <param name="replenishmentTrackingField"></param>
        static void CheckTrackingField(WaveTemplateEditDTOV1 editDTO, List<string> stockupTrackingField, List<string> replenishmentTrackingField)
        {
            // Runs only when both lists have entries. Stockup fields are first narrowed to
            // LotAttributeEditDTO property names plus LPN_ID, and each remaining field must appear
            // in the replenishment list. For example, if LOT01 is a property and FOO is not,
            // stockup [LOT01, LPN_ID, FOO] narrows to [LOT01, LPN_ID]; a replenishment list of
            // [LOT01] lacks LPN_ID, so the check throws.
            if (!stockupTrackingField.IsEmpty() && !replenishmentTrackingField.IsEmpty())
            {
                var prolist = typeof(LotAttributeEditDTO).GetProperties().ToList();
                stockupTrackingField = stockupTrackingField.Where(n => prolist.Any(p => p.Name.Equals(n) || n == "LPN_ID")).ToList();

                if (!stockupTrackingField.All(value => replenishmentTrackingField.Contains(value)))
                {
                    throw new BusinessException(("补货模板跟踪字段需包含所有备货规则跟踪字段,补货规则ID" + editDTO.STOCKUP_RULE_ID + ",备货模板ID" + editDTO.REPLENISHMENT_TEMPLATE_ID).R());
                }
            }
        }

        /// <summary>
        /// 【SEWMS-12596】
        /// 补货模版中“补货修改设置”包含“限制修改追踪属性”，备货规则跟踪列表不包含LPN跟踪，
        /// 补货模版跟踪列表包含LPN跟踪，则备货显示RGV库存，补货无数据发生源，备货会自动生成任务
        /// </summary>
        static void CheckLpn(WaveTemplateEditDTOV1 editDTO, replenishment_template repTemplate, List<string> stockupTrackingField, List<string> replenishmentTrackingField)
        {
            // The LPN rule depends on the replenishment edit setting list, so an empty setting
            // skips it.
            if (string.IsNullOrEmpty(repTemplate.REPLENISHMENT_EDIT_SETTING))
            {
                return;
            }
            if (stockupTrackingField.IsEmpty() || replenishmentTrackingField.IsEmpty() || repTemplate.REPLENISHMENT_EDIT_SETTING.Split(",").Contains(DTOEnum.ReplenishmentEditSetting.RESTRICT_TRACKING_PROPERTIES.OrdinalCode()) //限制修改追踪属性
                && (!stockupTrackingField.Contains("LPN_ID") || !replenishmentTrackingField.Contains("LPN_ID")))
            {
                throw new BusinessException(("补货模板和备货规则需同时跟踪LPN,补货规则ID" + editDTO.STOCKUP_RULE_ID + ",备货模板ID" + editDTO.REPLENISHMENT_TEMPLATE_ID).R());
            }
        }
        #endregion
    }
}
