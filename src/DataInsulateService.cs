/*
 * Manages data-isolation definitions: a header record plus its rule rows, role assignments and
 * user assignments, all linked by DI_ID. Saving a definition updates or inserts the header,
 * replaces its whole rule set, and commits through the shared unit of work. Deleting removes each
 * id's user, role and rule rows before the header, with one commit after all ids. Role and user
 * assignment refuses a duplicate by returning a localized message, and otherwise appends a row
 * with the next LINE_ID and commits, returning an empty string. Each record written here goes
 * through AutoFillModelData before it is inserted or updated.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.BaseClass.Service;
namespace SCM.WMS7.Service
{
    /// <summary>
    /// 数据隔离服务
    /// </summary>
    public class DataInsulateService : BaseService, IDataInsulateService
    {
        private readonly CrudRepository<data_insulate> _dataInsulateRepository;
        private readonly CrudRepository<data_insulate_rule> _dataInsulateRuleRepository;
        private readonly CrudRepository<data_insulate_role> _dataInsulateRoleRepository;
        private readonly CrudRepository<data_insulate_user> _dataInsulateUserRepository;
        /// <summary>
        /// Each write path below ends with Commit(true) on this unit of work; the
        /// duplicate-rejection returns exit before any write or commit.
        /// </summary>
        private readonly UnitOfWork<scmwmsContext> _unitofWork;
        private readonly IWmsWorkContext _unity;


        public DataInsulateService(CrudRepository<data_insulate> dataInsulateRepository,
                                   CrudRepository<data_insulate_rule> dataInsulateRuleRepository,
                                   CrudRepository<data_insulate_role> dataInsulateRoleRepository,
                                   CrudRepository<data_insulate_user> dataInsulateUserRepository,
                                   UnitOfWork<scmwmsContext> UnitofWork,
                                   IWmsWorkContext unity)
        {
            _dataInsulateRepository = dataInsulateRepository;
            _dataInsulateRuleRepository = dataInsulateRuleRepository;
            _dataInsulateRoleRepository = dataInsulateRoleRepository;
            _dataInsulateUserRepository = dataInsulateUserRepository;
            _unitofWork = UnitofWork;
            _unity = unity;
        }

        #region IBaseService
        /// <summary>
        /// 自动填充基础属性
        /// </summary>
        /// <param name="oraModel"></param>
        public void AutoFillModelData<T>(T oraModel)
        {
            // The work-context extension fill runs first and the base-class fill second, so any
            // property both set ends with the base-class value.
            oraModel.AutoFillModelData(_unity, false);
            base.AutoFillModelData((object)oraModel);
        }
        #endregion

        /// <summary>
        /// 保存数据隔离
        /// </summary>
        public void SaveDataInsulate(DataInsulateEditDTO dataInsulateDTO, List<RuleSetValue> qtRuleSetValues)
        {
            var userContext = UserContext.GetLoginUser();

            // An existing record with a non-empty DI_ID is updated in place from the DTO;
            // otherwise a new record is mapped from the DTO and inserted.
            data_insulate oData = _dataInsulateRepository.GetByID(dataInsulateDTO.DI_ID);

            if (oData != null && !string.IsNullOrEmpty(oData.DI_ID))
            {
                WmsAutoMapper.Mapper.Map(dataInsulateDTO, oData);
                this.AutoFillModelData(oData);
                _dataInsulateRepository.Update(oData);
            }
            else
            {
                oData = new data_insulate();

                WmsAutoMapper.Mapper.Map(dataInsulateDTO, oData);
                this.AutoFillModelData(oData);
                _dataInsulateRepository.Insert(oData);
            }


            // Rules are keyed by dataInsulateDTO.DI_ID, not by oData, so the DTO must carry the id
            // even on insert. Old rules are deleted first, so a null or empty rule list leaves the
            // definition with no rules.
            _dataInsulateRuleRepository.Delete(dir => dir.DI_ID == dataInsulateDTO.DI_ID);
            if (qtRuleSetValues != null && qtRuleSetValues.Any())
            {
                // The GUID prefix is the local time down to six fractional-second digits, and each
                // rule appends subGuid + 100, so with prefix P the rules get P100, P101, P102 and
                // stay unique within one save.
                string guid = DateTime.Now.ToString("yyyyMMddHHmmssffffff");
                int subGuid = 0;
                foreach (var itemDetail in qtRuleSetValues)
                {
                    data_insulate_rule dir = new data_insulate_rule
                    {
                        GUID = guid + (subGuid + 100).ToString(),
                        DI_ID = dataInsulateDTO.DI_ID,
                        FIELD = itemDetail.FiledValue,
                        QUERY_METHOD = itemDetail.Op,
                        GROUPS = itemDetail.Group,
                        LOGIC = itemDetail.Logic,
                        OBJ_VALUE = itemDetail.Val,
                        SORTID = itemDetail.SortId,
                    };
                    AutoFillModelData(dir);
                    _dataInsulateRuleRepository.Insert(dir);
                    subGuid++;
                }
            }
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 删除数据隔离
        /// </summary>
        public void DeleteDataInsulate(List<string> ids)
        {
            // Child rows are removed before the header for each id; an empty list deletes nothing
            // but still reaches the commit.
            foreach (var diID in ids)
            {
                _dataInsulateUserRepository.Delete(diu => diu.DI_ID == diID);
                _dataInsulateRoleRepository.Delete(dir => dir.DI_ID == diID);
                _dataInsulateRuleRepository.Delete(dir => dir.DI_ID == diID);
                _dataInsulateRepository.Delete(diID);
            }
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 保存数据隔离角色
        /// </summary>
        public string SaveDataInsulateRole(string diID, string roleID)
        {
            decimal lineID = 1;
            //判断数据库中是否已经存在了该角色
            var roles = _dataInsulateRoleRepository.GetByQuery(dir => dir.DI_ID == diID).ToList();
            if (roles != null && roles.Any())
            {
                // Duplicates are matched only on ROLE_ID within this DI_ID, so the same role can
                // still be assigned to other definitions.
                data_insulate_role existRole = roles.Find(dir => dir.ROLE_ID == roleID);
                if (existRole != null && !string.IsNullOrEmpty(existRole.DI_ID))
                {
                    // The duplicate message is returned before any insert, so nothing is written
                    // or committed for this call.
                    return C.R("DataInsulateService_000001");
                }
                lineID = roles.Max(a => a.LINE_ID) + 1;
            }
            var dataInsulateRole = new data_insulate_role()
            {
                DI_ID = diID,
                LINE_ID = lineID,
                ROLE_ID = roleID,
            };
            AutoFillModelData(dataInsulateRole);
            _dataInsulateRoleRepository.Insert(dataInsulateRole);
            _unitofWork.Commit(true);
            // An empty string tells the caller the role was saved; any non-empty return is the
            // error text.
            return "";
        }

        /// <summary>
        /// 保存数据隔离用户
        /// </summary>
        public string SaveDataInsulateUser(string diID, string userID)
        {
            // Same numbering as for roles: 1 for the first user, otherwise the highest existing
            // LINE_ID plus one.
            decimal lineID = 1;
            //判断数据库中是否已经存在了该用户
            var users = _dataInsulateUserRepository.GetByQuery(diu => diu.DI_ID == diID).ToList();
            if (users != null && users.Any())
            {
                data_insulate_user existUser = users.Find(diu => diu.USER_ID == userID);
                if (existUser != null && !string.IsNullOrEmpty(existUser.DI_ID))
                {
                    // This reuses the role method's message key, so a duplicate user yields the
                    // same text as a duplicate role and nothing is saved.
                    return C.R("DataInsulateService_000001");
                }
                lineID = users.Max(a => a.LINE_ID) + 1;
            }
            var dataInsulateUser = new data_insulate_user()
            {
                DI_ID = diID,
                LINE_ID = lineID,
                USER_ID = userID,
            };
            AutoFillModelData(dataInsulateUser);
            _dataInsulateUserRepository.Insert(dataInsulateUser);
            _unitofWork.Commit(true);
            // An empty string signals the user assignment was inserted and committed.
            return "";
        }
    }



}
