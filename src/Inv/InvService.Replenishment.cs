/*
 * Builds a replenishment preview by querying SKU replenishment rows. Each row is joined to the
 * SKU, source inventory, lot, location, area, pack-detail and destination inventory tables, and
 * the rows are filtered by a replenishment template that Init loads into instance state. A static
 * configuration, built once, describes every selectable field and every join.
 * GetPreViewWithInventory copies the parts of that configuration it needs per call. It collects
 * conditions from the availability rule, the caller's query items, the template fields and the
 * template's custom SKU filters, then drops joins no condition needs. An optional system setting
 * switches the query to grouped selection with summed fields. Each result row is mapped to a DTO
 * whose available quantities and case counts are computed in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Common.Repository.RepositoryCondition;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// Callers must call Init before GetPreViewWithInventory, because the preview reads the loaded
    /// template and returns an empty list while it is null; Get, Search and
    /// GetReplenishmentTemplateLotFilter work without Init.
    /// </summary>
    public class ReplenishmentTemplateService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IReplenishmentTemplate
    {
        /// <summary>
        /// Shared, read-only query description whose SELECT entries are addressed everywhere as
        /// Prefix + Field: the FROM_INV entry LOC with prefix FROM_ is named FROM_LOC, PACK_QTY
        /// from PD3 is CASE_PACK_QTY, and an entry without a prefix such as LOT_ATTR01 keeps its
        /// bare name because a null prefix concatenates as empty.
        /// </summary>
        private static readonly RepositoryConditionConfig config = new RepositoryConditionConfig
        {
            PrimaryTableDef = new TableDef
            {
                TableName = ReplenishmentTableDefs.sku_replenishment
            },
            SelectFieldRelationTables = new List<FieldRelationTable>()
            {
                new FieldRelationTable{Table = ReplenishmentTableDefs.sku_replenishment,Field = "OWNER_ID"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.sku_replenishment,Field = "SKU_ID"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.sku_replenishment,Field = "LINE_ID",Prefix="SKU_REP_"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.sku,Field = "SKU_NAME"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "PACK_ID"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_inv,Field = "LOC",Prefix="FROM_"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_inv,Field = "LPN_ID",Prefix="FROM_"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_inv,Field = "CASE_ID",Prefix="FROM_"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_inv,Field="INV_QTY",Prefix="FROM_"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_inv,Field="ALLOCATED_QTY",Prefix="FROM_"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_inv,Field="PICKED_QTY",Prefix="FROM_"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_inv,Field = "PUTAWAY_QTY",Prefix="FROM_"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_inv,Field = "HOLD_QTY",Prefix="FROM_"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_inv,Field = "TAKEUP_QTY",Prefix="FROM_"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.sku_replenishment,Field = "LOC",Prefix="TO_"},
                new FieldRelationTable { Table = ReplenishmentTableDefs.to_inv, Field = "INV_QTY", Prefix = "TO_" },
                new FieldRelationTable{Table = ReplenishmentTableDefs.to_inv,Field="ALLOCATED_QTY",Prefix="TO_"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.to_inv,Field="PICKED_QTY",Prefix="TO_"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.to_inv,Field = "PUTAWAY_QTY",Prefix="TO_"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.to_inv,Field = "HOLD_QTY",Prefix="TO_"},
                new FieldRelationTable { Table = ReplenishmentTableDefs.to_inv, Field = "TAKEUP_QTY", Prefix = "TO_" },
                new FieldRelationTable{Table = ReplenishmentTableDefs.to_loc,Field = "LOC_GROUP"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.sku_replenishment,Field = "FROM_LOC_USAGE"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.sku_replenishment,Field = "TO_LOC_USAGE"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "SKU_PROPERTY"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "PRODUCE_DATE"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "EXPIRE_DATE"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR01"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR02"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR03"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR04"},

                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR05"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR06"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR07"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR08"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR09"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR10"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR11"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR12"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR13"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR14"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR15"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR16"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR17"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR18"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR19"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR20"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR21"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR22"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR23"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR24"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR25"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR26"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR27"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR28"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR29"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "LOT_ATTR30"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "FACTORY_CODE"},
                new FieldRelationTable{Table = ReplenishmentTableDefs.from_lot,Field = "STORAGE_LOCATION"},

                new FieldRelationTable { Table = ReplenishmentTableDefs.pd3, Field = "PACK_QTY", Prefix = "CASE_" },//取符合栈板级(3)的包装单位
                new FieldRelationTable { Table = ReplenishmentTableDefs.pd3s, Field = "PACK_QTY", Prefix = "TO_CASE_" },//取符合栈板级的到货良品库存单位
            },
            SortFieldRelationTables = new List<FieldRelationTableSort>
            {
                new FieldRelationTableSort
                {
                    // Default order, owner then SKU on the primary table, is used only when the
                    // page info carries no sort field; a requested sort replaces it completely.
                    Table = ReplenishmentTableDefs.sku_replenishment,
                    Field="OWNER_ID"
                },
                new FieldRelationTableSort
                {
                    Table = ReplenishmentTableDefs.sku_replenishment,
                    Field="SKU_ID"
                }
            }
        };

        /// <summary>
        /// The joins are filled in here rather than in the field initializer because their
        /// relations read config.PrimaryTableDef.TableName and other definitions' aliases, and the
        /// static field initializer has already run when this body starts.
        /// </summary>
        static ReplenishmentTemplateService()
        {
            // TableDefs starts empty and is filled only by this constructor; per-query code
            // filters it into new lists and never adds to it.
            config.TableDefs = new List<TableDef>();
            // The four SKU-side tables have no alias, so the per-query pruning matches them by
            // TableName, and each joins the primary table on both OWNER_ID and SKU_ID.
            var skuTableDefs = new List<TableDef>
            {
                new TableDef
                {
                    TableName = ReplenishmentTableDefs.sku,
                    SeqNo = 1,
                    Relations = new List<TableRelation>
                    {
                        new TableRelation{ Field = "OWNER_ID", RelationTableName = config.PrimaryTableDef.TableName, RelationField = "OWNER_ID" },
                        new TableRelation{ Field = "SKU_ID", RelationTableName = config.PrimaryTableDef.TableName, RelationField = "SKU_ID" }
                    }
                },
                new TableDef
                {
                    TableName = ReplenishmentTableDefs.sku_rule,
                    SeqNo = 2,
                    Relations = new List<TableRelation>
                    {
                        new TableRelation{ Field = "OWNER_ID", RelationTableName = config.PrimaryTableDef.TableName, RelationField = "OWNER_ID" },
                        new TableRelation{ Field = "SKU_ID", RelationTableName = config.PrimaryTableDef.TableName, RelationField = "SKU_ID" }
                    }
                },
                new TableDef
                {
                    TableName = ReplenishmentTableDefs.sku_alias,
                    SeqNo = 3,
                    Relations = new List<TableRelation>
                    {
                        new TableRelation{ Field = "OWNER_ID", RelationTableName = config.PrimaryTableDef.TableName, RelationField = "OWNER_ID" },
                        new TableRelation{ Field = "SKU_ID", RelationTableName = config.PrimaryTableDef.TableName, RelationField = "SKU_ID" }
                    }
                },
                new TableDef
                {
                    TableName = ReplenishmentTableDefs.sku_udf,
                    SeqNo = 4,
                    Relations = new List<TableRelation>
                    {
                        new TableRelation{ Field = "OWNER_ID", RelationTableName = config.PrimaryTableDef.TableName, RelationField = "OWNER_ID" },
                        new TableRelation{ Field = "SKU_ID", RelationTableName = config.PrimaryTableDef.TableName, RelationField = "SKU_ID" }
                    }
                }
            };
            // Source inventory matches the replenishment row only by owner (its SKU_OWNER_ID
            // column) and SKU, not by location, so any inventory of that SKU can become a source
            // unless other conditions narrow it.
            var fromInv = new TableDef
            {
                TableName = "inv_lot_loc_lpn_case",
                TableAlias = ReplenishmentTableDefs.from_inv,
                SeqNo = 5,
                Relations = new List<TableRelation>
                {
                    new TableRelation{ Field = "SKU_OWNER_ID", RelationTableName = config.PrimaryTableDef.TableName, RelationField = "OWNER_ID" },
                    new TableRelation{ Field = "SKU_ID", RelationTableName = config.PrimaryTableDef.TableName, RelationField = "SKU_ID" }
                }
            };
            // Chained join: the source location is reached through FROM_INV's LOC, so it can only
            // be used together with FROM_INV.
            var fromLoc = new TableDef
            {
                TableName = "location",
                TableAlias = ReplenishmentTableDefs.from_loc,
                SeqNo = 6,
                Relations = new List<TableRelation>
                {
                    new TableRelation{ Field = "LOC", RelationTableName = fromInv.TableAlias, RelationField = "LOC" }
                }
            };
            // Source area detail hangs off the source location's ZONE_ID, making a three-step
            // chain FROM_INV, FROM_LOC, FROM_AD.
            var fromAd = new TableDef
            {
                TableName = "v_area_detail_distinct",
                TableAlias = ReplenishmentTableDefs.from_ad,
                SeqNo = 7,
                Relations = new List<TableRelation>
                {
                    new TableRelation{ Field = "ZONE_ID", RelationTableName = fromLoc.TableAlias, RelationField = "ZONE_ID" }
                }
            };
            // The lot row supplies PACK_ID, LOT and the lot attributes of the source inventory and
            // is the anchor for both source pack-detail joins.
            var fromLot = new TableDef
            {
                TableName = "lot_attribute",
                TableAlias = ReplenishmentTableDefs.from_lot,
                SeqNo = 8,
                Relations = new List<TableRelation>
                {
                    new TableRelation{ Field = "LOT", RelationTableName = fromInv.TableAlias, RelationField = "LOT" }
                }
            };
            // Besides the PACK_ID link, the relation pins PACK_LEVEL to the constant 3, so only
            // the level 3 pack-detail row of the source lot's pack is joined; its PACK_QTY becomes
            // CASE_PACK_QTY.
            var pd3 = new TableDef
            {
                TableName = "pack_detail",
                TableAlias = ReplenishmentTableDefs.pd3,
                SeqNo = 9,
                Relations = new List<TableRelation>
                {
                    new TableRelation{ Field = "PACK_ID", RelationTableName = fromLot.TableAlias, RelationField = "PACK_ID" },
                    new TableRelation{ Field = "PACK_LEVEL", Constant = "3" }
                }
            };
            // Same as PD3 but pinned to PACK_LEVEL 4; PD4 is not in the fixed table list, so it
            // joins only when a condition names it.
            var pd4 = new TableDef
            {
                TableName = "pack_detail",
                TableAlias = ReplenishmentTableDefs.pd4,
                SeqNo = 9,
                Relations = new List<TableRelation>
                {
                    new TableRelation{ Field = "PACK_ID", RelationTableName = fromLot.TableAlias, RelationField = "PACK_ID" },
                    new TableRelation{ Field = "PACK_LEVEL", Constant = "4" }
                }
            };
            // Destination inventory matches on owner, SKU and the replenishment row's LOC, so its
            // quantities describe the configured destination location rather than the source.
            var toInv = new TableDef
            {
                TableName = "inv_sku_loc",
                TableAlias = ReplenishmentTableDefs.to_inv,
                SeqNo = 10,
                IsPartRelation = true,
                Relations = new List<TableRelation>
                {
                    new TableRelation{ Field = "SKU_OWNER_ID", RelationTableName = config.PrimaryTableDef.TableName, RelationField = "OWNER_ID" },
                    new TableRelation{ Field = "SKU_ID", RelationTableName = config.PrimaryTableDef.TableName, RelationField = "SKU_ID" },
                    new TableRelation{ Field = "LOC", RelationTableName = config.PrimaryTableDef.TableName, RelationField = "LOC" }
                }
            };
            // The destination location joins directly on the primary table's LOC, independent of
            // TO_INV.
            var toLoc = new TableDef
            {
                TableName = "location",
                TableAlias = ReplenishmentTableDefs.to_loc,
                SeqNo = 11,
                IsPartRelation = true,
                Relations = new List<TableRelation>
                {
                    new TableRelation{ Field = "LOC", RelationTableName = config.PrimaryTableDef.TableName, RelationField = "LOC" }
                }
            };
            // Destination area detail is reached through TO_LOC's ZONE_ID; it joins only when a
            // TO_AREA condition lists it.
            var toAd = new TableDef
            {
                TableName = "v_area_detail_distinct",
                TableAlias = ReplenishmentTableDefs.to_ad,
                SeqNo = 12,
                IsPartRelation = true,
                Relations = new List<TableRelation>
                {
                    new TableRelation{ Field = "ZONE_ID", RelationTableName = toLoc.TableAlias, RelationField = "ZONE_ID" }
                }
            };
            // Unlike PD3, this pack-detail join follows the SKU table's PACK_ID, not the lot's, so
            // TO_CASE_PACK_QTY comes from the SKU's own pack at level 3.
            var pd3s = new TableDef
            {
                TableName = "pack_detail",
                TableAlias = ReplenishmentTableDefs.pd3s,
                SeqNo = 9,
                Relations = new List<TableRelation>
                {
                    new TableRelation{ Field = "PACK_ID", RelationTableName = ReplenishmentTableDefs.sku, RelationField = "PACK_ID" },
                    new TableRelation{ Field = "PACK_LEVEL", Constant = "3" }
                }
            };
            // All definitions go into one list; GetPreViewWithInventory later keeps only those
            // whose TableName or TableAlias is needed by the current query.
            config.TableDefs.AddRange(skuTableDefs);
            config.TableDefs.Add(fromInv);
            config.TableDefs.Add(fromLoc);
            config.TableDefs.Add(fromAd);
            config.TableDefs.Add(fromLot);
            config.TableDefs.Add(pd3);
            config.TableDefs.Add(pd4);
            config.TableDefs.Add(toInv);
            config.TableDefs.Add(toLoc);
            config.TableDefs.Add(toAd);
            config.TableDefs.Add(pd3s);
        }

        /// <summary>
        /// 表名定义
        /// </summary>
        private class ReplenishmentTableDefs
        {
            /// <summary>
            /// These constants serve both as real table names, for the SKU tables, and as aliases
            /// for the inventory, location, area and pack-detail joins, so condition code can refer
            /// to either kind by the same string.
            /// </summary>
            public const string sku = "SKU";
            public const string sku_rule = "SKU_RULE";
            public const string sku_alias = "SKU_ALIAS";
            public const string sku_udf = "SKU_UDF";
            /// <summary>
            /// Primary table of every preview query; it is the PrimaryTableDef, not an entry in
            /// TableDefs.
            /// </summary>
            public const string sku_replenishment = "SKU_REPLENISHMENT";
            public const string from_inv = "FROM_INV";
            public const string from_loc = "FROM_LOC";
            public const string from_ad = "FROM_AD";
            public const string from_lot = "FROM_LOT";
            public const string pd3 = "PD3";
            public const string pd4 = "PD4";
            public const string to_inv = "TO_INV";
            public const string to_loc = "TO_LOC";
            public const string to_ad = "TO_AD";
            public const string pd3s = "PD3S";
        }
        /// <summary>
        /// 补货模板配置
        /// </summary>
        private class ReplenishmentSetting
        {
            /// <summary>
            /// 分组字段
            /// </summary>
            public List<FieldRelationTable> Group { get; set; }
            /// <summary>
            /// 合计字段
            /// </summary>
            public List<FieldRelationTable> Sum { get; set; }
        }

        /// <summary>
        /// True only after Init has loaded a template whose REPLENISHMENT_MODE is Manual; false
        /// when no template was found.
        /// </summary>
        public bool IsIncludeInv { get { return template != null && template.REPLENISHMENT_MODE == ReplenishmentMode.Manual; } }
        private IWmsWorkContext _unity;
        private Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> _unitOfWork;
        private BaseDataServiceEx _baseDataEx;
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo;
        /// <summary>
        /// Set by Init and read by the preview and by every condition builder; null when the id
        /// matched no record.
        /// </summary>
        private replenishment_template template;
        /// <summary>
        /// Kept so that CheckExist can name the requested id in its error when the template was not
        /// found.
        /// </summary>
        private string repTemplateId;

        /// <summary>
        /// Only the repository is resolved from the work context here; the template stays null
        /// until Init runs.
        /// </summary>
        public ReplenishmentTemplateService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
        }
        /// <summary>
        /// 加载补货模板
        /// </summary>
        /// <param name="repTemplateId"></param>
        public void Init(string repTemplateId)
        {
            // The id is stored before the lookup, so it survives even when GetTemplate returns
            // null.
            this.repTemplateId = repTemplateId;
            template = GetTemplate(repTemplateId);
        }
        /// <summary>
        /// Plain lookup by primary key; it is separate from the public Get only in that Init stores
        /// the result.
        /// </summary>
        private replenishment_template GetTemplate(string repTemplateId)
        {
            return _repo.GetByID<replenishment_template>(repTemplateId);
        }

        /// <summary>
        /// Returns preview rows for the loaded template, filtered by the caller's query items and
        /// paged and sorted by PageInfo.
        /// </summary>
        public List<ReplenishmentPreViewWithInventoryDTO> GetPreViewWithInventory(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters)
        {
            // Without a template no condition can be built, because the helpers below dereference
            // it, so an empty list is returned instead of running an unfiltered query.
            if (template == null)
            {
                return new List<ReplenishmentPreViewWithInventoryDTO>();
            }

            // Conditions accumulate in one list, and each setting reports the tables it needs
            // through its Tables property, which drives the join pruning below.
            List<IDynamicRepositoryConditionSetting> dynamicSettings = new List<IDynamicRepositoryConditionSetting>();
            AddRequiredSearch(dynamicSettings);
            AddPreviewSearch(dynamicSettings, seachParameters);
            AddSkuSearch(dynamicSettings);
            AddSkuReplenishmentSearch(dynamicSettings);
            AddFromInventorySearch(dynamicSettings);

            // Tables that are always joined because their columns are selected or used in the
            // quantity calculations; FROM_AD, TO_AD, PD4 and the SKU rule, alias and UDF tables
            // join only when some condition lists them.
            var tables = new List<string> { ReplenishmentTableDefs.sku, ReplenishmentTableDefs.from_inv, ReplenishmentTableDefs.from_loc, ReplenishmentTableDefs.from_lot, ReplenishmentTableDefs.to_inv, ReplenishmentTableDefs.to_loc, ReplenishmentTableDefs.pd3, ReplenishmentTableDefs.pd3s };
            // Union removes duplicates, so a table named both by a condition and by the fixed list
            // appears once.
            var allTables = dynamicSettings.SelectMany(n => n.Tables).Union(tables).ToList();

            // A per-call copy, so that assigning grouping fields or sort fields to it never
            // replaces the lists held by the shared static config.
            var config2 = new RepositoryConditionConfig
            {
                PrimaryTableDef = config.PrimaryTableDef,
                SelectFieldRelationTables = config.SelectFieldRelationTables,
                SortFieldRelationTables = GetSortFieldRelations(config.SortFieldRelationTables, seachParameters.PageInfo),
                TableDefs = config.TableDefs.Where(n => allTables.Contains(n.TableName) || allTables.Contains(n.TableAlias)).ToList(),//只查涉及到的表，减少join
            };
            // An empty or missing setting keeps the normal ungrouped select of every configured
            // field.
            var settingValue = CacheSysSetting.GetSettingUdfDescr(_unity, CacheSysSetting.REPLENISHMENT_MANUAL_SETTING);
            if (!string.IsNullOrEmpty(settingValue))
            {
                try
                {
                    // The full field list is captured before it is replaced, because both the
                    // group and the sum selections are picked from it.
                    var allSelectFieldRelationTables = config2.SelectFieldRelationTables;
                    var selectFieldRelationTables = new List<FieldRelationTable>();
                    var sumFieldRelationTables = new List<FieldRelationTable>();
                    // The JSON is expected to hold Group and Sum arrays of entries with a Table
                    // and a comma-separated Field, for example Group
                    // [{Table:"FROM_INV",Field:"LOC,LPN_ID"}] and Sum
                    // [{Table:"FROM_INV",Field:"INV_QTY"}].
                    var setting = Quantum.FrameWorkCore.JsonEx.JsonConvert.DeserializeObject<ReplenishmentSetting>(settingValue);
                    // Grouping is switched on before the fields are chosen; any failure below
                    // still leaves the call ending in the BusinessException, so a half-built
                    // config2 is never searched.
                    config2.IsGroup = true;
                    foreach (var groupField in setting.Group)
                    {
                        // Matching compares the bare Field and the Table, not Prefix + Field, and
                        // the split does not trim, so "LOC, LPN_ID" would miss " LPN_ID"; a
                        // missing Group or Sum array throws here and ends in the catch.
                        string[] groupFields = groupField.Field.Split(',');
                        selectFieldRelationTables.AddRange(allSelectFieldRelationTables.Where(n => n.Table == groupField.Table && groupFields.Contains(n.Field)));
                    }
                    foreach (var sumField in setting.Sum)
                    {
                        string[] sumFields = sumField.Field.Split(',');
                        sumFieldRelationTables.AddRange(allSelectFieldRelationTables.Where(n => n.Table == sumField.Table && sumFields.Contains(n.Field)));
                    }
                    // Only the listed group and sum fields stay selected; any other field,
                    // including those the quantity calculation reads, is left out of the grouped
                    // result.
                    config2.SelectFieldRelationTables = selectFieldRelationTables;
                    config2.SumFieldRelationTables = sumFieldRelationTables;
                }
                catch (Exception ex)
                {
                    // Both a malformed JSON value and a field list that cannot be processed end
                    // here; the detail goes to the log and the user gets a message that names only
                    // the setting.
                    LogEx.LogInfo(CacheSysSetting.REPLENISHMENT_MANUAL_SETTING + "设置有误," + ex.Message);
                    throw new BusinessException(string.Format(C.R("RepTemplateService_00001"), CacheSysSetting.REPLENISHMENT_MANUAL_SETTING));
                }
            }
            // Rows are mapped one by one while the derived quantities are computed in memory,
            // after the database query has already been filtered and paged.
            List<ReplenishmentPreViewWithInventoryDTO> returnvalues = RepositoryConditionUtil.Search<ReplenishmentPreViewWithInventoryEntity>(_repo, dynamicSettings, config2, seachParameters.PageInfo)
                .Select(n =>
                {
                    var preViewWithInventory = WmsAutoMapper.Mapper.Map<ReplenishmentPreViewWithInventoryEntity, ReplenishmentPreViewWithInventoryDTO>(n);
                    preViewWithInventory.REPLENISHMENT_TEMPLATE_ID = template.REPLENISHMENT_TEMPLATE_ID;
                    // Example: inventory 100, allocated 10, picked 5, putaway 0, hold 20, takeup 5
                    // gives a source available quantity of 60; the destination figure on the next
                    // line uses the same formula on TO_ columns.
                    preViewWithInventory.FROM_AVAILABLE_QTY = n.FROM_INV_QTY - n.FROM_ALLOCATED_QTY - n.FROM_PICKED_QTY - n.FROM_PUTAWAY_QTY - n.FROM_HOLD_QTY - n.FROM_TAKEUP_QTY;//源可用量=库存-已分配-已拣-已上架-冻结-占用
                    preViewWithInventory.TO_AVAILABLE_QTY = n.TO_INV_QTY - n.TO_ALLOCATED_QTY - n.TO_PICKED_QTY - n.TO_PUTAWAY_QTY - n.TO_HOLD_QTY - n.TO_TAKEUP_QTY;//目的地可用量=库存-已分配-已拣-已上架-冻结-占用
                    // The proposed task quantity starts as the whole source availability, so the
                    // 60 above becomes REP_TASK_QTY 60.
                    preViewWithInventory.REP_TASK_QTY = preViewWithInventory.FROM_AVAILABLE_QTY;//补货量=可用量
                    // A missing or zero case size is forced to 1 so that the division below can
                    // never divide by zero.
                    preViewWithInventory.CASE_PACK_QTY = (preViewWithInventory.CASE_PACK_QTY ?? 0) == 0 ? 1 : preViewWithInventory.CASE_PACK_QTY;
                    // Whole cases only: 60 units with a case size of 12 gives 5, and with a forced
                    // case size of 1 gives 60; a null task quantity counts as 0.
                    preViewWithInventory.REP_CASE_TASK_QTY = Math.Floor((preViewWithInventory.REP_TASK_QTY??0) / preViewWithInventory.CASE_PACK_QTY??1);//任务箱数
                    preViewWithInventory.TO_CASE_PACK_QTY= (preViewWithInventory.TO_CASE_PACK_QTY ?? 0) == 0 ? 1 : preViewWithInventory.TO_CASE_PACK_QTY;
                    // Counts whole destination cases from raw destination inventory, not from
                    // availability: 50 units in cases of 24 floors 2.08 to 2.
                    preViewWithInventory.TO_CASE_COUNT = Convert.ToInt32(Math.Floor((preViewWithInventory.TO_INV_QTY??0) / preViewWithInventory.TO_CASE_PACK_QTY ?? 1));//直接计算
                    return preViewWithInventory;
                })
                .ToList();

            return returnvalues;
        }
        /// <summary>
        /// 排序字段增加统一前缀
        /// </summary>
        /// <param name="sortFieldRelationTables"></param>
        /// <param name="pageInfo"></param>
        /// <returns></returns>
        private List<FieldRelationTableSort> GetSortFieldRelations(List<FieldRelationTableSort> sortFieldRelationTables, Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo pageInfo)
        {
            // With no requested sort the static default list is returned as is, so the search
            // shares that list with every other call.
            if (pageInfo == null || string.IsNullOrEmpty(pageInfo.SortField))
                return sortFieldRelationTables;
            // Each requested sort name is mapped back to its field by Prefix + Field, so
            // "FROM_LOC" resolves to table FROM_INV, field LOC, prefix FROM_; a name that matches
            // no select entry makes First throw InvalidOperationException.
            return CommonMethod.SplitSortField(pageInfo)
                .Select(n =>
                {
                    //判断是第几个，给prefix赋值
                    var singleConfig = config.SelectFieldRelationTables.First(m => (m.Prefix + m.Field) == n.SortField);
                    // The prefix is carried along so that the sort refers to the same prefixed
                    // column the select produced, and the direction is taken from the request.
                    return new FieldRelationTableSort
                    {
                        Table = singleConfig.Table,
                        Alias = singleConfig.Alias,
                        Prefix = singleConfig.Prefix,
                        Field = singleConfig.Field,
                        Direction = n.SortDirection
                    };
                }).ToList();
        }
        /// <summary>
        /// 必要的条件
        /// </summary>
        /// <param name="dynamicSettings"></param>
        private void AddRequiredSearch(List<IDynamicRepositoryConditionSetting> dynamicSettings)
        {
            // Always applied first: the library adds an expression condition on FROM_INV's
            // available quantity, so the source inventory filter holds whatever else the caller or
            // template asks for.
            RepositoryConditionUtil.AddDynamicInvAvailableQtyExpressionCondition(dynamicSettings, ReplenishmentTableDefs.from_inv);
        }
        /// <summary>
        /// 预览时产生的条件
        /// </summary>
        /// <param name="dynamicSettings"></param>
        /// <param name="seachParameters"></param>
        private void AddPreviewSearch(List<IDynamicRepositoryConditionSetting> dynamicSettings, Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters)
        {
            // The query grid uses prefixed column names, so each item is translated back to its
            // real table and field; an item name that matches no Prefix + Field makes First throw.
            var settingList = seachParameters.QueryModel.Items.Select(n =>
            {
                var singleConfig = config.SelectFieldRelationTables.First(m => (m.Prefix + m.Field) == n.Field);
                return new ConditionSetting
                {
                    Field = singleConfig.Field,
                    Table = singleConfig.Table,
                    Op = n.Method.ToOp(),
                    Group = n.OrGroup,
                    Val = Convert.ToString(n.Value)
                };
            }).ToList();
            // No condition is added for an empty query model, leaving only the template and the
            // required conditions.
            if (settingList.Count > 0)
            {
                RepositoryConditionUtil.AddDynamicCondition(dynamicSettings, settingList);
            }
        }
        /// <summary>
        /// sku来自模板的条件
        /// </summary>
        /// <param name="dynamicSettings"></param>
        private void AddSkuSearch(List<IDynamicRepositoryConditionSetting> dynamicSettings)
        {
            // Each template field becomes a condition only when it holds a value, so an unset
            // include, exclude or single-value field puts no limit on the result.
            var settings = new List<ConditionSetting>
            {
                new ConditionSetting{ Field = "OWNER_ID", Val = template.OWNER_INCLUDES, Op = "IN" },//范围内
                new ConditionSetting{ Field = "OWNER_ID", Val = template.OWNER_EXCLUDES, Op = "NOTIN" },//范围外
                new ConditionSetting{ Field = "OWNER_ID", Val = template.OWNER_ID, Op = "==" },//单个
                new ConditionSetting{ Field = "SKU_CLASS_ID", Val = template.SKU_CLASS_INCLUDES, Op = "IN" },//范围内
                new ConditionSetting{ Field = "SKU_CLASS_ID", Val = template.SKU_CLASS_EXCLUDES, Op = "NOTIN" },//范围外
                new ConditionSetting{ Field = "SKU_CLASS_ID2", Val = template.SKU_CLASS_ID2_INCLUDES, Op = "IN" },
                new ConditionSetting{ Field = "SKU_ID", Val = template.SKU_ID, Op = "==" },
                new ConditionSetting{ Field = "SKU_STYLE", Val = template.SKU_STYLE, Op = "==" },
                new ConditionSetting{ Field = "SKU_SPEC", Val = template.SKU_SPEC, Op = "==" },
            };
            // Filtering on empty values is what makes every template field optional; with all of
            // them empty, no SKU condition is added at all.
            settings = settings.Where(n => !string.IsNullOrEmpty(n.Val)).ToList();
            if (settings.Count>0)
            {
                RepositoryConditionUtil.AddDynamicCondition<sku>(dynamicSettings, settings);
            }
            // SKU_GROUP1 belongs to the SKU rule table, so it is built as a separate batch typed
            // for sku_rule rather than sku.
            settings = new List<ConditionSetting>
            {
                new ConditionSetting{ Field = "SKU_GROUP1", Val = template.SKU_GROUP1, Op = "==" },
            };
            settings = settings.Where(n => !string.IsNullOrEmpty(n.Val)).ToList();
            if (settings.Count > 0)
            {
                RepositoryConditionUtil.AddDynamicCondition<sku_rule>(dynamicSettings, settings);
            }
            //自定义sku筛选条件
            var repSkuFilters = GetRepSkuFilters();
            // Custom filters name their own table, field, operator and logic per row, so they can
            // point at any configured table, and that table is then kept in the join through the
            // pruning step.
            if (repSkuFilters.Count > 0)
            {
                settings = repSkuFilters.Select(n => new ConditionSetting { Table = n.REPLENISHMENT_FILTER_TABLE, Field = n.REPLENISHMENT_FILTER_FIELD, Val = n.REPLENISHMENT_FILTER_VALUE, Op = n.OPERATOR, Logic = n.REPLENISHMENT_LOGIC }).ToList();
                RepositoryConditionUtil.AddDynamicCondition(dynamicSettings, settings);
            }
        }
        /// <summary>
        /// sku_rep来自模板的条件
        /// </summary>
        /// <param name="dynamicSettings"></param>
        private void AddSkuReplenishmentSearch(List<IDynamicRepositoryConditionSetting> dynamicSettings)
        {
            // Location-usage and destination-code filters apply to the replenishment row itself;
            // TO_LOC_CODE narrows the preview to one destination location.
            var settings = new List<ConditionSetting>
            {
                new ConditionSetting{ Field = "FROM_LOC_USAGE", Val = template.FROM_LOC_USAGE, Op = "IN" },
                new ConditionSetting{ Field = "TO_LOC_USAGE", Val = template.TO_LOC_USAGE, Op = "IN" },
                new ConditionSetting{ Field = "LOC", Val = template.TO_LOC_CODE, Op = "==" }
            };
            settings = settings.Where(n => !string.IsNullOrEmpty(n.Val)).ToList();
            if (settings.Count > 0)
            {
                RepositoryConditionUtil.AddDynamicCondition<sku_replenishment>(dynamicSettings, settings);
            }
            settings = new List<ConditionSetting>
            {
                new ConditionSetting{ Field = "ZONE_ID", Val = template.TO_ZONE, Op = "IN" },
                new ConditionSetting{ Field = "ZONE_ID", Val = template.TO_ZONE_EXCEPT, Op = "NOTIN" },
            };
            settings = settings.Where(n => !string.IsNullOrEmpty(n.Val)).ToList();
            if (settings.Count > 0)
            {
                // Zone filters are bound to the TO_LOC alias, so they restrict destination
                // locations, not source ones.
                RepositoryConditionUtil.AddDynamicCondition<location>(dynamicSettings, settings, ReplenishmentTableDefs.to_loc);
            }
            settings = new List<ConditionSetting>
            {
                new ConditionSetting{ Field = "AREA_ID", Val = template.TO_AREA, Op = "IN" },
                new ConditionSetting{ Field = "AREA_ID", Val = template.TO_AREA_EXCEPT, Op = "NOTIN" },
            };
            settings = settings.Where(n => !string.IsNullOrEmpty(n.Val)).ToList();
            if (settings.Count > 0)
            {
                // Area filters target the TO_AD alias, which pulls the destination area join into
                // the query only when one of these fields is set.
                RepositoryConditionUtil.AddDynamicCondition<v_area_detail_distinct>(dynamicSettings, settings, ReplenishmentTableDefs.to_ad);
            }
        }
        /// <summary>
        /// from库存来自模板的条件
        /// </summary>
        /// <param name="dynamicSettings"></param>
        private void AddFromInventorySearch(List<IDynamicRepositoryConditionSetting> dynamicSettings)
        {
            // Vendor filtering is applied to the source lot through the FROM_LOT alias.
            var settings = new List<ConditionSetting>
            {
                new ConditionSetting{ Field = "VENDOR_ID", Val = template.FROM_INV_VENDOR_ID_INCLUDES, Op = "IN" },
            };
            settings = settings.Where(n => !string.IsNullOrEmpty(n.Val)).ToList();
            if (settings.Count > 0)
            {
                RepositoryConditionUtil.AddDynamicCondition<lot_attribute>(dynamicSettings, settings, ReplenishmentTableDefs.from_lot);
            }
            // Zone and location-usage filters use the same location type as the destination
            // filters but are bound to FROM_LOC, so they restrict where stock is taken from.
            settings = new List<ConditionSetting>
            {
                new ConditionSetting{ Field = "ZONE_ID", Val = template.FROM_INV_ZONE_ID_INCLUDES, Op = "IN" },
                new ConditionSetting{ Field = "LOC_USAGE_SC", Val = template.FROM_INV_LOC_USAGE_INCLUDES, Op = "IN" }
            };
            settings = settings.Where(n => !string.IsNullOrEmpty(n.Val)).ToList();
            if (settings.Count > 0)
            {
                RepositoryConditionUtil.AddDynamicCondition<location>(dynamicSettings, settings, ReplenishmentTableDefs.from_loc);
            }
            // Source area filtering requires the FROM_AD join, which is added only through this
            // condition.
            settings = new List<ConditionSetting>
            {
                new ConditionSetting{ Field = "AREA_ID", Val = template.FROM_INV_AREA_ID_INCLUDES, Op = "IN" }
            };
            settings = settings.Where(n => !string.IsNullOrEmpty(n.Val)).ToList();
            if (settings.Count > 0)
            {
                RepositoryConditionUtil.AddDynamicCondition<v_area_detail_distinct>(dynamicSettings, settings, ReplenishmentTableDefs.from_ad);
            }
            // The load-ratio condition is added only when the template sets a ratio; it passes the
            // inventory, lot and both pack-detail aliases so the library can relate quantities to
            // pack sizes.
            if (template.FROM_INV_LPN_FULL_LOADRATIO!=null)
            {
                RepositoryConditionUtil.AddDynamicInvLpnFullLoadratioExpressionCondition(dynamicSettings, template.FROM_INV_LPN_FULL_LOADRATIO??100, ReplenishmentTableDefs.from_inv, ReplenishmentTableDefs.from_lot, ReplenishmentTableDefs.pd3, ReplenishmentTableDefs.pd4);
            }
        }
        private List<replenishment_sku_filter> GetRepSkuFilters()
        {
            // Loads every custom SKU filter row of the currently loaded template; it relies on
            // template being non-null, which its only caller, AddSkuSearch, guarantees.
            return _repo.GetByQuery<replenishment_sku_filter>(n => n.REPLENISHMENT_TEMPLATE_ID == template.REPLENISHMENT_TEMPLATE_ID);
        }
        /// <summary>
        /// Throws a BusinessException built from a localized message that names the requested
        /// template id when Init found no template.
        /// </summary>
        private void CheckExist()
        {
            if (template == null)
            {
                throw new BusinessException(string.Format(C.R("Inv_000252"), this.repTemplateId));
            }
        }
        /// <summary>
        /// Turns one preview row into a single-element inventory list, taking location, LPN, case
        /// and quantities from the FROM_ columns.
        /// </summary>
        private List<ReplenishmentRenturnInv> GenerateInv(ReplenishmentPreViewWithInventoryDTO pre)
        {
            var item = new ReplenishmentRenturnInv();
            // Matching fields are copied from the preview first, and the source-side values set
            // after it take precedence.
            item.Extend(pre);
            item.AVAILABLE_QTY = pre.FROM_AVAILABLE_QTY;
            item.INV_QTY = pre.FROM_INV_QTY;
            item.LOC = pre.FROM_LOC;
            item.LPN_ID = pre.FROM_LPN_ID;
            item.CASE_ID = pre.FROM_CASE_ID;
            return new List<ReplenishmentRenturnInv> { item };
        }
        /// <summary>
        /// Builds one replenishment task preview by layering the preview row, then the SKU
        /// replenishment record, then selected overrides.
        /// </summary>
        private ReplenishmentPreViewDTO ToPreView(ReplenishmentPreViewWithInventoryDTO pre, sku_replenishment skuRep)
        {
            var task = new ReplenishmentPreViewDTO();
            // The order matters: values from skuRep are applied after pre, so for any field both
            // carry, the replenishment record wins, and the two checks below restore PACK_ID and
            // LOC from pre.
            task.Extend(pre);
            //skurep的所有字段都要覆盖进来，因为会用的
            task.Extend(skuRep);
            // The lot's pack replaces the SKU replenishment pack only when the preview actually
            // has one.
            if (!string.IsNullOrEmpty(pre.PACK_ID))
            {
                task.PACK_ID = pre.PACK_ID;
            }
            //使用的目的地
            if (!string.IsNullOrEmpty(pre.TO_LOC))
            {
                task.LOC = pre.TO_LOC;
            }
            // LINE_ID is reset for the new task while SKU_REP_LINE_ID keeps the link to the SKU
            // replenishment line it came from.
            task.LINE_ID = 0;
            task.SKU_REP_LINE_ID = skuRep.LINE_ID;
            task.PRIPRITY = TaskPriority.Middle;
            // The task quantity is whatever REP_TASK_QTY holds after both layers were applied,
            // normally the source availability computed in the preview.
            task.REP_QTY = task.REP_TASK_QTY;
            // Task availability refers to the destination, unlike GenerateInv, which reports the
            // source availability.
            task.AVAILABLE_QTY = pre.TO_AVAILABLE_QTY;//to的可用量
            return task;
        }

        /// <summary>
        /// Reads lot filters by an explicit template id, independent of the template loaded by
        /// Init.
        /// </summary>
        public List<ReplenishmentLotFilterEditDTO> GetReplenishmentTemplateLotFilter(string replenishmentTemplateId)
        {
            var lotTplList = _repo.GetByQuery<replenishment_lot_filter>(w => w.REPLENISHMENT_TEMPLATE_ID == replenishmentTemplateId);
            var viewList = new List<ReplenishmentLotFilterEditDTO>();
            // The mapper fills the prepared list from the entity rows; with no filter rows the
            // result is an empty list.
            viewList = WmsAutoMapper.Mapper.Map(lotTplList, viewList);
            return viewList;
        }

        /// <summary>
        /// Lookup by id that leaves the loaded template untouched; it returns whatever the
        /// repository yields for an unknown id.
        /// </summary>
        public replenishment_template Get(string reptemplateId)
        {
            return _repo.GetByID<replenishment_template>(reptemplateId);
        }

        /// <summary>
        /// Pages and filters templates by the given search parameters and materializes that page as
        /// a list.
        /// </summary>
        public List<replenishment_template> Search(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            return _repo.GetByPage<replenishment_template>(searchParameters, "").ToList();
        }
    }
}
