/*
 * Builds and runs the SQL that lists the inventory rows a stock count covers, as InventoryDTO
 * records. The count header, its rule details, constraints and rotation rule are loaded through
 * repositories resolved from pubunity, with a fallback to the unit-of-work wrapper when
 * EnableNewUnitWork is on. Three placeholders in the class field countSql are filled in order:
 * @CONDITIONFIELD@ with the column list, @CONDITIONWHERE@ with the AND-joined filter text, and
 * @ORDERBY@ with the rotation ordering. The same filter text is also put into countInvSql and
 * stored in inventroyByInvcountSql. Every literal value the method quotes itself goes through
 * QuoteInvCountValue first.
 */
using Autofac.Features.Indexed;
using Dapper;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications.RuleMapResolver;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DataSwitch;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonHelper;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Scheduler;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.Model;
using SCM.Contract.Configration.IService;
using SCM.Contract.ConvertValue;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.RFID.Models;
using SCM.Contract.WMS7.RFID.Models.Dictionary;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Common.Templates;
using SCM.WMS7.Model.ManualModels;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Cache.Extenstions;
using SCM.WMS7.Service.Helper.TaskHelper;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using SCM.WMS7.Service.Common.EFEx;
using RuleSetValue = Quantum.FrameWorkCore.WebUI.RuleSetValue;




namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {

        /// <summary>
        /// Returns the inventory rows for count invCountId, optionally narrowed to ownerId and to
        /// the caller's sqlWhere fragment. When scanInfo is null, the count range comes from the
        /// count header through BuildFSTWhereSqlFromInvcount. Otherwise it comes from the scan data
        /// and loc through BuildFSTWhereSqlFromScanInfo. Both helpers append to the same whereSql
        /// builder by ref, after the rule constraints and before the dynamic-count and
        /// zero-quantity filters. Throws BusinessException when the count cannot be found, or when
        /// a SKU-specific dynamic count has no start or end date.
        /// </summary>
        public List<InventoryDTO> GetInventoryByInvcount(string invCountId, string ownerId, InvCountScanPara scanInfo = null, string loc = null, string sqlWhere = null)
        {
            // Each repository is resolved from the pubunity container on every call, not held in
            // fields.
            var invCountRepo = pubunity.Resolve<CrudRepository<SCM.WMS7.Model.Models.inv_count_rule>>();
            var ruleDetailRepo = pubunity.Resolve<CrudRepository<inv_count_rule_detail>>();
            var invCountHeaderRepo = pubunity.Resolve<CrudRepository<inv_count>>();
            var _invCountDetailRepo = pubunity.Resolve<CrudRepository<inv_count_detail>>();
            var _invCountStatusRepo = pubunity.Resolve<CrudRepository<inv_count_status>>();
            var _sku_barcodeRepo = pubunity.Resolve<CrudRepository<sku_barcode>>();
            var pack_detailRepo = pubunity.Resolve<CrudRepository<pack_detail>>();
            var _crudRepositoryBase = pubunity.Resolve<CrudRepositoryBase>();

            // This context is used twice: to render date literals in its database dialect through
            // StrUtils.DB_ToDate, and to run the final query.
            var db = new scmwmsContext();

            var _UnitOfWorkWrap = pubunity.Resolve<UnitOfWorkWrap<scmwmsContext>>();

            // The repository is tried first; the unit-of-work lookup runs only when it returns
            // null and EnableNewUnitWork is set.
            var invCountModel = invCountHeaderRepo.GetByID(invCountId);
            if (invCountModel == null && EnableNewUnitWork)
            {
                invCountModel = _UnitOfWorkWrap.Get<inv_count>(x => x.INVCOUNT_ID == invCountId);
            }
            // Reached only when both lookups failed, or when the fallback is switched off.
            if (invCountModel == null)
                throw new BusinessException(C.R("InvInfoService_000487")); //没有发现盘点单

            //盘点规则
            var inv_count_rule = invCountRepo.GetByID(invCountModel.INVCOUNT_RULE_ID);

            // The rule details decide which tracked fields are real columns in the select list. A
            // field counts only when its IS_FST_COUNT_TRACKING is exactly "Y".
            var inv_count_rule_details = ruleDetailRepo.GetByQuery(q => q.INVCOUNT_RULE_ID == invCountModel.INVCOUNT_RULE_ID);
            //灰盒盘点获取库存时不排除LPN\Case？
            var isQGray = CacheSysSetting.IsSettingSwitchOn(pubunity, "SYS-10189");//库间移动完成生成带灰盒盘点规则的盘点单的数据采集量为0

            // tmpStr becomes the column list for @CONDITIONFIELD@. Every field is emitted either
            // as a real column or as a constant with the same alias, so the result set always has
            // the same shape for InventoryDTO. Only the first entry has no leading comma.
            var tmpStr = new StringBuilder();
            // LPN_ID is also taken from stock whenever switch SYS-10189 is on, even if the rule
            // does not track it.
            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LPN_ID" && q.IS_FST_COUNT_TRACKING == "Y").Any() || isQGray)
                tmpStr.Append(" INV_LOT_LOC_LPN_CASE.LPN_ID AS LPN_ID");
            else
                tmpStr.Append(" '' AS LPN_ID");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "CASE_ID" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",INV_LOT_LOC_LPN_CASE.CASE_ID AS CASE_ID");
            else
                tmpStr.Append(",'' AS CASE_ID");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "EXTERNAL_LOT" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.EXTERNAL_LOT");
            else
                tmpStr.Append(",'' AS EXTERNAL_LOT");

            // Untracked date fields become the DateTime.MinValue literal rendered by
            // StrUtils.DB_ToDate for this context, not an empty string, so the alias still holds a
            // date value.
            if (inv_count_rule_details.Where(q => q.FIELD_ID == "PRODUCE_DATE" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.PRODUCE_DATE");
            else
                tmpStr.AppendFormat(",{0} AS PRODUCE_DATE", StrUtils.DB_ToDate(DateTime.MinValue, db));

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "EXPIRE_DATE" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.EXPIRE_DATE");
            else
                tmpStr.AppendFormat(",{0} AS EXPIRE_DATE", StrUtils.DB_ToDate(DateTime.MinValue, db));

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "RECEIPT_ID" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.RECEIPT_ID");
            else
                tmpStr.Append(",'' AS RECEIPT_ID");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "SKU_PROPERTY" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.SKU_PROPERTY");
            else
                tmpStr.Append(",'' AS SKU_PROPERTY");

            // Vendor tracking adds two columns, VENDOR_ID and VENDOR_NAME, so the fallback must
            // also supply two constants.
            if (inv_count_rule_details.Where(q => q.FIELD_ID == "VENDOR_ID" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.VENDOR_ID,VENDOR.VENDOR_NAME");
            else
                tmpStr.Append(",'' AS VENDOR_ID,'' AS VENDOR_NAME");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR01" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR01");
            else
                tmpStr.Append(",'' AS LOT_ATTR01");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR02" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR02");
            else
                tmpStr.Append(",'' AS LOT_ATTR02");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR03" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR03");
            else
                tmpStr.Append(",'' AS LOT_ATTR03");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR04" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR04");
            else
                tmpStr.Append(",'' AS LOT_ATTR04");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR05" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR05");
            else
                tmpStr.Append(",'' AS LOT_ATTR05");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR06" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR06");
            else
                tmpStr.Append(",'' AS LOT_ATTR06");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR07" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR07");
            else
                tmpStr.Append(",'' AS LOT_ATTR07");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR08" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR08");
            else
                tmpStr.Append(",'' AS LOT_ATTR08");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR09" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR09");
            else
                tmpStr.Append(",'' AS LOT_ATTR09");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR10" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR10");
            else
                tmpStr.Append(",'' AS LOT_ATTR10");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR11" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR11");
            else
                tmpStr.Append(",'' AS LOT_ATTR11");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR12" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR12");
            else
                tmpStr.Append(",'' AS LOT_ATTR12");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR13" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR13");
            else
                tmpStr.Append(",'' AS LOT_ATTR13");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR14" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR14");
            else
                tmpStr.Append(",'' AS LOT_ATTR14");

            // The trailing space on these constant aliases only separates them from the next comma
            // and does not change the result.
            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR15" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR15");
            else
                tmpStr.Append(",'' AS LOT_ATTR15 ");
            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR16" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR16");
            else
                tmpStr.Append(",'' AS LOT_ATTR16 ");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR17" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR17");
            else
                tmpStr.Append(",'' AS LOT_ATTR17 ");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR18" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR18");
            else
                tmpStr.Append(",'' AS LOT_ATTR18 ");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR19" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR19");
            else
                tmpStr.Append(",'' AS LOT_ATTR19 ");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR20" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR20");
            else
                tmpStr.Append(",'' AS LOT_ATTR20 ");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR21" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR21");
            else
                tmpStr.Append(",'' AS LOT_ATTR21 ");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR22" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR22");
            else
                tmpStr.Append(",'' AS LOT_ATTR22 ");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR23" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR23");
            else
                tmpStr.Append(",'' AS LOT_ATTR23 ");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR24" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR24");
            else
                tmpStr.Append(",'' AS LOT_ATTR24 ");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR25" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR25");
            else
                tmpStr.Append(",'' AS LOT_ATTR25 ");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR26" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR26");
            else
                tmpStr.Append(",'' AS LOT_ATTR26 ");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR27" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR27");
            else
                tmpStr.Append(",'' AS LOT_ATTR27 ");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR28" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR28");
            else
                tmpStr.Append(",'' AS LOT_ATTR28 ");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR29" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR29");
            else
                tmpStr.Append(",'' AS LOT_ATTR29 ");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "LOT_ATTR30" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.LOT_ATTR30");
            else
                tmpStr.Append(",'' AS LOT_ATTR30 ");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "FACTORY_CODE" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.FACTORY_CODE");
            else
                tmpStr.Append(",'' AS FACTORY_CODE ");

            if (inv_count_rule_details.Where(q => q.FIELD_ID == "STORAGE_LOCATION" && q.IS_FST_COUNT_TRACKING == "Y").Any())
                tmpStr.Append(",LOT_ATTRIBUTE.STORAGE_LOCATION");
            else
                tmpStr.Append(",'' AS STORAGE_LOCATION ");

            //灰盒/1单1仓盘点无需关联主数据SKU表
            if (isQGray)
                countSql = grayBoxCountSql;

            // The column list is substituted before the filter and order placeholders, into
            // whichever template countSql now holds.
            countSql = countSql.Replace("@CONDITIONFIELD@", tmpStr.ToString());


            // Every fragment added to whereSql starts with its own " AND ", so the whole text can
            // be dropped after an existing WHERE condition in the template.
            var whereSql = new StringBuilder();

            // Single quotes in the owner id are doubled, so an id A'B is written as 'A''B'.
            if (!string.IsNullOrEmpty(ownerId))
                whereSql.Append(" AND INV_LOT_LOC_LPN_CASE.OWNER_ID='" + ownerId.Replace("'", "''") + "'");


            //验证盘点约束
            if (!string.IsNullOrEmpty(invCountModel.CONSTRAINT_ID))
            {
                // A header constraint is optional. Its stored CONSTRAINT_SQL is appended exactly
                // as stored, with no AND added, so that text supplies its own leading connector.
                var constraint = pubunity.Resolve<CrudRepository<SCM.WMS7.Model.Models.constraints>>().GetByID(invCountModel.CONSTRAINT_ID);

                if (!string.IsNullOrEmpty(constraint?.CONSTRAINT_SQL))
                {
                    whereSql.Append(constraint.CONSTRAINT_SQL);
                }
                else
                {
                    // When there is no stored SQL text, the constraint's detail rows are turned
                    // into rule values and rendered by QtRuleSet. An AND is added here only when
                    // detail rows exist.
                    var grd = _crudRepositoryBase.GetByQuery<SCM.WMS7.Model.Models.constraints_detail>(x => x.CONSTRAINT_ID == invCountModel.CONSTRAINT_ID);

                    if (grd.Any())
                        whereSql.Append(" AND " + QtRuleSet.BuildSqlWhereByRuleForDB(grd.ToRuleSetValue(true)));
                }
            }

            //SKU
            if (!string.IsNullOrEmpty(invCountModel.FROM_SKU_ID))
                whereSql.AppendFormat(" AND SKU.SKU_ID>='{0}'", QuoteInvCountValue(invCountModel.FROM_SKU_ID));

            // The FROM and TO SKU bounds are both inclusive, and either may be set alone to give
            // an open-ended range.
            if (!string.IsNullOrEmpty(invCountModel.TO_SKU_ID))
                whereSql.AppendFormat(" AND SKU.SKU_ID<='{0}'", QuoteInvCountValue(invCountModel.TO_SKU_ID));

            // A comma list becomes an IN list. Quotes are doubled before splitting, so "A,B" gives
            // IN ('A','B'). Empty items are kept here, so "A," gives IN ('A','').
            if (!string.IsNullOrEmpty(invCountModel.SKU_CLASS_ID))
                whereSql.AppendFormat(" AND SKU.SKU_CLASS_ID IN ('{0}')", string.Join("','", QuoteInvCountValue(invCountModel.SKU_CLASS_ID).Split(',')));

            if (!string.IsNullOrEmpty(invCountModel.SKU_CLASS_ID2))
                whereSql.AppendFormat(" AND SKU.SKU_CLASS_ID2 IN ('{0}')", string.Join("','", QuoteInvCountValue(invCountModel.SKU_CLASS_ID2).Split(',')));

            // A SKU matches when any of its five SKU_RULE group columns equals the value.
            if (!string.IsNullOrEmpty(invCountModel.SKU_GROUP))
                whereSql.AppendFormat(" AND (SKU_RULE.SKU_GROUP1='{0}' OR SKU_RULE.SKU_GROUP2='{0}' OR SKU_RULE.SKU_GROUP3='{0}' OR SKU_RULE.SKU_GROUP4='{0}' OR SKU_RULE.SKU_GROUP5='{0}')", QuoteInvCountValue(invCountModel.SKU_GROUP));

            // Location floor, range and zone filters follow the same patterns: equality, inclusive
            // bounds, and comma list to IN.
            if (!string.IsNullOrEmpty(invCountModel.LOC_FLOOR))
                whereSql.AppendFormat(" AND LOCATION.LOC_FLOOR ='{0}'", QuoteInvCountValue(invCountModel.LOC_FLOOR));

            if (!string.IsNullOrEmpty(invCountModel.FROM_LOC))
                whereSql.AppendFormat(" AND LOCATION.LOC>='{0}'", QuoteInvCountValue(invCountModel.FROM_LOC));

            if (!string.IsNullOrEmpty(invCountModel.TO_LOC))
                whereSql.AppendFormat(" AND LOCATION.LOC<='{0}'", QuoteInvCountValue(invCountModel.TO_LOC));

            if (!string.IsNullOrEmpty(invCountModel.ZONE_ID))
                whereSql.AppendFormat(" AND ZONE.ZONE_ID IN ('{0}')", string.Join("','", QuoteInvCountValue(invCountModel.ZONE_ID).Split(',')));

            // The area filter keeps a zone only when some AREA_DETAIL row links it to one of the
            // listed areas.
            if (!string.IsNullOrEmpty(invCountModel.AREA_ID))
                whereSql.AppendFormat(" AND EXISTS(SELECT 1 FROM AREA_DETAIL AD WHERE AD.ZONE_ID = ZONE.ZONE_ID AND AREA_ID IN ('{0}')) ", string.Join("','", QuoteInvCountValue(invCountModel.AREA_ID).Split(',')));

            // The lot template filter is an equality on the SKU's template.
            if (!string.IsNullOrEmpty(invCountModel.LOT_TEMPLATE_ID))
                whereSql.AppendFormat(" AND SKU.LOT_TEMPLATE_ID='{0}'", QuoteInvCountValue(invCountModel.LOT_TEMPLATE_ID));

            //库位ABC
            if (!string.IsNullOrEmpty(invCountModel.LOC_ABC))
            {
                // Unlike the SKU class lists, empty items are dropped here, so "A,,B," yields IN
                // ('A','B').
                var loc_abcs = QuoteInvCountValue(invCountModel.LOC_ABC.ToString()).Split(',', StringSplitOptions.RemoveEmptyEntries).ToArray();
                whereSql.AppendFormat(" AND LOCATION.LOC_ABC_SC IN ('{0}')", string.Join("','", loc_abcs));
            }
            //库位用途
            if (!string.IsNullOrEmpty(invCountModel.LOC_USAGE_SC))
            {
                var loc_usage = QuoteInvCountValue(invCountModel.LOC_USAGE_SC.ToString()).Split(',', StringSplitOptions.RemoveEmptyEntries).ToArray();
                whereSql.AppendFormat(" AND LOCATION.LOC_USAGE_SC IN ('{0}')", string.Join("','", loc_usage));
            }
            //库位分类
            if (!string.IsNullOrEmpty(invCountModel.LOC_CATEGORY_SC))
            {
                var loc_category = QuoteInvCountValue(invCountModel.LOC_CATEGORY_SC.ToString()).Split(',', StringSplitOptions.RemoveEmptyEntries).ToArray();
                whereSql.AppendFormat(" AND LOCATION.LOC_CATEGORY_SC IN ('{0}')", string.Join("','", loc_category));
            }

            // The caller's fragment is wrapped in parentheses, so any OR inside it stays bound to
            // this AND.
            if (sqlWhere.IsNotNullOrEmpty())
                whereSql.AppendFormat(" AND ({0}) ", sqlWhere);

            // Constraint lines saved on this count follow the same lookup order as the header:
            // repository first, then the unit of work only when no rows came back and
            // EnableNewUnitWork is on.
            var invCountConstraintDetails = _crudRepositoryBase.GetByQuery<inv_count_constraint_detail>(c => c.INVCOUNT_ID == invCountId); //盘点约束明细

            if (!invCountConstraintDetails.Any() && EnableNewUnitWork)
            {
                invCountConstraintDetails = _UnitOfWorkWrap.GetByQuery<inv_count_constraint_detail>(c => c.INVCOUNT_ID == invCountId);
            }

			// Each line becomes a rule value whose field is written as TABLE.FIELD, with its
			// group, logic and operator. LINE_ID supplies SortId, which sets the order in which
			// QtRuleSet combines the lines.
			if (invCountConstraintDetails.Any())
            {
                //库存表的field转为库存OP组件可读的field
                var rule = QtRuleSet.BuildSqlWhereByRuleForDB(invCountConstraintDetails.Select(ruleItem => new RuleSetValue()
                {
                    FiledValue = string.Format("{0}.{1}", ruleItem.FILTER_TABLE, ruleItem.FILTER_FIELD),
                    Group = ruleItem.FILTER_GROUP,
                    Logic = ruleItem.LOGIC,
                    Op = ruleItem.OPERATOR,
                    Val = ruleItem.FILTER_VALUE,
                    SortId = ruleItem.LINE_ID.GetInt()
                }).ToList()).ToString();
                // An empty rendered rule adds nothing, so no bare "AND ()" is produced.
                if (!string.IsNullOrEmpty(rule))
                {
                    whereSql.AppendFormat(" AND ({0}) ", rule);
                }
            }

            //盘点范围
            //静态创建库存数据
            if (scanInfo == null)
                BuildFSTWhereSqlFromInvcount(invCountModel, ref whereSql, db);
            //动态创建库存数据
            else
                BuildFSTWhereSqlFromScanInfo(scanInfo, ref whereSql, db, loc);

            //动态盘点单关联交易
            if (invCountModel.INVCOUNT_TYPE_SC.ToUpper() == "DYNAMICCOUNT")
            {
                // Only counts of type DYNAMICCOUNT (case-insensitive) reach this block, which
                // limits stock to places touched by transactions. Each non-empty condition built
                // below is added to tranJoinSql, and the entries are ORed together.
                var tranJoinSql = new List<string>();//盘点条件SQL
                string transWhereStr = "";//动态盘点关联条件
                // TRANS_TYPE_SC is a comma-separated list of transaction types. These are matched
                // against inv_trans.TRANS_TYPE.
                var tranTypeList = invCountModel.TRANS_TYPE_SC.Split(',');//事务类型
                //库存必须关联交易,将SKU\SKUOWNER相同数据做库存条件,LOC\TOLOC之和为库存条件
                if (tranTypeList.Any())
                {
                    // "N" selects matching by SKU and location together. Any other value matches
                    // by location alone, in the else branch.
                    if (invCountModel.IS_OTHER_SKU == "N")
                    {
                        // Both dynamic dates must be set before any transaction query runs. The
                        // message names the missing date and the count id.
                        if (!invCountModel.DYNAMIC_START_DATE.HasValue)
                            throw new BusinessException(string.Format(C.R("InvAdjInvCountService_00011"), C.R("DYNAMIC_START_DATE"), invCountModel.INVCOUNT_ID)); //未设置{0},盘点单[{1}]
                        if (!invCountModel.DYNAMIC_END_DATE.HasValue)
                            throw new BusinessException(string.Format(C.R("InvAdjInvCountService_00011"), C.R("DYNAMIC_END_DATE"), invCountModel.INVCOUNT_ID)); //未设置{0},盘点单[{1}]

                        var st = invCountModel.DYNAMIC_START_DATE.Value;
                        var et = invCountModel.DYNAMIC_END_DATE.Value;
                        var infoWhere = new StringBuilder();
                        //SKU+LOC  or
                        if (!string.IsNullOrEmpty(ownerId))
                        {
                            // With an owner, the transactions for that owner, of the listed types,
                            // inside the inclusive date window are reduced in the database to
                            // distinct (SKU, FROM_LOC, TO_LOC) triples. They are then grouped by
                            // SKU in memory, after ToList.
                            var data = _crudRepositoryBase.GetQueryableByQuery<inv_trans>(n => n.OWNER_ID == ownerId
                                  && tranTypeList.Contains(n.TRANS_TYPE) && n.TRANS_DATE >= st && n.TRANS_DATE <= et, false)
                                  .GroupBy(n => new
                                  {
                                      SKU_ID = n.SKU_ID,
                                      FROM_LOC = n.FROM_LOC,
                                      TO_LOC = n.TO_LOC
                                  }).ToList().Select(n => new
                                  {
                                      SKU_ID = n.Key.SKU_ID,
                                      FROM_LOC = n.Key.FROM_LOC,
                                      TO_LOC = n.Key.TO_LOC
                                  }).GroupBy(n => n.SKU_ID);

                            // The flag puts "OR" between fragments but not before the first one.
                            // Each fragment is parenthesised, so the output reads (...)OR(...).
                            bool isHisCondition = false;//输出or
                            foreach (var item in data)
                            {
                                if (isHisCondition)
                                    infoWhere.Append("OR");
                                // The from and to locations of a SKU are merged without repeats.
                                // For example, SKU1 moved L1→L2 and L2→L3 gives L1, L2, L3, which
                                // are passed to CommonMethod.GetSqlIn for that SKU's IN list.
                                var locList = item.Select(n => n.FROM_LOC).Union(item.Select(n => n.TO_LOC)).Distinct().ToArray();
                                infoWhere.AppendFormat("(INV_LOT_LOC_LPN_CASE.SKU_ID = '{0}' AND INV_LOT_LOC_LPN_CASE.LOC IN ('{1}'))", QuoteInvCountValue(item.Key), CommonMethod.GetSqlIn(locList));
                                isHisCondition = true;
                            }
                        }
                        //SKU+OWNER+LOC  or
                        else
                        {
                            // Without an owner, transactions from all owners are read, and the
                            // owner becomes part of both the distinct key and the grouping key.
                            // Each fragment then also pins INV_LOT_LOC_LPN_CASE.OWNER_ID.
                            var data = _crudRepositoryBase.GetQueryableByQuery<inv_trans>(n =>
                                tranTypeList.Contains(n.TRANS_TYPE) && n.TRANS_DATE >= st && n.TRANS_DATE <= et, false)
                                 .GroupBy(n => new
                                 {
                                     OWNER_ID = n.OWNER_ID,
                                     SKU_ID = n.SKU_ID,
                                     FROM_LOC = n.FROM_LOC,
                                     TO_LOC = n.TO_LOC
                                 }).ToList().Select(n => new
                                 {
                                     OWNER_ID = n.Key.OWNER_ID,
                                     SKU_ID = n.Key.SKU_ID,
                                     FROM_LOC = n.Key.FROM_LOC,
                                     TO_LOC = n.Key.TO_LOC
                                 }).GroupBy(n => new
                                 {
                                     OWNER_ID = n.OWNER_ID,
                                     SKU_ID = n.SKU_ID
                                 });

                            bool isHisCondition = false;//输出or
                            foreach (var item in data)
                            {
                                if (isHisCondition)
                                    infoWhere.Append("OR");
                                // In this fragment, format slot {2} is the owner, {0} is the SKU
                                // and {1} is the location list.
                                var locList = item.Select(n => n.FROM_LOC).Union(item.Select(n => n.TO_LOC)).Distinct().ToArray();
                                infoWhere.AppendFormat("(INV_LOT_LOC_LPN_CASE.OWNER_ID = '{2}' AND INV_LOT_LOC_LPN_CASE.SKU_ID = '{0}' AND INV_LOT_LOC_LPN_CASE.LOC IN ('{1}'))", QuoteInvCountValue(item.Key.SKU_ID), CommonMethod.GetSqlIn(locList), QuoteInvCountValue(item.Key.OWNER_ID));
                                isHisCondition = true;
                            }
                        }
                        // When no transaction matched, infoWhere stays empty, so transWhereStr is
                        // empty and no condition is added below.
                        transWhereStr = infoWhere.ToString();
                    }
                    //库位共有
                    else
                    {
                        // With location-only matching, stock is kept at any location that appears
                        // as FROM_LOC or TO_LOC of a listed transaction type within the dates. The
                        // types are quoted into the IN list, and the dates are rendered as
                        // literals for this context's dialect.
                        transWhereStr = string.Format(" INV_LOT_LOC_LPN_CASE.LOC IN ( SELECT LOC FROM (\r\n                                                SELECT DISTINCT FROM_LOC AS LOC FROM inv_trans WHERE trans_type IN('{0}') AND trans_date>= {1} AND trans_date<= {2}\r\n                                                UNION\r\n                                                SELECT DISTINCT TO_LOC AS LOC  FROM inv_trans WHERE trans_type IN('{0}') AND trans_date>= {1} AND trans_date<= {2}\r\n                                               )a)",
                            string.Join("','", tranTypeList.Select(t => QuoteInvCountValue(t))), StrUtils.DB_ToDate(invCountModel.DYNAMIC_START_DATE, db), StrUtils.DB_ToDate(invCountModel.DYNAMIC_END_DATE, db));
                    }
                    //库存条件
                    if (!string.IsNullOrEmpty(transWhereStr))
                    {
                        // When tranJoinSql ends up empty, the branch after this block appends "AND
                        // 1 = 2". A dynamic count with no matching transactions therefore returns
                        // no rows at all, rather than all stock.
                        tranJoinSql.Add(" (" + transWhereStr + ") ");
                    }
                }

                //有效交易
                if (tranJoinSql.Count > 0)
                    whereSql.AppendFormat(" AND ({0}) ", string.Join(" OR ", tranJoinSql));
                else
                    whereSql.Append(" AND 1 = 2 ");
            }

            //待观察事务 排除库存为0的数据 0也需要生成盘点数据
            if (invCountModel.IS_INV_INVENTORY != "Y")
            {
                // Zero-quantity stock rows are left in only when IS_INV_INVENTORY is exactly "Y".
                // Any other value, including null, filters them out.
                whereSql.Append(" AND INV_LOT_LOC_LPN_CASE.INV_QTY>0 ");
            }

            //传入盘点范围条件(以and附加至外部sql)
            countSql = countSql.Replace("@CONDITIONWHERE@", whereSql.ToString());

            //排序规则    
            if (!string.IsNullOrEmpty(invCountModel.COUNT_ROTATION_RULE_ID))
            {
                // The rotation rule, fetched through CacheMethod, decides the row order. With no
                // rule id, or a rule without details, @ORDERBY@ is simply removed.
                var inv_ruleJudge_details = CacheMethod.GetRotationRuleDetailList(invCountModel.COUNT_ROTATION_RULE_ID, pubunity);

                //lot_attribute 表也归类到 按照 inv_lot_loc_lpn_case 库存进行排序
                if (inv_ruleJudge_details.Any())
                {
                    // LOT_ATTRIBUTE columns are renamed to INV_LOT_LOC_LPN_CASE, so the ORDER BY
                    // refers to the stock table. The change is made on the returned detail objects
                    // themselves.
                    inv_ruleJudge_details.ForEach(f =>
                    {
                        if (f.TABLE_NAME == "LOT_ATTRIBUTE")
                            f.TABLE_NAME = "INV_LOT_LOC_LPN_CASE";
                    });

                    // CommonMethod.RotationRuleList2Sql produces the column list, which is wrapped
                    // in "ORDER BY".
                    var ruleOrderSql = CommonMethod.RotationRuleList2Sql(inv_ruleJudge_details);
                    countSql = countSql.Replace("@ORDERBY@", string.Format(" ORDER BY {0} ", ruleOrderSql));
                }
                else
                    countSql = countSql.Replace("@ORDERBY@", string.Empty);
            }
            else
            {
                //未设定规则
                countSql = countSql.Replace("@ORDERBY@", string.Empty);
            }

            // The same filter text is also put into countInvSql. The result is kept in the
            // inventroyByInvcountSql field for other members to use, and it is not executed here.
            inventroyByInvcountSql = countInvSql.Replace("@CONDITIONWHERE@", whereSql.ToString());
            // The logged text is the final countSql, the statement that runs next.
            LogEx.LogInfo("inventroyByInvcountSql:" + countSql);

            // Columns map to InventoryDTO by name. This is why every tracked field above always
            // has an alias, even when it is only a constant.
            return db.Database.SqlQuery<InventoryDTO>(countSql).ToList();
        }

        /// <summary>
        /// Doubles each single quote so a value can sit inside a '...' SQL literal, e.g. O'X
        /// becomes O''X. Null stays null, which AppendFormat writes as empty text.
        /// </summary>
        private static string QuoteInvCountValue(string value)
        {
            return value?.Replace("'", "''");
        }

    }


}
