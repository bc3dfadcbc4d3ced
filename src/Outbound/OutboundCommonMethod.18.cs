/*
 * Turns configured filter rows into rule-set values and passes them to QtRuleSet to build
 * WHERE-condition text. AllocateSkuFilter evaluates that text in memory against a single shipping
 * detail row. The Get*FilterSql methods return the text for callers to use, choosing between the
 * plain builder and the ForDB builder, which qualifies each field with its table name and can
 * rename tables through a map. BuildDetailEditDto merges a shipping detail with its lot and udf
 * rows into one edit DTO.
 */
using Autofac;
using Quantum.Applications;
using Quantum.FrameWork.Repository;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.ConvertValue.Outbound;
using SCM.Contract.Log;
using SCM.Contract.WebWork.IService.AutoWarehouse;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Show;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Outbound.AllocateService.Service;
using SCM.WMS7.Service.Outbound.MappingConfig;
using SCM.WMS7.Service.Outbound.OrderValueService.Extensions;
using SCM.WMS7.Service.Projects.DTO;
using SCM.WMS7.Service.Projects.OFS.OutTask.TaskValueService.Extensions;
using SCM.WMS7.Service.Work;
using SCM.WMS7.Service.Work.Interface;
using SCM.WMS7.Service.Work.WorkPackage.DTO;
using SCM.WMS7.Service.Work.WorkPackage.OutSoWave;
using SCM.WMS7.Service.Work.WorkPackage.OutSoWave.WaveService.Service;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundCommonMethod : BaseService
    {
        /// <summary>
        /// Returns true when the rule line has no SKU filters or when the detail row matches them,
        /// and false on a mismatch. Any exception is logged and also yields false, so a bad filter
        /// configuration blocks this rule line for the detail instead of failing the caller.
        /// </summary>
        public bool AllocateSkuFilter(IWmsWorkContext unity, allocate_rule_detail allocateModel, v_shipping_detail_list model)
        {
            try
            {
                var allocateRuleSkuFilterRespository = unity.Resolve<CrudRepository<allocate_rule_sku_filter>>();
                // The cached rule info takes precedence, and the repository is queried only when
                // _cacheRuleInfo is null. In both cases the filters are selected by rule id and
                // line id together.
                var skuFilters = _cacheRuleInfo != null ? _cacheRuleInfo.GetAllocateRuleSkuFilters(allocateModel.ALLOCATE_RULE_ID, allocateModel.LINE_ID) :
                    allocateRuleSkuFilterRespository.GetByQuery(q => q.ALLOCATE_RULE_ID == allocateModel.ALLOCATE_RULE_ID && q.LINE_ID == allocateModel.LINE_ID);
                if (skuFilters == null || skuFilters.Count == 0)
                    return true;
                StringBuilder stringBuilder = QtRuleSet.BuildSqlWhereByRule(skuFilters.Select(s => new RuleSetValue
                {
                    SortId = Convert.ToInt32(s.LINE_ID),
                    FiledValue = s.FILTER_FIELD,
                    Group = s.GROUP,
                    Logic = s.LOGIC,
                    Op = "NOTIN".Equals(s.OPERATOR) ? "NI" : s.OPERATOR,
                    Val = s.FILTER_VALUE
                }).ToList());
                // The detail is wrapped in a one-item list so the built condition text can be
                // applied through a string-predicate Where. Any() then reports whether this single
                // row satisfies it, and the outer parentheses keep the whole condition grouped.
                return new List<v_shipping_detail_list> { model }.Where(string.Format("({0})", stringBuilder)).Any();
            }
            catch (Exception e)
            {
                // Null-conditional access keeps the log call from throwing inside the catch when
                // allocateModel or model is null.
                LogEx.LogInfo(string.Format("AllocateSkuFilter约束设置[{0},{1}]有误:{2},{3}", allocateModel?.ALLOCATE_RULE_ID, allocateModel?.LINE_ID, model?.SHIPPING_ORDER_ID, e.Message));
                return false;
            }
        }

        /// <summary>
        /// A null or empty list yields an empty string, so callers must treat empty as no
        /// condition. With isRenSql, each field becomes TABLE.FIELD. For example, table "A" with
        /// NameReplace {A: "t1"} and field "QTY" gives "t1.QTY". A table with no map entry keeps
        /// its own name.
        /// </summary>
        public string GetOrderFilterSql(List<validation_ot_rule_o_filter> orderFilter,bool isRenSql = false,Dictionary<string,string> NameReplace = null)
        {
            if (orderFilter == null || orderFilter.Count == 0)
                return string.Empty;
            if (isRenSql)
            {
                return QtRuleSet.BuildSqlWhereByRuleForDB(orderFilter.Select(ruleItem => new RuleSetValue
                {
                    FiledValue = string.Format("{0}.{1}", NameReplace!=null && NameReplace.ContainsKey(ruleItem.FILTER_TABLE)?NameReplace[ruleItem.FILTER_TABLE]: ruleItem.FILTER_TABLE, ruleItem.FILTER_FIELD),
                    Group = ruleItem.GROUP,
                    Logic = ruleItem.LOGIC,
                    Op = ruleItem.OPERATOR,
                    Val = ruleItem.FILTER_VALUE,
                    SortId = DataConver.GetInt(ruleItem.LINE_ID)
                }).ToList()).ToString();
            }
            // Without isRenSql only the bare field name is used, and NameReplace is ignored.
            return QtRuleSet.BuildSqlWhereByRule(orderFilter.Select(ruleItem => new RuleSetValue
            {
                FiledValue = ruleItem.FILTER_FIELD,
                Group = ruleItem.GROUP,
                Logic = ruleItem.LOGIC,
                Op = ruleItem.OPERATOR,
                Val = ruleItem.FILTER_VALUE,
                SortId = DataConver.GetInt(ruleItem.LINE_ID)
            }).ToList()).ToString();
        }

        /// <summary>
        /// Takes already-built rule values and passes them straight to the plain builder, with the
        /// same empty-string result for null or empty input.
        /// </summary>
        public string GetFilterSql(List<RuleSetValue> orderFilter)
        {
            if (orderFilter == null || orderFilter.Count == 0)
                return string.Empty;
            return QtRuleSet.BuildSqlWhereByRule(orderFilter).ToString();
        }

        /// <summary>
        /// Mirrors GetOrderFilterSql for SKU filter rows, including the table-qualified ForDB path
        /// and the optional table renaming.
        /// </summary>
        public string GetSkuFilterSql(List<validation_ot_rule_sku_filter> skuFilter, bool isRenSql = false, Dictionary<string, string> NameReplace = null)
        {
            if (skuFilter == null || skuFilter.Count == 0)
                return string.Empty;
            if (isRenSql)
            {
                return QtRuleSet.BuildSqlWhereByRuleForDB(skuFilter.Select(ruleItem => new RuleSetValue
                {
                    FiledValue = string.Format("{0}.{1}", NameReplace != null && NameReplace.ContainsKey(ruleItem.FILTER_TABLE) ? NameReplace[ruleItem.FILTER_TABLE] : ruleItem.FILTER_TABLE, ruleItem.FILTER_FIELD),
                    Group = ruleItem.GROUP,
                    Logic = ruleItem.LOGIC,
                    Op = ruleItem.OPERATOR,
                    Val = ruleItem.FILTER_VALUE,
                    SortId = DataConver.GetInt(ruleItem.LINE_ID)
                }).ToList()).ToString();
            }
            return QtRuleSet.BuildSqlWhereByRule(skuFilter.Select(ruleItem => new RuleSetValue
            {
                FiledValue = ruleItem.FILTER_FIELD,
                Group = ruleItem.GROUP,
                Logic = ruleItem.LOGIC,
                Op = ruleItem.OPERATOR,
                Val = ruleItem.FILTER_VALUE,
                SortId = DataConver.GetInt(ruleItem.LINE_ID)
            }).ToList()).ToString();
        }

        /// <summary>
        /// Returns an empty DTO, not null, when detailModel is null or its LINE_ID is not positive.
        /// </summary>
        private ShippingOrderDetailEditDTO BuildDetailEditDto(shipping_order_detail detailModel, IWmsWorkContext unity)
		{
			CrudRepositoryBase resolve = unity.Resolve<CrudRepositoryBase>();
			ShippingOrderDetailEditDTO shippingOrderDetailEditDTO = new ShippingOrderDetailEditDTO();
			if (detailModel == null || detailModel.LINE_ID <= 0m)
			{
				return shippingOrderDetailEditDTO;
			}
			// Lot and udf rows are fetched by the composite key of SHIPPING_ORDER_ID and LINE_ID,
			// in that order.
			shipping_detail_lot shipping_detail_lot = resolve.GetByID<shipping_detail_lot>(new object[] { detailModel.SHIPPING_ORDER_ID, detailModel.LINE_ID });
			shipping_detail_udf shipping_detail_udf = resolve.GetByID<shipping_detail_udf>(new object[] { detailModel.SHIPPING_ORDER_ID, detailModel.LINE_ID });
			// Each mapping writes into the same DTO, so where members overlap, values from the lot
			// and then the udf row overwrite those taken from the detail.
			WmsAutoMapper.Mapper.Map(detailModel, shippingOrderDetailEditDTO);
			WmsAutoMapper.Mapper.Map(shipping_detail_lot, shippingOrderDetailEditDTO);
			WmsAutoMapper.Mapper.Map(shipping_detail_udf, shippingOrderDetailEditDTO);
			return shippingOrderDetailEditDTO;
		}
    }
}
