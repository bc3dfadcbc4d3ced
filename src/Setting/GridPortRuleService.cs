/*
 * Maintains grid port rules (grid_port_rule), their lines (grid_port_rule_detail) and their
 * setting details (grid_port_rule_setting_detail) through paged searches, single loads, validated
 * inserts and updates, and batch deletes. Writes follow one pattern: validate the DTO, load the
 * existing row into an instance field through an Init method, and let a Check method that reads
 * that field throw BusinessException. Then the DTO is mapped onto a new or the loaded entity,
 * AutoFillModelData is called, and the unit of work is committed. Batch deletes queue each
 * deletion, collect a SyncResult for each failure and commit once if any item succeeded. The Check
 * methods read whatever the Init methods or delete loops last stored, so those fields carry state
 * between calls on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Offer.Customer;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Setting {
    public partial class GridPortRuleService:BaseService,IGridPortRuleService {
        private readonly IGridPortRuleDetailRepository gridPortRuleDetailRepository;
        private readonly IGridPortRuleSettingDetailRepository gridPortRuleSettingDetailRepository;
        private readonly IGridPortRuleRepository gridPortRuleRepository;
        private readonly UnitOfWorkWrap<scmwmsContext> unitOfWork;
        /// <summary>
        /// Loaded-row fields are set by the Init methods or the delete loops and read by the
        /// matching Check methods and by GenerateLineId. They keep their last value until the next
        /// load.
        /// </summary>
        private grid_port_rule gridPortRule;
        private List<grid_port_rule> gridPortRules;
        private grid_port_rule_detail gridPortRuleDetail;
        private List<grid_port_rule_detail> gridPortRuleDetails;
        private grid_port_rule_setting_detail gridPortRuleSettingDetail;
        private List<grid_port_rule_setting_detail> gridPortRuleSettingDetails;
        private CrudRepositoryBase repo;
        private CacheParterData cacheParterData;
        public GridPortRuleService(IGridPortRuleDetailRepository gridPortRuleDetailRepository ,IGridPortRuleSettingDetailRepository gridPortRuleSettingDetailRepository ,IGridPortRuleRepository gridPortRuleRepository ,UnitOfWorkWrap<scmwmsContext> unitOfWork ,CacheTradePartner cacheTradePartner
            ,CrudRepositoryBase repo
            ,CacheParterData cacheParterData) {
            this.gridPortRuleDetailRepository = gridPortRuleDetailRepository;
            this.gridPortRuleRepository = gridPortRuleRepository;
            this.gridPortRuleSettingDetailRepository = gridPortRuleSettingDetailRepository;
            this.unitOfWork = unitOfWork;
            this.repo = repo;
            this.cacheParterData = cacheParterData;
        }
        /// <summary>
        /// Loads the rule with this id into gridPortRule. CheckGridPortRuleRepeat and CheckExist
        /// test the result against null, and GenerateLineId reads its id.
        /// </summary>
        public void Init(string id) {
            gridPortRule = this.gridPortRuleRepository.GetByID(id);
        }
        private void InitGridPortRuleDetail(string id,decimal? lineId) {
            gridPortRuleDetail = this.gridPortRuleDetailRepository.GetByID(id,lineId);
        }
        private void InitGridPortRuleDetails(string id,List<decimal> lineIds) {
            // Loads only the requested lines of rule id. Line ids with no row are simply absent
            // from the list, and the per-line loop in DeleteGridPortRuleDetail reports them one by
            // one.
            gridPortRuleDetails = this.gridPortRuleDetailRepository.GetByQuery(d => d.GRID_PORT_RULE_ID == id && lineIds.Contains(d.LINE_ID));
        }
        private void InitGridPortRuleSettingDetail(string guId) {
            gridPortRuleSettingDetail = this.gridPortRuleSettingDetailRepository.GetByID(guId);
        }
        private void InitGridPortRuleSettingDetails(List<string> guIds) {
            gridPortRuleSettingDetails = this.gridPortRuleSettingDetailRepository.GetByIDs(g => g.GUID,guIds);
        }
        /// <summary>
        /// Dynamic-search condition on GRID_PORT_RULE_ID with the rule id. DeleteGridPortRule uses
        /// it to find a rule's lines and setting details.
        /// </summary>
        private QueryModel GetGridPortQueryModel(string ruleId) {
            return new QueryModel() {
                Items = new List<ConditionItem>() {
                    new ConditionItem() {
                        Field = "GRID_PORT_RULE_ID",
                        Value = ruleId
                    }
                }
            };
        }
        /// <summary>
        /// InList condition on CONSTRAINT_ID, applied to both constraints_detail and constraints in
        /// DeleteConstraints. That caller returns early rather than pass an empty list.
        /// </summary>
        private QueryModel GetConstraninQueryModel(List<string> constraninIds) {
            return new QueryModel() {
                Items = new List<ConditionItem>() {
                    new ConditionItem() {
                        Field = "CONSTRAINT_ID",
                        Method = QueryMethod.InList,
                        Value = constraninIds,
                    }
                }
            };
        }
        #region 格口规则表头

        /// <summary>
        /// Paging and filtering come from repo.GetByPage, and the mapper then turns the returned
        /// query into a list of query DTOs.
        /// </summary>
        public List<GridPortRuleQueryDTO> SearchGridPortRule(SearchParameters search) {
            var query = this.repo.GetByPage<grid_port_rule>(search);
            var result = WmsAutoMapper.Mapper.Map<IQueryable<grid_port_rule>,List<GridPortRuleQueryDTO>>(query,new List<GridPortRuleQueryDTO>());
            return result;
        }

        public GridPortRuleEditDTO GetGridPortRule(string id) {
            var data = this.gridPortRuleRepository.GetByID(id);
            var result = WmsAutoMapper.Mapper.Map<grid_port_rule,GridPortRuleEditDTO>(data,new GridPortRuleEditDTO());
            return result;
        }

        /// <summary>
        /// The required-field check runs before Init so the lookup gets a non-empty id.
        /// CheckGridPortRuleRepeat then throws if Init found a rule with that id.
        /// </summary>
        public void InsertGridPortRule(GridPortRuleEditDTO editDto) {
            CheckDataExist(editDto);
            CheckGridPortRuleRequire(editDto);
            Init(editDto.GRID_PORT_RULE_ID);
            CheckGridPortRuleRepeat(editDto);
            
            editDto.IS_ACTIVE = StringHelper.ToEmptyConvert(editDto.IS_ACTIVE);
            var data = WmsAutoMapper.Mapper.Map<GridPortRuleEditDTO,grid_port_rule>(editDto,new grid_port_rule());
            this.AutoFillModelData(data);
            this.gridPortRuleRepository.Insert(data);
            this.unitOfWork.Commit();
        }

        /// <summary>
        /// Unlike insert, update requires the rule to exist: CheckExist throws when Init found
        /// nothing. The DTO is then mapped onto the loaded gridPortRule entity rather than a new
        /// one.
        /// </summary>
        public void UpdateGridPortRule(GridPortRuleEditDTO editDto) {
            CheckDataExist(editDto);
            CheckGridPortRuleRequire(editDto);
            Init(editDto.GRID_PORT_RULE_ID);
            CheckExist(editDto.GRID_PORT_RULE_ID);
            
            editDto.IS_ACTIVE = StringHelper.ToEmptyConvert(editDto.IS_ACTIVE);
            var data = WmsAutoMapper.Mapper.Map<GridPortRuleEditDTO,grid_port_rule>(editDto,gridPortRule);
            this.AutoFillModelData(data);
            this.gridPortRuleRepository.Update(data);
            this.unitOfWork.Commit();
        }

        /// <summary>
        /// The name is checked before the id, so a DTO missing both reports the missing name.
        /// </summary>
        private void CheckGridPortRuleRequire(GridPortRuleEditDTO editDto) {
            if(StringHelper.IsEmpty(editDto.GRID_PORT_RULE_NAME)){
                throw new BusinessException("格口规则名称不能为空");
            }
            if (StringHelper.IsEmpty(editDto.GRID_PORT_RULE_ID)) {
                throw new BusinessException("格口规则ID不能为空");
            }
        }

        /// <summary>
        /// Reads gridPortRule, so Init must have run for the same id first.
        /// </summary>
        private void CheckGridPortRuleRepeat(GridPortRuleEditDTO editDto) {
            if(gridPortRule != null){
                throw new BusinessException($"规则:{editDto.GRID_PORT_RULE_ID}已存在不能重复添加");
            }
        }
        public void CheckExist(string id) {
            if (gridPortRule == null) {
                throw new BusinessException($"格口规则:{id}数据不存在或已删除");
            }
        }

        /// <summary>
        /// Deletes each rule with its lines, the lines' constraints and its setting details, and
        /// reports per rule like DeleteGridPortRuleSettingDetail; the successful deletions are
        /// committed together.
        /// </summary>
        public List<SyncResult> DeleteGridPortRule(List<string> ids) {
            CheckListRequire("主键不能为空",ids);
            // All rules are loaded in one query. An id with no row is caught inside the loop by
            // CheckExist and reported as a failure.
            gridPortRules = this.gridPortRuleRepository.GetByIDs(g => g.GRID_PORT_RULE_ID,ids);
            // Becomes true once any id gets through. A failure for one id does not undo the
            // deletions already queued for others.
            bool success = false;
            var results = new List<SyncResult>();
            foreach (var id in ids) {
                try {
                    gridPortRule = gridPortRules.FirstOrDefault(f => f.GRID_PORT_RULE_ID == id);
                    CheckExist(id);
                    // The lines are read first because DeleteConstraints needs their constraint
                    // ids. After that, constraints, setting details, lines and the rule itself are
                    // queued in that order.
                    var details = repo.GetQueryableByQuery<grid_port_rule_detail>().Where(GetGridPortQueryModel(id)).ToList();
                    DeleteConstraints(details);
                    unitOfWork.Delete(repo.GetQueryableByQuery<grid_port_rule_setting_detail>().Where(GetGridPortQueryModel(id)).ToList());
                    unitOfWork.Delete(details);
                    gridPortRuleRepository.Delete(gridPortRule);
                    success = true;
                }
                catch (Exception e) {
                    // A failed id adds an N result carrying that id and the exception message, and
                    // the loop moves on to the next id.
                    LogEx.LogError("DeleteGridPortRule:删除失败"+e.Message);
                    results.Add(new SyncResult() { IS_OK = "N", DATA_ID = id, ERROR_MSG = e.Message });
                }
            }
            // One Y result without DATA_ID is appended after the failures, and a single Commit
            // writes every queued deletion. If every id failed, nothing is committed and only N
            // results are returned.
            if (success) {
                results.Add(new SyncResult(){IS_OK = "Y"});
                unitOfWork.Commit();
            }
            return results;
        }

        /// <summary>
        /// The customer and order constraints that the lines point to go with the lines.
        /// </summary>
        private void DeleteConstraints(List<grid_port_rule_detail> details) {
            // Example: lines with constraints (C1, O1) and (C1, null) give [C1, O1]; null and
            // empty ids are dropped and duplicates are merged.
            var constraintIds = details.SelectMany(d => new[] { d.CUSTOMER_CONSTRAINT_ID, d.SHIPPING_ORDER_CONSTRAINT_ID })
                .Where(c => !string.IsNullOrEmpty(c)).Distinct().ToList();
            // With no constraint ids the method returns before building an InList query.
            if (constraintIds.Count == 0) {
                return;
            }
            // Constraint details are queued before their constraint headers.
            unitOfWork.Delete(repo.GetQueryableByQuery<constraints_detail>().Where(GetConstraninQueryModel(constraintIds)).ToList());
            unitOfWork.Delete(repo.GetQueryableByQuery<constraints>().Where(GetConstraninQueryModel(constraintIds)).ToList());
        }

        /// <summary>
        /// Shared required-value checks. Each passes the given name through C.R into the message of
        /// the BusinessException it throws.
        /// </summary>
        private void CheckStrRequire(string name,string val) {
            if (StringHelper.IsEmpty(val)) {
                throw new BusinessException($"{C.R(name)}:不能为空");
            } 
        }
        

        private void CheckListRequire<T>(string name,List<T> vals) {
            if (StringHelper.IsEmpty(vals)) {
                throw new BusinessException($"{C.R(name)}:不能为空");
            } 
        }
        /// <summary>
        /// Zero or any negative value counts as missing. The caller turns a null into 0 first, so
        /// null fails here too.
        /// </summary>
        private void CheckDecimalRequire(string name,decimal  val) {
            if (val <= 0) {
                throw new BusinessException($"{C.R(name)}:不能为空");
            } 
        }
        private void CheckDataExist(object data) {
            if (data == null) {
                throw new BusinessException("操作数据不能为空");
            }
        }	
        #endregion
        #region 格口规则明细
        
        public List<GridPortRuleDetailQueryDTO> SearchGridPortRuleDetail(SearchParameters search) {
            var query = this.repo.GetByPage<grid_port_rule_detail>(search);
            var result = WmsAutoMapper.Mapper.Map<IQueryable<grid_port_rule_detail>,List<GridPortRuleDetailQueryDTO>>(query,new List<GridPortRuleDetailQueryDTO>());
            return result;
        }

        public GridPortRuleDetailEditDTO GetGridPortRuleDetail(string id,decimal? lineId) {
            var data = this.gridPortRuleDetailRepository.GetByID(id,lineId);
            
            var result = WmsAutoMapper.Mapper.Map<grid_port_rule_detail,GridPortRuleDetailEditDTO>(data,new GridPortRuleDetailEditDTO());
            return result;
        }

        /// <summary>
        /// Init loads the rule so that GenerateLineId can number the new line after the rule's
        /// highest existing LINE_ID. Any LINE_ID sent in the DTO is overwritten.
        /// </summary>
        public void CreateDetail(GridPortRuleDetailEditDTO editDto) {
            CheckDataExist(editDto);
            CheckGridPortRuleDetailRequire(editDto);
            Init(editDto.GRID_PORT_RULE_ID);
            editDto.LINE_ID = GenerateLineId();
            var data = WmsAutoMapper.Mapper.Map<GridPortRuleDetailEditDTO, grid_port_rule_detail>(editDto,new grid_port_rule_detail());
            this.AutoFillModelData(data);
            this.gridPortRuleDetailRepository.Insert(data);
            this.unitOfWork.Commit();
        }
        public void EditDetail(GridPortRuleDetailEditDTO editDto) {
            CheckDataExist(editDto);
            CheckGridPortRuleDetailRequire(editDto);
            // Loads the line by rule id and LINE_ID, and CheckGridPortRuleDetailExist throws
            // before mapping if it is missing. The DTO is then mapped onto that loaded entity.
            InitGridPortRuleDetail(editDto.GRID_PORT_RULE_ID, editDto.LINE_ID);
            CheckGridPortRuleDetailExist();
            var data = WmsAutoMapper.Mapper.Map<GridPortRuleDetailEditDTO, grid_port_rule_detail>(editDto, gridPortRuleDetail);
            this.AutoFillModelData(data);
            this.gridPortRuleDetailRepository.Update(data);
            this.unitOfWork.Commit();
        }

        /// <summary>
        /// Deletes the given lines of one rule with their constraints, reporting per line; the
        /// successful deletions are committed together.
        /// </summary>
        public List<SyncResult> DeleteGridPortRuleDetail(string id, List<decimal> lineIds) {
            CheckStrRequire("GRID_PORT_RULE_ID", id);
            CheckListRequire("LINE_ID", lineIds);
            // If none of the requested lines exist, the whole call throws here, before any result
            // list is built.
            InitGridPortRuleDetails(id, lineIds);
            CheckGridPortRuleDetailExists();
            bool success = false;
            var results = new List<SyncResult>();
            foreach (var lineId in lineIds) {
                try {
                    // Each lineId is looked up in the loaded list. One that was not found leaves
                    // the field null, and CheckGridPortRuleDetailExist throws into the N branch.
                    gridPortRuleDetail = gridPortRuleDetails.FirstOrDefault(f => f.LINE_ID == lineId);
                    CheckGridPortRuleDetailExist();
                    // Only this line's constraints and then the line itself are queued for
                    // deletion; the rule's setting details are not touched here.
                    DeleteConstraints(new List<grid_port_rule_detail> { gridPortRuleDetail });
                    gridPortRuleDetailRepository.Delete(gridPortRuleDetail);
                    success = true;
                }
                catch (Exception e) {
                    LogEx.LogError("DeleteGridPortRuleDetail:删除失败"+e.Message);
                    // The N result records both the rule id and the requested line id as text.
                    results.Add(new SyncResult() { IS_OK = "N", DATA_ID = id, DATA_LINE_ID = lineId.ToString(), ERROR_MSG = e.Message });
                }
            }
            if (success) {
                results.Add(new SyncResult(){IS_OK = "Y"});
                unitOfWork.Commit();
            }
            return results;
        }

        /// <summary>
        /// The next line id of the rule loaded by Init: its highest LINE_ID plus 1.
        /// </summary>
        private decimal GenerateLineId() {
            return GetGridPortRuleDetailMaxLineId(gridPortRule?.GRID_PORT_RULE_ID) + 1;
        }

        /// <summary>
        /// Example: ("R1", "3") gives "R1-3".
        /// </summary>
        private string UnionKey(params string[] id) {
            return string.Join("-", id);
        }
        private void CheckGridPortRuleDetailExist() {
            if (gridPortRuleDetail == null) {
                throw new BusinessException("格口规则明细数据不存在或已删除");
            }
        }
        private void CheckGridPortRuleDetailExists() {
            if (StringHelper.IsEmpty(gridPortRuleDetails)) {
                throw new BusinessException("格口规则明细数据不存在或已删除");
            }
        }
        
        /// <summary>
        /// Reads gridPortRule as left by the last Init, so it gives the next line id for that rule.
        /// </summary>
        public decimal NextLineId => GenerateLineId();
        
        private decimal GetGridPortRuleDetailMaxLineId(string id) {
            var query = repo.GetQueryableByQuery<grid_port_rule_detail>(g => g.GRID_PORT_RULE_ID == id).Select(s => s.LINE_ID);
            decimal result = 0;
            // Any is checked first because Max over an empty sequence of non-nullable decimal
            // throws. When there are no lines, the result stays 0.
            if (query.Any()) {
                result = query.Max(s => s);
            }
            return result;
        }
        /// <summary>
        /// The rule id is checked before the grid port type, so a DTO missing both reports the
        /// missing rule id.
        /// </summary>
        private void CheckGridPortRuleDetailRequire(GridPortRuleDetailEditDTO editDto) {
            if (string.IsNullOrEmpty(editDto.GRID_PORT_RULE_ID)) {
                throw new BusinessException("格口规则ID不能为空");
            }
            if (string.IsNullOrEmpty(editDto.GRID_PORT_TYPE)) {
                throw new BusinessException("格口类型不能为空");
            }
        }
        #endregion
        
        
        #region 格口规则设置明细
        
        /// <summary>
        /// As with the other searches, GetByPage supplies the filtered page and the mapper produces
        /// the DTO list.
        /// </summary>
        public List<GridPortRuleSettingDetailQueryDTO> SearchGridPortRuleSettingDetail(SearchParameters search) {
            var query = this.repo.GetByPage<grid_port_rule_setting_detail>(search);
            var result = WmsAutoMapper.Mapper.Map<IQueryable<grid_port_rule_setting_detail>,List<GridPortRuleSettingDetailQueryDTO>>(query,new List<GridPortRuleSettingDetailQueryDTO>());
            return result;
        }

        public GridPortRuleSettingDetailEditDTO GetGridPortRuleSettingDetail(string guId) {
            var data = this.gridPortRuleSettingDetailRepository.GetByID(guId);
            
            var result = WmsAutoMapper.Mapper.Map<grid_port_rule_setting_detail,GridPortRuleSettingDetailEditDTO>(data,new GridPortRuleSettingDetailEditDTO());
            return result;
        }

        public void InsertGridPortRuleSettingDetail(GridPortRuleSettingDetailEditDTO editDto) {
            CheckDataExist(editDto);
            CheckGridPortRuleSettingDetailRequire(editDto);
            // The customer is registered in the partner cache before CheckCustomerGridPortExist
            // asks the cache for that customer.
            cacheParterData.RegisterCustomer(editDto.CUSTOMER_ID);
            CheckCustomerGridPortExist(editDto);
            // The "N" format gives 32 hex digits with no hyphens.
            editDto.GUID = Guid.NewGuid().ToString("N");
            // Any LINE_ID from the caller is replaced by the next number for this rule.
            editDto.LINE_ID = GetGridPortRuleSettingDetailMaxLineId(editDto.GRID_PORT_RULE_ID,editDto.DETAIL_LINE_ID);
            var data = WmsAutoMapper.Mapper.Map<GridPortRuleSettingDetailEditDTO, grid_port_rule_setting_detail>(editDto,new grid_port_rule_setting_detail());
            this.AutoFillModelData(data);
            this.gridPortRuleSettingDetailRepository.Insert(data);
            this.unitOfWork.Commit();
        }
        public void UpdateGridPortRuleSettingDetail(GridPortRuleSettingDetailEditDTO editDto) {
            CheckDataExist(editDto);
            // Update requires GUID as the key and runs the same field, customer and grid port
            // checks as insert. Only then does it load the row, and a missing row throws before
            // mapping.
            CheckStrRequire("主键不能为空",editDto.GUID);
            CheckGridPortRuleSettingDetailRequire(editDto);
            cacheParterData.RegisterCustomer(editDto.CUSTOMER_ID);
            CheckCustomerGridPortExist(editDto);
            InitGridPortRuleSettingDetail(editDto.GUID);
            CheckGridPortRuleSettingDetailExist();
            var data = WmsAutoMapper.Mapper.Map<GridPortRuleSettingDetailEditDTO, grid_port_rule_setting_detail>(editDto, gridPortRuleSettingDetail);
            this.AutoFillModelData(data);
            this.gridPortRuleSettingDetailRepository.Update(data);
            this.unitOfWork.Commit();
        }

        /// <summary>
        /// The customer is checked before the grid port, so a DTO with both unknown reports the
        /// customer. The grid port check only tests that a grid_port row with that id exists.
        /// </summary>
        private void CheckCustomerGridPortExist(GridPortRuleSettingDetailEditDTO editDto) {
            if (cacheParterData.GetCustomer(editDto.CUSTOMER_ID) == null) {
                throw new BusinessException("客户不存在");
            }
            var exist = repo.GetQueryableByQuery<grid_port>(g => g.GRID_PORT_ID == editDto.GRID_PORT_ID)
                .Any();
            if (!exist) {
                throw new BusinessException("格口不存在");
            }
        }

        public List<SyncResult> DeleteGridPortRuleSettingDetail(List<string> guIds) {
            CheckListRequire("主键不能为空",guIds);
            // If none of the GUIDs match a row, the whole call throws before the loop starts.
            InitGridPortRuleSettingDetails(guIds);
            CheckGridPortRuleSettingDetailsExist();
            bool success = false;
            var results = new List<SyncResult>();
            foreach (var guid in guIds) {
                try {
                    // The field is reassigned for each GUID, so it is null for a GUID that was not
                    // loaded. The N result below then has null DATA_ID and DATA_LINE_ID.
                    gridPortRuleSettingDetail = gridPortRuleSettingDetails.FirstOrDefault(f => f.GUID == guid);
                    CheckGridPortRuleSettingDetailExist();
                    gridPortRuleSettingDetailRepository.Delete(gridPortRuleSettingDetail);
                    if(!success)success = true;
                }
                catch (Exception e) {
                    LogEx.LogError("DeleteGridPortRuleSettingDetail:删除失败"+e.Message);
                    results.Add(
                        new SyncResult() {
                            IS_OK = "N",
                            DATA_ID = gridPortRuleSettingDetail?.GRID_PORT_RULE_ID,
                            DATA_LINE_ID = gridPortRuleSettingDetail?.LINE_ID.ToString(),
                            ERROR_MSG = e.Message
                        }
                    );
                }
            }
            // As in the other batch deletes, one Y entry and a single Commit cover every
            // successful GUID.
            if (success) {
                results.Add(new SyncResult(){IS_OK = "Y"});
                unitOfWork.Commit();
            }
            return results;
        }
        /// <summary>
        /// The line id for a new setting detail of the rule: the highest LINE_ID the rule's setting
        /// details have, plus 1, so line ids stay unique across all of the rule's lines.
        /// </summary>
        private decimal GetGridPortRuleSettingDetailMaxLineId(string id, decimal? detailLineId) {
            var maxLineId = repo.GetQueryableByQuery<grid_port_rule_setting_detail>(g => g.GRID_PORT_RULE_ID == id).Max(s => s.LINE_ID);
            return maxLineId.GetValueOrDefault() + 1;
        }
        private void CheckGridPortRuleSettingDetailExist() {
            if (gridPortRuleSettingDetail == null) {
                throw new BusinessException("格口规则设置明细数据不存在或已删除");
            }
        }
        private void CheckGridPortRuleSettingDetailsExist() {
            if (StringHelper.IsEmpty(gridPortRuleSettingDetails)) {
                throw new BusinessException("格口规则设置明细数据不存在或已删除");
            }
        }
        /// <summary>
        /// The checks run in the order rule id, detail line id, customer, grid port, and the first
        /// missing value throws.
        /// </summary>
        public void CheckGridPortRuleSettingDetailRequire(GridPortRuleSettingDetailEditDTO editDto) {
            CheckStrRequire("GRID_PORT_RULE_ID", editDto.GRID_PORT_RULE_ID);
            // A null DETAIL_LINE_ID becomes 0 and is rejected together with the zero and negative
            // cases.
            CheckDecimalRequire("DETAIL_LINE_ID",editDto.DETAIL_LINE_ID??0);
            CheckStrRequire("CUSTOMER_ID", editDto.CUSTOMER_ID);
            CheckStrRequire("GRID_PORT_ID", editDto.GRID_PORT_ID);
        }
        #endregion
    }
    
}
