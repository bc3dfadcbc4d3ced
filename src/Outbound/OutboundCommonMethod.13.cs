/*
 * Builds the inventory-selection SQL for one allocation request, producing one statement per
 * allocation rule line that survives the filters. Fields are read by name from the request object
 * (location, LPN, case, receipt, zone, vendor, owner, SKU) and turned into a WHERE fragment that
 * every rule line shares. Each rule line then adds its own location filters, constraint and
 * strategy conditions, optional joins, and an ORDER BY taken from the allocation strategy and
 * rotation rule. DBSql wraps the combined condition in a template, and a customized process may
 * rewrite it or a stored-procedure call may replace it. The method resets
 * AllocateRotationRuleDetails, resolves the owner and rule caches lazily and keeps them for later
 * calls, and writes trace lines under busID.
 */
using AutoMapper;
using Dapper;
using MySqlConnector;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.RoleManage.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.WebApi;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.AllocateCheckStrategy;
using SCM.WMS7.Service.Common.AllocateLocRestriction;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service.Outbound;
public partial class OutboundCommonMethod : BaseService
{
    public Dictionary<allocate_rule_detail, string> AllocateDetailMethod(string ALLOCATE_RULE_ID, object allocateData, decimal SurplusQty, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, string userID = "", Dictionary<string, List<string>> dicLogBusinessList = null, string busID = "", string waveTempId = "", string execstep = "Allocate", string skuId = null, string ownerId = null, List<string> skuIds = null, bool isSupportAlloatedQty = true, string customsSqlWhere = null)
    {
        // Entries are added in EXECUTE_SEQ_NO order. The map may come back empty when every rule
        // line is skipped inside the loop.
        Dictionary<allocate_rule_detail, string> dicAllocateDetail = new Dictionary<allocate_rule_detail, string>();
        // Cleared on every call so rotation details from an earlier request do not carry over. It
        // is filled at 476 only for lines where the strategy does not come first.
        AllocateRotationRuleDetails = new Dictionary<allocate_rule_detail, List<rotation_rule_detail>>();
        // Without a caller-supplied log map, a new one keyed by a fresh GUID is created so the
        // later dicLogBusinessList[busID] lookups succeed. A caller that passes its own map must
        // already hold busID as a key, or the first Add at 118 throws KeyNotFoundException.
        if (dicLogBusinessList == null)
        {
            dicLogBusinessList = new Dictionary<string, List<string>>();
            busID = Guid.NewGuid().ToString("N");
            dicLogBusinessList.Add(busID, new List<string>());
        }

        if (String.IsNullOrEmpty(ALLOCATE_RULE_ID))
        {
            throw new BusinessException(C.R("Outbound_000120"));
        }

        // Values are read by property name, so any model type that exposes these names can be the
        // request.
        var LOC = CommonMethod.GetModelFieldValue(allocateData, "LOC", false);
        var ALLOCATE_LOCS = CommonMethod.GetModelFieldValue(allocateData, "ALLOCATE_LOCS", false);
        var LPN_ID = CommonMethod.GetModelFieldValue(allocateData, "LPN_ID", false);
        var CASE_ID = CommonMethod.GetModelFieldValue(allocateData, "CASE_ID", false);
        var RECEIPT_ID = CommonMethod.GetModelFieldValue(allocateData, "RECEIPT_ID", false);
        var RECEIPT_LINE_ID = CommonMethod.GetModelFieldValue(allocateData, "RECEIPT_LINE_ID", true);
        var VENDOR_ID = CommonMethod.GetModelFieldValue(allocateData, "VENDOR_ID", false);
        var ZONE_ID = CommonMethod.GetModelFieldValue(allocateData, "ZONE_ID", false);
        var ROTATION_RULE_ID = CommonMethod.GetModelFieldValue(allocateData, "ROTATION_RULE_ID", false);
        var SKU_OWNER_ID = CommonMethod.GetModelFieldValue(allocateData, "SKU_OWNER_ID", false);
        // Explicit ownerId and skuId arguments take precedence over the fields on the request
        // object.
        var OWNER_ID = ownerId ?? CommonMethod.GetModelFieldValue(allocateData, "OWNER_ID", false);
        var SKU_ID = skuId ?? CommonMethod.GetModelFieldValue(allocateData, "SKU_ID", false);
        var ORDER_QTY = CommonMethod.GetModelFieldValue(allocateData, "ORDER_QTY", false);
        var isOrderAllocated = OrderAllocated(allocateData);
        var whConfig = unity.Resolve<WHConfigQueryDTO>().WH_DATABASE_TYPE.ToUpper();
        // With no rule cache yet, details come from CacheMethod and are only sorted. With the
        // cache, inactive lines are dropped here as well. Sorting by EXECUTE_SEQ_NO sets the order
        // in which the rule lines are tried.
        var allocateRuleDetails = _cacheRuleInfo == null
            ? CacheMethod.GetAllocateRuleDetailList(ALLOCATE_RULE_ID, unity)
            .OrderBy(o => o.EXECUTE_SEQ_NO).ToList()
            : _cacheRuleInfo.GetAllocateRuleDetails(ALLOCATE_RULE_ID)
            .Where(n => n.IS_ACTIVE == "Y")
            .OrderBy(o => o.EXECUTE_SEQ_NO).ToList();

        // The optional filter hook runs before the emptiness check, so a filter that removes every
        // line ends in the exception at 79.
        if (ruleFilterProcess != null)
        {
            allocateRuleDetails = ruleFilterProcess.Exceute(allocateRuleDetails);
        }

        if (allocateRuleDetails == null || allocateRuleDetails.Count() == 0)
        {
            throw new BusinessException(C.R("Outbound_000122"));
        }
        //构建自定义方法实例化
        Dictionary<string, IAllocateCustomizedProcess> dicCustomizedProcess = this.BuildCustomizedProcess(unity, allocateRuleDetails);

        // Each process gets PreProcess once, before any rule SQL is built. Process data is
        // supplied only when the request is a v_shipping_detail_list.
        foreach (var process in dicCustomizedProcess)
        {
            if (allocateData is v_shipping_detail_list)
            {
                process.Value.SetProcessData(allocateData as v_shipping_detail_list);
            }
            process.Value.PreProcess();
        }

        // Resolved once and kept on the instance. ShippingRuleCheck also receives it later in the
        // loop.
        if (_cacheOwnerInfo == null)
        {
            _cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
        }

        // A SKU rule is looked up under SKU_OWNER_ID when that value is present, and under
        // OWNER_ID otherwise.
        var skuRule = _cacheOwnerInfo.GetSkuRule(string.IsNullOrWhiteSpace(SKU_OWNER_ID) ? OWNER_ID : SKU_OWNER_ID, SKU_ID);
        var owner = _cacheOwnerInfo.GetOwner(OWNER_ID);
        // The rule cache is resolved only after the details were read at 65. The first call on an
        // instance therefore reads from CacheMethod, and later calls read from the cache and get
        // its IS_ACTIVE filter.
        if (_cacheRuleInfo == null)
        {
            _cacheRuleInfo = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheRuleInfo>();
        }

        var isStockup = execstep == "Stockup";
        // A stockup rule set on the SKU wins over the owner's rule.
        var stockId = string.IsNullOrWhiteSpace(skuRule?.STOCKUP_RULE_ID) ? owner.STOCKUP_RULE_ID : skuRule.STOCKUP_RULE_ID;
        List<string> lstStockFiled = null;
        // In stockup mode a stockup rule is required. lstStockFiled lists the fields that the rule
        // tracks (IS_STOCKUP_TRACKING = "Y"). Outside stockup it stays null, and the LPN and case
        // checks below avoid touching it because !isStockup short-circuits first.
        if (isStockup)
        {
            if (string.IsNullOrWhiteSpace(stockId))
            {
                throw new BusinessException(C.R("STOCKUP_RULE_ID") + C.R("IS_NOT_NULL"));
            }
            lstStockFiled = _cacheRuleInfo.GetStockupRuleDetails(stockId).Where(w => w.IS_STOCKUP_TRACKING == "Y")
                    .Select(s => s.FIELD_ID).ToList();
        }

        dicLogBusinessList[busID].Add(C.R("Outbound_000123") + ":" + allocateRuleDetails.Count().ToString() + C.R("Outbound_000124"));
        // Collects a readable summary of the request filters. GetLotAttrSql and
        // BuildForcedMatchingLotAttribute also receive it and may append to it.
        StringBuilder logSql = new StringBuilder();

        // Every fragment starts with AND so it can be appended after the conditions that the
        // template already holds.
        string strWhere = ""; //动态SQL拼接
        // Backslashes are escaped only when the EF provider name contains "MySql", because MySQL
        // string literals treat backslash as an escape character by default.
        var escapeBackslash = (_unitofWork.DataContext.Database.ProviderName ?? string.Empty).IndexOf("MySql", StringComparison.OrdinalIgnoreCase) >= 0;
        #region 预分配货位
        if (!CommonMethod.CheckIsNull(LOC))
        {
            // Empty items are dropped by the split. For example, LOC "A01,,B02" becomes LOC IN
            // ('A01','B02').
            strWhere += string.Format(" AND INV_LOT_LOC_LPN_CASE.LOC IN ('{0}') ", string.Join("','", LOC.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => EscapeSqlLiteral(s, escapeBackslash)).ToArray()));
            logSql.Append(C.R("Outbound_000125") + string.Join(",", LOC.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray()) + ";");
        }
        #endregion

