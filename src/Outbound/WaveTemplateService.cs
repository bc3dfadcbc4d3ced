/*
 * Turns a wave template into outbound waves. Init loads a template and clears per-template state,
 * which must happen before anything else. GenerateWaveReturn then builds SQL WHERE, HAVING and
 * ORDER BY fragments from the template's rotation lines and runs the candidate-order query;
 * aggregate templates re-query so that the last order's aggregate group is fetched whole.
 * SplitWave groups the returned orders by the generation mode, cuts the groups into waves by the
 * template's limits (either plainly or by SKU similarity), and gives each wave a number. The rest
 * reads filter rows and creates, edits and deletes rotation lines.
 */
using SCM.Contract.Cloud;
using SCM.Contract.Configration;
using SCM.Contract.Configration.IService;
using SCM.Contract.WebWork;
using SCM.Contract.WMS7;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.WaveTemplateLimit;
using SCM.WMS7.Service.Common.Processor.WaveTemplateSort;
using SCM.WMS7.Service.Common.Processor.WaveTemplateFunction;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.Data;
using SCM.WMS7.Model.Base;
using SCM.WMS7.Service.Outbound.ALL.Allocation;
using SCM.WMS7.Service.Common.PageAttributeSetting;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 波次模板生成
    /// </summary>
    public partial class WaveTemplateService : IWaveTemplateService
    {
        /// <summary>
        /// One ORDER BY term: the model type that owns the field, the field, its direction and its
        /// position SEQ_NO. IS_AGGREGATE marks terms built from WAVE_AGGREGATE, and
        /// AppendAggregateWhere pins the values of those terms.
        /// </summary>
        public class WaveTemplateRotationDTO
        {
            public string TABLE_NAME { get; set; }
            public string FIELD_NAME { get; set; }
            public string SORT_DIRECTION { get; set; }
            public decimal SEQ_NO { get; set; }
            public bool IS_AGGREGATE { get; set; }
        }

       
        /// <summary>
        /// Used here to delete a single rotation line in DeleteTemplateRotation, while other writes
        /// go through crud.
        /// </summary>
        private SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<Model.Models.scmwmsContext> unitofWorkWrap;
        /// <summary>
        /// BuildSqlOrderby prepends this prefix and GetOrderBy strips it, so both must see the same
        /// text.
        /// </summary>
        private readonly string ddlOrderBy = "ORDER BY ";
        /// <summary>
        /// Searched in array order by GetModelName; the first type with a matching property
        /// supplies the table name.
        /// </summary>
        private readonly System.Type[] templeateModelTypes = SCMReturnDocModelTypes.GetWMSReturnDocModelTypes();
        /// <summary>
        /// Row limit for the second query of an aggregate template. CalcWaveOrders multiplies it by
        /// ten for every later round that comes back full.
        /// </summary>
        private decimal aggregateMinNumber = new decimal(1000);

        private IWmsWorkContext unity;
        /// <summary>
        /// 是否聚合波次模板
        /// </summary>
        public bool IsAggregate => !string.IsNullOrEmpty(template.WAVE_AGGREGATE);

        /// <summary>
        /// 模板
        /// </summary>
        private wave_template template;

        /// <summary>
        /// 转向
        /// </summary>
        private List<WaveTemplateRotationDTO> rotations;
        /// <summary>
        /// Loaded from the database on first read and cached until Reset. InitRotations and
        /// AppendRotations change this cached list in place, so later ORDER BY building sees their
        /// edits.
        /// </summary>
        private List<WaveTemplateRotationDTO> Rotations
        {
            get 
            {
                if (rotations == null)
                {
                     rotations = BuildRotations(GetRotations());
                }
                return rotations;
            }
        }

        /// <summary>
        /// sql条件
        /// </summary>
        private string sqlWhere;

        /// <summary>
        /// sqlHaving
        /// </summary>
        private string sqlHaving;

        /// <summary>
        /// sql排序条件
        /// </summary>
        private string sqlOrderby;

        /// <summary>
        /// Row limit handed to the order query. It starts from WAVE_RUN_MAX_QTY (0 when null) and
        /// is raised by CalcWaveOrders for aggregate templates.
        /// </summary>
        private decimal RunNumber { get; set; }

        /// <summary>
        /// 仅用于测试，人工判断结果
        /// </summary>
        public string Sql => sql;

        /// <summary>
        /// 聚合时是否添加了聚合条件
        /// </summary>
        private bool hasAppendAggregate = false;

        /// <summary>
        /// Caches the closed generic GetByID method per table name, so AppendAggregateWhere does
        /// its reflection lookup once per table for the life of this instance.
        /// </summary>
        private Dictionary<string, MethodInfo> crudMap;
        private CrudRepositoryBase crud;
        private UnitOfWork<Model.Models.scmwmsContext> unitofWork;

        /// <summary>
        /// Resolves the data and fill services. No template is set yet, so Init must run before any
        /// generation or rotation-line call.
        /// </summary>
        public WaveTemplateService(IWmsWorkContext unity)
        {
            this.unity = unity;
            crud = unity.Resolve<CrudRepositoryBase>();
            unitofWork = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            unitofWorkWrap = unity.Resolve<SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<Model.Models.scmwmsContext>>();
            fillService = unity.Resolve<BaseService>();
            crudMap = new Dictionary<string, MethodInfo>();
        }

        /// <summary>
        /// 查询sql
        /// </summary>
        private string sql;

        /// <summary>
        /// 生成波次分组
        /// </summary>
        private Dictionary<string, object> genGroupMap;
        /// <summary>
        /// Built on first read. Each generation-mode key maps to an arp value made from the order
        /// column that groups the orders and a C.R result.
        /// </summary>
        public Dictionary<string, object> GenGroupMap
        {
            get
            {
                if (genGroupMap == null)
                {
                    genGroupMap = new Dictionary<string, object>()
                    {
                        {"CARRIER", new arp<string, string>("CARRIER_ID", C.R("Outbound_000539"))},
                        {"CUSTOMER", new arp<string, string>("CUSTOMER_ID", C.R("Outbound_000540"))},
                        {"ROUTE", new arp<string, string>("ROUTE", C.R("Outbound_000541"))},
                        {"TRANSPORT", new arp<string, string>("TRANSPORT_MODE_ID", C.R("Outbound_000542"))},
                        {"OWNER", new arp<string, string>("OWNER_ID", C.R("Outbound_000543"))},
                        {"WAYBILL", new arp<string, string>("WAYBILL_NO", C.R("Outbound_000544"))},
                    };
                }
                return genGroupMap;
            }
        }

        /// <summary>
        /// 波次生成方式
        /// </summary>
        private Dictionary<string, string> waveGenMode;
        /// <summary>
        /// The built-in modes map to order view columns. Extra codes from the "WaveGenMode" system
        /// code list map to themselves, so such a code must itself be a v_shipping_list property
        /// name. On a duplicate key the built-in entry wins. ROUTE is not among the built-ins here,
        /// so it resolves only when the code list supplies it.
        /// </summary>
        public Dictionary<string, string> WaveGenMode
        {
            get
            {
                if (waveGenMode == null)
                {
                    waveGenMode = new Dictionary<string, string>() 
                    {
                        { "CARRIER", "CARRIER_ID" },
                        { "CUSTOMER", "CUSTOMER_ID" },
                        { "TRANSPORT", "TRANSPORT_MODE_ID" },
                        { "OWNER", "OWNER_ID" },
                        { "WAYBILL", "WAYBILL_NO" }
                    };
                    foreach (var item in CommonMethod.GetSysCodeDictonary("WaveGenMode", unity))
                    {
                        if (!waveGenMode.ContainsKey(item.Key))
                        {
                            waveGenMode.Add(item.Key, item.Key);
                        }
                    }
                }
                return waveGenMode;
            }
        }
        private readonly string defaultGenGroup = "";

        /// <summary>
        /// Rebuilt from the template at the start of each split method. IsInLowerLimit,
        /// IsInUpperLimit and IsFull read its limit lists, so they depend on a split having set it.
        /// </summary>
        private WaveTemplateLimitBuilder limitBuilder;

        private decimal? unDealWaveCount;

        /// <summary>
        /// Unlike Init, assigning this does not call Reset, so rotations and SQL fragments cached
        /// for the previous template are kept.
        /// </summary>
        public wave_template Order { get => template; set => template = value; }

        #region private method

        /// <summary>
        /// Each rotation row becomes one term. LINE_ID becomes SEQ_NO, and the table is found by
        /// the field name. IS_AGGREGATE stays false for these rows.
        /// </summary>
        private List<WaveTemplateRotationDTO> BuildRotations(List<wave_template_rotation> rotations)
        {
            return rotations.Select(n => new WaveTemplateRotationDTO
            {
                TABLE_NAME = GetTableName(n.WAVE_SORT_FIELD),
                SEQ_NO = n.LINE_ID,
                FIELD_NAME = n.WAVE_SORT_FIELD,
                SORT_DIRECTION = n.SORT_MODE_SC
            }).ToList();
        }

        /// <summary>
        /// Reads every rotation line of the current template; template must already be set.
        /// </summary>
        private List<wave_template_rotation> GetRotations()
        {
            return crud.GetByQuery<wave_template_rotation>(n => n.WAVE_TEMPLATE_ID == template.WAVE_TEMPLATE_ID);
        }
        public wave_template Get(string waveTemplateId)
        {
            return crud.GetByID<wave_template>(waveTemplateId);
        }
        /// <summary>
        /// Keeps the id so that CheckExist can name it when the template isn't found. A missing
        /// template leaves template null, and Reset still runs.
        /// </summary>
        public void Init(string waveTemplateId)
        {
            id = waveTemplateId;
            Init(Get(waveTemplateId));
        }

        /// <summary>
        /// Any template swap goes through Reset, so nothing cached for the old template leaks into
        /// the new one.
        /// </summary>
        public void Init(wave_template template)
        {
            this.template = template;
            Reset();
        }

        /// <summary>
        /// Clearing rotations makes the next Rotations read reload from the database. Clearing
        /// hasAppendAggregate makes the next aggregate run start again from WAVE_RUN_MAX_QTY.
        /// </summary>
        private void Reset()
        {
            rotations = null;
            sqlWhere = null;
            sqlHaving = null;
            sqlOrderby = null;
            sql = null;
            hasAppendAggregate = false;
            unDealWaveCount = null;
        }
        #endregion

        #region 波次生成

        /// <summary>
        /// Throws when no template is set. When rotations are passed, they replace the cached list,
        /// aggregate fields are moved to the front, and the page sort is appended. When they are
        /// null, the list is loaded lazily as stored and no aggregate reordering happens here.
        /// </summary>
        public void SetTemplateData(List<wave_template_rotation> rotations = null, string sqlWhere = null, string sqlHaving = null, PageInfo pageInfo = null)
        {
            CheckTemplateExist();

            RunNumber = template.WAVE_RUN_MAX_QTY.GetValueOrDefault();
            if (rotations != null)
            {
                this.rotations = BuildRotations(rotations);
                InitRotations();

                AppendRotations(pageInfo);
            }

            this.sqlWhere = sqlWhere;
            this.sqlHaving = sqlHaving;

            // Normalized to an empty string because GenerateWaveReturn appends the ORDER BY clause
            // to it.
            if (this.sqlHaving == null)
                this.sqlHaving = string.Empty;
        }

        private void CheckTemplateExist()
        {
            if (template == null)
                throw new ArgumentNullException(C.R("Outbound_000545"));
        }

        /// <summary>
        /// Each WAVE_AGGREGATE field becomes an ASC term flagged IS_AGGREGATE and placed ahead of
        /// the template's own terms, with SEQ_NO one below the smallest. Example: terms 1
        /// CUSTOMER_ID DESC and 2 ROUTE ASC with WAVE_AGGREGATE "ROUTE,OWNER_ID" give ROUTE ASC(0),
        /// OWNER_ID ASC(0), CUSTOMER_ID DESC(1). Terms with equal SEQ_NO keep their list order,
        /// because LINQ OrderBy is stable.
        /// </summary>
        private void InitRotations()
        {
            if (IsAggregate)
            {
                // The split does no trimming, so a space after a comma becomes part of the field
                // name, and that field then fails the lookup below.
                var waveAggs = template.WAVE_AGGREGATE.Split(',');

                List<WaveTemplateRotationDTO> aggRotations = new List<WaveTemplateRotationDTO>();
                List<WaveTemplateRotationDTO> never = new List<WaveTemplateRotationDTO>();

                decimal min = 0;
                if (Rotations.Count > 0)
                    min = Rotations.Min(n => n.SEQ_NO) - 1;

                foreach (var item in waveAggs)
                {
                    // This match ignores case, but GetProperty in GetModelName does not, so the
                    // field must use the property's exact casing to get a table.
                    var temp = Rotations.FirstOrDefault(n => item.Equals(n.FIELD_NAME, StringComparison.OrdinalIgnoreCase));

                    if (temp != null)
                        aggRotations.Add(temp);

                    var rotation = new WaveTemplateRotationDTO
                    {
                        TABLE_NAME = GetTableName(item),
                        FIELD_NAME = item,
                        SORT_DIRECTION = "ASC",
                        SEQ_NO = min,
                        IS_AGGREGATE = true
                    };

                    // A field that no model type declares has no table and would give an unusable
                    // ORDER BY term, so it is rejected here.
                    if (string.IsNullOrEmpty(rotation.TABLE_NAME))
                        throw new BusinessException(C.R("WAVE_AGGREGATE") + C.R("Outbound_000546") + rotation.FIELD_NAME + C.R("Outbound_000547"));

                    never.Add(rotation);
                }

                foreach (var item in aggRotations)
                {
                    // The template's own term for an aggregate field is dropped, so the field
                    // isn't sorted twice and always sorts ASC.
                    Rotations.Remove(item);
                }
                Rotations.InsertRange(0, never);
            }
        }

        /// <summary>
        /// The sort asked for by the page (one or more "field [ASC|DESC]") follows the template's
        /// own rotations, each field under the table that declares it.
        /// </summary>
        private void AppendRotations(PageInfo pageInfo)
        {
            if (pageInfo == null)
            {
                return;
            }
            // Page sorts number on from the current maximum SEQ_NO, so they always sort after the
            // template's terms. Example: with a maximum of 3, two page sorts get 4 and 5.
            decimal seqNo = Rotations.Count > 0 ? Rotations.Max(n => n.SEQ_NO) : 0;
            foreach (var sort in pageInfo.SplitSortField())
            {
                Rotations.Add(new WaveTemplateRotationDTO
                {
                    TABLE_NAME = GetTableName(sort.SortField),
                    FIELD_NAME = sort.SortField,
                    SORT_DIRECTION = sort.SortDirection,
                    SEQ_NO = ++seqNo
                });
            }
        }

        /// <summary>
        /// 通过字段名获取表名
        /// </summary>
        /// <param name="name">字段名</param>
        /// <returns></returns>
        string GetTableName(string name)
        {
            // Returns null when no model type declares the field.
            return GetModelName(name, templeateModelTypes);
        }

        /// <summary>
        /// 获取属性所属类名
        /// </summary>
        /// <param name="field">属性名</param>
        /// <param name="oraTypes">数据集合</param>
        /// <returns></returns>
        private string GetModelName(string field, params System.Type[] oraTypes)
        {
            // Returns the name of the first type that has a public property with exactly this
            // name. An empty field or no match gives null.
            if (oraTypes == null || string.IsNullOrEmpty(field))
                return null;
            foreach (System.Type val in oraTypes)
            {
                if (val.GetProperty(field) != null)
                    return val.Name;
            }
            return null;
        }

        /// <summary>
        /// 生成波次
        /// </summary>
        public List<WaveRenturn> GenerateWaveReturn(string sqlWhere, string sqlHaving)
        {
            // The ORDER BY clause and the field list are built once, before the loop. Later rounds
            // change only sqlWhere and RunNumber.
            List<WaveRenturn> allReturns = new List<WaveRenturn>();
            SetTemplateData(null, sqlWhere, sqlHaving);

            sqlOrderby = BuildSqlOrderby();
            var orderf = BuildSqlOrderForFields();

            var junp = false;
            //do-while保证RunNumber大于0时能够运行至少一次
            do
            {
                // The LIMIT takes a whole number (the template's WAVE_RUN_MAX_QTY is a decimal).
                sql = DBSql.GetOutBoundSql("WAVE_TEMPLATE_RETURN", unitofWork.DataContext.Database, this.sqlWhere, this.sqlHaving + sqlOrderby, RunNumber.ToString("0"), orderf);

                LogEx.LogInfo("波次模板-SearchWaveRenturn-sql:" + sql);
                var returns = crud.SqlQuery<WaveRenturn>(sql);

                // This runs before AddRange on purpose: when CalcWaveOrders clears a full
                // aggregate round, that round adds nothing and the query repeats with a larger
                // limit.
                junp = CalcWaveOrders(returns);

                allReturns.AddRange(returns);
            } while (junp);

            // The final list is the first round's rows followed by the aggregate rounds,
            // renumbered from 1 in that order.
            return FullWaveRenturn(allReturns);
        }
        #region 聚合
        /// <summary>
        /// 依据生成方式分组
        /// </summary>
        /// <param name="vOrders"></param>
        /// <returns></returns>
        private Dictionary<string, List<WavePreViewDTO>> SplitByGenMode(List<v_shipping_list> vOrders, List<WaveRenturn> waveReturns)
        {
            var viewDatas = new Dictionary<string, List<WavePreViewDTO>>();

            //按生成方式分组，不同的生产方式，就要生成不同的波次
            var waveGen = string.IsNullOrEmpty(template.WAVE_GEN_MODE) ? defaultGenGroup : template.WAVE_GEN_MODE;
            // Throws before grouping when the mode's column isn't a field of v_shipping_list, so
            // the reflection below finds the property.
            CheckWaveGenMode(waveGen);
            // Adding "" turns a null column value into an empty string, so every order with the
            // property lands in a string-keyed group.
            var gporders = vOrders.GroupBy(n => vOrders.Count > 0 && n.GetType().GetProperty(WaveGenMode[waveGen]) != null ? n.GetType().GetProperty(WaveGenMode[waveGen]).GetValue(n) + "" : null).ToDictionary(t => t.Key, v => v.ToList());
            foreach (var orders in gporders)
            {
                List<WavePreViewDTO> wavePreViews = new List<WavePreViewDTO>();
                //波次规则返回单子
                var shippingOrderIds = orders.Value.Select(n => n.SHIPPING_ORDER_ID);
                // Query rows are taken in SEQ_NO order, so each group keeps the query's sort.
                foreach (var execdata in waveReturns.Where(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).OrderBy(n => n.SEQ_NO).ToList())
                {
                    var od = orders.Value.FirstOrDefault(f => f.SHIPPING_ORDER_ID == execdata.SHIPPING_ORDER_ID);
                    if (execdata != null)
                    {
                        // The preview is built from the order view row, then WH_ID comes from the
                        // template, then the query row is mapped onto it last.
                        WavePreViewDTO preViewDto = od.MapData<v_shipping_list, WavePreViewDTO>(new WavePreViewDTO());
                        preViewDto.WH_ID = template.WH_ID;
                        preViewDto = execdata.MapData<WaveRenturn, WavePreViewDTO>(preViewDto);
                        wavePreViews.Add(preViewDto);
                    }
                }
                // Groups with no matching query rows are left out, so SplitByLimitSimilar never
                // receives an empty group.
                if (wavePreViews.Count > 0)
                {
                    viewDatas.Add(orders.Key ?? string.Empty, wavePreViews);
                }
            }
            return viewDatas;
        }

        private void CheckWaveGenMode(string waveGen)
        {
            string wavefield;
            // An unknown mode leaves wavefield null, and that null is what IsContainsField
            // receives.
            WaveGenMode.TryGetValue(waveGen, out wavefield);
            if (!CommonMethod.IsContainsField(typeof(v_shipping_list), wavefield))
            {
                throw new BusinessException(C.R("WAVE_GEN_MODE") + "值【" + waveGen + "】未包含在出库订单字段中，请检查!");
            }
        }

        /// <summary>
        /// 最大单量,最大SKU数,最大分拣车数量
        /// </summary>
        /// <param name="grpwavedatas"></param>
        /// <returns></returns>
        private Dictionary<string, List<WavePreViewDTO>> SplitByLimit(Dictionary<string, List<WavePreViewDTO>> grpwavedatas)
        {
            //波次标识
            int waveid = 0;
            // Keys are a running wave counter "0", "1", … shared by all groups, not the group
            // value.
            var wavedata = new Dictionary<string, List<WavePreViewDTO>>();
            limitBuilder = new WaveTemplateLimitBuilder(template);
            foreach (var item in grpwavedatas)
            {
                var tempDatas = new LinkedList<WavePreViewDTO>(item.Value);
                do
                {
                    var filter = FilterLimit(tempDatas);
                    while (filter.Count > 0)
                    {
                        // Trimming one order from the end each pass always ends, either at one
                        // order that is then removed or at a candidate that fits.
                        if (!IsInUpperLimit(filter))
                        {
                            RemoveFromTemplateData(tempDatas, filter);
                            filter.RemoveLast();
                        }
                        else if (!IsInLowerLimit(filter))
                        {
                            RemoveFromTemplateData(tempDatas, filter, true);
                            break;
                        }
                        else
                        {
                            wavedata.Add(waveid.ToString(), filter);
                            waveid++;
                            tempDatas.RemoveAll(filter);
                            break;
                        }
                    }
                } while (tempDatas.Count != 0 && !IsWaveMaxCount(wavedata.Count));
                if (IsWaveMaxCount(wavedata.Count))
                {
                    break;
                }
            }
            return wavedata;
        }
        #endregion

        #region 相似

        /// <summary>
        /// 拆分波次
        /// </summary>
        /// <returns>Key=分组key，Value=该分组下分出来的波次</returns>
        public Dictionary<string, List<WavePreViewDTO>> SplitWave(List<WaveRenturn> waveReturns)
        {
            if (waveReturns.Count == 0)
                return new Dictionary<string, List<WavePreViewDTO>>();
            var orderIds = waveReturns.Select(n => n.SHIPPING_ORDER_ID).ToArray();
            var shippingOrders = crud.GetByQuery<v_shipping_list>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, true);
            shippingOrders = ShippingOrderSortBy(shippingOrders, waveReturns.ToDictionary(n => n.SHIPPING_ORDER_ID, n => n.SEQ_NO));
            // WAVE_FUNCTION "10" selects the SKU-similarity split; any other value uses the plain
            // limit split.
            if (!string.IsNullOrEmpty(template.WAVE_FUNCTION) && template.WAVE_FUNCTION == "10")
            {
                return SplitSimilarToWave(shippingOrders, waveReturns);
            }
            else
            {
                return SplitToWave(shippingOrders, waveReturns);
            }
        }

        /// <summary>
        /// 发货单排序
        /// </summary>
        /// <param name="orders"></param>
        /// <param name="sort"></param>
        /// <returns></returns>
        public List<v_shipping_list> ShippingOrderSortBy(List<v_shipping_list> orders, Dictionary<string, int> sort)
        {
            // Passes the column name and the id-to-SEQ_NO map to the Sort extension; SplitWave
            // feeds the result to SplitByGenMode, which keeps its order.
            return orders.Sort("SHIPPING_ORDER_ID", sort).ToList();
        }

        /// <summary>
        /// 按相似度拆分(相似度用的是SKU编码)
        /// </summary>
        public Dictionary<string, List<WavePreViewDTO>> SplitSimilarToWave(List<v_shipping_list> vOrders, List<WaveRenturn> waveReturns, WHConfigQueryDTO wh = null)
        {
            //最大单量，直接丢回去
            if (IsWaveMaxCount(0))
            {
                return new Dictionary<string, List<WavePreViewDTO>>();
            }
            if (wh == null)
            {
                wh = CommonMethod.GetWh(unity);
            }

            // The steps run in this order because the similarity split reads the order lines that
            // FillInfo attaches.
            Dictionary<string, List<WavePreViewDTO>> waves = SplitByGenMode(vOrders, waveReturns);
            FillInfo(waves, vOrders);
            waves = SplitByLimitSimilar(waves);
            GenerateWaveId(wh, waves);
            return waves;
        }
        /// <summary>
        /// 按限制拆分: the orders grouped by the template's generation mode and cut into waves by
        /// its limits (max orders, SKUs, ...), each wave with a new id - SplitSimilarToWave
        /// without the similarity.
        /// </summary>
        public Dictionary<string, List<WavePreViewDTO>> SplitToWave(List<v_shipping_list> vOrders, List<WaveRenturn> waveReturns, WHConfigQueryDTO wh = null)
        {
            // Same early exit as the similarity path when no new wave is allowed.
            if (IsWaveMaxCount(0))
            {
                return new Dictionary<string, List<WavePreViewDTO>>();
            }
            if (wh == null)
            {
                wh = CommonMethod.GetWh(unity);
            }

            Dictionary<string, List<WavePreViewDTO>> waves = SplitByGenMode(vOrders, waveReturns);
            FillInfo(waves, vOrders);
            waves = SplitByLimit(waves);
            GenerateWaveId(wh, waves);
            return waves;
        }

        /// <summary>
        /// One new wave number (WAVE) per split wave, set on every order of it.
        /// </summary>
        private void GenerateWaveId(WHConfigQueryDTO wh, Dictionary<string, List<WavePreViewDTO>> waves)
        {
            var nextNumGenService = unity.Resolve<NextNumGenService>();
            foreach (var wave in waves)
            {
                var waveId = nextNumGenService.GenNextNumStr("WAVE", wh);
                wave.Value.ForEach(n => n.WAVE_ID = waveId);
            }
        }

        /// <summary>
        /// SKU订单明细
        /// </summary>
        /// <param name="waves"></param>
        private void FillInfo(Dictionary<string, List<WavePreViewDTO>> waves, List<v_shipping_list> vOrders)
        {
            var orderids = vOrders.Select(p => p.SHIPPING_ORDER_ID).ToList();
            var orderdetails = crud.GetByIDs<shipping_order_detail>(p => p.SHIPPING_ORDER_ID, orderids);
            foreach (var item in waves.SelectMany(p => p.Value).ToList())
            {
                var orderdetail = orderdetails.Where(p => p.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).ToList();
                if (orderdetail != null && orderdetail.Any())
                {
                    item.orderdetail = WmsAutoMapper.Mapper.Map<List<shipping_order_detail>, List<ShippingOrderDetailQueryDTO>>(orderdetail);
                }
            }
        }

        /// <summary>
        /// 按限制字段拆分...
        /// </summary>
        /// <param name="grpwavedatas"></param>
        /// <param name="function">相似估计函数</param>
        /// <returns></returns>
        private Dictionary<string, List<WavePreViewDTO>> SplitByLimitAndFunction(Dictionary<string, List<WavePreViewDTO>> grpwavedatas, IWaveTemplateFunction function)
        {
            //波次标识
            int waveid = 0;
            var wavedata = new Dictionary<string, List<WavePreViewDTO>>();
            limitBuilder = new WaveTemplateLimitBuilder(template);

            // Called before any limit check, as in SplitByLimitSimilar.
            limitBuilder.ResetIsUseOrderCount(true);

            foreach (var item in grpwavedatas)
            {
                var tempDatas = new List<WavePreViewDTO>(item.Value);
                do
                {
                    //获取批次
                    var ns = function.Execute(tempDatas);
                    if (ns.Count == 0)
                    {
                        break;
                    }
                    foreach (var d in ns)
                    {
                        //获取波次
                        var datas = new List<WavePreViewDTO>();
                        var isupper = true;
                        if (!IsInLowerLimit(d.Data))
                        {
                            isupper = false;
                            datas = d.Data;
                        }

                        if (isupper)
                        {
                            // Orders are added one at a time; the first one that breaks an upper
                            // limit is taken out again. Example: A, B, C where A+B+C exceeds the
                            // limit leaves [A,B].
                            foreach (var wave in d.Data)
                            {
                                datas.Add(wave);
                                if (!IsInUpperLimit(datas))
                                {
                                    datas.Remove(wave);
                                    break;
                                }
                            }
                        }

                        var removeDatas = datas;
                        if (!isupper || !IsInLowerLimit(datas))
                        {
                            removeDatas = function.GetInvalidDatas(d, datas);
                            isupper = false;
                        }
                        // The orders removed from the pool are either the finished wave or what
                        // GetInvalidDatas returned.
                        tempDatas.RemoveAll(n => removeDatas.Contains(n));

                        if (isupper && datas.Count != 0)
                        {
                            wavedata.Add(waveid.ToString(), datas);
                            waveid++;
                            if (IsWaveMaxCount(wavedata.Count))
                            {
                                break;
                            }
                        }
                    }
                } while (!IsWaveMaxCount(wavedata.Count) && tempDatas.Count > 0);
                if (IsWaveMaxCount(wavedata.Count))
                {
                    break;
                }
            }
            return wavedata;
        }

        /// <summary>
        /// 按订单最低金额，最低单价，最低数量，最低重量，最低体积，最低箱数, 最低SKU数量,
        /// 最低SKU种类,最低行数，最大单量,最大SKU数，最大分拣车数量拆分
        /// </summary>
        /// <param name="grpwavedatas"></param>
        /// <returns></returns>
        private Dictionary<string, List<WavePreViewDTO>> SplitByLimitSimilar(Dictionary<string, List<WavePreViewDTO>> grpwavedatas)
        {
            //波次标识
            int waveid = 0;
            var wavedata = new Dictionary<string, List<WavePreViewDTO>>();
            limitBuilder = new WaveTemplateLimitBuilder(template);

            limitBuilder.ResetIsUseOrderCount(true);

            foreach (var item in grpwavedatas)
            {
                var tempDatas = new LinkedList<WavePreViewDTO>(item.Value.OrderByDescending(o => o.SKU_COUNT));
                // First() throws on an empty group; SplitByGenMode never emits one.
                var firstOrder = tempDatas.First();
                tempDatas.Remove(firstOrder);
                if (wavedata.ContainsKey(waveid.ToString()))
                {
                    wavedata[waveid.ToString()].Add(firstOrder);
                }
                else
                {
                    wavedata.Add(waveid.ToString(), new List<WavePreViewDTO> { firstOrder });
                }

                do
                {
                    if (!tempDatas.Any())
                    {
                        waveid++;
                        break;
                    }
                    // SKUs are keyed by owner and SKU id, and overlap is measured against the seed
                    // only, not the whole wave.
                    var currentSKUs = (firstOrder.orderdetail ?? new List<ShippingOrderDetailQueryDTO>()).Select(p => CommonMethod.GenerateUniqueKey(p.OWNER_ID, p.SKU_ID)).ToList();
                    foreach (var node in tempDatas)
                    {
                        var tempSKUs = (node.orderdetail ?? new List<ShippingOrderDetailQueryDTO>()).Select(p => CommonMethod.GenerateUniqueKey(p.OWNER_ID, p.SKU_ID)).ToList();
                        var interSect = currentSKUs.Intersect(tempSKUs).Count();
                        var skuTotal = currentSKUs.Count() + tempSKUs.Count();
                        // The rate is shared keys over the sum of both list counts, and the
                        // decimal conversion keeps the fraction. Example: seed {a,b,c} and
                        // candidate {b,c,d} give 2/6 = 0.333; with no SKUs on either side the rate
                        // is 0.
                        node.SAME_SKU_RATE = skuTotal == 0 ? 0 : interSect / Convert.ToDecimal(skuTotal);
                    }
                    var order = tempDatas.OrderByDescending(o => o.SAME_SKU_RATE).ThenBy(s => s.SKU_COUNT).First();
                    List<WavePreViewDTO> currentOrders = wavedata[waveid.ToString()].Concat(new List<WavePreViewDTO> { order }).ToList();
                    // The trial list includes the candidate, so the order that would fill a limit
                    // starts the next wave instead of joining the current one.
                    if (IsFull(currentOrders))
                    {
                        waveid++;
                        firstOrder = order;
                    }
                    if (wavedata.ContainsKey(waveid.ToString()))
                    {
                        wavedata[waveid.ToString()].Add(order);
                    }
                    else
                    {
                        wavedata.Add(waveid.ToString(), new List<WavePreViewDTO> { order });
                    }

                    tempDatas.Remove(order);


                } while (!IsWaveMaxCount(wavedata.Count));
                if (IsWaveMaxCount(wavedata.Count))
                {
                    break;
                }
            }
            return wavedata;
        }
        #endregion
        #endregion

        #region 波次条件判断
        /// <summary>
        /// 未处理波次数: the template's waves still New, which count against WAVE_ORDER_MAX_COUNT.
        /// </summary>
        private int UnDealWaveCount
        {
            // Queried from the database on every read, so each IsWaveMaxCount call counts the New
            // waves afresh.
            get
            {
                var newStatus = SCM.WMS7.DTO.Enum.WaveStatus.New.ToString();
                return crud.GetQueryableByQuery<wave>(n => n.WAVE_TEMPLATE_ID == template.WAVE_TEMPLATE_ID && n.WAVE_STATUS_SC == newStatus, true).Count();
            }
        }

        /// <summary>
        /// 是否超过最大波次限制数量
        /// </summary>
        /// <returns></returns>
        private bool IsWaveMaxCount(int waveCount)
        {
            // A cap of zero or less means the number of waves is unlimited.
            if (template.WAVE_ORDER_MAX_COUNT <= 0)
            {
                return false;
            }


            // New waves allowed = cap minus this template's waves still New. Example: cap 10 with
            // 7 New is reached after 3 new waves; with 10 New it is reached at 0, which makes the
            // split methods return empty.
            return waveCount >= (template.WAVE_ORDER_MAX_COUNT - UnDealWaveCount);
        }

        /// <summary>
        /// 是否在波次最小限制内
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        private bool IsInLowerLimit(List<WavePreViewDTO> datas)
        {
            // Every minimum limit must pass; with no minimum limits any list passes.
            foreach (var item in limitBuilder.MinLimits)
            {
                if (!item.IsIn(datas))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// 是否在波次最大限制内
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        private bool IsInUpperLimit(List<WavePreViewDTO> datas)
        {
            // Every maximum limit must pass; with no maximum limits any list passes.
            foreach (var item in limitBuilder.MaxLimits)
            {
                if (!item.IsIn(datas))
                    return false;
            }
            return true;
        }


        private List<WavePreViewDTO> FilterLimit(LinkedList<WavePreViewDTO> tempDatas)
        {
            // A positive WAVE_MAX_ORDERCOUNT caps the candidate to that many orders from the front
            // of the pool; otherwise the whole pool is a candidate.
            if (template.WAVE_MAX_ORDERCOUNT.GetValueOrDefault() > 0)
            {
                return tempDatas.Take(Convert.ToInt32(template.WAVE_MAX_ORDERCOUNT)).ToList();
            }
            return tempDatas.ToList();
        }

        private static void RemoveFromTemplateData(LinkedList<WavePreViewDTO> tempDatas, List<WavePreViewDTO> datas, bool forceRemove = false)
        {
            // A multi-order candidate that is over the limits is trimmed instead of removed. A
            // single order or a forced removal leaves the pool, which keeps SplitByLimit's loop
            // moving.
            if (datas.Count == 1 || forceRemove)
            {
                tempDatas.RemoveAll(datas);
            }
        }

        #endregion

        #region aggregate method
        /// <summary>
        /// 计算波次查询出来的订单
        /// 若本次没有查到波次，则仅用于复原
        /// 若查出波次了，则用于第二次条件查询
        /// 
        /// </summary>
        /// <param name="orders"></param>
        /// <returns>返回是否需要进行二次查询</returns>
        private bool CalcWaveOrders(List<WaveRenturn> orders)
        {
            // Fewer rows than the limit means the query wasn't cut off, so there is nothing more
            // to fetch. Plain templates and empty results stop here too.
            if (!IsAggregate || orders.Count == 0 || orders.Count < RunNumber)
            {
                return false;
            }

            if (!hasAppendAggregate)
            {
                // First full round: the limit switches to aggregateMinNumber and the WHERE clause
                // is narrowed to the last order's aggregate group. The rows already fetched are
                // kept.
                RunNumber = aggregateMinNumber;
                AppendAggregateWhere(orders);
                hasAppendAggregate = true;
            }
            else
            {
                // A later round that is still full is discarded and retried with ten times the
                // limit (1000, then 10000, …) until a round comes back short.
                RunNumber *= 10M;

                orders.Clear();
            }

            return true;
        }

        /// <summary>
        /// The last fetched order sits at the cut-off, and its aggregate group may continue past
        /// the limit. The next query excludes every order already fetched and requires each
        /// aggregate field to equal that order's value. Example: carrier X gives "… NOT IN
        /// ('o1','o2') AND &lt;TABLE&gt;.CARRIER_ID = 'X'".
        /// </summary>
        private void AppendAggregateWhere(List<WaveRenturn> waveRenturns)
        {
            var judgeOrder = waveRenturns.Last();

            var orderIds = waveRenturns.Select(n => EscapeSqlValue(n.SHIPPING_ORDER_ID)).ToArray();


            var query = Rotations.Where(n => n.IS_AGGREGATE).GroupBy(n => n.TABLE_NAME);


            sqlWhere += string.Format(" AND SHIPPING_ORDER.SHIPPING_ORDER_ID NOT IN ('{0}')", string.Join("','", orderIds));


            foreach (var item in query)
            {
                var tableName = item.Key;

                object result;
                Type resultType;

                if (!crudMap.ContainsKey(tableName))
                {
                    // The entity type is found by the lower-cased table name in the SCM.WMS7.Model
                    // assembly. A name that doesn't resolve there makes MakeGenericMethod throw.
                    MethodInfo minfo = crud.GetType().GetMethod("GetByID").MakeGenericMethod(System.Type.GetType("SCM.WMS7.Model.Models." + tableName.ToLower() + ",SCM.WMS7.Model"));

                    crudMap.Add(tableName, minfo);
                }

                // The table's row is fetched with the order's id as its key, passed as a
                // one-element string array.
                result = crudMap[tableName].Invoke(crud, new object[] { new string[] { judgeOrder.SHIPPING_ORDER_ID } });

                resultType = crudMap[tableName].GetGenericArguments()[0];

                foreach (var rotation in item)
                {
                    object comValue = resultType.GetProperty(rotation.FIELD_NAME).GetValue(result);

                    // A null value needs IS NULL, because "= NULL" matches nothing in SQL.
                    if (comValue == null)
                        sqlWhere += string.Format(" AND {0}.{1} IS NULL", rotation.TABLE_NAME.ToUpper(), rotation.FIELD_NAME);
                    else
                        sqlWhere += string.Format(" AND {0}.{1} = '{2}'", rotation.TABLE_NAME.ToUpper(), rotation.FIELD_NAME, EscapeSqlValue(comValue.ToString()));
                }
            }
        }

        /// <summary>
        /// Doubles single quotes so a value fits inside a quoted SQL literal; null stays null.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value?.Replace("'", "''");
        }
        #endregion

        #region sorting method...
        /// <summary>
        /// Joins the terms in SEQ_NO order as "T.F DIR" and drops the trailing comma. Example:
        /// "ORDER BY A.X ASC,B.Y DESC". No terms gives an empty string.
        /// </summary>
        private string BuildSqlOrderby()
        {
            string sql = string.Empty;

            if (Rotations.Count == 0)
                return sql;

            foreach (var item in Rotations.OrderBy(o => o.SEQ_NO).ToList())
            {
                sql += string.Format("{0}.{1} {2},", item.TABLE_NAME, item.FIELD_NAME, item.SORT_DIRECTION);
            }

            if (!string.IsNullOrEmpty(sql))
            {
                sql = ddlOrderBy + sql.Substring(0, sql.Length - 1);
            }

            return sql;
        }

        /// <summary>
        /// The same terms without directions, each starting with a comma, e.g. ",A.X ,B.Y "; passed
        /// to DBSql.GetOutBoundSql as its last argument.
        /// </summary>
        private string BuildSqlOrderForFields()
        {
            string sql = string.Empty;

            if (Rotations.Count == 0)
                return sql;

            foreach (var item in Rotations.OrderBy(o => o.SEQ_NO).ToList())
            {
                sql += string.Format(",{0}.{1} ", item.TABLE_NAME, item.FIELD_NAME);
            }

            return sql;
        }
        #endregion

        #region 注册 
        /// <summary>
        /// 模板注册
        /// </summary>
        /// <param name="waveTemplateId"></param>
        public void Register(string waveTemplateId)
        {
            // The cache service is resolved on first use through WaveTemplateData.
            WaveTemplateData.Register(waveTemplateId);
        }
        #endregion


        #region 获取模板过滤条件
        /// <summary>
        /// 获取波次模板出库订单过滤条件
        /// </summary>
        /// <returns></returns>
        public List<WaveTemplateOrderFilterEditDTO> GetWaveTemplateOrderFilter(string waveTemplateId)
        {
            // The filter rows are mapped into a new DTO list; no matching rows give an empty list.
            var orfilter = crud.GetByQuery<wave_template_order_filter>(w => w.WAVE_TEMPLATE_ID == waveTemplateId);
            return WmsAutoMapper.Mapper.Map<List<wave_template_order_filter>, List<WaveTemplateOrderFilterEditDTO>>(orfilter, new List<WaveTemplateOrderFilterEditDTO>());
        }

        /// <summary>
        /// 获取波次模板SKU过滤条件
        /// </summary>
        /// <returns></returns>
        public List<WaveTemplateSkuFilterEditDTO> GetWaveTemplateSkuFilter(string waveTemplateId)
        {
            var skufilter = crud.GetByQuery<wave_template_sku_filter>(w => w.WAVE_TEMPLATE_ID == waveTemplateId);
            return WmsAutoMapper.Mapper.Map<List<wave_template_sku_filter>, List<WaveTemplateSkuFilterEditDTO>>(skufilter, new List<WaveTemplateSkuFilterEditDTO>());
        }

        /// <summary>
        /// 获取波次模板出库订单库位过滤条件
        /// </summary>
        /// <returns></returns>
        public List<WaveTemplateLocationFilterQueryDTO> GetWaveTemplateLocationFilter(string waveTemplateId)
        {
            var lcfilter = crud.GetByQuery<wave_template_location_filter>(w => w.WAVE_TEMPLATE_ID == waveTemplateId);
            return WmsAutoMapper.Mapper.Map<List<wave_template_location_filter>, List<WaveTemplateLocationFilterQueryDTO>>(lcfilter, new List<WaveTemplateLocationFilterQueryDTO>());
        }

        /// <summary>
        /// 获取波次模板出库订单货主过滤条件
        /// </summary>
        /// <returns></returns>
        public List<WaveTemplateCustomerFilterQueryDTO> GetWaveTemplateCustomerFilter(string waveTemplateId)
        {
            var cufilter = crud.GetByQuery<wave_template_customer_filter>(w => w.WAVE_TEMPLATE_ID == waveTemplateId);
            return WmsAutoMapper.Mapper.Map<List<wave_template_customer_filter>, List<WaveTemplateCustomerFilterQueryDTO>>(cufilter, new List<WaveTemplateCustomerFilterQueryDTO>());
        }
        #endregion
        /// <summary>
        /// 检查当前模板是否启用中
        /// </summary>
        public void CheckWaveTemplateIsActive()
        {
            // Anything but exactly "Y" throws, including a null template, whose message then
            // carries an empty id.
            if ("Y" != template?.IS_ACTIVE)
            {
                throw new BusinessException(C.R("WAVE_TEMPLATE")+","+ template?.WAVE_TEMPLATE_ID+",未启用");
            }
        }

        public string GetOrderBy()
        {
            // Returns the sort terms without the "ORDER BY " prefix. Before GenerateWaveReturn has
            // built them, or after Reset, the result is empty.
            if (!string.IsNullOrEmpty(sqlOrderby))
                return sqlOrderby.Replace(ddlOrderBy, string.Empty);
            return string.Empty;
        }

        private bool IsFull(List<WavePreViewDTO> datas)
        {
            // Any maximum limit reporting full is enough; with no maximum limits nothing is full.
            foreach (var item in limitBuilder.MaxLimits)
            {
                if (item.IsFull(datas))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Overwrites SEQ_NO with 1, 2, 3… in list order, so rows from different query rounds
        /// number on without gaps.
        /// </summary>
        private List<WaveRenturn> FullWaveRenturn(List<WaveRenturn> returns)
        {
            // 创建starting 序列值的数字对象
            var seqNo = 0;

            // 用序列号序列写填充lambda表达式
            returns.ForEach(n => n.SEQ_NO = ++seqNo);
            return returns;
        }

        /// <summary>
        /// 波次订单查询 (batch operation from the UI): the template's candidate orders (OutboundFunction.GetWaveSerachRes),
        /// narrowed to the orders of the order list view (v_shipping_list) that also match the UI's conditions when any are given.
        /// </summary>
        public List<WaveRenturn> SearchWaveRenturn(string templateId, List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem> conditions)
        {
            var logList = new List<string>();
            string orderby = null;
            // The order-by text returned through the ref argument is not used here.
            var returns = unity.Resolve<SCM.WMS7.Service.Outbound.OutboundFunction>().GetWaveSerachRes(unity, templateId, logList, ref orderby);
            if (conditions == null || conditions.Count == 0)
            {
                return returns;
            }
            var query = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel { Items = conditions };
            // The matching order ids are read once from v_shipping_list with the UI conditions
            // applied, and the template's results are then filtered in memory.
            var orderIds = Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(crud.GetQueryableByQuery<v_shipping_list>(), query)
                .Select(n => n.SHIPPING_ORDER_ID).ToList();
            return returns.Where(r => orderIds.Contains(r.SHIPPING_ORDER_ID)).ToList();
        }

        public List<WaveRenturn> SearchWaveRenturn(List<string> shippingOrderIds)
        {
            // Wraps each id in a row with no other data; SEQ_NO keeps its default.
            return shippingOrderIds.Select(x => new WaveRenturn() { SHIPPING_ORDER_ID = x }).ToList();
        }
        /// <summary>
        /// 波次模板查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<wave_template> Search(SearchParameters searchParameters)
        {
            // Paged query over templates; the paging and filtering come from searchParameters.
            var templates = crud.GetByPage<wave_template>(searchParameters, "");
            return templates.ToList();
        }

        /// <summary>
        /// 获取出库分拣组过滤条件
        /// </summary>
        /// <returns></returns>
        public List<wave_template_sku_filter> GetSkuFilters(string id)
        {
            var filters = crud.GetByQuery<wave_template_sku_filter>(
                n => n.WAVE_TEMPLATE_ID == id, true);

            return filters;
        }

        /// <summary>
        /// 获取出库分拣组过滤条件
        /// </summary>
        /// <returns></returns>
        public List<wave_template_order_filter> GetOrderFilters(string id)
        {
            var filters = crud.GetByQuery<wave_template_order_filter>(
                n => n.WAVE_TEMPLATE_ID == id, true);

            return filters;
        }

        /// <summary>
        /// 获取出库分拣组过滤条件
        /// </summary>
        /// <returns></returns>
        public List<wave_template_location_filter> GetLocationFilters(string id)
        {
            var filters = crud.GetByQuery<wave_template_location_filter>(
                n => n.WAVE_TEMPLATE_ID == id, true);

            return filters;
        }

        /// <summary>
        /// 获取出库分拣组过滤条件
        /// </summary>
        /// <returns></returns>
        public List<wave_template_customer_filter> GetCustomerFilters(string id)
        {
            var filters = crud.GetByQuery<wave_template_customer_filter>(
                n => n.WAVE_TEMPLATE_ID == id, true);

            return filters;
        }

        #region 波次模板转向

        /// <summary>
        /// 获取出库订单分拣组
        /// </summary>
        /// <returns></returns>
        public List<wave_template_rotation> GetTemplateRotations(string id)
        {
            var rotations = crud.GetByQuery<wave_template_rotation>(
                n => n.WAVE_TEMPLATE_ID == id);

            return rotations;
        }

        /// <summary>
        /// 获取出库分拣组
        /// </summary>
        /// <returns></returns>
        private decimal? GetRotationMaxLineId(string id)
        {
            // Gives the highest LINE_ID of the template, or null when it has no lines.
            decimal? maxLineId = crud.GetQueryableByQuery<wave_template_rotation>(n => n.WAVE_TEMPLATE_ID == id, false).OrderByDescending(n => n.LINE_ID).Select(n => n.LINE_ID).FirstOrDefault();
            return maxLineId;
        }

        /// <summary>
        /// 获取出库分拣组: one rotation line of a template.
        /// </summary>
        public wave_template_rotation GetRotation(string id, decimal lineId)
        {
            // Looks the line up by its composite key of template id and line id; null when absent.
            return crud.GetByID<wave_template_rotation>(id, lineId);
        }

        private decimal GenerateRotationMaxLineId(string id)
        {
            return GetRotationMaxLineId(id).GetValueOrDefault() + 1;
        }


        private void InitRotation(string id, decimal lineId)
        {
            // Kept for the message in CheckRotationExist.
            rotationLineId = lineId;
            rotation = GetRotation(id, lineId);
        }


        /// <summary>
        /// 新增出库分拣组
        /// </summary>
        /// <param name="rotation">出库分拣组 实体</param>
        public void CreateTemplateRotation(WaveTemplateRotationEditDTO rotation)
        {
            // A given LINE_ID is kept; otherwise the next free number is used.
            rotation.LINE_ID = rotation.LINE_ID.HasValue ? rotation.LINE_ID : GenerateRotationMaxLineId(rotation.WAVE_TEMPLATE_ID);//分拣组也要生成自增ID

            // The new entity stays in this.rotation after insertion.
            this.rotation = WmsAutoMapper.Mapper.Map<WaveTemplateRotationEditDTO, Model.Models.wave_template_rotation>(rotation);

            fillService.AutoFillModelData(this.rotation);

            crud.Insert(this.rotation);
        }

        /// <summary>
        /// 编辑出库分拣组
        /// </summary>
        /// <param name="rotation">出库分拣组 实体</param>
        public void EditTemplateRotation(WaveTemplateRotationEditDTO rotation)
        {
            // Init also calls Reset, which clears any generation state on this instance, so edits
            // and wave generation should not share one instance mid-run.
            Init(rotation.WAVE_TEMPLATE_ID);

            CheckExist();

            // LINE_ID.Value throws when the DTO has no line id.
            InitRotation(rotation.WAVE_TEMPLATE_ID, rotation.LINE_ID.Value);

            CheckRotationExist();


            // The DTO is mapped onto the loaded entity, so the tracked record is what gets
            // updated.
            WmsAutoMapper.Mapper.Map(rotation, this.rotation);

            fillService.AutoFillModelData(this.rotation);

            crud.Update(this.rotation);
        }

        /// <summary>
        /// 删除波次模板转向
        /// </summary>
        /// <param name="id">出库分拣组ID</param>
        public void DeleteTemplateRotations(string id)
        {
            // Throws when the template is missing, then deletes its rotation lines one by one.
            Init(id);

            CheckExist();

            var whitags = GetTemplateRotations(id);

            if (whitags.Count > 0)
            {
                whitags.ForEach(f => crud.Delete(f));
            }
        }

        /// <summary>
        /// 删除波次模板转向
        /// </summary>
        /// <param name="id">出库分拣组ID</param>
        public void DeleteTemplateRotation(string id, decimal lineId)
        {
            // Checks only that the line exists, not the template.
            InitRotation(id, lineId);

            CheckRotationExist();

            unitofWorkWrap.Delete(rotation);
        }

        private void CheckExist()
        {
            // The message uses the id kept by Init(string).
            if (template == null)
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("WAVE_TEMPLATE_ID"), id));
        }

        private void CheckRotationExist()
        {
            if (rotation == null)
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]不存在或已删除"), C.R("WAVE_TEMPLATE_ID"), id, C.R("LINE_ID"), rotationLineId));
        }
        #endregion

        /// <summary>
        /// Resolved in the constructor; fills model fields on created and edited rotation lines.
        /// </summary>
        private BaseService fillService;
        /// <summary>
        /// The rotation line currently being created, edited or deleted.
        /// </summary>
        private wave_template_rotation rotation;

        private string id;
        private decimal rotationLineId;
        /// <summary>
        /// 波次模板数据缓存
        /// </summary>
        private CacheWaveTemplateData waveTemplateData;
        /// <summary>
        /// Resolved on first use and reused after that.
        /// </summary>
        private CacheWaveTemplateData WaveTemplateData => waveTemplateData ??= unity.Resolve<CacheWaveTemplateData>();
        private IBusinessFunctionStepDataCollect collect;

        /// <summary>
        /// Replaces the stored collector; passing null clears it.
        /// </summary>
        public void SetDataCollect(IBusinessFunctionStepDataCollect collect)
        {
            this.collect = collect;
        }
    }
}
