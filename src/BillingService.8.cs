/*
 * The partial BillingService copies a billing rate contract, with its detail, constraint and
 * filter rows, into one warehouse's work context. It also saves, deletes and changes the status of
 * rent contracts. The public rent methods work in the current context and commit first. When
 * GetSyncSysSet() returns true, they then repeat the same operation for each warehouse from
 * GetWhList(false), one ScopedTask per warehouse, calling overloads that take the warehouse, login
 * user and session id. Those overloads install the user with CommonMethod.SetLogicalLoginUser,
 * open a child container for the warehouse and commit their own unit of work. Rent contracts keep
 * one billing_contract_status row per BillingContractStatus code, all with CONTRACT_TYPE "20".
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.OperationLog;

namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService, IAppService
    {
        #region 复制计费合同费率

        /// <summary>
        /// 复制计费合同费率
        /// </summary>
        /// <param name="id"></param>
        /// <param name="newid"></param>
        /// <param name="priceMethodId"></param>
        private void CopyBillingRate(string id, string newid, string priceMethodId, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid, bool isGlobalWh)
        {

            // Installs the passed login user and session id before any scoped work, so that
            // UserContext reads below see that user and not whatever the current thread holds.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);

            // whModel is passed by ref, so the call may change it. Every repository resolved below
            // comes from this scope and is disposed with it.
            using (IWorkContextScope scope = Tools.UnityTool.GetCreateChildContainer(ref whModel))

            {
                IWmsWorkContext unity = scope.GetWorkContext<IWmsWorkContext>();


                // For a global warehouse, setting SYS-10083 can turn the copy off. A trimmed value
                // of "N" returns before anything is written, while a missing or empty setting lets
                // the copy go on.
                if (isGlobalWh) {

                    var setting = CacheMethod.GetSetting("SYS-10083", null, unity);

                    if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE.Trim() == "N")
                    {
                        return;
                    }
                
                }
                
                
                var _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                IOperationLogProcessor _operationLogClient = unity.Resolve<IOperationLogProcessor>();
                CrudRepositoryBase _crud = unity.Resolve<CrudRepositoryBase>();


                var queryModel = UserContext.GetLoginUser();
                // If no rate has this id, nothing is inserted, logged or committed.
                var billRateModel = _crud.GetByID<billing_rate>(id); //合同信息
                if (billRateModel != null)
                {
                    var detailModel = new BillingRateEditDTO();

                    WmsAutoMapper.Mapper.Map(billRateModel, detailModel);

                    #region 复制生成计费合同


                    // Mapping the entity to the edit DTO and back gives a new billing_rate
                    // instance with the source's fields. Only its key and price method are then
                    // replaced.
                    var rModel = WmsAutoMapper.Mapper.Map<BillingRateEditDTO, billing_rate>(detailModel);
                    rModel.RATE_ID = newid;
                    rModel.PRICE_METHOD_ID = priceMethodId;


                    // Filled after the new key is set and before Insert.
                    AutoFillModelData(rModel);

                    _crud.Insert(rModel);






                    // Detail rows are read under the source RATE_ID and inserted under the new id,
                    // with LINE_ID renumbered from 1 in query order. For example, three source
                    // lines with ids 2, 5, 9 become 1, 2, 3.
                    var details = _crud.GetByQuery<billing_rate_detail>(m => m.RATE_ID == billRateModel.RATE_ID);
                    int lineNo = 0;
                    if (details != null && details.Any())
                    {
                        foreach (var d in details)
                        {
                            var dModel = new billing_rate_detail();

                            dModel.RATE_ID = rModel.RATE_ID;
                            dModel.LINE_ID = ++lineNo;
                            dModel.BREAK = d.BREAK;
                            dModel.PRICE = d.PRICE;
                            dModel.STEP = d.STEP;
                            dModel.RL_DESC = d.RL_DESC;
                            dModel.DEFAULT_CHARGE = d.DEFAULT_CHARGE;

                            AutoFillModelData(dModel);
                            // Set after AutoFillModelData, so the target warehouse GID replaces
                            // any WH_ID the fill step put there.
                            dModel.WH_ID = whModel.WH_GID;

                            _crud.Insert(dModel);

                        }
                    }


                    // Constraint and filter rows take WH_ID from the new rate, not from whModel as
                    // the detail rows do.
                    var constraints = unity.CR(_billingRateConstraintCrud).GetByQuery(m => m.RATE_ID == billRateModel.RATE_ID);
                    foreach (var r in constraints)
                    {
                        var cModel = new billing_rate_constraint();
                        cModel.WH_ID = rModel.WH_ID;
                        cModel.RATE_ID = rModel.RATE_ID;
                        cModel.TRANSPORT_MODE_ID = r.TRANSPORT_MODE_ID;

                        AutoFillModelData(cModel);

                        unity.CR(_billingRateConstraintCrud).Insert(cModel);
                    }



                    var rf = unity.CR(_billingRateFilterCrud).GetByQuery(m => m.RATE_ID == billRateModel.RATE_ID);
                    // Reset so that filter lines are numbered from 1 on their own, separately from
                    // the detail lines.
                    lineNo = 0;
                    foreach (var f in rf)
                    {
                        var fModel = new billing_rate_filter();
                        fModel.WH_ID = rModel.WH_ID;
                        fModel.RATE_ID = rModel.RATE_ID;
                        fModel.LINE_ID = ++lineNo;
                        fModel.FILTER_TABLE = f.FILTER_TABLE;
                        fModel.FILTER_FIELD = f.FILTER_FIELD;
                        fModel.FILTER_VALUE = f.FILTER_VALUE;
                        fModel.OPERATOR = f.OPERATOR;
                        fModel.GROUP = f.GROUP;
                        fModel.LOGIC = f.LOGIC;


                        AutoFillModelData(fModel);
                        unity.CR(_billingRateFilterCrud).Insert(fModel);
                    }




                    #endregion

                    // The same text is logged twice, once under the source id and once under the
                    // new id, so the copy shows in both contracts' logs.
                    _operationLogClient.UdfLog(new UdfOperationInfo()
                    {
                        BussnessId = id,
                        OperationModule = OperationModule.RATE,
                        OperationLog = "#复制##原合同费率#:" + id + "#复制新合同费率#:" + newid
                    });

                    _operationLogClient.UdfLog(new UdfOperationInfo()
                    {
                        BussnessId = newid,
                        OperationModule = OperationModule.RATE,
                        OperationLog = "#复制##原合同费率#:" + id + "#复制新合同费率#:" + newid
                    });
                    // A single commit covers the rate and every child row inserted above.
                    _unitOfWork.Commit();
                }
            }
        }


        #endregion

        #region 租赁合同
        /// <summary>
        /// 保存租赁合同
        /// </summary>
        /// <param name="rentDTO">租赁合同Model</param>
        /// <returns></returns>
        public void SaveRentContract(BillingRentEditDTO rentDTO, bool isCheckDataSource = true,List<string> whids=null)
        {

            var _cache = CacheManager.GetCache();
            var warehouseModel = CommonHelper.GetWarehouseFromSession();
            //如果数据库中存在该计费合同记录，则更新
            var billingRentMode = _unity.CR(_billingRentCrud).GetByID(rentDTO.RENT_ID);
            // A RENT_ID not found in the database means a new contract, and one that is found
            // means an update of the existing row.
            if (billingRentMode == null)
            {

                DTO_LOGIN_USER_INFO queryModel = UserContext.GetLoginUser();
                // The status is forced to New before mapping, so the inserted row never takes its
                // status from the caller.
                rentDTO.STATUS = (int)CommonStatus.New;
                #region 新建
                billingRentMode = new billing_rent();
                //将dto的数据映射到model

                WmsAutoMapper.Mapper.Map(rentDTO, billingRentMode);
                //模型数据填充，必须调用
                AutoFillModelData(billingRentMode);

                _unity.CR(_billingRentCrud).Insert(billingRentMode);

                //新建初始化明细数据
                var processStatusDic = CommonMethod.GetSysCodeDictonary("BillingContractStatus", _unity);

                // One status row is created per dictionary entry, and its key is parsed into both
                // STATUS and SEQ_NO, so a non-numeric key throws a FormatException. Only the row
                // whose status is 10 gets the current user and time as its executor. WH_ID falls
                // back to an empty string when the session has no warehouse.
                foreach (var kvp in processStatusDic)
                {
                    var processStatusBilling = new billing_contract_status
                    {
                        GUID = Guid.NewGuid().ToString("N"),
                        WH_ID = warehouseModel != null ? warehouseModel.WH_GID : string.Empty,
                        CONTRACT_ID = rentDTO.RENT_ID,
                        STATUS = int.Parse(kvp.Key),
                        CONTRACT_TYPE = "20",
                        STATUS_NAME = kvp.Value,
                        SEQ_NO = int.Parse(kvp.Key)
                    };
                    if (processStatusBilling.STATUS == 10)
                    {
                        processStatusBilling.EXECUTE_BY = queryModel.UserID;
                        processStatusBilling.EXECUTE_DATE = DateTime.Now;

                    }
                    AutoFillModelData(processStatusBilling);
                    _unity.CR(_billingContractStatusCrud).Insert(processStatusBilling);
                }
                #endregion
            }
            else
            {
                // CheckIsOms runs only on update, and callers can skip it with isCheckDataSource =
                // false.
                if (isCheckDataSource)
                {
                    CheckIsOms(billingRentMode.DATA_SOURCE_SC);
                }

                //将dto的数据映射到model
                WmsAutoMapper.Mapper.Map(rentDTO, billingRentMode);
                //模型数据填充，必须调用
                AutoFillModelData(billingRentMode);
            }
            //数据提交
            _unity.CR(_unitOfWork).Commit();

            #region save data to global watehouse
            // Replication starts only after the local commit, so a failure in any warehouse task
            // cannot undo the local save.
            if (GetSyncSysSet())
            {
                var loginUser = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                var allWh = GetWhList(false);
                if (whids != null && whids.Count > 0)
                {
                    // A whids entry may match either WH_ID or WH_GID. A null or empty list keeps
                    // every warehouse.
                    allWh = allWh.FindAll(d => whids.Contains(d.WH_ID)||whids.Contains(d.WH_GID));
                }
                foreach (var whModel in allWh)
                {


                    // Each task is started and not waited on, so this method returns before the
                    // warehouses are updated.
                    new ScopedTask(delegate {
                        this.SaveRentContract(rentDTO, whModel, loginUser, userssid);

                    }).Start();


                }
            }
        
            #endregion

        }

        /// <summary>
        /// 删除租赁合同
        /// </summary>
        /// <param name="Ids"></param>
        public void DeleteRentContract(List<String> Ids, bool isCheckDataSource = true,List<string> whids=null)
        {
            //校验数据
            var details = _unity.CR(_billingRentCrud).GetByQuery(ro => Ids.Contains(ro.RENT_ID));
            #region 获取和检测原始数据
            // With the check on, a single OMS-sourced contract rejects the whole batch before
            // anything is deleted.
            if (isCheckDataSource)
            {
                CheckDataIsCanDeleteRentContract(details);


            }

            #endregion

            foreach (var rent in details)
            {
                // Only contracts still in status New, and with no billing_rent_detail rows, can be
                // deleted. An exception part-way through the loop comes before the commit, so the
                // earlier deletes in the batch are not saved either.
                if (rent.STATUS != (int)CommonStatus.New)
                {
                    throw new Exception(rent.RENT_ID + "," + C.R("BillingService_000006"));
                }
                //校验当前计费合同，是否关联订单费用，更新过程中，单据只用一条
                var billingRentModeDetails = _unity.CR(_billingRentDetailCrud).GetByQuery(rr => rr.RENT_ID == rent.RENT_ID);
                if (billingRentModeDetails != null && billingRentModeDetails.Any())
                {
                    throw new Exception(rent.RENT_ID + "," + C.R("BillingService_000014"));
                }

                _unity.CR(_billingRentCrud).Delete(rent.RENT_ID);

                _unity.CR(_billingRentDetailCrud).Delete(q => q.RENT_ID == rent.RENT_ID);

                // Status rows are matched by contract id and type "20", the same type that
                // SaveRentContract writes them with.
                _unity.CR(_billingContractStatusCrud).Delete(ms => ms.CONTRACT_ID == rent.RENT_ID && ms.CONTRACT_TYPE == "20");

            }

            _unity.CR(_unitOfWork).Commit();


            #region save data to global watehouse
            if (GetSyncSysSet())
            {
                // The user and session id are read here, on the calling thread, and handed to each
                // task, which installs them with SetLogicalLoginUser.
                var loginUser = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                var allWh = GetWhList(false);

                if (whids != null && whids.Count > 0)
                {
                    allWh = allWh.FindAll(d => whids.Contains(d.WH_ID) || whids.Contains(d.WH_GID));
                }

                foreach (var whModel in allWh)
                {


                    new ScopedTask(delegate {
                        this.DeleteRentContract(Ids, whModel, loginUser, userssid);

                    }).Start();


                }
            }

            #endregion

        }
        /// <summary>
        /// Throws a BusinessException listing the comma-joined RENT_IDs of every contract whose
        /// DATA_SOURCE_SC equals "OMS" exactly. An empty list passes.
        /// </summary>
        private static void CheckDataIsCanDeleteRentContract(List<billing_rent> rents)
        {

            List<billing_rent> globalWhUpload = rents.FindAll(d => d.DATA_SOURCE_SC == "OMS");
            if (globalWhUpload != null && globalWhUpload.Count > 0)
            {
                throw new BusinessException(C.R("ID" + string.Join(",", globalWhUpload.Select(d => d.RENT_ID)) + "数据来源为OMS,不允许编辑删除!"));
            }
        }

        /// <summary>
        /// Repeats the status and detail checks, but not the OMS check, against one warehouse's
        /// data. An exception inside the task stops that warehouse's commit and leaves the others
        /// alone.
        /// </summary>
        private  void DeleteRentContract(List<String> Ids, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser,userssid);

            // The unit of work and repository come from this warehouse's scope, not from the
            // service's own _unity.
            using (IWorkContextScope scope = Tools.UnityTool.GetCreateChildContainer(ref whModel))
            {
                var _unitOfWork = scope.Resolve< UnitOfWork<scmwmsContext>>();

                var _crud = scope.Resolve<CrudRepositoryBase>();
                //校验数据
                var details = _crud.GetByQuery<billing_rent>(ro => Ids.Contains(ro.RENT_ID));


                foreach (var rent in details)
                {
                    if (rent.STATUS != (int)CommonStatus.New)
                    {
                        throw new Exception(rent.RENT_ID + "," + C.R("BillingService_000006"));
                    }
                    //校验当前计费合同，是否关联订单费用，更新过程中，单据只用一条
                    var billingRentModeDetails = _crud.GetByQuery<billing_rent_detail>(rr => rr.RENT_ID == rent.RENT_ID);
                    if (billingRentModeDetails != null && billingRentModeDetails.Any())
                    {
                        throw new Exception(rent.RENT_ID + "," + C.R("BillingService_000014"));
                    }

                    _crud.Delete<billing_rent>(rent.RENT_ID);

                    _crud.Delete<billing_rent_detail>(q => q.RENT_ID == rent.RENT_ID);

                    _crud.Delete<billing_contract_status>(ms => ms.CONTRACT_ID == rent.RENT_ID && ms.CONTRACT_TYPE == "20");

                }

                _unitOfWork.Commit();
            }    
        
        }

        /// <summary>
        /// 操作流程状态
        /// </summary>
        /// <param name="Ids"></param>
        /// <param name="status"></param>
        /// <param name="forward"></param>
        public void UpdateRentContractStatus(List<string> Ids, int status, bool forward)
        {
            var user = UserContext.GetLoginUser();

            var rents = _unity.CR(_billingRentCrud).GetByQuery(ro => Ids.Contains(ro.RENT_ID));
            foreach (var rent in rents)
            {
                // Takes the first status row for the target status. If there is none, ToList()[0]
                // throws ArgumentOutOfRangeException.
                var processStatussDetail = _unity.CR(_billingContractStatusCrud).GetByQuery(q => q.CONTRACT_ID == rent.RENT_ID && q.STATUS == status && q.CONTRACT_TYPE == "20").ToList()[0];
                // Going forward to Processing requires New, and going forward to Complete requires
                // Processing. Any other target status passes without a check. The target step's
                // row gets the current time.
                if (forward)
                {
                    if (status == ProcessStatus.Processing)
                    {
                        if (rent.STATUS != ProcessStatus.New)
                        {
                            throw new Exception(rent.RENT_ID + "," + C.R("BillingService_000006"));
                        }

                    }
                    if (status == ProcessStatus.Complete)
                    {
                        if (rent.STATUS != ProcessStatus.Processing)
                        {
                            throw new Exception(rent.RENT_ID + "," + C.R("BillingService_000010"));
                        }
                    }

                    processStatussDetail.EXECUTE_DATE = DateTime.Now;

                }
                else
                {
                    // Going back to New requires Processing, and going back to Processing requires
                    // Complete. The row cleared is the one for status + 10, the step being undone;
                    // for example, a target of 20 clears the row with status 30.
                    if (status == ProcessStatus.New)
                    {
                        if (rent.STATUS != ProcessStatus.Processing)
                        {
                            throw new Exception(rent.RENT_ID + "," + C.R("BillingService_000010"));
                        }
                    }
                    if (status == ProcessStatus.Processing)
                    {
                        if (rent.STATUS != ProcessStatus.Complete)
                        {
                            throw new Exception(rent.RENT_ID + "," + C.R("BillingService_000011"));
                        }

                    }

                    processStatussDetail = _unity.CR(_billingContractStatusCrud).GetByQuery(q => q.CONTRACT_ID == rent.RENT_ID && q.STATUS == status + 10 && q.CONTRACT_TYPE == "20").ToList()[0]; ;

                    processStatussDetail.EXECUTE_DATE = null;
                }

                // The contract's own status is set to the target in both directions.
                rent.STATUS = status;
                rent.UPDATED_BY = user.UserID;
                rent.UPDATED_DATE = DateTime.Now;

                _unity.CR(_billingRentCrud).Update(rent);

                // The status row is not passed to Update. Only AutoFillModelData is called on it
                // before the commit.
                AutoFillModelData(processStatussDetail);
            }
            //事务提交
            _unity.CR(_unitOfWork).Commit();


            #region save data to global watehouse
            // Unlike save and delete, there is no whids filter here, so every warehouse from
            // GetWhList(false) is updated. The tasks reuse the user read at the top of the method.
            if (GetSyncSysSet())
            {


                var userssid = UserContext.GetUserSessionID();
                foreach (var whModel in GetWhList(false))
                {


                    new ScopedTask(delegate {
                        this.UpdateRentContractStatus(Ids, status, forward, whModel, user, userssid);

                    }).Start();


                }
            }
            #endregion


        }


        #endregion



    }
}
