/*
 * Manages maintenance plans and their per-step status rows: paged listing, lookup, create, edit,
 * delete, status changes and bulk import. Creating a plan, by hand or by import, stores it with
 * status New and then seeds one status row per code of type MaintenancePlanStatus, with only the
 * New row stamped as executed. Edit and delete are allowed only while the plan is still New.
 * UpdateMaintenancePlanStatus moves plans between statuses by stamping or clearing the execution
 * dates on the matching status row. It and the import commit the unit of work themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

using SCM.WMS7.DTO.Customization.Solnoren;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public class MaintenancePlanCustomService : AppServiceBase
    {
        /// <summary>
        /// Serves the generic lookup by ID used by Get; the typed repositories below do the paging,
        /// queries, inserts, updates and batch deletes.
        /// </summary>
        private CrudRepositoryBase _repo;

        readonly CrudRepository<tt_valvatra_maintenance_plan> _maintenance_plan_Repository;
        readonly CrudRepository<maintenance_plan_status> _maintenance_plan_statusRepository;
        readonly CrudRepository<sys_code_detail> _sys_code_detailRepository;

        public MaintenancePlanCustomService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this._repo = unity.Resolve<CrudRepositoryBase>();
            this._maintenance_plan_Repository = unity.Resolve<CrudRepository<tt_valvatra_maintenance_plan>>();
            this._maintenance_plan_statusRepository = unity.Resolve<CrudRepository<maintenance_plan_status>>();
            this._sys_code_detailRepository = unity.Resolve<CrudRepository<sys_code_detail>>();
        }

        /// <summary>
        /// 查询对应的列表数据
        /// </summary>
        /// <param name="queryparameters">查询条件参数</param>
        /// <returns>查询数据列表</returns>
        public List<QueryMaintenancePlanDTO> Search(SearchParameters queryparameters)
        {
            // GetByPage applies the filter and paging held in queryparameters, and the page is
            // materialized before AutoMapper turns each entity into the list DTO.
            List<tt_valvatra_maintenance_plan> entity = _maintenance_plan_Repository.GetByPage(queryparameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<tt_valvatra_maintenance_plan>, List<QueryMaintenancePlanDTO>>(entity);
        }

        /// <summary>
        /// 根据养护计划ID，获得该对象的信息
        /// </summary>
        /// <param name="maintenancePlanId">养护计划ID</param>
        /// <returns>取样容器类型的数据</returns>
        public EditMaintenancePlanDTO GetSamplingContainerByMPId(string maintenancePlanId)
        {
            var entity = _maintenance_plan_Repository.GetByID(maintenancePlanId);
            return WmsAutoMapper.Mapper.Map<tt_valvatra_maintenance_plan, EditMaintenancePlanDTO>(entity);
        }

        /// <summary>
        /// 获得养护计划信息
        /// </summary>
        /// <param name="id">养护计划ID/GUID</param>
        /// <returns>返回的养护计划信息</returns>
        public tt_valvatra_maintenance_plan Get(string id)
        {
            return _repo.GetByID<tt_valvatra_maintenance_plan>(id);
        }

        /// <summary>
        /// 删除指定的养护计划ID和计划状态信息
        /// </summary>
        /// <param name="id">养护计划ID</param>
        public void Delete(string id)
        {
            // CheckExist must run before CheckStatus, which reads MP_STATUS_SC and would fail on a
            // null entity.
            var entity = Get(id);
            CheckExist(entity);
            CheckStatus(entity);
            // Removes every status row seeded for the plan by InsertMpStatus, then the plan row
            // itself.
            _maintenance_plan_statusRepository.BatchDelete(n => n.MAINTENANCE_PLAN_ID == id);
            _maintenance_plan_Repository.BatchDelete(n => n.MAINTENANCE_PLAN_ID == id);
        }

        private void CheckAlreadyExist(string maintenancePlanId)
        {
            if (Get(maintenancePlanId) != null)
            {
                throw new BusinessException(C.R(C.R("养护计划代码") + "【" + maintenancePlanId + "】" + C.R("已存在") + "！"));
            }
        }

        /// <summary>
        /// 检查必须的字段是否都存在
        /// </summary>
        /// <param name="maintenancePlan">待校验的数据</param>
        public void CheckRequire(EditMaintenancePlanDTO maintenancePlan)
        {
            if (string.IsNullOrEmpty(maintenancePlan.MAINTENANCE_PLAN_ID))
            {
                throw new BusinessException(C.R("Inv_000232"));
            }
        }

        /// <summary>
        /// 创建养护计划信息
        /// </summary>
        /// <param name="maintenancePlan">养护计划信息</param>
        public void CreateMaintenancePlan(EditMaintenancePlanDTO maintenancePlan)
        {
            // Validation runs before any mapping. A missing ID fails with Inv_000232 and an
            // existing ID fails with the already-exists message, and nothing is inserted in either
            // case.
            CheckRequire(maintenancePlan);
            CheckAlreadyExist(maintenancePlan.MAINTENANCE_PLAN_ID);

            var entity = new tt_valvatra_maintenance_plan();
            WmsAutoMapper.Mapper.Map(maintenancePlan, entity);
            // The status is forced to New after mapping, so any status carried by the DTO is
            // overwritten; edit and delete depend on this value through CheckStatus.
            entity.MP_STATUS_SC = (int)OrderStatus.New;
            CommonMethod.AutoFillModelData(entity, Unity);
            _maintenance_plan_Repository.Insert(entity);
            InsertMpStatus(maintenancePlan.MAINTENANCE_PLAN_ID);
        }

        /// <summary>
        /// 插入养护的状态数据
        /// </summary>
        /// <param name="planId">计划单的ID</param>
        private void InsertMpStatus(string planId)
        {
            // One status row is created per code of type MaintenancePlanStatus. With no such codes
            // the plan gets no status rows, and UpdateMaintenancePlanStatus then fails for it with
            // Inv_000235.
            var statusList =
                _sys_code_detailRepository.GetByQuery(n => n.SYS_CODE_TYPE == "MaintenancePlanStatus");
            foreach (var next in statusList)
            {
                var entity = new maintenance_plan_status();
                entity.GUID = Guid.NewGuid().ToString("N");
                entity.SEQ_NO = next.SEQ_NO;
                // SYS_CODE must be a numeric string; Convert.ToInt32 throws on anything else and
                // stops the loop part way.
                entity.STATUS = Convert.ToInt32(next.SYS_CODE);
                entity.STATUS_NAME = next.SYS_CODE_DESCR_CH;
                entity.MAINTENANCE_PLAN_ID = planId;
                // Only the New row gets begin and end dates, which marks that step as executed.
                // All other rows keep null dates, which UpdateMaintenancePlanStatus reads as not
                // yet executed.
                if (entity.STATUS == (int)OrderStatus.New)
                {
                    entity.EXECUTE_B_DATE = DateTime.Now;
                    entity.EXECUTE_E_DATE = DateTime.Now;
                }
                CommonMethod.AutoFillModelData(entity, Unity);
                _maintenance_plan_statusRepository.Insert(entity);
            }
        }

        /// <summary>
        /// 检查指定的数据是否存在
        /// </summary>
        /// <param name="origin"></param>
        public void CheckExist(tt_valvatra_maintenance_plan origin)
        {
            if (origin == null)
            {
                throw new BusinessException(C.R("数据不存在或已删除"));
            }
        }

        /// <summary>
        /// 检查当前的数据状态是否符合删除和状态的要求
        /// </summary>
        /// <param name="origin"></param>
        public void CheckStatus(tt_valvatra_maintenance_plan origin)
        {
            // Once the plan has left New, edits and deletes are refused with Inv_000233.
            if (origin.MP_STATUS_SC != (int)OrderStatus.New)
            {
                throw new BusinessException(C.R("Inv_000233"));
            }
        }

        /// <summary>
        /// 编辑对应的养护计划数据
        /// </summary>
        /// <param name="maintenancePlan">个人计划的数据</param>
        public void EditMaintenancePlan(EditMaintenancePlanDTO maintenancePlan)
        {
            // Loads the plan by the DTO's ID and refuses missing or non-New plans. It then maps
            // the DTO over the loaded entity, so fields the mapping does not touch keep their
            // stored values.
            var entity = Get(maintenancePlan.MAINTENANCE_PLAN_ID);
            CheckExist(entity);
            CheckStatus(entity);
            WmsAutoMapper.Mapper.Map(maintenancePlan, entity);
            CommonMethod.AutoFillModelData(entity, Unity);
            _maintenance_plan_Repository.Update(entity);
        }

        /// <summary>
        /// 更新计划单的状态
        /// </summary>
        /// <param name="maintenancePlanIds">计划单的ID集合</param>
        /// <param name="status">指定的状态</param>
        /// <param name="isForward">true代表回退当前状态, false代表推进到指定状态</param>
        /// <param name="check">更新状态前的验证方法</param>
        public bool UpdateMaintenancePlanStatus(List<string> maintenancePlanIds, int status, bool isForward, Action<tt_valvatra_maintenance_plan> check = null)
        {
            // Plans and all their status rows are loaded up front in two queries. IDs with no
            // matching plan are skipped by the loop below without an error.
            var maintenancePlans =
                _maintenance_plan_Repository.GetByQuery(n => maintenancePlanIds.Contains(n.MAINTENANCE_PLAN_ID));
            var mpStatuses =
                _maintenance_plan_statusRepository.GetByQuery(n => maintenancePlanIds.Contains(n.MAINTENANCE_PLAN_ID));
            var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            // The MaintenancePlanStatus code dictionary is keyed by the status number as text and
            // supplies the status name used in error messages.
            var st = CommonMethod.GetSysCodeDictonary("MaintenancePlanStatus", Unity);
            if (st == null)
                throw new BusinessException(string.Format(C.R("Inv_000234"), status));
            var statusStr = st[status.ToString()];
            foreach (var maintenancePlan in maintenancePlans)
            {
                // The optional check runs for each plan before any change and can throw to stop
                // the whole call; because Commit comes after the loop, nothing is committed then.
                check?.Invoke(maintenancePlan);
                // With isForward true this picks the status row of the plan's current status; with
                // false it picks the row of the target status.
                var status_ = mpStatuses.Where(n => n.MAINTENANCE_PLAN_ID == maintenancePlan.MAINTENANCE_PLAN_ID)
                    .ToList()
                    .FirstOrDefault(n => n.STATUS == (isForward ? maintenancePlan.MP_STATUS_SC : status));
                if (status_ == null)
                    throw new BusinessException(string.Format(C.R("Inv_000235"), statusStr));
                if (isForward)
                {
                    // A null end date becomes DateTime.MinValue, whose text contains the year
                    // 0001, so this branch requires the current step to have been executed; it
                    // then clears the step's execution data and the plan's audit data. Example: a
                    // plan at 20 with row 20 stamped, called with status 10 and isForward true,
                    // gets row 20 cleared and ends at status 10.
                    if (status_.EXECUTE_E_DATE.GetValueOrDefault().ToString().IndexOf("0001") > -1)
                        throw new BusinessException(string.Format(C.R("Inv_000236"), statusStr));
                    status_.EXECUTE_B_DATE = null;
                    status_.EXECUTE_E_DATE = null;
                    status_.EXECUTE_BY = string.Empty;
                    maintenancePlan.AUDITED_BY = "";
                    maintenancePlan.AUDITED_DATE = null;
                }
                else
                {
                    // Here the target step must not be executed yet, meaning its end date is null.
                    // It is then stamped with the current time and the login user, who is also
                    // recorded as auditor. Example: a plan at 10 with row 20 unstamped, called
                    // with status 20 and isForward false, gets row 20 stamped and ends at status
                    // 20.
                    if (status_.EXECUTE_E_DATE.GetValueOrDefault().ToString().IndexOf("0001") < 0)
                        throw new BusinessException(string.Format(C.R("Inv_000237"), statusStr));
                    status_.EXECUTE_B_DATE = DateTime.Now;
                    status_.EXECUTE_E_DATE = DateTime.Now;
                    status_.EXECUTE_BY = user.UserID;
                    maintenancePlan.AUDITED_BY = user.UserID;
                    maintenancePlan.AUDITED_DATE = DateTime.Now;
                }
                CommonMethod.AutoFillModelData(status_, Unity);
                _maintenance_plan_statusRepository.Update(status_);
                maintenancePlan.MP_STATUS_SC = status;
                _maintenance_plan_Repository.Update(maintenancePlan);
            }
            // One commit covers every plan in the call; an exception thrown inside the loop skips
            // it.
            UnitOfWork.Commit(true);
            return true;
        }

        /// <summary>
        /// 保存导入的养护计划
        /// </summary>
        /// <param name="ImporData">导入的数据</param>
        /// <returns>输出导入结果</returns>
        public List<SyncResult> SaveImportMaintenancePlan(List<EditMaintenancePlanDTO> ImporData)
        {
            List<SyncResult> checkResult = new List<SyncResult>();
            try
            {
                // A null or empty list is rejected; the catch below rethrows it as a
                // BusinessException with the same message.
                if (ImporData == null || ImporData.Count < 1)
                {
                    throw new Exception(C.R("Inv_000239"));
                }

                var planIdList = ImporData.Select(s => s.MAINTENANCE_PLAN_ID).Distinct().ToList();
                // Existing plans are loaded in one query. Plans inserted earlier in this import
                // are kept in insertedList, so a new ID repeated in the input is inserted once.
                var originList = _maintenance_plan_Repository.GetByQuery(s => planIdList.Contains(s.MAINTENANCE_PLAN_ID));
                var insertedList = new List<tt_valvatra_maintenance_plan>();

                foreach (var importItem in ImporData)
                {
                    // A row without a plan ID is reported as a failure, and the loop moves on to
                    // the next row.
                    if (string.IsNullOrEmpty(importItem.MAINTENANCE_PLAN_ID))
                    {
                        checkResult.Add(new SyncResult()
                        {
                            DATA = importItem,
                            ERROR_MSG = C.R("Inv_000240"),
                            IS_OK = "N"
                        });
                        continue;
                    }
                    tt_valvatra_maintenance_plan entity = originList.FirstOrDefault(n => n.MAINTENANCE_PLAN_ID.Equals(importItem.MAINTENANCE_PLAN_ID));
                    var inserted = insertedList.FirstOrDefault(n => n.MAINTENANCE_PLAN_ID.Equals(importItem.MAINTENANCE_PLAN_ID));
                    // A repeated new ID only maps its later values onto the entity already queued
                    // for insert. The last row wins, and there is no second insert or second
                    // status seeding.
                    if (inserted != null)
                    {
                        WmsAutoMapper.Mapper.Map(importItem, inserted);
                        inserted.MP_STATUS_SC = (int)OrderStatus.New;
                        CommonMethod.AutoFillModelData(inserted, Unity);
                        continue;
                    }
                    // Example: input rows A, A, empty and B, where A is new and B exists past New.
                    // A is inserted once with its status rows, the empty row gets Inv_000240 and B
                    // gets Inv_000241, so two results are returned.
                    if (entity == null)
                    {
                        entity = new tt_valvatra_maintenance_plan();
                        WmsAutoMapper.Mapper.Map(importItem, entity);
                        entity.MP_STATUS_SC = (int)OrderStatus.New;
                        CommonMethod.AutoFillModelData(entity, Unity);
                        _maintenance_plan_Repository.Insert(entity);
                        InsertMpStatus(entity.MAINTENANCE_PLAN_ID);
                        insertedList.Add(entity);
                    }
                    else
                    {
                        // An existing plan that has left New cannot be overwritten by import and
                        // is reported with its ID.
                        if (entity.MP_STATUS_SC != (int)OrderStatus.New)
                        {
                            checkResult.Add(new SyncResult()
                            {
                                DATA = importItem,
                                ERROR_MSG = string.Format(C.R("Inv_000241"), entity.MAINTENANCE_PLAN_ID),
                                IS_OK = "N"
                            });
                            continue;
                        }
                        else
                        {
                            // An existing plan still at New is overwritten in place and kept at
                            // New; its status rows are left unchanged.
                            WmsAutoMapper.Mapper.Map(importItem, entity);
                            entity.MP_STATUS_SC = (int)OrderStatus.New;
                            CommonMethod.AutoFillModelData(entity, Unity);
                            _maintenance_plan_Repository.Update(entity);
                        }
                    }

                }
                // Commits once after all rows. Rows that succeed add nothing to the result, so it
                // lists only rejected rows.
                UnitOfWork.Commit(true);
            }
            catch (Exception ex)
            {
                // Any failure, including validation and commit errors, comes out as a
                // BusinessException that carries only the original message.
                throw new BusinessException(ex.Message);
            }

            return checkResult;
        }
    }
}