        // ALLOCATE_LOCS and FilterLocIds each add a separate IN clause. When several of them are
        // present, a row must appear in every list.
        if (!CommonMethod.CheckIsNull(ALLOCATE_LOCS))
        {
            strWhere += string.Format("AND INV_LOT_LOC_LPN_CASE.LOC IN ('{0}') ", string.Join("','", ALLOCATE_LOCS.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => EscapeSqlLiteral(s, escapeBackslash)).ToArray()));
            logSql.Append(C.R("Outbound_000125") + string.Join("','", ALLOCATE_LOCS.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray()) + ";");
        }

        if (this.FilterLocIds != null && this.FilterLocIds.Count > 0)
        {
            strWhere += string.Format("AND INV_LOT_LOC_LPN_CASE.LOC IN ('{0}') ", string.Join("','", this.FilterLocIds.Select(s => EscapeSqlLiteral(s, escapeBackslash))));
            logSql.Append(C.R("Outbound_000125") + string.Join(",", this.FilterLocIds.ToArray()) + ";");
        }

        #region 预分配LPN
        if (!CommonMethod.CheckIsNull(LPN_ID))
        {
            // In stockup mode the LPN filter applies only when the stockup rule tracks LPN_ID.
            // Otherwise the preset LPN is ignored.
            if (!isStockup || (isStockup && lstStockFiled.Contains("LPN_ID")))
            {
                strWhere += string.Format(" AND INV_LOT_LOC_LPN_CASE.LPN_ID IN ('{0}') ", string.Join("','", LPN_ID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => EscapeSqlLiteral(s, escapeBackslash)).ToArray()));
                logSql.Append("LPN:" + string.Join(",", LPN_ID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray()) + ";");
            }
        }
        #endregion

        #region 预分配Case
        if (!CommonMethod.CheckIsNull(CASE_ID))
        {
            // The same stockup rule applies to the case filter, which needs CASE_ID to be a
            // tracked field.
            if (!isStockup || (isStockup && lstStockFiled.Contains("CASE_ID")))
            {
                strWhere += string.Format(" AND INV_LOT_LOC_LPN_CASE.CASE_ID IN ('{0}') ", string.Join("','", CASE_ID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => EscapeSqlLiteral(s, escapeBackslash)).ToArray()));
                logSql.Append(C.R("Outbound_000126") + string.Join(",", CASE_ID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray()) + ";");
            }
        }
        #endregion

        #region 预分配收货信息
        if (!string.IsNullOrEmpty(RECEIPT_ID))
        {
            // Receipt and receipt line are exact-match filters on the lot attribute row.
            strWhere += string.Format(" AND LOT_ATTRIBUTE.RECEIPT_ID = '{0}' ", EscapeSqlLiteral(RECEIPT_ID, escapeBackslash));
            logSql.Append(C.R("Outbound_000127") + RECEIPT_ID + ";");
        }
        if (!string.IsNullOrEmpty(RECEIPT_LINE_ID))
        {
            strWhere += string.Format(" AND LOT_ATTRIBUTE.RECEIPT_LINE_ID = '{0}' ", EscapeSqlLiteral(RECEIPT_LINE_ID, escapeBackslash));
            logSql.Append(C.R("Outbound_000128") + RECEIPT_LINE_ID + ";");
        }
        #endregion

        #region 预分配库区
        if (!CommonMethod.CheckIsNull(ZONE_ID))
        {
            // The request-level zone list is ANDed with any zone list on the rule line at 286, so
            // a location must satisfy both.
            strWhere += string.Format(" AND LOCATION.ZONE_ID IN ('{0}') ", string.Join("','", ZONE_ID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => EscapeSqlLiteral(s, escapeBackslash)).ToArray()));
        }
        #endregion

        // The runtime type decides at 227 and 230 whether shipping-order-detail handling applies,
        // including subclasses one level down.
        var type = allocateData.GetType();
        dicLogBusinessList[busID].Add(" allocateData.GetType()=" + JsonEx.JsonConvert.JsonSerializer(allocateData.GetType(), false));
        dicLogBusinessList[busID].Add($"isOrderAllocated={isOrderAllocated}");
        var detailObj = allocateData;
        var ORDER_ID = CommonMethod.GetModelFieldValue(allocateData, "SHIPPING_ORDER_ID", false);
        var LINE_ID = CommonMethod.GetModelFieldValue(allocateData, "LINE_ID", false);

        // For order allocation the lot attribute source becomes the shipping_detail_lot row for
        // this line. It comes from _relatedData when that holds it, and from the repository by
        // ORDER_ID and LINE_ID otherwise. LINE_ID must convert to decimal.
        if (isOrderAllocated)
        {
            var shippingDetailLotManager = unity.Resolve<CrudRepository<shipping_detail_lot>>();
            detailObj = _relatedData?.GetDetailLot(Convert.ToDecimal(LINE_ID)) ?? shippingDetailLotManager.GetByID(ORDER_ID, Convert.ToDecimal(LINE_ID));

            //添加出货表的波次模板条件
            if (!string.IsNullOrEmpty(waveTempId))
            {
                // The template filters are cached per warehouse and template ID. On a miss or an
                // empty list they are read from the repository for this call.
                var cache = CacheManager.GetCache();
                DTO_WMS_WAREHOUSE_INFO sessionWHInfo = SCM.Contract.Common.CommonHelper.GetWarehouseFromSession();
                string cachekey = $"{sessionWHInfo.WH_GID}_{waveTempId}";
                var waveTemplateLocationFilterList = cache.Get<List<wave_template_location_filter>>(cachekey);
                if (waveTemplateLocationFilterList == null || waveTemplateLocationFilterList.Count < 1)
                {
                    var waveTemplateLocationFilterManager = unity.Resolve<CrudRepository<wave_template_location_filter>>();
                    waveTemplateLocationFilterList = waveTemplateLocationFilterManager.GetByQuery(s => s.WAVE_TEMPLATE_ID == waveTempId);
                }

                if (waveTemplateLocationFilterList != null && waveTemplateLocationFilterList.Count > 0)
                {
                    // Filter rows become RuleSetValue entries ordered by LINE_ID, each aimed at
                    // TABLE.FIELD. The generated condition is wrapped in parentheses so that OR
                    // groups inside it cannot escape the surrounding AND chain.
                    string shippingFilter = QtRuleSet
                        .BuildSqlWhereByRuleForDB(waveTemplateLocationFilterList.Select(s => new RuleSetValue
                        {
                            SortId = Convert.ToInt32(s.LINE_ID),
                            FiledValue = s.WAVE_FILTER_TABLE + "." + s.WAVE_FILTER_FIELD,
                            Group = s.WAVE_GROUP,
                            Logic = s.WAVE_LOGIC,
                            Op = s.OPERATOR,
                            Val = s.WAVE_FILTER_VALUE
                        }).ToList()).ToString();
                    strWhere += string.Format(" AND ({0}) ", shippingFilter);
                }
            }
        }

        // For shipping-order-detail requests the lot conditions come from detailObj, which is the
        // shipping_detail_lot row when the order is allocated. Other request types use their own
        // fields.
        string staticTableWhere = this.GetLotAttrSql(type.BaseType == typeof(shipping_order_detail) || type == typeof(shipping_order_detail) ? detailObj : allocateData, "LOT_ATTRIBUTE", unity, logSql, lstStockFiled);

        // The shared fragment is always the lot conditions followed by the request filters. It is
        // reused unchanged by every rule line.
        staticTableWhere += strWhere;
        if (type.BaseType == typeof(shipping_order_detail) || type == typeof(shipping_order_detail))
        {
            if (!string.IsNullOrWhiteSpace(VENDOR_ID))
            {
                // The vendor filter is applied only for shipping-order-detail requests.
                staticTableWhere += string.Format(" AND LOT_ATTRIBUTE.VENDOR_ID = '{0}' ", EscapeSqlLiteral(VENDOR_ID, escapeBackslash));
            }
        }
        if (!String.IsNullOrEmpty(logSql.ToString()))
        {
            dicLogBusinessList[busID].Add(C.R("Outbound_000134") + logSql.ToString());
        }
        // This switch chooses the GETGRAYBOXALLOCATENEW template over GETMANUALALLOCATENEW at 521.
        var isSetting = CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10189");

        // This is resolved from the _unity field, not from the unity parameter.
        var rotationRuleService = _unity.Resolve<IRotationRuleService>();
        // Each rule line starts with an empty joinStr and whereext, so its joins, filters and
        // ordering never leak into the next line.
        foreach (var item in allocateRuleDetails)
        {
            string joinStr = string.Empty;
            if (isOrderAllocated)
            {
                #region 订单约束
                // A line rejected here gets a log entry and no result entry.
                if (!AllocateOrderFilter(_unity, item, ORDER_ID))
                {
                    dicLogBusinessList[busID].Add($"{item.ALLOCATE_RULE_ID},{item.LINE_ID}分配订单约束限制");
                    continue;
                }
                #endregion

                #region 物料约束
                if (!AllocateSkuFilter(unity, item, ORDER_ID, Convert.ToDecimal(LINE_ID)))
                {
                    dicLogBusinessList[busID].Add($"{item.ALLOCATE_RULE_ID},{item.LINE_ID}分配订单明细约束限制");
                    continue;
                }
                #endregion
            }

            #region 规则条件拼接
            StringBuilder whereLog = new StringBuilder();
            // The default is written onto the rule detail object itself, so anyone else holding
            // the same object also sees "ConfigureRule".
            item.PROCESS_LOGIC_SC = string.IsNullOrEmpty(item.PROCESS_LOGIC_SC) ? "ConfigureRule" : item.PROCESS_LOGIC_SC;
            whereLog.Append(string.Format(C.R("Outbound_000135"), item.PROCESS_LOGIC_SC, item.RULE_CALL_NAME));
            whereLog.Append(string.Format(C.R("Outbound_000136"), item.ALLOCATE_STRATEGY_ID));
            string whereext = "";
            // Forced-matching conditions depend on the rule line. They are placed between the
            // shared fragment and whereext at 521.
            StringBuilder mutilLotWhereData = BuildForcedMatchingLotAttribute(detailObj, "LOT_ATTRIBUTE", unity, item.FORCED_MATCHING, logSql);
            if (!string.IsNullOrWhiteSpace(item.FORCED_MATCHING))
            {
                // For example, with FORCED_MATCHING "SKU_ID,VENDOR_ID" and no vendor on the
                // request, only lots whose vendor is null or empty qualify.
                if (item.FORCED_MATCHING.Split(",").Any(a => a == "VENDOR_ID") && string.IsNullOrWhiteSpace(VENDOR_ID))
                {
                    whereext += " AND (LOT_ATTRIBUTE.VENDOR_ID IS NULL OR LOT_ATTRIBUTE.VENDOR_ID = '') ";
                }
            }
            StringBuilder ruleLogData = new StringBuilder();
            ruleLogData.Append(string.Format(C.R("Outbound_000142"), LOC));
            #region 拼装where
            if (!string.IsNullOrEmpty(item.ZONE_ID))
            {
                // Each comma list becomes a quoted IN list. For example, "Z1,Z2" becomes IN
                // ('Z1','Z2').
                var ruleStr = "'" + string.Join("','", item.ZONE_ID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray()) + "'";
                whereext += string.Format(" AND LOCATION.ZONE_ID IN ({0}) ", ruleStr);
                ruleLogData.Append(C.R("AreaController_000041") + ":" + ruleStr + ";");
            }
            if (!string.IsNullOrEmpty(item.AREA_ID))
            {
                var ruleStr = "'" + string.Join("','", item.AREA_ID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray()) + "'";
                whereext += string.Format(" AND AREA_DETAIL.AREA_ID IN ({0}) ", ruleStr);
                ruleLogData.Append(string.Format(C.R("Outbound_000143"), ruleStr));
            }
            if (!string.IsNullOrEmpty(item.LOC_ABC_SC))
            {
                var ruleStr = "'" + string.Join("','", item.LOC_ABC_SC.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray()) + "'";
                whereext += string.Format(" AND LOCATION.LOC_ABC_SC IN ({0}) ", ruleStr);
                ruleLogData.Append(string.Format(C.R("Outbound_000144"), ruleStr));
            }
            if (!string.IsNullOrEmpty(item.LOC_CATEGORY_SC))
            {
                var ruleStr = "'" + string.Join("','", item.LOC_CATEGORY_SC.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray()) + "'";
                whereext += string.Format(" AND LOCATION.LOC_CATEGORY_SC IN ({0}) ", ruleStr);
                ruleLogData.Append(string.Format(C.R("Outbound_000145"), ruleStr));
            }
            if (!string.IsNullOrEmpty(item.LOC_FLAG))
            {
                var ruleStr = "'" + string.Join("','", item.LOC_FLAG.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray()) + "'";
                whereext += string.Format(" AND LOCATION.LOC_FLAG IN ({0}) ", ruleStr);
                ruleLogData.Append("LOC_FLAG:" + ruleStr);
            }
            if (!string.IsNullOrEmpty(item.LOC_HANDLING_SC))
            {
                var ruleStr = "'" + string.Join("','", item.LOC_HANDLING_SC.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray()) + "'";
                whereext += string.Format(" AND LOCATION.LOC_HANDLING_SC IN ({0}) ", ruleStr);
                ruleLogData.Append(string.Format(C.R("Outbound_000146"), ruleStr));
            }
            if (!string.IsNullOrEmpty(item.LOC_USAGE_SC))
            {
                var ruleStr = "'" + string.Join("','", item.LOC_USAGE_SC.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray()) + "'";
                whereext += string.Format(" AND LOCATION.LOC_USAGE_SC IN ({0}) ", ruleStr);
                ruleLogData.Append(string.Format(C.R("Outbound_000147"), ruleStr));
            }
            if (!string.IsNullOrEmpty(item.LPN_TYPE_SC))
            {
                var ruleStr = "'" + string.Join("','", item.LPN_TYPE_SC.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray()) + "'";
                whereext += string.Format(" AND LOCATION.LPN_TYPE_SC IN ({0}) ", ruleStr);
                ruleLogData.Append(string.Format(C.R("Outbound_000148"), ruleStr));
            }
            if (!string.IsNullOrEmpty(item.IS_MIXLOT))
            {
                whereext += string.Format(" AND LOCATION.IS_MIXLOT = '{0}' ", item.IS_MIXLOT);
                ruleLogData.Append(string.Format(C.R("Outbound_000149"), item.IS_MIXLOT));
            }
            if (!string.IsNullOrEmpty((item.IS_MIXSKU)))
            {
                whereext += string.Format(" AND LOCATION.IS_MIXSKU = '{0}' ", item.IS_MIXSKU);
                ruleLogData.Append(string.Format(C.R("Outbound_000150"), item.IS_MIXSKU));
            }
            if (!string.IsNullOrEmpty(item.LPN_INV_STATUS))
            {
                var ruleStr = "'" + string.Join("','", item.LPN_INV_STATUS.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToArray()) + "'";
                whereext += string.Format(" AND LPN.LPN_LOCATION IN ({0}) ", ruleStr);
                ruleLogData.Append(string.Format(C.R("LPN_INV_STATUS"), item.LPN_INV_STATUS));
            }
            // A grouping mode other than EqualChannel, or any passage setting, limits the search
            // to locations with PASSAGE greater than 0.
            if ((!string.IsNullOrEmpty(item.LOC_GROUP_MODE) && item.LOC_GROUP_MODE != LocGroupMode.EqualChannel.ToString()) || (!string.IsNullOrWhiteSpace(item.PASSAGE) || !string.IsNullOrWhiteSpace(item.PASSAGE_STATUS)))
            {
                whereext += " AND LOCATION.PASSAGE > 0";
                ruleLogData.Append(string.Format(C.R("LOC_GROUP_MODE"), item.LOC_GROUP_MODE));
                ruleLogData.Append(string.Format(C.R("PASSAGE"), item.PASSAGE));
                ruleLogData.Append(string.Format(C.R("PASSAGE_STATUS"), item.PASSAGE_STATUS));
            }

            // Restriction objects built for this line each add a condition, and their type
            // description is written to the log.
            foreach (var restrictionDetail in AllocateLocRestrictionBuilder.Builder(unity, item))
            {
                var appendWhere = restrictionDetail.AppendWhere();
                whereext += appendWhere;
                whereLog.Append("货位条件设置[" + restrictionDetail.Type.GetDescription() + "]:" + appendWhere + ";");
            }
            dicLogBusinessList[busID].Add(ruleLogData.ToString());
            #endregion

            #region 非强制性分配 (分配数超过库存数后还继续分配) @ORDER_INV_DIFF 附加差异条件
            // The configured text is appended after an expression that subtracts SurplusQty from
            // the available quantity (INV less ALLOCATED, PICKED, PUTAWAY, TAKEUP and HOLD). For
            // example, with SurplusQty 10 and a value of ">= 0", only rows with at least 10
            // available are kept.
            if (isSupportAlloatedQty && !string.IsNullOrEmpty(item.ORDER_INV_DIFF_SC))
            {
                whereext += $" AND (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY - {SurplusQty}) {item.ORDER_INV_DIFF_SC} ";
                whereLog.Append(C.R("Outbound_000151") + item.ORDER_INV_DIFF_SC + ";");
            }

            #endregion

            #region 约束条件
            if (!string.IsNullOrEmpty(item.CONSTRAINT_ID))
            {
                whereLog.Append(C.R("Outbound_000152") + item.CONSTRAINT_ID + ";");
                // A missing constraint, or one with empty CONSTRAINT_SQL, adds nothing.
                var constraint = CacheMethod.GetConstraint(item.CONSTRAINT_ID, unity);
                string constraintSql = constraint != null && !string.IsNullOrEmpty(constraint.CONSTRAINT_SQL) ? constraint.CONSTRAINT_SQL : "";
                whereext += constraintSql;
            }
            #endregion

            #region 出货验证
            if (allocateData.GetType() == typeof(shipping_order_detail) || allocateData.GetType().BaseType == typeof(shipping_order_detail))
            {
                // ShippingRuleCheck returns extra condition text, which is appended only when it
                // is not empty.
                var shippingRuleCheckStr = ShippingRuleCheck(allocateData as shipping_order_detail, execstep, unity, null, _cacheOwnerInfo, null, null, null, null, null, null, null);
                if (!string.IsNullOrEmpty(shippingRuleCheckStr)) { whereext += shippingRuleCheckStr; }
            }
            else if (allocateData.GetType() == typeof(v_shipping_detail_list) || allocateData.GetType().BaseType == typeof(v_shipping_detail_list))
            {
                // The view row is mapped to shipping_order_detail so the same shipping rule check
                // can run on it.
                shipping_order_detail tmpSod = AutoMapperTool.Map<v_shipping_detail_list, shipping_order_detail>(allocateData as v_shipping_detail_list);
                var shippingRuleCheckStr = ShippingRuleCheck(tmpSod, execstep, unity, null, _cacheOwnerInfo, null, null, null, null, null, null, null);
                if (!string.IsNullOrEmpty(shippingRuleCheckStr)) { whereext += shippingRuleCheckStr; }
            }
            #endregion

            #region 分配策略排序

            var strateSql = "";
            var rotationSql = "";
            // Also used as the quantity argument of the stored-procedure calls at 560 and 566.
            var neededQty = SurplusQty;
            var useseq = false;
            if (!string.IsNullOrEmpty(item.ALLOCATE_STRATEGY_ID))
            {
                whereLog.Append(C.R("Outbound_000153") + item.ALLOCATE_STRATEGY_ID);
                var allocateStagegy = _cacheRuleInfo == null
                     ? CacheMethod.GetAllocateStrategy(item.ALLOCATE_STRATEGY_ID, unity)
                     : _cacheRuleInfo.GetAllocateStagegy(item.ALLOCATE_STRATEGY_ID);
                // The strategy supplies ordering only when it exists, is active and has ORDER_BY
                // text.
                if (allocateStagegy != null && allocateStagegy.IS_ACTIVE == "Y" && !string.IsNullOrEmpty(allocateStagegy.ORDER_BY))
                {
                    // The placeholder is replaced with the needed quantity only when allocated
                    // quantity is supported. useseq is set either way, which drives the check at
                    // 484.
                    if (allocateStagegy.ORDER_BY.Contains("@ALLOCATEDQTY"))
                    {
                        if (isSupportAlloatedQty)
                        {
                            allocateStagegy.ORDER_BY = allocateStagegy.ORDER_BY.Replace("@ALLOCATEDQTY", neededQty.ToString());
                        }
                        useseq = true;
                    }
                    strateSql = allocateStagegy.ORDER_BY;
                }

                // The strategy's condition is appended whenever it has one, independently of the
                // ORDER_BY checks above.
                if (allocateStagegy != null && !string.IsNullOrEmpty(allocateStagegy.CONDITION_SQL))
                {
                    whereext += string.Format(" {0} ", allocateStagegy.CONDITION_SQL);
                }
            }
            #endregion

            #region 入库状态
            if (!string.IsNullOrEmpty(item.INBOUND_RECEIPT_STATUS_SC))
            {
                // The status filter needs RECEIPT joined in. joinStr later replaces the
                // @JOIN_TABLE@ marker in the template.
                joinStr += " INNER JOIN RECEIPT ON LOT_ATTRIBUTE.RECEIPT_ID = RECEIPT.RECEIPT_ID ";
                var stageStatusArr = item.INBOUND_RECEIPT_STATUS_SC.Split(',');
                whereext += string.Format(" AND RECEIPT.RECEIPT_STATUS_SC IN ({0}) ", (CommonMethod.GetSqlNumberIn(stageStatusArr)));
                whereLog.Append("入库单状态:" + item.INBOUND_RECEIPT_STATUS_SC + ";");
            }
            #endregion
            // Check strategies for this rule line, owner, SKU and request each add a condition and
            // a log entry.
            foreach (var detail in AllocateCheckStrategyBuilder.Builder(unity, item, SKU_OWNER_ID ?? OWNER_ID, SKU_ID, allocateData))
            {
                var appendWhere = detail.AppendWhere();
                whereext += appendWhere;
                whereLog.Append("分配校验策略[" + detail.Strategy.GetDescription() + "]:" + appendWhere + ";");
            }

            // Appended before any ORDER BY, which is always added last to whereext, so the
            // caller's condition stays inside the WHERE clause.
            if (!string.IsNullOrWhiteSpace(customsSqlWhere))
            {
                whereext += customsSqlWhere;
                whereLog.Append("自定义SQL条件:" + customsSqlWhere + ";");
            }

            #region 周转策略排序
            // The rotation rule is chosen in this order: the instance's rotationRuleId, then the
            // rule line's ROTATION_RULE_ID, then the request's.
            var ruleId = string.Empty;
            if (!string.IsNullOrEmpty(rotationRuleId))
            {
                ruleId = rotationRuleId;
            }
            else
            {
                ruleId = !string.IsNullOrEmpty(item.ROTATION_RULE_ID) ? item.ROTATION_RULE_ID : ROTATION_RULE_ID;
            }

            if (!string.IsNullOrEmpty(ruleId))
            {
                whereLog.Append("周转规则:" + ruleId);
                var listRotationRuleDetail = _cacheRuleInfo == null ?
                    CacheMethod.GetRotationRuleDetailList(ruleId, unity)
                    : _cacheRuleInfo.GetRatationRuleDetails(ruleId).Where(n => n.IS_ACTIVE == "Y").ToList();

                // Details are joined in EXECUTE_SEQ_NO order as "TABLE.FIELD MODE". Two details
                // give, for example, "LOT_ATTRIBUTE.F1 ASC,LOT_ATTRIBUTE.F2 DESC".
                rotationSql = string.Join(",", listRotationRuleDetail.OrderBy(o => o.EXECUTE_SEQ_NO).Select(s => s.TABLE_NAME + "." + s.ROTATION_FIELD + " " + s.SORT_MODE_SC).ToArray());
                // This may add joins to joinStr and rewrite the ordering text, since both are
                // passed by ref.
                rotationRuleService.ConvertRotatioinTable(listRotationRuleDetail, ref joinStr, ref rotationSql);

                // AVAILABLE_QTY is replaced by the same availability expression used at 367.
                rotationSql = rotationSql.Replace("INV_LOT_LOC_LPN_CASE.AVAILABLE_QTY", $"(INV_LOT_LOC_LPN_CASE.INV_QTY - INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY - INV_LOT_LOC_LPN_CASE.PICKED_QTY - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY - INV_LOT_LOC_LPN_CASE.HOLD_QTY - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY)");

                // Rotation details are recorded for later use only when the strategy is not set to
                // come first.
                if (string.IsNullOrEmpty(item.IS_ALLOCATE_STRATEGY_FIRST) || !item.IS_ALLOCATE_STRATEGY_FIRST.Equals("Y"))
                {
                    AllocateRotationRuleDetails.Add(item, listRotationRuleDetail);
                }
            }
            #endregion

            //如果分配数超过库存数后还继续分配(useseq只有分配策略有@ALLOCATEDQTY这个变量时才会赋值true,置为空字符串)
            if (!string.IsNullOrEmpty(strateSql) && "Y".Equals(item.IS_ALLOCATE_STRATEGY_FIRST) && !isSupportAlloatedQty && useseq)
            {
                // When the strategy comes first, its ordering depends on @ALLOCATEDQTY, and
                // allocated quantity is not supported, the strategy ordering is dropped and only
                // rotation ordering is left.
                strateSql = string.Empty;
            }

            if (!string.IsNullOrEmpty(strateSql) && !string.IsNullOrEmpty(rotationSql))
            {
                // With strategy S and rotation R, strategy-first gives ORDER BY S,R. Any other
                // flag gives ORDER BY R,S.
                if (!string.IsNullOrEmpty(item.IS_ALLOCATE_STRATEGY_FIRST) && item.IS_ALLOCATE_STRATEGY_FIRST.Equals("Y"))
                {
                    whereLog.Append(C.R("Outbound_000154"));
                    var orderStr = $"{strateSql},{rotationSql}";
                    if (!orderStr.Equals(","))
                    {
                        whereext += $" ORDER BY {orderStr}";
                    }
                }
                else
                {
                    var orderStr = $"{rotationSql},{strateSql}";
                    if (!orderStr.Equals(","))
                    {
                        whereext += $" ORDER BY {orderStr}";
                    }
                }

            }
            else if (string.IsNullOrEmpty(strateSql) && !string.IsNullOrEmpty(rotationSql))
            {
                whereext += $" ORDER BY {rotationSql}";
            }
            else if (!string.IsNullOrEmpty(strateSql) && string.IsNullOrEmpty(rotationSql))
            {
                whereext += $" ORDER BY {strateSql}";
            }

            dicLogBusinessList[busID].Add(whereLog.ToString());
            // The logged condition leaves out the forced-matching text and the join text that are
            // added to the final statement at 521.
            dicLogBusinessList[busID].Add(string.Format(C.R("Outbound_000155"), staticTableWhere + whereext));

            #endregion
            // With a skuIds list the multi-SKU template is used, otherwise the single SKU_ID
            // template. The ORDER BY at the end of whereext stays last in the combined condition.
            string whereSql = "";
            if (skuIds != null)
            {
                if (isSetting)
                    whereSql = DBSql.GetOutBoundSqlNew("GETGRAYBOXALLOCATENEW", _unitofWork.DataContext.Database, OWNER_ID, skuIds, staticTableWhere + mutilLotWhereData.ToString() + whereext).Replace("@JOIN_TABLE@", joinStr);
                else whereSql = DBSql.GetOutBoundSqlNew("GETMANUALALLOCATENEW", _unitofWork.DataContext.Database, OWNER_ID, skuIds, staticTableWhere + mutilLotWhereData.ToString() + whereext).Replace("@JOIN_TABLE@", joinStr);
            }
            else
            {
                if (isSetting)
                    whereSql = DBSql.GetOutBoundSql("GETGRAYBOXALLOCATENEW", _unitofWork.DataContext.Database, OWNER_ID, SKU_ID, staticTableWhere + mutilLotWhereData.ToString() + whereext).Replace("@JOIN_TABLE@", joinStr);
                else whereSql = DBSql.GetOutBoundSql("GETMANUALALLOCATENEW", _unitofWork.DataContext.Database, OWNER_ID, SKU_ID, staticTableWhere + mutilLotWhereData.ToString() + whereext).Replace("@JOIN_TABLE@", joinStr);
            }
            #region 自定义方法
            // The processing type decides whether the generated SQL is stored as is, rewritten,
            // replaced by a procedure call, or skipped.
            switch (item.PROCESS_LOGIC_SC)
            {
                case "ConfigureRule":
                    break;
                case "CustomizedFunction":
                    // CustomizedFunction lines leave no entry in the result.
                    continue;
                case "CustomizedDll":
                    // A DLL line whose process was not built is skipped. Otherwise the process may
                    // rewrite the statement.
                    if (!dicCustomizedProcess.TryGetValue(item.RULE_CALL_NAME, out IAllocateCustomizedProcess customizedProcess))
                    {
                        continue;
                    }
                    whereSql = customizedProcess.Processor(whereSql);
                    break;
                case "CustomizedProc":
                    // The ALLOCATE_STRATEGY registration is tried first and the V2 registration
                    // second. If neither exists, a BusinessException is thrown.
                    var customizedFunction = _unitofWork.DataContext.customized_function.AsNoTracking().Where(w => w.FUNCTION_CODE == item.RULE_CALL_NAME && w.CALL_TABLE == "ALLOCATE_STRATEGY").FirstOrDefault();
                    if (customizedFunction == null)
                    {
                        customizedFunction = _unitofWork.DataContext.customized_function.AsNoTracking().Where(w => w.FUNCTION_CODE == item.RULE_CALL_NAME && w.CALL_TABLE == "ALLOCATE_STRATEGY_V2").FirstOrDefault();
                    }
                    if (customizedFunction == null)
                    {
                        throw new BusinessException(C.R("Outbound_000156"));
                    }
                    else if (customizedFunction.CALL_TABLE == "ALLOCATE_STRATEGY")
                    {
                        // The whole statement is passed as one string literal with its single
                        // quotes doubled. For example, 'A01' inside it becomes ''A01''. The needed
                        // quantity follows as a number.
                        var callSql = $"CALL {customizedFunction.CALL_NAME}('{whereSql.Replace("'", "''")}',{neededQty});";
                        dicAllocateDetail.Add(item, callSql);
                        continue;
                    }
                    if (customizedFunction.CALL_TABLE == "ALLOCATE_STRATEGY_V2")
                    {
                        // The V2 form also passes the order, line, owner and SKU (escaped the same
                        // way), the rule ID and line, and two fixed 'N' flags.
                        var callSql = $"CALL {customizedFunction.CALL_NAME}('{whereSql.Replace("'", "''")}',{neededQty},'{EscapeSqlLiteral(ORDER_ID, escapeBackslash)}','{EscapeSqlLiteral(LINE_ID, escapeBackslash)}','{EscapeSqlLiteral(OWNER_ID, escapeBackslash)}','{EscapeSqlLiteral(SKU_ID, escapeBackslash)}','{item.ALLOCATE_RULE_ID}','{item.LINE_ID}','N','N');";
                        dicAllocateDetail.Add(item, callSql);
                        continue;
                    }

                    continue;
                default:
                    break;
            }
            #endregion
            // ConfigureRule lines, and any unlisted processing type, store the generated
            // statement.
            dicAllocateDetail.Add(item, whereSql);
        }

        return dicAllocateDetail;
    }

    /// <summary>
    /// Returns null unchanged. Otherwise it doubles backslashes when escapeBackslash is set, then
    /// doubles single quotes. For example, O'N\X becomes O''N\\X for MySQL and O''N\X otherwise.
    /// </summary>
    private static string EscapeSqlLiteral(string value, bool escapeBackslash)
    {
        if (value == null)
        {
            return value;
        }
        var escaped = escapeBackslash ? value.Replace("\\", "\\\\") : value;
        return escaped.Replace("'", "''");
    }
}
