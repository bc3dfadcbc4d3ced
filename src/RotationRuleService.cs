/*
 * Manages warehouse rotation rules, their detail lines, and their group lines with each line's
 * inventory filters. It also rewrites SQL fragments so a rotation field can be sorted through a
 * lookup table. Rule and detail reads and writes go through _baseDataEx, with detail failures
 * returned as message strings. Group lines and filters go through _repo and are saved by one
 * _unitofWork.Commit per call. The only state kept between calls is the lazily built list of
 * table-conversion settings.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.ServiceEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quantum;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.InfrastructureEx;
using Quantum.FrameWorkCore.EFEx.Base;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.BaseClass.Core;
using SCM.WMS7.Model.Models.ScmWms;

namespace SCM.WMS7.Service
{
    public partial class RotationRuleService : BaseService, IRotationRuleService
    {
        private BaseDataServiceEx _baseDataEx;
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public RotationRuleService(BaseDataServiceEx baseDataEx, IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWork<scmwmsContext> unitofWork)
        {
            this._baseDataEx = baseDataEx;
            this._unity = unity;
            this._repo = repo;
            this._unitofWork = unitofWork;
        }
        /// <summary>
        /// Cache behind ConvertRotatioinTableSettings; it stays null until that property is first
        /// read, then holds the same list for the life of the instance.
        /// </summary>
        private  List<ConvertRotatioinTableSetting> _convertRotatioinTableSetting;
        /// <summary>
        /// Runs the shared CommonMethod fill with the work context first, then the base service
        /// fill, on the same model.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, _unity, false);
            base.AutoFillModelData(oraModel);
        }
        /// <summary>
        /// Deletes every rotation_rule whose ID is in the list in one call; the result is always
        /// true, so a failure can only surface as an exception.
        /// </summary>
        public bool DeleteRotationRuleById(List<string> RotationRuleIDs)
        {
            _baseDataEx.Delete<rotation_rule>(d => RotationRuleIDs.Contains(d.ROTATION_RULE_ID));
            return true;
        }
        /// <summary>
        /// Deletes detail lines one at a time by their composite key (rule ID, line ID). The first
        /// exception ends the loop, so later lines are not attempted, and its message is returned.
        /// An empty string means no exception was thrown.
        /// </summary>
        public string DeleteRotationRuleDetail(List<RotationRuleDetailQueryDTO> queryList)
        {
            var result = "";
            try
            {
                foreach (RotationRuleDetailQueryDTO query in queryList)
                {
                    _baseDataEx.Delete<rotation_rule_detail>(query.ROTATION_RULE_ID, query.LINE_ID);
                }
            }
            catch (Exception ex)
            {
                result = ex.Message;
            }
            
            return result;
        }
        public RotationRuleEditDTO GetRotationRuleEditDTOById(string RotationRuleId)
        {
            return _baseDataEx.GetEditModel<rotation_rule, RotationRuleEditDTO>(RotationRuleId);
        }
        public RotationRuleDetailEditDTO GetRotationRuleDetailEditDTOById(RotationRuleDetailQueryDTO rotationRuleDetailQueryDTO)
        {
            // Detail lines are addressed by the pair ROTATION_RULE_ID plus LINE_ID, not by a
            // single ID.
            return _baseDataEx.GetEditModel<rotation_rule_detail, RotationRuleDetailEditDTO>(rotationRuleDetailQueryDTO.ROTATION_RULE_ID, rotationRuleDetailQueryDTO.LINE_ID);
        }
        public List<RotationRuleQueryDTO> GetRotationRuleQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<rotation_rule, RotationRuleQueryDTO>(seachParameters);
        }
        public List<RotationRuleDetailQueryDTO> GetRotationRuleDetailQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<rotation_rule_detail, RotationRuleDetailQueryDTO>(seachParameters);
        }
        public bool SaveRotationRule(RotationRuleEditDTO RotationRuleDto)
        {
            // The rule's own ID is passed as the key for the save.
            _baseDataEx.SaveModel<rotation_rule, RotationRuleEditDTO>(RotationRuleDto,RotationRuleDto.ROTATION_RULE_ID);
            return true;
        }
        /// <summary>
        /// Same error pattern as DeleteRotationRuleDetail: an exception becomes the returned
        /// message, and an empty string means it went through.
        /// </summary>
        public string SaveRotationRuleDetail(RotationRuleDetailEditDTO rotationRuleDetailEditDTO)
        {
            var result = string.Empty;
            try
            {
                _baseDataEx.SaveModel<rotation_rule_detail, RotationRuleDetailEditDTO>(rotationRuleDetailEditDTO, rotationRuleDetailEditDTO.ROTATION_RULE_ID, rotationRuleDetailEditDTO.LINE_ID);
            }
            catch (Exception e)
            {
                result = e.Message;
            }


            return result;
        }
        public List<RotationRuleGroupQueryDTO> GetRotationRuleGroup(SearchParameters seachParameters)
        {
            // GetByPage applies the search parameters. The entities are then mapped to query DTOs
            // in one list mapping.
            var rotationRuleGroups = _repo.GetByPage<rotation_rule_group>(seachParameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<rotation_rule_group>, List<RotationRuleGroupQueryDTO>>(rotationRuleGroups);
        }
        /// <summary>
        /// Validates the DTO and turns its comma-separated GROUP_FIELD into known columns of the
        /// chosen table. It then inserts one group line per column, each with its own copy of the
        /// inventory filters. If no listed field matches a column, it returns before any write or
        /// commit.
        /// </summary>
        public void CreateRotationRuleGroup(RotationRuleGroupEditDTO groupDto)
        {
            CheckGroupReqired(groupDto);
            var groupField = GetGroupFields(groupDto);
            if (!groupField.Any()) return;

            // New line numbers continue from the highest LINE_ID already stored for this rule, or
            // from 0 when the rule has none. For example, with a stored maximum of 3 and two
            // matching fields, the new lines are 4 and 5.
            var lineId = _repo.GetQueryableByQuery<rotation_rule_group>(x => x.ROTATION_RULE_ID == groupDto.ROTATION_RULE_ID)
                .OrderByDescending(x => x.LINE_ID)
                .FirstOrDefault()
                ?.LINE_ID ?? 0;
            foreach (var field in groupField)
            {
                // A fresh entity is mapped for each field, so every line is a separate row that
                // shares the DTO's other values.
                var group = WmsAutoMapper.Mapper.Map<RotationRuleGroupEditDTO, rotation_rule_group>(groupDto);
                group.LINE_ID = ++lineId;
                group.GROUP_FIELD = field.Key;
                group.GROUP_FIELD_DESC = field.Value;
                base.AutoFillModelData(group);
                _repo.Insert(group);
                // Filters are written after LINE_ID is set, because CreateGroupInvFilter keys them
                // by the group's rule ID and line ID.
                CreateGroupInvFilter(group,groupDto.InvFilter);
            }
            // A single commit saves all inserted lines and filters together.
            _unitofWork.Commit(true);
        }
        /// <summary>
        /// Updates one existing group line, found by rule ID and LINE_ID. Its filters are replaced,
        /// and everything is committed at once.
        /// </summary>
        public void EditRotationRuleGroup(RotationRuleGroupEditDTO groupDto)
        {
            CheckGroupReqired(groupDto);
            // One line holds one GROUP_FIELD, so an edit may name only one.
            CheckGroupFieldCountEqualOne(groupDto);
            var group = _repo.GetByID<rotation_rule_group>(groupDto.ROTATION_RULE_ID, groupDto.LINE_ID);
            WmsAutoMapper.Mapper.Map(groupDto, group);
            base.AutoFillModelData(group);
            CreateGroupInvFilter(group,groupDto.InvFilter);
                
            _unitofWork.Commit(true);
        }
        public void DeleteRotationRuleGroup(List<RotationRuleGroupQueryDTO> groups)
        {
            // Each group line goes together with its inventory filter, which shares its key; one
            // commit saves them all.
            foreach (var groupDto in groups)
            {
                _repo.Delete<rotation_rule_group_inv_filter>(x => x.ROTATION_RULE_ID == groupDto.ROTATION_RULE_ID && x.LINE_ID == groupDto.LINE_ID);
                _repo.Delete<rotation_rule_group>(x => x.ROTATION_RULE_ID == groupDto.ROTATION_RULE_ID && x.LINE_ID == groupDto.LINE_ID);
            }
            _unitofWork.Commit(true);
        }
        /// <summary>
        /// 保存分组的库存过滤条件: the group line's filters are replaced by the given ones.
        /// </summary>
        private void CreateGroupInvFilter(rotation_rule_group group, List<RotationRuleGroupInvFilterQueryDTO> invFilters)
        {
            // Existing filters for this line are removed first, so the given list fully replaces
            // them. A null list leaves the line with no filters.
            _repo.Delete<rotation_rule_group_inv_filter>(x => x.ROTATION_RULE_ID == group.ROTATION_RULE_ID && x.LINE_ID == group.LINE_ID);
            foreach (var invFilter in invFilters ?? new List<RotationRuleGroupInvFilterQueryDTO>())
            {
                var filter = WmsAutoMapper.Mapper.Map<RotationRuleGroupInvFilterQueryDTO, rotation_rule_group_inv_filter>(invFilter);
                // The keys are taken from the group, not the DTO, so every filter is attached to
                // this line whatever keys the DTO carried.
                filter.ROTATION_RULE_ID = group.ROTATION_RULE_ID;
                filter.LINE_ID = group.LINE_ID;
                base.AutoFillModelData(filter);
                _repo.Insert(filter);
            }
        }
        /// <summary>
        /// Splits GROUP_FIELD on commas, dropping empty parts and duplicates. It then keeps only
        /// the parts found as keys in the column map for the table's type. For example,
        /// "SKU,,LOT,SKU" yields SKU and LOT if both are columns. Each map value becomes the line's
        /// GROUP_FIELD_DESC.
        /// </summary>
        private Dictionary<string, string> GetGroupFields(RotationRuleGroupEditDTO groupDto)
        {
            var tableFields = groupDto.GROUP_FIELD.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Distinct();
            return DDLHelper.GetTableColumnByEditDTO(GetDtoType(groupDto.TABLE_NAME))
                .Where(x => tableFields.Contains(x.Key))
                .ToDictionary(x => x.Key, x => x.Value);
        }
        /// <summary>
        /// Maps a TABLE_NAME code to the type whose properties describe that table's columns; some
        /// codes map to entity types and others to DTO types. Any code not listed yields null.
        /// </summary>
        private Type GetDtoType(string tableId)
        {
            switch(tableId) {
                case "SKU":
                    return typeof(sku);
                case "SKU_RULE":
                    return typeof(sku_rule);
                case "LOCATION":
                    return typeof(LocationEditDTO);
                case "LPN":
                    return typeof(LpnEditDTO);
                case "LOT_ATTRIBUTE":
                    return typeof(LotAttributeQueryDTO);
                case "INV_LOT_LOC_LPN_CASE":
                    return typeof(InvLotLocLpnCaseQueryDTO);
                case "INV_SKU_LOC":
                    return typeof(inv_sku_loc);
                case "SKU_PUTAWAY":
                    return typeof(sku_putaway);
                case "SKU_REPLENISHMENT":
                    return typeof(sku_replenishment);
                case "ZONE":
                    return typeof(zone);
                case "PACK":
                    return typeof(pack);
                case "AREA_DETAIL":
                    return typeof(area_detail);
                default:
                    return null;
            }
        }
        /// <summary>
        /// Both the rule ID and the field list must be non-blank before any lookup or write
        /// happens.
        /// </summary>
        private void CheckGroupReqired(RotationRuleGroupEditDTO groupDto)
        {
            if (string.IsNullOrWhiteSpace(groupDto.ROTATION_RULE_ID)) {
                throw new BusinessException("ROTATION_RULE_ID不能为空");
            }
            if (string.IsNullOrWhiteSpace(groupDto.GROUP_FIELD)) {
                throw new BusinessException("GROUP_FIELD不能为空");
            }
        }
        /// <summary>
        /// Counts the comma-separated parts of GROUP_FIELD and throws for more than one. "A"
        /// passes; "A,B" throws.
        /// </summary>
        private void CheckGroupFieldCountEqualOne(RotationRuleGroupEditDTO groupDto)
        {
            var groupFields = groupDto.GROUP_FIELD.Split(",");
            if (groupFields.Count() > 1)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("GROUP_FIELD") + "个数不能大于1");
            }
        }
        /// <summary>
        /// Only one conversion is defined. LOCATION.LOC_USAGE_SC is joined to SYS_CODE_DETAIL as
        /// scd1 on SYS_CODE, limited to SYS_CODE_TYPE LocUsage, and sorted by SEQ_NO.
        /// </summary>
        private List<ConvertRotatioinTableSetting> ConvertRotatioinTableSettings
        {
            get {
                if (_convertRotatioinTableSetting == null) {
                    _convertRotatioinTableSetting = new List<ConvertRotatioinTableSetting>(){
                        new ConvertRotatioinTableSetting {
                            TableName = "LOCATION",
                            ToTableName = "SYS_CODE_DETAIL",
                            ToTableAlias = "scd1",
                            ToTableOtherJoinField = "SYS_CODE_TYPE",
                            ToTableOtherJoinFieldValue = "LocUsage",
                            FieldMap = new Dictionary<string, ToField>{
                                {"LOC_USAGE_SC",new ToField{Field = "SYS_CODE",SortField="SEQ_NO"}}
                            }
                        }
                    };
                }
                return _convertRotatioinTableSetting;
            }
        }
        /// <summary>
        /// Appends lookup joins to tableSql and redirects ORDER BY terms, both through ref. For a
        /// detail with LOCATION and LOC_USAGE_SC, tableSql gains an INNER JOIN of SYS_CODE_DETAIL
        /// scd1 on LOCATION.LOC_USAGE_SC = scd1.SYS_CODE with an AND on scd1.SYS_CODE_TYPE =
        /// 'LocUsage'. In orderBySql, "LOCATION.LOC_USAGE_SC" becomes "scd1.SEQ_NO". Details with
        /// no matching setting change neither string.
        /// </summary>
        public void ConvertRotatioinTable(List<rotation_rule_detail> rotationRuleDetails, ref string tableSql, ref string orderBySql)
        {
            if (ConvertRotatioinTableSettings.Any())
            {
                var toTableJoinSql = new StringBuilder();
                // The filter requires both a matching table and a mapped field, so the FieldMap
                // lookups below always find their key.
                foreach (var rotationDetail in rotationRuleDetails.Where(x => ConvertRotatioinTableSettings.Any(m => m.TableName == x.TABLE_NAME && m.FieldMap.ContainsKey(x.ROTATION_FIELD))))
                {
                    // The first setting for the table is taken. With one setting per table, this
                    // is the one the filter matched.
                    var needConvert = ConvertRotatioinTableSettings.FirstOrDefault(x => x.TableName == rotationDetail.TABLE_NAME);
                    toTableJoinSql.Append(" INNER JOIN "+ needConvert.ToTableName + " " + needConvert.ToTableAlias + " ON "+ rotationDetail.TABLE_NAME + "." + rotationDetail.ROTATION_FIELD + " = " + needConvert.ToTableAlias + "." + needConvert.FieldMap[rotationDetail.ROTATION_FIELD].Field +" ");
                    // The extra join condition is added only when both its field and its value are
                    // set.
                    if (!string.IsNullOrEmpty(needConvert.ToTableOtherJoinField) && !string.IsNullOrEmpty(needConvert.ToTableOtherJoinFieldValue))
                    {
                        toTableJoinSql.Append(" AND " + needConvert.ToTableAlias + "."+ needConvert.ToTableOtherJoinField + " = '" + needConvert.ToTableOtherJoinFieldValue + "' ");
                    }
                    // A plain text replace, so every occurrence of the qualified column in
                    // orderBySql is redirected to the sort column.
                    orderBySql = orderBySql.Replace(rotationDetail.TABLE_NAME + "." + rotationDetail.ROTATION_FIELD, needConvert.ToTableAlias + "." + needConvert.FieldMap[rotationDetail.ROTATION_FIELD].SortField);
                }
                // Joins are collected first and appended once, after all details are handled.
                tableSql += toTableJoinSql.ToString();
            }
        }

        public List<RotationRuleGroupInvFilterQueryDTO> GetGroupInvFilters(SearchParameters seachParameters)
        {
            // Same paging-then-mapping path as GetRotationRuleGroup, applied to filter rows.
            var rotationRuleGroupInvFilters = _repo.GetByPage<rotation_rule_group_inv_filter>(seachParameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<rotation_rule_group_inv_filter>, List<RotationRuleGroupInvFilterQueryDTO>>(rotationRuleGroupInvFilters);
        }

        public List<rotation_rule> Search(SearchParameters searchParameters)
        {
            // Returns the paged entities themselves, without mapping to DTOs.
            return _repo.GetByPage<rotation_rule>(searchParameters).ToList();
        }
    }

    /// <summary>
    /// 规则转换拼接表设置
    /// </summary>
    public class ConvertRotatioinTableSetting
    {
        /// <summary>
        /// 表名
        /// </summary>
        public string TableName { get; set; }
        /// <summary>
        /// 拼接表名
        /// </summary>
        public string ToTableName { get; set; }
        /// <summary>
        /// 拼接表别名
        /// </summary>
        public string ToTableAlias { get; set; }
        /// <summary>
        /// 拼接表另一个关联字段
        /// </summary>
        public string ToTableOtherJoinField{ get; set; }
        /// <summary>
        /// 拼接表另一个关联字段的值
        /// </summary>
        public string ToTableOtherJoinFieldValue { get; set; }
        /// <summary>
        /// 要转成的字段名映射
        /// </summary>
        public Dictionary<string, ToField> FieldMap{ get; set; }
    }

    /// <summary>
    /// Field is the lookup table's column that the rotation field is joined to. SortField is the
    /// column that takes its place in ORDER BY.
    /// </summary>
    public class ToField
    {
        public string Field { get; set; }
        public string SortField { get; set; }
    }
}
