/*
 * Saves billing rate detail lines with their constraint rows, imports rent contracts with their
 * detail lines and status history, and deletes rent contracts with their dependent rows. Each
 * public operation first works against the current warehouse through repositories and a unit of
 * work from the container. When the sync settings allow, it then repeats the work once per target
 * warehouse, each on a background ScopedTask. The private overloads used for that repetition
 * restore the captured login user and session, open a child container for the target warehouse and
 * stamp that warehouse's WH_GID on the rows they write. Results from those background runs are not
 * returned to the caller.
 */
using SCM.WMS7.DTO;
using Panda.DynamicWebApi.Attributes;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ILoggerEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using telrelio.Framework.Utility;
using SCM.Configration.DTO.Query;
using SCM.Contract.Common;
using SCM.Contract.TMS7;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Exp;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.OperationWork;
using SCM.WMS7.Service.Common.RedisWork;
using SCM.WMS7.Service.Common.ResourceWork.SkuWork;
using SCM.WMS7.Service.Common.ServiceProvider;
using SCM.WMS7.Service.Common.SocketWork;
using SCM.WMS7.Service.Common.Validation;
using SCM.WMS7.Service.Common.WebReportWork;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.ReturnManage;
using SCM.WMS7.Service.IService.TransportManage;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Process;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Tools.Instruction;
using SCM.WMS7.Service.WebApiWork;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceModel;
using static SCM.WMS7.Service.Common.ApplicationService.Permission;

namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService, SCM.WMS7.Service.Common.ApplicationService.IAppService 
    {
        #region crud

        #region rate
        /// <summary>
        /// 存储费率
        /// </summary>
        /// <param name="rateDetailDTO"></param>
        public void SaveRateLevel(BillingRateDetailEditDTO rateDetailDTO, IWmsWorkContext unity2, DTO_WMS_WAREHOUSE_INFO wh, bool isGlobalWh = false, bool? isNew = null, List<ConstraintsDetailEditDTO> constraintDetails = null)
        {
            // A null constraint list is replaced with an empty one, so the later Count checks and
            // the sync call always get a list.
            if (constraintDetails == null)
            {
                constraintDetails = new List<ConstraintsDetailEditDTO>();
            }
            var cache = CacheManager.GetCache();
            if (wh == null)
            {
                wh = CommonHelper.GetWarehouseFromSession();
            }
            if (unity2 == null)
            {
                unity2 = _unity;
            }
            // The local write is skipped only for a global-warehouse save when setting SYS-10083
            // is exactly "N" after trimming; a missing or empty setting keeps the local save, and
            // the sync step below still runs.
            bool skipLocalSave = false;
            if (isGlobalWh)
            {
                var setting1 = CommonMethod.GetSetting("SYS-10083");
                if (setting1 != null && !string.IsNullOrEmpty(setting1.VALUE) && setting1.VALUE.Trim() == "N")
                {
                    skipLocalSave = true;
                }
            }
            if (!skipLocalSave)
            {
                var unitOfWork = unity2.Resolve<UnitOfWork<scmwmsContext>>();
                var repo = unity2.Resolve<CrudRepositoryBase>();
                //查询费率中的费用
                var rateDetailModel = repo.GetByID<billing_rate_detail>(rateDetailDTO.RATE_ID, rateDetailDTO.LINE_ID);
                // When isNew is null, none of the existence check, LINE_ID numbering or WH_ID
                // stamping happens, and the DTO is saved with the values it already carries.
                if (isNew != null)
                {
                    if (!isNew.Value)
                    {
                        // In edit mode, a positive LINE_ID that matches no stored row is an error
                        // rather than an insert; LINE_ID 0 falls through to numbering below.
                        if (rateDetailDTO.LINE_ID > 0 && rateDetailModel == null)
                        {
                            throw new BusinessException(string.Format(C.R("BillingService_000038"), C.R("CONTRACT_ID"), rateDetailDTO.RATE_ID, C.R("LINE_ID"), rateDetailDTO.LINE_ID));
                        }
                    }
                    if (isNew.Value || rateDetailDTO.LINE_ID == 0)
                    {
                        var temp = repo.GetByQuery<billing_rate_detail>(n => n.RATE_ID == rateDetailDTO.RATE_ID);
                        decimal temp_max = (temp.Count == 0 ? 0 : temp.Max(n => n.LINE_ID)) + 1;
                        //获取当前行内码
                        rateDetailDTO.LINE_ID = temp_max;
                    }
                    rateDetailDTO.WH_ID = CommonMethod.GetWhGid(unity2);
                }

                // A rate line that carries GROUP_VALUE_ID may not also carry constraint details;
                // the combination is rejected before anything is written.
                if (!string.IsNullOrEmpty(rateDetailDTO.GROUP_VALUE_ID) && constraintDetails != null && constraintDetails.Count > 0)
                {
                    throw new BusinessException(string.Format(C.R("BillingContractService_Check9"), C.R("CONTRACT_ID"), rateDetailDTO.RATE_ID, C.R("LINE_ID"), rateDetailDTO.LINE_ID));
                }
                #region SaveConstraints

                //保存约束条件DTO
                var constraintService = unity2.Resolve<IConstraintService>();
                // The wrap is told to prohibit commits before the constraint service runs, and is
                // switched to commit only to the unit of work just before the final Commit, so the
                // constraint rewrite and the rate row are committed together.
                var commitWrap = unity2.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                commitWrap.ProhibitCommit();
                string constraintId = null;
                if (rateDetailModel != null)
                {
                    constraintId = rateDetailModel.CONSTRAINT_ID;
                }

                // Existing constraint details for the stored row are always removed first. When no
                // new constraints are given, constraintId keeps the previous id (null for a new
                // row), and that id is written back to the rate line.
                constraintService.DeleteDetails(constraintId);
                if (constraintDetails.Count > 0)
                {
                    // The new constraint id is derived from "RateLevel", the rate id and the line
                    // number, and every incoming detail is tagged with it before the batch insert.
                    constraintId = constraintService.GenerateConstraintId("RateLevel", rateDetailDTO.RATE_ID, Convert.ToInt32(rateDetailDTO.LINE_ID));
                    foreach (var constraint in constraintDetails)
                    {
                        constraint.CONSTRAINT_ID = constraintId;
                    }
                    constraintService.CreateDetails(constraintDetails);
                }

                // 更新费率约束条件ID
                rateDetailDTO.CONSTRAINT_ID = constraintId;
                #endregion SaveConstraints


                // A missing row is created, filled and inserted; an existing row is changed in
                // place without an Insert call. Both paths log an operation keyed by RATE_ID and
                // LINE_ID.
                if (rateDetailModel == null)
                {
                    rateDetailModel = new billing_rate_detail();
                    WmsAutoMapper.Mapper.Map(rateDetailDTO, rateDetailModel);
                    AutoFillModelData(rateDetailModel);
                    repo.Insert(rateDetailModel);
                    _operationLogProcessor.Log(new OperationInfo() { BussnessId = rateDetailModel.RATE_ID, BussnessLineIds = rateDetailDTO.LINE_ID.ToString(), OperationModule = OperationModule.RATE, Operation = Operation.NewDetail });
                }
                else
                {
                    WmsAutoMapper.Mapper.Map(rateDetailDTO, rateDetailModel);
                    AutoFillModelData(rateDetailModel);
                    _operationLogProcessor.Log(new OperationInfo() { BussnessId = rateDetailModel.RATE_ID, BussnessLineIds = rateDetailDTO.LINE_ID.ToString(), OperationModule = OperationModule.RATE, Operation = Operation.EditDetail });
                }

                // Notify gets the saved model before the commit, and Commit(true) then persists
                // rate line and constraint changes as one unit.
                unitOfWork.Notify(_unity, new List<object>() { rateDetailModel });
                commitWrap.OnlyCommitToUnitOfWork();
                unitOfWork.Commit(true);
            }
            //同步下级
            if (isGlobalWh || this.GetSyncSysSet(CommonString.SyncDataCategory.BillingContract))
            {
                // User and session id are read on the calling thread so each background task can
                // restore them; the foreach variable is fresh per iteration, so each task gets its
                // own warehouse.
                var user = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                foreach (var item in GetWhList(isGlobalWh))
                {
                    new ScopedTask(() =>
                    {
                        SaveRateLevel(rateDetailDTO, item, user, userssid, isGlobalWh, constraintDetails);
                    }).Start();
                }
            }
        }
        #endregion rate

        /// <summary>
        /// Rejects the whole request if any requested rate id belongs to a billing_rate whose
        /// DATA_SOURCE_SC is "OMS"; the message lists all such ids joined by commas.
        /// </summary>
        private void CheckDataIsCanDeleteContractRate(List<string> Ids)
        {
            var checkCrud = _repo.GetByQuery<billing_rate>(d => Ids.Contains(d.RATE_ID) && d.DATA_SOURCE_SC == "OMS");
            if (checkCrud != null && checkCrud.Count > 0)
            {
                throw new BusinessException(C.R("ID" + string.Join(",", checkCrud.Select(d => d.RATE_ID)) + "数据来源为OMS,不允许编辑删除!"));
            }
        }
        #region Configuartion非进程安全，程序中需要存储一下类型，需要使用专用客户端！
        /// <summary>
        /// Tax rates are read through the shared configuration client instance rather than the
        /// local repositories.
        /// </summary>
        public List<TaxRateQueryDTO> GetTaxRates(SearchParameters searchParameters)
        {
            return Proxy.ThirdParty.SCMConfigrationClinet.GetInstance().GetTaxRates(searchParameters);
        }
        #endregion
        #endregion

        #region 租用合同
        /// <summary>
        /// Imports rent contracts for the current warehouse. The result holds only failures, as
        /// (false, RENT_ID, message) tuples, so an empty list means every item was saved; a
        /// contract can appear more than once, e.g. once per rejected detail line.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.HttpPost]
        [_MethodLog(LogCategory.BillingContrat, BusinessName = "租用合同导入", BusinessIdParamterIndex = 1)]
        public List<object> SaveImportRentContractNew(List<object> objectList, List<string> whids = null)
        {
            //事务1 租用合同
            List<object> Msg = new List<object>();
            var user = UserContext.GetLoginUser();
            var cache = CacheManager.GetCache();
            var wh = CommonHelper.GetWarehouseFromSession();
            // With no warehouse in session, the container is looked up with an empty string.
            var unity = UnityTool.GetUnityContainer(wh?.WH_GID ?? string.Empty);
            CrudRepository<billing_rent> billingRentCrud = unity.Resolve<CrudRepository<billing_rent>>();
            CrudRepository<billing_rent_detail> billingRentDetailCrud = unity.Resolve<CrudRepository<billing_rent_detail>>();
            CrudRepository<billing_contract_status> billingContractStatusCrud = unity.Resolve<CrudRepository<billing_contract_status>>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            for (int i = 0; i < objectList.Count; i++)
            {
                var model = ((objectList[i] as BillingRentEditDTO).ToConvertValue<BillingRentEditDTO>());
                try
                {
                    var contractModel = billingRentCrud.GetByID(model.RENT_ID);
                    if (contractModel != null)
                    {
                        // An existing contract is only overwritten while its STATUS equals
                        // ProcessStatus.New; otherwise a failure is recorded and the item is
                        // skipped with its details untouched.
                        if (contractModel.STATUS != ((decimal)ProcessStatus.New))
                        {
                            Msg.Add(new ValueTuple<bool, string, string>(false, model.RENT_ID, $"{model.RENT_ID},{ C.R("BillingService_000006")}，{C.R("BillingService_000017")}!"));
                            continue;
                        }
                        WmsAutoMapper.Mapper.Map(model, contractModel);
                        // After mapping, STATUS is reset to New, so an imported status cannot move
                        // an existing contract forward.
                        contractModel.STATUS = (decimal)CommonStatus.New;
                        AutoFillModelData(contractModel);
                    }
                    else
                    {                       
                        contractModel = new billing_rent();
                        // A new contract with null or zero STATUS defaults to New; any other
                        // incoming status is kept.
                        if (model.STATUS == null || model.STATUS == 0)
                        {
                            model.STATUS = (decimal)CommonStatus.New;
                        }
                        WmsAutoMapper.Mapper.Map(model, contractModel);
                        billingRentCrud.Insert(contractModel);

                        var userInfo = UserContext.GetLoginUser();
                        // Status history rows are copied from RentSatusList only when the contract
                        // is new. Each row gets a fresh 32-character GUID in "N" format, and its
                        // audit fields come from the import rather than the current user.
                        foreach (var item in model.RentSatusList)
                        {
                            var entity = new billing_contract_status()
                            {
                                GUID = Guid.NewGuid().ToString("N"),
                                WH_ID = wh?.WH_GID ?? string.Empty,
                                CONTRACT_ID = contractModel.RENT_ID,
                                STATUS = item.STATUS,
                                CONTRACT_TYPE = item.CONTRACT_TYPE,
                                STATUS_NAME = item.STATUS_NAME,
                                SEQ_NO = item.SEQ_NO,
                            };
                            entity.EXECUTE_BY = item.EXECUTE_BY;
                            entity.EXECUTE_DATE = item.EXECUTE_DATE;
                            entity.CREATED_BY = item.CREATED_BY;
                            entity.CREATED_DATE = item.CREATED_DATE;
                            entity.UPDATED_BY = item.UPDATED_BY;
                            entity.UPDATED_DATE = item.UPDATED_DATE;
                            billingContractStatusCrud.Insert(entity);
                        }

                    }
                
                    //明细
                    if (model.RentDetailList.Count > 0)
                    {
                        //已有数据,先删除
                        billingRentDetailCrud.Delete(q => q.RENT_ID == model.RENT_ID);
                        // A non-empty detail list replaces all stored lines for the contract.
                        // LINE_ID is renumbered from 1 and rejected lines use no number: with
                        // three incoming lines and the second rejected, the saved lines are 1 and
                        // 2.
                        int LineNo = 0;
                        foreach (var item in model.RentDetailList)
                        {
                            // Lines not priced by rate (IS_BYRATE "N") need both UNIT_PRICE and
                            // RENT_AMOUNT non-zero. A failing line is reported and skipped, but
                            // the rest of the contract is still saved.
                            if (!string.IsNullOrEmpty(item.IS_BYRATE) && item.IS_BYRATE == "N")
                            {
                                if (CommonMethod.GetDecValue(item.UNIT_PRICE) == 0 || CommonMethod.GetDecValue(item.RENT_AMOUNT) == 0)
                                {
                                    Msg.Add(new ValueTuple<bool, string, string>(false, model.RENT_ID, $"{model.RENT_ID},LINE_ID:{item.LINE_ID},{ C.R("BillingService_000029")}，{C.R("BillingService_000030")}"));
                                    continue;
                                }
                            }
                            billing_rent_detail details = new billing_rent_detail();
                            WmsAutoMapper.Mapper.Map(item, details);
                            details.LINE_ID = ++LineNo;
                            billingRentDetailCrud.Insert(details);
                        }
                    }
                    // Each contract is committed on its own, so contracts saved earlier stay saved
                    // when a later item fails.
                    unitOfWork.Commit(true);
                }
                catch (Exception ex)
                {
                    // Any exception for an item is turned into a failure entry with its message,
                    // and the loop continues with the next item.
                    Msg.Add(new ValueTuple<bool, string, string>(false, model.RENT_ID, ex.Message));
                }
            }

            //多点
            if (this.GetSyncSysSet(CommonString.SyncDataCategory.BillingRent))
            {
                // Sync targets come from GetWhList, narrowed by whids matching either WH_ID or
                // WH_GID; null or empty whids means every listed warehouse.
                var user_info = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                List<RoleManage.DTO.WHConfigQueryDTO> list = this.GetWhList();
                //投放指定仓库
                if (whids != null && whids.Count > 0)
                {
                    list = list.FindAll(d => whids.Contains(d.WH_ID) || whids.Contains(d.WH_GID));
                }
                foreach (var item in list)
                {
                    new ScopedTask(() =>
                    {
                        SaveImportRentContractNew(objectList, item, user_info, userssid);
                    }).Start();
                }
            }

            return Msg;
        }
        /// <summary>
        /// Replays the import for one warehouse on a background task. It follows the same per-item
        /// rules as the public method, but stamps whModel.WH_GID on headers and details, and always
        /// sets a new contract's status to New.
        /// </summary>
        [ApiMethodLog(LogCategory.BillingContrat)]
        private List<object> SaveImportRentContractNew(List<object> objectList, RoleManage.DTO.WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            List<object> Msg = new List<object>();
            var cache = CacheManager.GetCache();
            // whModel is passed by ref, so the child-container call may replace it before its
            // WH_GID is read below.
            using (var scope = UnityTool.GetCreateChildContainer(ref whModel))
            {
                var unity = scope.GetWorkContext<IWmsWorkContext>();
                CrudRepository<billing_rent> billingRentCrud = unity.Resolve<CrudRepository<billing_rent>>();
                CrudRepository<billing_rent_detail> billingRentDetailCrud = unity.Resolve<CrudRepository<billing_rent_detail>>();
                CrudRepository<billing_contract_status> billingContractStatusCrud = unity.Resolve<CrudRepository<billing_contract_status>>();
                var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                for (int i = 0; i < objectList.Count; i++)
                {
                    var model = ((objectList[i] as BillingRentEditDTO).ToConvertValue<BillingRentEditDTO>());
                    try
                    {
                        var contractModel = billingRentCrud.GetByID(model.RENT_ID);
                        if (contractModel != null)
                        {
                            if (contractModel.STATUS != ((decimal)ProcessStatus.New))
                            {
                                Msg.Add(new ValueTuple<bool, string, string>(false, model.RENT_ID, $"{model.RENT_ID},{ C.R("BillingService_000006")}，{C.R("BillingService_000017")}!"));
                                continue;
                            }
                            WmsAutoMapper.Mapper.Map(model, contractModel);
                            contractModel.STATUS = (decimal)CommonStatus.New;
                            AutoFillModelData(contractModel);
                            // WH_ID is set after AutoFillModelData so the target warehouse is the
                            // value kept.
                            contractModel.WH_ID = whModel.WH_GID;
                        }
                        else
                        {
                            contractModel = new billing_rent();
                            model.STATUS = (decimal)CommonStatus.New;
                            WmsAutoMapper.Mapper.Map(model, contractModel);
                            AutoFillModelData(contractModel);
                            contractModel.WH_ID = whModel.WH_GID;
                            billingRentCrud.Insert(contractModel);

                            var userInfo = UserContext.GetLoginUser();
                            foreach (var item in model.RentSatusList)
                            {
                                var entity = new billing_contract_status()
                                {
                                    GUID = Guid.NewGuid().ToString("N"),
                                    WH_ID = whModel?.WH_GID ?? string.Empty,
                                    CONTRACT_ID = contractModel.RENT_ID,
                                    STATUS = item.STATUS,
                                    CONTRACT_TYPE = item.CONTRACT_TYPE,
                                    STATUS_NAME = item.STATUS_NAME,
                                    SEQ_NO = item.SEQ_NO,
                                };
                                entity.EXECUTE_BY = item.EXECUTE_BY;
                                entity.EXECUTE_DATE = item.EXECUTE_DATE;
                                entity.CREATED_BY = item.CREATED_BY;
                                entity.CREATED_DATE = item.CREATED_DATE;
                                entity.UPDATED_BY = item.UPDATED_BY;
                                entity.UPDATED_DATE = item.UPDATED_DATE;
                                billingContractStatusCrud.Insert(entity);
                            }
                        }

                        //明细
                        if (model.RentDetailList.Count > 0)
                        {
                            //已有数据,先删除
                            billingRentDetailCrud.Delete(q => q.RENT_ID == model.RENT_ID);
                            // Detail lines are renumbered from 1 in the same way as in the public
                            // import.
                            int LineNo = 0;
                            foreach (var item in model.RentDetailList)
                            {
                                if (!string.IsNullOrEmpty(item.IS_BYRATE) && item.IS_BYRATE == "N")
                                {
                                    if (CommonMethod.GetDecValue(item.UNIT_PRICE) == 0 || CommonMethod.GetDecValue(item.RENT_AMOUNT) == 0)
                                    {
                                        Msg.Add(new ValueTuple<bool, string, string>(false, model.RENT_ID, $"{model.RENT_ID},LINE_ID:{item.LINE_ID},{ C.R("不按费率计算")}，{C.R("单价和费用必输")}"));
                                        continue;
                                    }
                                }
                                var details = new billing_rent_detail();
                                WmsAutoMapper.Mapper.Map(item, details);
                                details.WH_ID = whModel.WH_GID;
                                details.LINE_ID = ++LineNo;
                                billingRentDetailCrud.Insert(details);
                            }
                        }
                        unitOfWork.Commit(true);
                    }
                    catch (Exception ex)
                    {
                        Msg.Add(new ValueTuple<bool, string, string>(false, model.RENT_ID, ex.Message));
                    }
                }
            }
            // This list is built for the caller of this overload; the ScopedTask that runs it does
            // not keep the result.
            return Msg;
        }
        #endregion



        #region 仓租
        /// <summary>
        /// Deletes each matching rent header with its detail lines and its status rows in one
        /// commit; ids with no stored contract are ignored.
        /// </summary>
        public void DeleteRentContractAll(List<string> Ids, List<string> whids = null)
        {
            foreach (var rent in _billingRentCrud.GetByQuery(ro => Ids.Contains(ro.RENT_ID)))
            {
                _billingRentCrud.Delete(rent.RENT_ID);
                _billingRentDetailCrud.Delete(q => q.RENT_ID == rent.RENT_ID);


                // Only status rows whose CONTRACT_TYPE is "20" are removed; rows of other types
                // with the same CONTRACT_ID stay.
                _billingContractStatusCrud.Delete(ms => ms.CONTRACT_ID == rent.RENT_ID && ms.CONTRACT_TYPE == "20");

            }

            // One commit covers every deletion in the loop, after all requested contracts have
            // been processed.
            _unitOfWork.Commit(true);
            //多点
            if (this.GetSyncSysSet(CommonString.SyncDataCategory.BillingRentDelete))
            {
                // Delete sync is controlled by its own BillingRentDelete setting, separate from
                // the import setting, and uses the same WH_ID or WH_GID filter.
                var user_info = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                List<RoleManage.DTO.WHConfigQueryDTO> list = this.GetWhList();
                //投放指定仓库
                if (whids != null && whids.Count > 0)
                {
                    list = list.FindAll(d => whids.Contains(d.WH_ID) || whids.Contains(d.WH_GID));
                }
                foreach (var item in list)
                {
                    new ScopedTask(() =>
                    {
                        DeleteRentContractAll(Ids, item, user_info, userssid);
                    }).Start();
                }
            }
        }

        /// <summary>
        /// Repeats the deletion inside one target warehouse's child container after restoring the
        /// captured user and session.
        /// </summary>
        [ApiMethodLog(LogCategory.BillingContrat)]
        private void DeleteRentContractAll(List<string> Ids, RoleManage.DTO.WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            using (var scope = UnityTool.GetCreateChildContainer(ref whModel))
            {
                var unitOfWork = scope.Resolve<UnitOfWork<scmwmsContext>>();
                // The local _repo shadows the service field, so every delete below goes to the
                // target warehouse's scope, not the request's.
                var _repo = scope.Resolve<CrudRepositoryBase>();
                foreach (var rent in _repo.GetByQuery<billing_rent>(ro => Ids.Contains(ro.RENT_ID)))
                {
                    _repo.Delete<billing_rent>(rent.RENT_ID);

                    _repo.Delete<billing_rent_detail>(q => q.RENT_ID == rent.RENT_ID);

                    _repo.Delete<billing_contract_status>(ms => ms.CONTRACT_ID == rent.RENT_ID && ms.CONTRACT_TYPE == "20");
                }
                // Deletions for this warehouse are committed once, after every matching contract
                // has been handled.
                unitOfWork.Commit(true);
            }

        }

        #endregion
    }
}
