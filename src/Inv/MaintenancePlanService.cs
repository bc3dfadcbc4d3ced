/*
 * Maintains maintenance plans and, for each plan, a set of status rows built from the
 * "MaintenancePlanStatus" system codes. Create inserts a plan forced to New together with its
 * status rows; Edit and both Deletes accept only plans still in New. UpdateMaintenancePlanStatus
 * moves plans to a given status. It either stamps the target status row with time and user or,
 * when isForward is true, clears the row of the current status. SaveMaintenancePlan,
 * UpdateMaintenancePlanStatus, the list Delete and SaveImportMaintenancePlan call
 * _punitOfWork.Commit; Create, Edit and Delete(string) only queue changes for a later commit.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.Framework;
using AutoMapper;

namespace SCM.WMS7.Service.Inv
{
    public class MaintenancePlanService : BaseService, IMaintenancePlanService
    {
        private readonly Quantum.FrameWorkCore.EFEx.CrudRepository<maintenance_plan> _maintenance_plan_Repository;
        private readonly Quantum.FrameWorkCore.EFEx.CrudRepository<maintenance_plan_status> _maintenance_plan_statusRepository;
        private readonly Quantum.FrameWorkCore.EFEx.CrudRepository<sys_code_detail> _sys_code_detailRepository;
        private Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> _punitOfWork;
        /// <summary>
        /// Passed to CommonMethod.GetSysCodeDictonary to look up status names.
        /// </summary>
        private Quantum.Framework.IWmsWorkContext pubunity;
        /// <summary>
        /// The untyped repository backs Get, Search and the existence checks; the typed
        /// repositories handle writes and the other reads.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        public MaintenancePlanService(CrudRepositoryBase repo, Quantum.FrameWorkCore.EFEx.CrudRepository<maintenance_plan> maintenance_plan_taskRepository, CrudRepository<maintenance_plan_status> maintenance_plan_statusRepository, CrudRepository<sys_code_detail> sys_code_detailRepository, UnitOfWork<scmwmsContext> punitOfWork, IWmsWorkContext _pubunity)
        {
            _maintenance_plan_Repository = maintenance_plan_taskRepository;
            _maintenance_plan_statusRepository = maintenance_plan_statusRepository;
            _sys_code_detailRepository = sys_code_detailRepository;
            _punitOfWork = punitOfWork;
            this.repo = repo;
            pubunity = _pubunity;
        }

        /// <summary>
        /// 查询盘点容器计划
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        public List<MaintenancePlanQueryDTO> SearchSamplingContainer(SearchParameters queryparameters)
        {
            List<maintenance_plan> maintenancePlan = _maintenance_plan_Repository.GetByPage(queryparameters).ToList();
            return WmsAutoMapper.Mapper.Map<List<maintenance_plan>, List<MaintenancePlanQueryDTO>>(maintenancePlan);
        }

        /// <summary>
        /// 获取一个盘点容器计划
        /// </summary>
        /// <param name="maintenancePlanId"></param>
        /// <returns></returns>
        public MaintenancePlanEditDTO GetSamplingContainerByMPId(string maintenancePlanId)
        {
            maintenance_plan maintenancePlan = _maintenance_plan_Repository.GetByID(maintenancePlanId);
            return WmsAutoMapper.Mapper.Map<maintenance_plan, MaintenancePlanEditDTO>(maintenancePlan);
        }
        public List<maintenance_plan> Search(SearchParameters searchParameters)
        {
            return repo.GetByPage<maintenance_plan>(searchParameters).ToList();
        }
        public maintenance_plan Get(string id)
        {
            return repo.GetByID<maintenance_plan>(id);
        }
        public bool SaveMaintenancePlan(MaintenancePlanEditDTO maintenancePlan)
        {
            // Whether the plan exists decides between insert and update. Both paths only queue
            // changes, which the single Commit below saves together.
            maintenance_plan maintenancePlanInfo = _maintenance_plan_Repository.GetByID(maintenancePlan.MAINTENANCE_PLAN_ID);
            if (maintenancePlanInfo == null)
            {
                Create(maintenancePlan);
            }
            else
            {
                Edit(maintenancePlan);
            }
            // Create or Edit throw before this line when a check fails, so nothing is committed
            // then.
            _punitOfWork.Commit();
            return true;
        }

        public void Edit(MaintenancePlanEditDTO maintenancePlan)
        {
            // Re-read through the untyped repository. CheckExist then CheckStatus must pass before
            // the DTO is mapped onto the loaded entity in place.
            maintenance_plan maintenancePlanInfo = Get(maintenancePlan.MAINTENANCE_PLAN_ID);
            CheckExist(maintenancePlanInfo);
            CheckStatus(maintenancePlanInfo);
            WmsAutoMapper.Mapper.Map<MaintenancePlanEditDTO, maintenance_plan>(maintenancePlan, maintenancePlanInfo);
            AutoFillModelData(maintenancePlanInfo);
            _maintenance_plan_Repository.Update(maintenancePlanInfo);
        }

        public void CheckExist(maintenance_plan origin)
        {
            if (origin == null)
            {
                throw new BusinessException(C.R("AllocationController_000004"));
            }
        }

        public void CheckStatus(maintenance_plan origin)
        {
            // A plan can be edited or deleted only while MP_STATUS_SC is still OrderStatus.New.
            if (origin.MP_STATUS_SC != OrderStatus.New)
            {
                throw new BusinessException(C.R("Inv_000233"));
            }
        }
        public void Create(MaintenancePlanEditDTO maintenancePlan)
        {
            // The id check comes first because CheckAlreadyExist looks the plan up by that id.
            CheckRequire(maintenancePlan);
            CheckAlreadyExist(maintenancePlan.MAINTENANCE_PLAN_ID);
            maintenance_plan maintenancePlanInfo = new maintenance_plan();
            WmsAutoMapper.Mapper.Map<MaintenancePlanEditDTO, maintenance_plan>(maintenancePlan, maintenancePlanInfo);
            // Set after mapping, so any status carried by the DTO is overwritten.
            maintenancePlanInfo.MP_STATUS_SC = OrderStatus.New;
            AutoFillModelData(maintenancePlanInfo);
            _maintenance_plan_Repository.Insert(maintenancePlanInfo);
            // Status rows are queued after the plan, one per system code.
            InsertMpStatus(maintenancePlan.MAINTENANCE_PLAN_ID);
        }

        private void CheckAlreadyExist(string maintenancePlanId)
        {
            if (Get(maintenancePlanId) != null)
            {
                throw new BusinessException(C.R("MaintenancePlanService_00001").FormatStr(maintenancePlanId));
            }
        }
        public void CheckRequire(MaintenancePlanEditDTO maintenancePlan)
        {
            if (string.IsNullOrEmpty(maintenancePlan.MAINTENANCE_PLAN_ID))
            {
                throw new BusinessException(C.R("Inv_000232"));
            }
        }

        private void InsertMpStatus(string planId)
        {
            // One row is built per code of this type. SYS_CODE must be numeric, since
            // Convert.ToInt32 throws FormatException otherwise.
            List<sys_code_detail> syscodelists = _sys_code_detailRepository.GetByQuery(n => n.SYS_CODE_TYPE == "MaintenancePlanStatus").ToList();
            foreach (var syscode in syscodelists)
            {
                maintenance_plan_status maintenance_Plan_Status = new maintenance_plan_status();
                // The "N" format gives 32 hex digits with no hyphens.
                maintenance_Plan_Status.GUID = Guid.NewGuid().ToString("N");
                maintenance_Plan_Status.SEQ_NO = syscode.SEQ_NO;
                maintenance_Plan_Status.STATUS = Convert.ToInt32(syscode.SYS_CODE);
                maintenance_Plan_Status.STATUS_NAME = syscode.SYS_CODE_DESCR_CH;
                maintenance_Plan_Status.MAINTENANCE_PLAN_ID = planId;
                // Only the row for the New status gets both dates, which marks that step done at
                // creation. The other rows stay without an end date, and
                // UpdateMaintenancePlanStatus reads that as not yet executed.
                if (maintenance_Plan_Status.STATUS == OrderStatus.New)
                {
                    maintenance_Plan_Status.EXECUTE_B_DATE = DateTime.Now;
                    maintenance_Plan_Status.EXECUTE_E_DATE = DateTime.Now;
                }
                AutoFillModelData(maintenance_Plan_Status);
                _maintenance_plan_statusRepository.Insert(maintenance_Plan_Status);
            }
        }
        /// <summary>
        /// 更新盘点容器计划状态
        /// </summary>
        /// <param name="maintenancePlanIds">盘点容器计划ID</param>
        /// <param name="status">要修改的状态</param>
        /// <param name="isForward">是否向前</param>
        /// <returns></returns>
        public bool UpdateMaintenancePlanStatus(List<string> maintenancePlanIds, int status, bool isForward, Action<maintenance_plan> check = null)
        {
            List<maintenance_plan> maintenancePlans = _maintenance_plan_Repository.GetByQuery(n => maintenancePlanIds.Contains(n.MAINTENANCE_PLAN_ID)).ToList();
            List<maintenance_plan_status> maintenancePlanStatus = _maintenance_plan_statusRepository.GetByQuery(n => maintenancePlanIds.Contains(n.MAINTENANCE_PLAN_ID)).ToList();
            DTO_LOGIN_USER_INFO userInfo = UserContext.GetLoginUser();
            // A null dictionary aborts the call. A status missing from the dictionary makes the
            // indexer below throw KeyNotFoundException.
            Dictionary<string, string> statusDictionary = CommonMethod.GetSysCodeDictonary("MaintenancePlanStatus", pubunity);
            if (statusDictionary == null)
            {
                throw new BusinessException(string.Format(C.R("Inv_000234"), status));
            }
            string statusName = statusDictionary[status.ToString()];
            foreach (maintenance_plan maintenancePlan in maintenancePlans)
            {
                if (check != null)
                {
                    check(maintenancePlan);
                }
                // Forward picks the row for the plan's current status; otherwise it picks the row
                // for the target status. Example: a plan at status 2 with target 3 uses row 2 when
                // isForward is true and row 3 when it is false.
                maintenance_plan_status maintenancePlanStatusInfo = maintenancePlanStatus.Where(n => n.MAINTENANCE_PLAN_ID == maintenancePlan.MAINTENANCE_PLAN_ID).ToList().Where(n => n.STATUS == (isForward ? maintenancePlan.MP_STATUS_SC : status)).FirstOrDefault();
                if (maintenancePlanStatusInfo == null)
                {
                    throw new BusinessException(string.Format(C.R("Inv_000235"), statusName));
                }
                if (isForward)
                {
                    // A null end date becomes DateTime.MinValue, whose text holds year "0001", so
                    // this test treats the step as never executed. Forward requires the current
                    // step to be executed and then undoes it.
                    if (maintenancePlanStatusInfo.EXECUTE_E_DATE.GetValueOrDefault().ToString().IndexOf("0001") > -1)
                    {
                        throw new BusinessException(string.Format(C.R("Inv_000236"), statusName));
                    }
                    // Clearing the row's dates and executor, together with the plan's audit
                    // fields, leaves the step unexecuted again.
                    maintenancePlanStatusInfo.EXECUTE_B_DATE = null;
                    maintenancePlanStatusInfo.EXECUTE_E_DATE = null;
                    maintenancePlanStatusInfo.EXECUTE_BY = string.Empty;

                    maintenancePlan.AUDITED_BY = "";
                    maintenancePlan.AUDITED_DATE = null;
                }
                else
                {
                    // The opposite test: the target step must not be executed yet.
                    if (maintenancePlanStatusInfo.EXECUTE_E_DATE.GetValueOrDefault().ToString().IndexOf("0001") < 0)
                    {
                        throw new BusinessException(string.Format(C.R("Inv_000237"), statusName));
                    }
                    // Both dates get the current time, and the logged-in user becomes both the
                    // executor and the plan auditor.
                    maintenancePlanStatusInfo.EXECUTE_B_DATE = DateTime.Now;
                    maintenancePlanStatusInfo.EXECUTE_E_DATE = DateTime.Now;

                    maintenancePlanStatusInfo.EXECUTE_BY = userInfo.UserID;

                    maintenancePlan.AUDITED_BY = userInfo.UserID;
                    maintenancePlan.AUDITED_DATE = DateTime.Now;
                }
                AutoFillModelData(maintenancePlanStatusInfo);
                _maintenance_plan_statusRepository.Update(maintenancePlanStatusInfo);
                // The plan takes the requested status in both branches.
                maintenancePlan.MP_STATUS_SC = status;
                _maintenance_plan_Repository.Update(maintenancePlan);
            }
            _punitOfWork.Commit();
            return true;
        }
        public bool Delete(List<string> maintenancePlanIds)
        {
            // A single plan not in New rejects the whole batch; ids with no plan are ignored.
            if (_maintenance_plan_Repository.GetByQuery(n => maintenancePlanIds.Contains(n.MAINTENANCE_PLAN_ID)).Any(n => n.MP_STATUS_SC != OrderStatus.New)) {
                throw new BusinessException(C.R("Inv_000238"));
            }
            // Status rows are deleted first, then the plans, and one commit saves both.
            _maintenance_plan_statusRepository.BatchDelete(n => maintenancePlanIds.Contains(n.MAINTENANCE_PLAN_ID));
            _maintenance_plan_Repository.BatchDelete(n => maintenancePlanIds.Contains(n.MAINTENANCE_PLAN_ID));
            _punitOfWork.Commit();
            return true;
        }
        public void Delete(string id)
        {
            // No commit happens here; the deletes stay queued for the caller's commit.
            maintenance_plan maintenancePlanInfo = Get(id);
            CheckStatus(maintenancePlanInfo);
            _maintenance_plan_statusRepository.BatchDelete(n => n.MAINTENANCE_PLAN_ID == id);
            _maintenance_plan_Repository.BatchDelete(n => n.MAINTENANCE_PLAN_ID == id);
        }
        public List<object> SaveImportMaintenancePlan(List<object> Data)
        {
            // Each mistake is a two-item list holding the DTO and a message. An empty returned
            // list means every row was saved.
            List<object> mistakeList = new List<object>();
            List<MaintenancePlanEditDTO> maintenancePlan = new List<MaintenancePlanEditDTO>();
            foreach (var item in Data)
            {
                // The as cast yields null for items that are not MaintenancePlanEditDTO.
                MaintenancePlanEditDTO importItem = item as MaintenancePlanEditDTO;
                maintenancePlan.Add(importItem);
            }
            try
            {
                // The list is never null here, so this check fires only on empty input. The throw
                // lands in the catch below and becomes one mistake with a null item.
                if (maintenancePlan == null || maintenancePlan.Count < 1)
                {
                    throw new Exception(C.R("Inv_000239"));
                }
                List<string> planIdList = maintenancePlan.Select(s => s.MAINTENANCE_PLAN_ID).Distinct().ToList();
                // Existing plans are loaded in one query up front instead of once per row.
                List<maintenance_plan> maintenancePlans = _maintenance_plan_Repository.GetByQuery(s => planIdList.Contains(s.MAINTENANCE_PLAN_ID)).ToList();

                foreach (MaintenancePlanEditDTO importItem in maintenancePlan)
                {
                    if (string.IsNullOrEmpty(importItem.MAINTENANCE_PLAN_ID))
                    {
                        mistakeList.Add(new List<object>() { importItem, C.R("Inv_000240") });
                        continue;
                    }
                    // A found plan is updated only while it is New. Unknown ids are created as in
                    // Create, together with their status rows.
                    maintenance_plan maintenancePlanInfo = maintenancePlans.FirstOrDefault(n => n.MAINTENANCE_PLAN_ID.Equals(importItem.MAINTENANCE_PLAN_ID));
                    if (maintenancePlanInfo == null)
                    {
                        maintenancePlanInfo = new maintenance_plan();
                        WmsAutoMapper.Mapper.Map<MaintenancePlanEditDTO, maintenance_plan>(importItem, maintenancePlanInfo);
                        maintenancePlanInfo.MP_STATUS_SC = OrderStatus.New;
                        AutoFillModelData(maintenancePlanInfo);
                        _maintenance_plan_Repository.Insert(maintenancePlanInfo);
                        InsertMpStatus(maintenancePlanInfo.MAINTENANCE_PLAN_ID);
                    }
                    else if (maintenancePlanInfo.MP_STATUS_SC != OrderStatus.New)
                    {
                        mistakeList.Add(new List<object>() { importItem, string.Format(C.R("Inv_000241"), maintenancePlanInfo.MAINTENANCE_PLAN_ID) });
                        continue;
                    }
                    else
                    {
                        WmsAutoMapper.Mapper.Map<MaintenancePlanEditDTO, maintenance_plan>(importItem, maintenancePlanInfo);
                        maintenancePlanInfo.MP_STATUS_SC = OrderStatus.New;
                        AutoFillModelData(maintenancePlanInfo);
                        _maintenance_plan_Repository.Update(maintenancePlanInfo);
                    }
                }
                // One commit covers all accepted rows; rows recorded as mistakes do not block it.
                _punitOfWork.Commit();
            }
            catch (Exception ex)
            {
                // Any exception, including one from Commit, adds one entry tied to the first item
                // and skips the commit. Mistakes gathered before the exception stay in the list.
                mistakeList.Add(new List<object>() { maintenancePlan.Count > 0 ? maintenancePlan[0] : null, ex.Message });
            }

            return mistakeList;
        }
    }
}
