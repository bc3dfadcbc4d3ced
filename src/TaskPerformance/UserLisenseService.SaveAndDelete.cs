/*
 * Saves, reorders and deletes user license headers (user_lisense) and their per-rule detail rows
 * (user_lisense_detail). Writes go through _crud or _baseDataEx, and _unitofWork.Notify then
 * receives the affected entities or stub entities carrying only their keys. Most methods commit
 * and then refresh the license cache through CacheManagerEx.SetUserLisense. Reordering records the
 * rule id in taskAssignRuleId before validating, so error messages can name the rule. It uses the
 * shared lisenseDetails list when that list is set. Batch user deletion commits per user and
 * reports each outcome instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Autofac;
using Quantum.Framework;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Fetch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.Enum;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.TaskPerformance
{
    public partial class UserLisenseService : BaseService, IUserLisenseService
    {
        /// <summary>
        /// Removes each user's detail rows under the rule, limited to one rule line when lineid is
        /// nonzero; zero means all lines. Nothing is committed here, and the result is always true.
        /// </summary>
        public bool UserLisenseCancelAuthorization(string ruleid, List<string> userInfoIdList, decimal lineid = 0)
        {
            // This read happens before the deletes, so the rows still exist to pass to Notify. It
            // filters by rule and user only and ignores lineid.
            var usermodel = _crud.Get<user_lisense_detail>(d => d.TASK_ASSIGN_RULE_ID == ruleid && userInfoIdList.Contains(d.USER_ID), false);
            foreach (string item in userInfoIdList)
            {
                if (lineid != 0)
                {
                    // The cast lets the decimal argument be compared with the column's nullable
                    // type.
                    _baseDataEx.Delete<user_lisense_detail>(d => d.TASK_ASSIGN_RULE_ID == ruleid && d.USER_ID == item && d.TASK_ASSIGN_RULE_LINE_ID == (decimal?)lineid);
                }
                else
                {
                    _baseDataEx.Delete<user_lisense_detail>(d => d.TASK_ASSIGN_RULE_ID == ruleid && d.USER_ID == item);
                }
            }
            if (usermodel != null)
            {
                _unitofWork.Notify(_unity, new List<object>()
                {
                    usermodel
                });
            }
            return true;
        }
        /// <summary>
        /// 修改分派顺序
        /// </summary>
        public void SetTaskAssignSequence(string ruleId, List<string> userIds, decimal taskAssignSequence)
        {
            // Every listed user gets the same sequence value, and the overload below runs with
            // lineid left at 0.
            SetTaskAssignSequence(ruleId, userIds.Select(n =>
            {
                return new UserAuthorzationQueryDTO() { USER_ID = n, TASK_ASSIGN_SEQUENCE = taskAssignSequence };
            }).ToList());
        }

        /// <summary>
        /// 修改分派顺序
        /// </summary>
        public void SetTaskAssignSequence(string ruleId, List<UserAuthorzationQueryDTO> taskAssignSequences, decimal lineid = 0)
        {
            // This must run before the checks, because CheckUserAuthorization puts
            // taskAssignRuleId into its error message.
            Init(ruleId);
            CheckTaskAssignSequence(taskAssignSequences);
            // Duplicate user ids collapse to their first entry. For example, entries (u1,3) and
            // (u1,5) give u1 the sequence 3.
            var userMaps = taskAssignSequences.GroupBy(n => n.USER_ID).ToDictionary(n => n.Key, n => n.First());
            List<string> userIds = userMaps.Keys.ToList();
            // When the lisenseDetails field is non-null, those rows are used as they are, with no
            // query and no lineid filter.
            var checkUserLisences = lisenseDetails ?? GetUserLisenses(ruleId, userIds, lineid);
            CheckUserAuthorization(checkUserLisences, userIds);
            foreach (var userLisec in checkUserLisences)
            {
                // Each row's USER_ID is used as a key into userMaps. A row whose user was not
                // requested makes the indexer throw.
                userLisec.TASK_ASSIGN_SEQUENCE = userMaps[userLisec.USER_ID].TASK_ASSIGN_SEQUENCE;
                this.AutoFillModelData(userLisec);
            }
            // No insert or update call is made here; the changed rows are saved by this commit.
            _unitofWorkWrap.Commit();
        }

        private void Init(string ruleId)
        {
            taskAssignRuleId = ruleId;
        }

        private void CheckUserAuthorization(List<user_lisense_detail> userLisenses, List<string> userIds)
        {
            // When the counts are equal, the set check is skipped entirely. When they differ but
            // every requested id has a row, the method returns. For example, 2 ids and 3 rows
            // happen when one user has rows on two lines.
            if (userLisenses.Count != userIds.Count)
            {
                var diff = userIds.Except(userLisenses.Select(n => n.USER_ID));
                if (diff.Count() == 0)
                {
                    return;
                }
                // The message lists all missing user ids, joined with commas.
                throw new BusinessException(string.Format(C.R("TaskPerformance_000845"), C.R("TASK_ASSIGN_RULE_ID"), taskAssignRuleId, C.R("USER_ID"), string.Join(","
                    , diff), C.R("TASK_ASSIGN_SEQUENCE")));
            }
        }

        private List<user_lisense_detail> GetUserLisenses(string ruleId, List<string> userIds, decimal lineid)
        {
            if (lineid != 0)
            {
                // A nonzero lineid also limits the rows to that rule line.
                return _crud.GetByQuery<user_lisense_detail>(n => n.TASK_ASSIGN_RULE_ID == ruleId && n.TASK_ASSIGN_RULE_LINE_ID == lineid && userIds.Contains(n.USER_ID), true);
            }
            return _crud.GetByQuery<user_lisense_detail>(n => n.TASK_ASSIGN_RULE_ID == ruleId && userIds.Contains(n.USER_ID), true);
        }

        private void CheckTaskAssignSequence(List<UserAuthorzationQueryDTO> taskAssignSequences)
        {
            // A null sequence passes, while zero or a negative value fails. The exception names
            // only the first offending user.
            var errorModel = taskAssignSequences.FirstOrDefault(n => n.TASK_ASSIGN_SEQUENCE <= 0 && n.TASK_ASSIGN_SEQUENCE != null);
            if (errorModel != null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("TaskPerformance_000833"), Quantum.FrameWorkCore.WebUI.C.R("USER_ID"), errorModel.USER_ID, Quantum.FrameWorkCore.WebUI.C.R("TASK_ASSIGN_SEQUENCE")));
            }
        }

        public UserLisenseEditDTO GetUserLisenseEditDTO(string GUID)
        {
            // Loads the license header identified by GUID and returns it mapped into the edit DTO.
            return _baseDataEx.GetEditModel<user_lisense, UserLisenseEditDTO>(GUID);
        }

        /// <summary>
        /// 保存新增用户许可
        /// </summary>
        public bool SaveUserLisense(UserLisenseEditDTO model)
        {

            var userid = model.USER_ID;
            var cackeManager = _unity.Resolve<CacheManagerEx>();
            // The header is looked up by USER_ID, so a user has at most one user_lisense row here.
            var editModel = _crud.GetByID<user_lisense>(userid);
            // With no row, a new one is inserted. Otherwise the DTO is mapped onto the loaded
            // entity, and the commit saves that update.
            if (editModel == null)
            {
                editModel = new user_lisense();
                WmsAutoMapper.Mapper.Map(model, editModel);
                this.AutoFillModelData(editModel);
                CommonMethod.ConvertNULL<user_lisense>(editModel);
                _crud.Insert(editModel);
            }
            else
            {
                WmsAutoMapper.Mapper.Map(model, editModel);
                this.AutoFillModelData(editModel);
                CommonMethod.ConvertNULL<user_lisense>(editModel);
            }
            // Here the cache is refreshed before the commit, whereas the batch methods refresh it
            // after committing.
            cackeManager.SetUserLisense();
            _unitofWork.Notify(_unity, new List<object>() { new user_lisense { USER_ID = editModel.USER_ID } });
            _unitofWork.Commit(true);
            return true;
        }

        /// <summary>
        /// 批量保存用户许可
        /// </summary>
        public bool SaveUserLisenses(List<UserLisenseEditDTO> models)
        {
            // This is a deferred sequence over models, evaluated inside the query below.
            var userids = models.Select(c => c.USER_ID);
            var editModels = _crud.GetByQuery<user_lisense>(c => userids.Contains(c.USER_ID), true).ToList();
            foreach (var model in models)
            {
                // Each DTO is matched to an existing header by USER_ID. A DTO with no match
                // becomes an insert.
                user_lisense editModel = editModels.FirstOrDefault(c => c.USER_ID.Equals(model.USER_ID));
                if (editModel == null)
                {
                    editModel = new user_lisense();
                    WmsAutoMapper.Mapper.Map(model, editModel);
                    this.AutoFillModelData(editModel);
                    CommonMethod.ConvertNULL<user_lisense>(editModel);
                    _crud.Insert(editModel);
                }
                else
                {
                    WmsAutoMapper.Mapper.Map(model, editModel);
                    this.AutoFillModelData(editModel);
                    CommonMethod.ConvertNULL<user_lisense>(editModel);
                }
            }
            // Notify receives only headers that existed before the call, never the newly inserted
            // ones. If none existed, the list is empty.
            _unitofWork.Notify(_unity, editModels.Select(s => new user_lisense() { USER_ID = s.USER_ID }).ToList<object>());
            _unitofWork.Commit(true);
            _unity.Resolve<CacheManagerEx>().SetUserLisense();
            return true;
        }

        /// <summary>
        /// 保存用户许可明细
        /// </summary>
        public bool SaveUserLisenseDetail(UserLisenseDetailEditDTO model)
        {
            // This always inserts without checking for an existing detail row, and the inserted
            // entity itself is passed to Notify.
            var editModel = new user_lisense_detail();
            WmsAutoMapper.Mapper.Map(model, editModel);
            this.AutoFillModelData(editModel);
            CommonMethod.ConvertNULL<user_lisense_detail>(editModel);
            _crud.Insert(editModel);
            _unitofWork.Notify(_unity, new List<object>() { editModel });
            _unitofWork.Commit(true);
            _unity.Resolve<CacheManagerEx>().SetUserLisense();
            return true;
        }

        /// <summary>
        /// 批量删除用户许可
        /// </summary>
        public List<SyncResult> DeleteUserLisense(List<string> userids)
        {
            // The result holds one entry per input id, in input order.
            List<SyncResult> result = new List<SyncResult>();
            foreach (var id in userids)
            {
                try
                {
                    var columns = new List<string> { "USER_ID" };
                    var ids = new List<string> { id };
                    // Header and detail rows are deleted by USER_ID and committed per user. A
                    // later failure leaves earlier users deleted.
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "USER_LISENSE", columns, ids, null);
                    CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "USER_LISENSE_DETAIL", columns, ids, null);
                    _unitofWork.Commit(true);
                    _unity.Resolve<CacheManagerEx>().SetUserLisense();
                    result.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = id,
                        DATA_LINE_ID = "",
                        IS_OK = "Y",
                        ERROR_MSG = ""
                    });
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = id,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = ex.Message
                    });
                }
            }
            // Only one stub, carrying the first id, is notified, whether or not that id was
            // deleted successfully.
            if (userids.Count > 0)
                _unitofWork.Notify(_unity, new List<object> { new user_lisense() { USER_ID = userids.First() } });
            return result;
        }
        /// <summary>
        /// 批量删除用户许可明细
        /// </summary>
        public bool DeleteUserLisenseDetail(List<string> guids)
        {
            // Rows are deleted by GUID. An empty list still commits and refreshes the cache, but
            // nothing is notified.
            _crud.Delete<user_lisense_detail>(d => guids.Contains(d.GUID));
            if (guids.Count > 0)
                _unitofWork.Notify(_unity, new List<object> { new user_lisense_detail() { GUID = guids.First() } });
            _unitofWork.Commit(true);
            _unity.Resolve<CacheManagerEx>().SetUserLisense();
            return true;
        }
    }
}
