/*
 * Manages data-isolation records (data_insulate) with their filter rules, role links and user
 * links, checking input before writing through the unit of work. Init loads the record for one id
 * through the related-data cache into the dataInsulate field. CreateFilters, CreateRoles,
 * CreateUsers, DeleteRoles and DeleteUsers throw unless that field is set, while Create needs it
 * to be null. Create stores the new entity in the same field, so one instance can create a record
 * and then add filters, roles and users to it. Role and user changes also keep the record's own
 * ROLE_ID/ROLE_NAME and USER_ID/USER_NAME strings in step with the child rows.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;


using static SCM.WMS7.Service.Common.CommonMethod;

namespace SCM.WMS7.Service.Setting.DataInsulate
{
    public class DataInsulateServiceNew : IDataInsulateServiceNew
    {
        private CrudRepositoryBase repo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        /// <summary>
        /// Cache for one record and its role and user rows; Register in Init picks the id, and the
        /// Get, GetRoles and GetUsers calls read from it afterwards.
        /// </summary>
        private ICacheDataInsulateRelatedData relatedData;
        private BaseService fillService;
        /// <summary>
        /// Lazily filled by GetModuleTypeNames and kept for the life of this instance.
        /// </summary>
        private Dictionary<string, string> moduleTypeNames;
        /// <summary>
        /// Property lookup for the module of dataInsulate, built once on first use; it is never
        /// rebuilt, so it assumes the record's MODULE_NAME does not change on this instance.
        /// </summary>
        private Dictionary<string, PropertyInfo> moduleFieldInfos;
        /// <summary>
        /// The record this instance works on: null until Init finds one or Create inserts one, and
        /// read by every check and child-row write.
        /// </summary>
        private data_insulate dataInsulate;

        public DataInsulateServiceNew(CrudRepositoryBase repo,
            UnitOfWorkWrap<scmwmsContext> unitOfWork,
            ICacheDataInsulateRelatedData relatedData,
            BaseService fillService)
        {
            this.repo = repo;
            this.unitOfWork = unitOfWork;
            this.relatedData = relatedData;
            this.fillService = fillService;
        }

        /// <summary>
        /// Must run before the other members, because CheckExist, CheckIsExisted and the DI_ID
        /// values written to child rows all read the field set here.
        /// </summary>
        public void Init(string dataInsulateId)
        {
            relatedData.Register(dataInsulateId);
            dataInsulate = relatedData.Get();
        }

        /// <summary>
        /// Role and user conditions refer to the child tables, so they are first rewritten into
        /// DI_ID conditions; both helpers change the caller's searchParameters in place.
        /// </summary>
        public List<data_insulate> Search(SearchParameters searchParameters)
        {
            ConvertRoleCondition(searchParameters);
            ConvertUserCondition(searchParameters);
            return repo.GetByPage<data_insulate>(searchParameters).ToList();
        }

        /// <summary>
        /// The checks run in this order: required fields, then a supported module, then no record
        /// already loaded by Init; any failure throws BusinessException before anything is written.
        /// </summary>
        public void Create(DataInsulateEditDTO editDTO)
        {
            CheckReqired(editDTO);
            CheckModuleExist(editDTO.MODULE_NAME);
            CheckIsExisted();
            SetDefault(editDTO);
            // The mapped entity replaces the field, so CreateFilters, CreateRoles and CreateUsers
            // called later on the same instance pass CheckExist and use this DI_ID.
            dataInsulate = WmsAutoMapper.Mapper.Map<DataInsulateEditDTO, data_insulate>(editDTO);
            fillService.AutoFillModelData(dataInsulate);
            unitOfWork.Insert(dataInsulate);
            unitOfWork.Commit();
        }

        /// <summary>
        /// A null or empty EQUIPMENT_TYPE becomes "PC"; it runs before mapping so the inserted
        /// entity carries the default.
        /// </summary>
        private void SetDefault(DataInsulateEditDTO editDTO)
        {
            if (string.IsNullOrEmpty(editDTO.EQUIPMENT_TYPE))
            {
                editDTO.EQUIPMENT_TYPE = "PC";
            }
        }

        /// <summary>
        /// Replaces the record's whole rule set: all four checks must pass before the old rules are
        /// deleted, so a rejected list leaves the existing rules in place.
        /// </summary>
        public void CreateFilters(List<DataInsulateFilterEditDTO> filters)
        {
            // CheckFieldExist must precede CheckOperatorIsCorrect, which indexes the field
            // dictionary directly and would throw KeyNotFoundException on an unknown field.
            CheckExist();
            CheckFieldExist(filters);
            CheckOperatorIsCorrect(filters);
            CheckMergeIsCorrect(filters);
            repo.Delete<data_insulate_rule>(x => x.DI_ID == dataInsulate.DI_ID);
            // SORTID follows list order starting at 1, e.g. three filters get 1, 2 and 3, which is
            // the order CheckMergeIsCorrect relies on for merge groups.
            var sortId = 1;
            foreach (var filter in filters)
            {
                var model = WmsAutoMapper.Mapper.Map<DataInsulateFilterEditDTO, data_insulate_rule>(filter);
                model.GUID = CommonMethod.GenerateGUID();
                model.SORTID = sortId++;
                unitOfWork.Insert(model);
            }
            unitOfWork.Commit();
        }

        /// <summary>
        /// Ids the role service does not return for the login user's TTID abort the whole call;
        /// roles already linked to this record are skipped, so repeating an id adds no duplicate
        /// row.
        /// </summary>
        public void CreateRoles(List<string> roleIds)
        {
            CheckExist();
            List<DTOQueryRoleInfo> roles = GetSystemRoles(roleIds);
            CheckSystemRoleExist(roleIds, roles);
            decimal lineId = relatedData.GetRoles().OrderByDescending(x => x.LINE_ID).FirstOrDefault()?.LINE_ID ?? decimal.Zero;
            foreach (var role in roles)
            {
                if (!relatedData.GetRoles().Any(x => x.ROLE_ID == role.RoleID))
                {
                    var model = new data_insulate_role
                    {
                        DI_ID = dataInsulate.DI_ID,
                        LINE_ID = ++lineId,
                        ROLE_ID = role.RoleID,
                        ROLE_NAME = role.RoleName,
                    };
                    unitOfWork.Insert(model);
                    // Keeps the record's summary strings in step with the inserted row;
                    // AppendValue may leave them unchanged when the result would exceed 200
                    // characters, while the row itself is still inserted.
                    dataInsulate.ROLE_ID = AppendValue(dataInsulate.ROLE_ID, role.RoleID);
                    dataInsulate.ROLE_NAME = AppendValue(dataInsulate.ROLE_NAME, role.RoleName);
                }
            }
            unitOfWork.Commit();
        }

        /// <summary>
        /// Same flow as CreateRoles, applied to users: all ids must exist for the login user's
        /// TTID, already linked users are skipped and LINE_ID continues from the current maximum.
        /// </summary>
        public void CreateUsers(List<string> userIds)
        {
            CheckExist();
            List<DTOQueryUserInfo> users = GetSystemUsers(userIds);
            CheckSystemUserIsExist(userIds, users);
            decimal lineId = relatedData.GetUsers().OrderByDescending(x => x.LINE_ID).FirstOrDefault()?.LINE_ID ?? decimal.Zero;
            foreach (var user in users)
            {
                if (!relatedData.GetUsers().Any(x => x.USER_ID == user.UserID))
                {
                    var model = new data_insulate_user
                    {
                        DI_ID = dataInsulate.DI_ID,
                        LINE_ID = ++lineId,
                        USER_ID = user.UserID,
                        USER_NAME = user.UserName,
                    };
                    unitOfWork.Insert(model);
                    dataInsulate.USER_ID = AppendValue(dataInsulate.USER_ID, user.UserID);
                    dataInsulate.USER_NAME = AppendValue(dataInsulate.USER_NAME, user.UserName);
                }
            }
            unitOfWork.Commit();
        }

        /// <summary>
        /// Only lines that belong to the current record are matched; line ids that match nothing
        /// are ignored without error.
        /// </summary>
        public void DeleteRoles(List<decimal> lineIds)
        {
            CheckExist();
            var dataInsulateRoles = repo.GetByQuery<data_insulate_role>(x => x.DI_ID == dataInsulate.DI_ID && lineIds.Contains(x.LINE_ID));
            foreach (var dataInsulateRole in dataInsulateRoles)
            {
                unitOfWork.Delete(dataInsulateRole);
                // Each removed role is taken out of the record's summary strings so they match the
                // rows that remain.
                dataInsulate.ROLE_ID = StringExtensions.RemoveAppend(dataInsulate.ROLE_ID, dataInsulateRole.ROLE_ID);
                dataInsulate.ROLE_NAME = StringExtensions.RemoveAppend(dataInsulate.ROLE_NAME, dataInsulateRole.ROLE_NAME);
            }
            unitOfWork.Commit();
        }

        /// <summary>
        /// Mirrors DeleteRoles for user rows, removing each deleted user from USER_ID and
        /// USER_NAME.
        /// </summary>
        public void DeleteUsers(List<decimal> lineIds)
        {
            CheckExist();
            var users = repo.GetByQuery<data_insulate_user>(x => x.DI_ID == dataInsulate.DI_ID && lineIds.Contains(x.LINE_ID));
            foreach (var user in users)
            {
                unitOfWork.Delete(user);
                dataInsulate.USER_ID = StringExtensions.RemoveAppend(dataInsulate.USER_ID, user.USER_ID);
                dataInsulate.USER_NAME = StringExtensions.RemoveAppend(dataInsulate.USER_NAME, user.USER_NAME);
            }
            unitOfWork.Commit();
        }

        /// <summary>
        /// Asks the role-management service for the given ids, limited to the TTID of the login
        /// user, so roles of other TTIDs come back as missing.
        /// </summary>
        public List<DTOQueryRoleInfo> GetSystemRoles(List<string> roleIds)
        {
            var parameters = new SearchParameters();
            parameters.QueryModel.Items.Add(new ConditionItem { Field = "TTID", Value = UserContext.GetLoginUser().TTID });
            parameters.QueryModel.Items.Add(new ConditionItem { Field = "RoleID", Method = QueryMethod.Contains, Value = roleIds });
            return SCMRoleManageClinet.GetInstance().GetQueryRoleModeList(parameters);
        }

        /// <summary>
        /// User counterpart of GetSystemRoles, filtered on UserID and the login user's TTID.
        /// </summary>
        public List<DTOQueryUserInfo> GetSystemUsers(List<string> userIds)
        {
            var parameters = new SearchParameters();
            parameters.QueryModel.Items.Add(new ConditionItem { Field = "TTID", Value = UserContext.GetLoginUser().TTID });
            parameters.QueryModel.Items.Add(new ConditionItem { Field = "UserID", Method = QueryMethod.Contains, Value = userIds });
            return SCMRoleManageClinet.GetInstance().GetUsers(parameters);
        }
        /// <summary>
        /// Returns the appended string only when it fits in 200 characters; otherwise returns
        /// originVal unchanged.
        /// </summary>
        private string AppendValue(string originVal, string appendVal)
        {
            var result = originVal.UniqueAppend(appendVal);
            if (result.Length <= 200)
            {
                return result;
            }
            return originVal;
        }
        /// <summary>
        /// Turns ROLE_ID/ROLE_NAME conditions into one DI_ID Contains condition: the role
        /// conditions are run against data_insulate_role, and the distinct DI_IDs found replace
        /// them in the search.
        /// </summary>
        private void ConvertRoleCondition(SearchParameters searchParameters)
        {
            var roleFields = new List<string>() { "ROLE_ID", "ROLE_NAME" };
            var items = searchParameters.QueryModel.Items.Where(x => roleFields.Contains(x.Field)).ToList();
            if (items.Count > 0)
            {
                // Only the matched role items are applied here, so the other conditions stay for
                // the main data_insulate query.
                var queryable = repo.GetQueryableByQuery<data_insulate_role>().Where(new QueryModel { Items = items });
                var dataInsulateIds = queryable.Select(x => x.DI_ID).Distinct().ToList();
                searchParameters.QueryModel.Items.RemoveAll(x => roleFields.Contains(x.Field));
                searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "DI_ID", Method = QueryMethod.Contains, Value = dataInsulateIds });
            }
        }

        /// <summary>
        /// Same rewrite as ConvertRoleCondition, using data_insulate_user for USER_ID/USER_NAME
        /// conditions.
        /// </summary>
        private void ConvertUserCondition(SearchParameters searchParameters)
        {
            var userFields = new List<string>() { "USER_ID", "USER_NAME" };
            var items = searchParameters.QueryModel.Items.Where(x => userFields.Contains(x.Field)).ToList();
            if (items.Count > 0)
            {
                var queryable = repo.GetQueryableByQuery<data_insulate_user>().Where(new QueryModel { Items = items });
                var dataInsulateIds = queryable.Select(x => x.DI_ID).Distinct().ToList();
                searchParameters.QueryModel.Items.RemoveAll(x => userFields.Contains(x.Field));
                searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "DI_ID", Method = QueryMethod.Contains, Value = dataInsulateIds });
            }
        }

        /// <summary>
        /// Module names map to type names that GetModuleFieldInfos passes to Type.GetType, and
        /// CheckModuleExist uses the keys as the list of supported modules.
        /// </summary>
        private Dictionary<string, string> GetModuleTypeNames()
        {
            if (moduleTypeNames == null)
            {
                moduleTypeNames = CommonMethod.GetTypeFullNameDic();
            }
            return moduleTypeNames;
        }

        private Dictionary<string, PropertyInfo> GetModuleFieldInfos()
        {
            if (moduleFieldInfos == null)
            {
                moduleFieldInfos = new Dictionary<string, PropertyInfo>();
                // Reads the properties of the module type named by the current record, so
                // dataInsulate must be set before the first call.
                foreach (var pInfo in Type.GetType(GetModuleTypeNames()[dataInsulate.MODULE_NAME]).GetPropertyInfosFromCache())
                {
                    // Keys take the same form as the FIELD values in filters; when two properties
                    // give the same key, the first one found is kept.
                    var key = C.R(pInfo.Name);
                    if (!moduleFieldInfos.ContainsKey(key))
                    {
                        moduleFieldInfos.Add(key, pInfo);
                    }
                }
            }
            return moduleFieldInfos;
        }

        private void CheckReqired(DataInsulateEditDTO editDTO)
        {
            if (string.IsNullOrEmpty(editDTO.DI_ID))
            {
                throw new BusinessException(C.R($"数据隔离ID不能为空"));
            }
            if (string.IsNullOrEmpty(editDTO.MODULE_NAME))
            {
                throw new BusinessException(C.R($"模块名称不能为空"));
            }
        }

        /// <summary>
        /// Rejects any module name that is not a key of the module type dictionary, since filters
        /// for it could not be checked against a type.
        /// </summary>
        private void CheckModuleExist(string moduleName)
        {
            if (!GetModuleTypeNames().ContainsKey(moduleName))
            {
                throw new BusinessException(C.R($"数据隔离不支持模块" + moduleName));
            }
        }
        /// <summary>
        /// Guard for every method that changes an existing record; the message uses the id passed
        /// to Init because no record was found for it.
        /// </summary>
        private void CheckExist()
        {
            if (dataInsulate == null)
            {
                throw new BusinessException(C.R($"数据隔离ID" + relatedData.DataInsulateId + "不存在或已删除"));
            }
        }
        /// <summary>
        /// Create is only allowed when Init found no record for the id, so a duplicate DI_ID is
        /// rejected before insert.
        /// </summary>
        private void CheckIsExisted()
        {
            if (dataInsulate != null)
            {
                throw new BusinessException(C.R($"数据隔离ID" + dataInsulate.DI_ID + "已存在"));
            }
        }

        /// <summary>
        /// Except is a set difference, so every requested id missing from the service result is
        /// reported once, even if it was passed twice.
        /// </summary>
        private void CheckSystemRoleExist(List<string> roleIds, List<DTOQueryRoleInfo> roles)
        {
            var systemRoleIds = roles.Select(x => x.RoleID).ToList();
            var noExistRoleIds = roleIds.Except(systemRoleIds).ToList();
            if (noExistRoleIds.Count > 0)
            {
                throw new BusinessException(C.R($"角色" + string.Join(",", noExistRoleIds) + "在系统中不存在"));
            }
        }

        private void CheckSystemUserIsExist(List<string> userIds, List<DTOQueryUserInfo> users)
        {
            var systemUserIds = users.Select(x => x.UserID).ToList();
            var noExistUserIds = userIds.Except(systemUserIds).ToList();
            if (noExistUserIds.Count > 0)
            {
                throw new BusinessException(C.R($"用户" + string.Join(",", noExistUserIds) + "在系统中不存在"));
            }
        }

        /// <summary>
        /// Each field name is reported once, and all unknown fields go into one message rather than
        /// stopping at the first.
        /// </summary>
        private void CheckFieldExist(List<DataInsulateFilterEditDTO> filters)
        {
            var fieldInfos = GetModuleFieldInfos();
            var fields = filters.Select(x => x.FIELD).Distinct().ToList().Where(x => !fieldInfos.ContainsKey(x)).ToList();
            if (fields.Count > 0)
            {
                throw new BusinessException(C.R($"模块中不存在字段" + string.Join(",", fields)));
            }
        }

        /// <summary>
        /// Picks the allowed operators from the field's property type, with any property carrying
        /// ConvertValueAttribute handled as its own kind; errors for all filters are gathered and
        /// thrown together.
        /// </summary>
        private void CheckOperatorIsCorrect(List<DataInsulateFilterEditDTO> filters)
        {
            var fieldInfos = GetModuleFieldInfos();
            var stringOperators = new Dictionary<string, string>
            {
                { "==",C.R("等于") },
                { "<>",C.R("不等于") },
                { "⊂",C.R("包含") },
                { "⊄",C.R("不包含") },
                { "in",C.R("其中之一") },
                { "ni",C.R("非其中之一") },
                { "mc",C.R("多包含") },
            };
            var numberOperators = new Dictionary<string, string>
            {
                { "==",C.R("等于") },
                { "<>",C.R("不等于") },
                { "≥",C.R("大于等于") },
                { "≤",C.R("小于等于") },
            };
            var convertValueOperators = new Dictionary<string, string>
            {
                { "==",C.R("等于") },
                { "<>",C.R("不等于") },
                { "in",C.R("其中之一") },
                { "ni",C.R("非其中之一") },
            };
            var dateTimeOperators = new Dictionary<string, string>()
            {
                { "sdiff",C.R("几天前") },
                { "ediff",C.R("几天后") },
                { "≥",C.R("大于等于") },
                { "≤",C.R("小于等于") },
            };
            var listOperators = new Dictionary<string, string>()
            {
                 { "in",C.R("其中之一") },
                 { "ni",C.R("非其中之一") },
                 { "mc",C.R("多包含") },
            };
            var errMsg = new StringBuilder();
            foreach (var filter in filters)
            {
                // The attribute is matched by full type name, and a property whose type name fits
                // none of the cases below is accepted with any operator.
                var type = fieldInfos[filter.FIELD];
                var typeFullName = type.PropertyType.FullName;
                if (type.CustomAttributes.Any(x => x.AttributeType.FullName == typeof(ConvertValueAttribute).FullName))
                {
                    typeFullName = $"ConvertValue";
                }
                switch (typeFullName)
                {
                    case "ConvertValue":
                        if (convertValueOperators.ContainsKey(filter.QUERY_METHOD))
                        {
                        }
                        else
                        {
                            // The message lists the display values of the allowed operators, while
                            // the check itself compares QUERY_METHOD with the keys.
                            errMsg.Append($"字段{filter.FIELD}运算符不合法，只能填写" + string.Join(",", convertValueOperators.Values) + ";");
                        }
                        break;
                    case "System.String":
                        if (stringOperators.ContainsKey(filter.QUERY_METHOD))
                        {
                        }
                        else
                        {
                            errMsg.Append($"字段{filter.FIELD}运算符不合法，只能填写" + string.Join(",", stringOperators.Values) + ";");
                        }
                        break;
                    case "System.Decimal":
                        if (numberOperators.ContainsKey(filter.QUERY_METHOD))
                        {
                        }
                        else
                        {
                            errMsg.Append($"字段{filter.FIELD}运算符不合法，只能填写" + string.Join(",", numberOperators.Values) + ";");
                        }
                        break;
                    case "System.DateTime":
                        if (dateTimeOperators.ContainsKey(filter.QUERY_METHOD))
                        {
                        }
                        else
                        {
                            errMsg.Append($"字段{filter.FIELD}运算符不合法，只能填写" + string.Join(",", dateTimeOperators.Values) + ";");
                        }
                        break;
                }
            }
            if (errMsg.Length > 0)
            {
                throw new BusinessException(errMsg.ToString());
            }
        }

        /// <summary>
        /// Filters that share a non-empty GROUPS value must be at least two and must sit on
        /// consecutive rows; e.g. GROUPS A, A, B, B passes, but A, B, A fails because A sits at
        /// positions 0 and 2.
        /// </summary>
        private void CheckMergeIsCorrect(List<DataInsulateFilterEditDTO> filters)
        {
            var errMsg = new StringBuilder();
            int index = 0;
            // Each filter is paired with its position in the list, so adjacency can be checked
            // after grouping.
            var zipped = filters.Select(x => new ZipIndex<string, int>(x.GROUPS, index++)).ToList();
            // GroupBy keeps source order inside each group, so the indices of each group come out
            // ascending.
            var groupList = zipped.GroupBy(x => x.MergeFlag);
            foreach (var group in groupList)
            {
                if (string.IsNullOrEmpty(group.Key))
                {
                    continue;
                }
                // One group can add both messages, e.g. a single row with a flag is also checked
                // for adjacency, which a one-item list always passes.
                if (group.Count() == 1)
                {
                    errMsg.Append($"合并标志" + group.Key + "至少两行数据才能合并");
                }
                if (!IsIncreasing(group.Select(x => x.Index).ToList()))
                {
                    errMsg.Append($"合并标志" + group.Key + "不能跨行合并");
                }
            }
            if (errMsg.Length > 0)
            {
                throw new BusinessException(errMsg.ToString());
            }
        }

        /// <summary>
        /// True when each number is exactly one more than the one before, e.g. 2, 3, 4 passes and
        /// 2, 4 fails; lists of zero or one item pass.
        /// </summary>
        private bool IsIncreasing(List<int> nums)
        {
            for (int i = 1; i < nums.Count; i++)
            {
                if (nums[i] != nums[i - 1] + 1)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
