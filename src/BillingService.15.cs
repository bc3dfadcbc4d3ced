/*
 * Imports and deletes billing contracts (charge plans) for a warehouse and repeats each operation
 * on other warehouses when warehouse sync is on. The import checks every row and either updates or
 * inserts the contract with its payment-mode links and status history. Each row that is rejected
 * or throws becomes a failure entry, and valid rows are still saved. A global-warehouse call can
 * skip its own changes when setting SYS-10083 is "N" and still pass the work on. Replicated calls
 * get a warehouse context to work in, and that context keeps them from passing the work on again.
 */
using SCM.WMS7.DTO;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 收费计划单
    /// </summary>
    public partial class BillingService : BaseService, IAppService
    {
        /// <summary>
        /// 删除计费合同
        /// </summary>
        public void DeleteContractNew(List<string> Ids, IWmsWorkContext unity2, DTO_WMS_WAREHOUSE_INFO wh = null, bool isGlobalWh = false, bool isCheckDataSource = true, List<string> whids = null)
        {
            // With no context given, the service's own work context is used, so every repository
            // and setting below comes from that one context.
            if (unity2 == null)
            {
                unity2 = _unity;
            }
            // In global-warehouse mode, setting SYS-10083 equal to "N" (after trimming) skips all
            // local deletes and the commit, but the jump still reaches the sync step, so the
            // delete is still sent to the warehouses.
            if (isGlobalWh)
            {
                var setting = CacheMethod.GetSetting("SYS-10083", null, unity2);
                if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE.Trim() == "N")
                {
                    goto nextstep;
                }
            }
            var crudper = unity2.Resolve<CrudRepositoryBase>();
            var uow = unity2.Resolve<UnitOfWork<scmwmsContext>>();
            // Ids are matched exactly against CONTRACT_ID; ids with no contract are simply not
            // found, and an empty Ids list deletes nothing locally.
            var contractlist = crudper.GetByQuery<billing_contract>(ro => Ids.Contains(ro.CONTRACT_ID));
            // The rates must be gathered before the second loop deletes billing_contract_detail,
            // because the contract's rate ids are read from those detail rows.
            foreach (var contract in contractlist)
            {
                //删除费率
                var rateids = crudper.GetByQuery<billing_contract_detail>(c => c.CONTRACT_ID == contract.CONTRACT_ID).Select(c => c.RATE_ID);
                // Only rates whose contract clause is "20" are passed to DeleteContractRate; for
                // other clauses the detail rows are deleted below and the rates are not.
                var rateIdsClaussSe20 = crudper.GetByQuery<v_contract_rate_list>(c => rateids.Contains(c.RATE_ID) && c.CONTRACT_CLAUSSE_SC == "20");
                if (rateIdsClaussSe20 != null && rateIdsClaussSe20.Count > 0)
                {
                    var rID = rateIdsClaussSe20.Select(c => c.RATE_ID);
                    DeleteContractRate(rID.ToList(), unity2, wh, isGlobalWh: isGlobalWh);
                }
            }
            // For each contract, its details, its status rows of type "10", its payment-mode links
            // and then the contract row are deleted, and all of them are saved by the single
            // commit after the loop.
            foreach (var contract in contractlist)
            {
                crudper.Delete<billing_contract_detail>(c => c.CONTRACT_ID == contract.CONTRACT_ID);
                crudper.Delete<billing_contract_status>(ms => ms.CONTRACT_ID == contract.CONTRACT_ID && ms.CONTRACT_TYPE == "10");
                crudper.Delete<billing_contract_payment_mode>(ms => ms.CONTRACT_ID == contract.CONTRACT_ID);
                crudper.Delete<billing_contract>(contract.CONTRACT_ID);
            }
            uow.Commit(true);
        nextstep:;
            // The sync runs for global-warehouse calls or when GetSyncSysSet("") is true,
            // including after the SYS-10083 skip.
            if ((isGlobalWh || GetSyncSysSet("")))
            {
                var user = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                // When whids is given, only warehouses whose WH_ID or WH_GID is in it are kept;
                // null or empty whids keeps the whole list from GetWhList.
                var whlists = GetWhList(isGlobalWh);
                if (whids != null && whids.Count > 0)
                {
                    whlists = whlists.FindAll(d => whids.Contains(d.WH_ID) || whids.Contains(d.WH_GID));
                }
                foreach (var item in whlists)
                {
                    // Each warehouse gets its own ScopedTask, which calls the five-argument
                    // DeleteContractNew overload with that warehouse and the user and session id
                    // captured here. The tasks are started and not waited on in this method.
                    var task = new ScopedTask(() =>
                    {
                        DeleteContractNew(Ids, item, user, userssid, isGlobalWh);
                    });
                    task.Start();
                }
            }
        }
        /// <summary>
        /// 导入收费计划单
        /// </summary>
        public List<object> SaveImportBillingContractNew(string operation, List<BillingContractEditDTO> objectList, WHConfigQueryDTO whModel = null, bool isGlobalWh = false, List<string> whids = null)
        {
            // The login user is read once here and captured by the sync tasks at the end, which
            // set it again as their logical user.
            var loginUser = UserContext.GetLoginUser();
            var cache = CacheManager.GetCache();
            var nowWHID = SessionEx.NewInstanceEachCall.GetSession<string>(SCM.WMS7.Service.Common.Utility.SESSION_ID_WHGID);
            bool flag = false;
            IWorkContextScope wh = null; string whid = string.Empty;
            // A null whModel means an original call: the warehouse comes from the session, and
            // flag is set so the import is later repeated on other warehouses. A non-null whModel
            // means a replicated call for that warehouse, and flag stays false so it does not fan
            // out again.
            if (whModel == null)
            {
                isGlobalWh = CommonMethod.IsGlobalWh(nowWHID);
                DTO_WMS_WAREHOUSE_INFO warhouseinfo = null;
                // A global warehouse has no session warehouse record, so one is built from the
                // global warehouse info and filled with the login user's ids and the default flag.
                if (isGlobalWh)
                {
                    warhouseinfo = CommonMethod.MapData<DTO_WMS_WAREHOUSE_INFO, DTO_WMS_WAREHOUSE_INFO>(CommonMethod.GetGlobalWhInfo(), new DTO_WMS_WAREHOUSE_INFO(), null, "", false, false, true);
                    warhouseinfo.IS_DEFAULT = "Y";
                    warhouseinfo.USERINFOID = loginUser.UserInfoId.ToString();
                    warhouseinfo.USER_ID = loginUser.UserID;
                    warhouseinfo.TTID = loginUser.TTID;
                }
                else
                {
                    warhouseinfo = CommonHelper.GetWarehouseFromSession();
                }
                // The child container is keyed by the warehouse GID; with no warehouse info an
                // empty key is passed.
                wh = UnityTool.GetCreateChildContainer(warhouseinfo == null ? string.Empty : warhouseinfo.WH_GID);
                flag = isGlobalWh || GetSyncSysSet("");
            }
            else
            {
                wh = UnityTool.GetCreateChildContainer(ref whModel);
                whid = whModel == null ? string.Empty : whModel.WH_GID;
            }
            List<object> list = new List<object>();
            // The container is disposed when the import ends; sync tasks started inside it get
            // their own container through the whModel they pass.
            using (wh)
            {
                IWmsWorkContext _unity = wh.GetWorkContext<IWmsWorkContext>();

                // As in DeleteContractNew, SYS-10083 = "N" in global mode skips every row, but
                // flag still decides whether the import is repeated. A replicated call passes
                // isGlobalWh on, so each target warehouse checks the setting in its own context.
                if (isGlobalWh)
                {
                    var setting = CacheMethod.GetSetting("SYS-10083", null, _unity);
                    if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE.Trim() == "N")
                    {
                        goto nextstep;
                    }
                }
                var crudbillingcontractRepository = _unity.Resolve<CrudRepository<billing_contract>>();
                var crudbillingcontractstatusRepository = _unity.Resolve<CrudRepository<billing_contract_status>>();
                var crudpaymentmodeRepository = _unity.Resolve<CrudRepository<payment_mode>>();
                var crudbillingcontractpaymentmodeRepository = _unity.Resolve<CrudRepository<billing_contract_payment_mode>>();
                var uow = _unity.Resolve<UnitOfWork<scmwmsContext>>();
                var operationlogger = _unity.Resolve<IOperationLogProcessor>();

                for (int i = 0; i < objectList.Count; i++)
                {
                    // Each row is converted to a fresh BillingContractEditDTO before it is changed
                    // below.
                    var editModel = (objectList[i] as BillingContractEditDTO).ToConvertValue<BillingContractEditDTO>();
                    string chargetext = string.Empty;
                    // A charge object id is checked against the kind of object the contract type
                    // names; an unknown contract type makes the check fail, so such a row is
                    // rejected.
                    if (!string.IsNullOrEmpty(editModel.CHARGE_OBJECT_ID))
                    {
                        var exist = ExistChargeObject(editModel.CONTRACT_TYPE_SC, editModel.CHARGE_OBJECT_ID, ref chargetext, _unity);
                        if (!exist)
                        {
                            list.Add(new
                            {
                                result = false,
                                ID = editModel.CONTRACT_ID,
                                msg = string.Format("{0},{1},{2}!", editModel.CONTRACT_TYPE_SC, editModel.CHARGE_OBJECT_ID, C.R("BillingService_000015"))
                            });
                            continue;
                        }
                    }
                    // Clause "10" has no charge object, so any id, name and looked-up name are
                    // cleared. Clause "20" needs one, so a row without an id is rejected. Any
                    // other clause is set from the data: "20" if an id is present, else "10".
                    if (editModel.CONTRACT_CLAUSSE_SC == "10")
                    {
                        editModel.CHARGE_OBJECT_ID = "";
                        editModel.CHARGE_OBJECT_NAME = "";
                        chargetext = string.Empty;
                    }
                    else if (editModel.CONTRACT_CLAUSSE_SC == "20")
                    {
                        if (string.IsNullOrEmpty(editModel.CHARGE_OBJECT_ID))
                        {
                            list.Add(new
                            {
                                result = false,
                                ID = editModel.CONTRACT_ID,
                                msg = string.Format("{0},{1}!", editModel.CONTRACT_ID, C.R("BillingService_000016"))
                            });
                            continue;
                        }
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(editModel.CHARGE_OBJECT_ID))
                            editModel.CONTRACT_CLAUSSE_SC = "10";
                        else editModel.CONTRACT_CLAUSSE_SC = "20";
                    }
                    // The name found in the database replaces the imported CHARGE_OBJECT_NAME; if
                    // the lookup found no name, the imported value is kept.
                    if (!string.IsNullOrEmpty(chargetext))
                    {
                        editModel.CHARGE_OBJECT_NAME = chargetext;
                    }
                    try
                    {
                        var model = crudbillingcontractRepository.GetByID(editModel.CONTRACT_ID);
                        var modeIds = editModel.BillingContractPayment.Select(p => p.PAYMENT_MODE_ID).Distinct().ToList();
                        // Payment mode ids must be unique within the row: ids [A, A, B] give 2
                        // distinct values against 3 entries, so the row is rejected. Empty ids are
                        // counted as values too.
                        if (modeIds.Count < editModel.BillingContractPayment.Count)
                        {
                            list.Add(new
                            {
                                result = false,
                                ID = editModel.CONTRACT_ID,
                                msg = string.Format("{0},{1}!", "", C.R("结算方式代码不能重复"))
                            });
                            continue;
                        }
                        if (modeIds.Any())
                        {
                            // The row's payment modes are grouped by billing business type; two
                            // modes of the same type, e.g. A and B both of type X, form a group of
                            // 2 and reject the row.
                            var modelAll = crudpaymentmodeRepository.GetByQuery(s => modeIds.Contains(s.PAYMENT_MODE_ID)).GroupBy(p => p.BILLING_BUSINESS_TYPE_SC);
                            if (modelAll.Any(g => g.Count() > 1))
                            {
                                list.Add(new
                                {
                                    result = false,
                                    ID = editModel.CONTRACT_ID,
                                    msg = string.Format("{0},{1}!", "", C.R("结算方式代码的计费业务不能重复"))
                                });
                                continue;
                            }
                        }

                        // An unknown payment mode id adds a failure entry but does not skip the
                        // row, so the same row is still saved below and may appear in the result
                        // as failed while being saved.
                        foreach (var BillingContract in editModel.BillingContractPayment)
                        {
                            if (!string.IsNullOrEmpty(BillingContract.PAYMENT_MODE_ID))
                            {
                                var paymentMode = crudpaymentmodeRepository.Get(s => s.PAYMENT_MODE_ID == BillingContract.PAYMENT_MODE_ID);
                                if (paymentMode == null)
                                {
                                    list.Add(new
                                    {
                                        result = false,
                                        ID = editModel.CONTRACT_ID,
                                        msg = string.Format("{0},{1}!", BillingContract.PAYMENT_MODE_ID, C.R("结算方式代码不存在"))
                                    });
                                }
                            }
                        }

                        if (model != null)
                        {
                            // A non-empty operation allows the update only while the stored
                            // contract is still in New status; otherwise the row is rejected.
                            if (!string.IsNullOrEmpty(operation))
                            {
                                if (model.STATUS != (decimal)ProcessStatus.New)
                                {
                                    list.Add(new
                                    {
                                        result = false,
                                        ID = editModel.CONTRACT_ID,
                                        msg = string.Format("{0},{1}，{2}!", editModel.CONTRACT_ID, C.R("BillingService_000006"), C.R("BillingService_000017"))
                                    });
                                    continue;
                                }
                            }

                            foreach (var BillingContract in editModel.BillingContractPayment)
                            {
                                if (!string.IsNullOrEmpty(BillingContract.PAYMENT_MODE_ID))
                                {
                                    // Existing links are loaded by the payment entry's own
                                    // CONTRACT_ID, not by the row's CONTRACT_ID.
                                    var billing = crudbillingcontractpaymentmodeRepository.GetByQuery(x => x.CONTRACT_ID == BillingContract.CONTRACT_ID);
                                    var paymentMode = crudpaymentmodeRepository.Get(s => s.PAYMENT_MODE_ID == BillingContract.PAYMENT_MODE_ID);
                                    foreach (var billingContractPaymentModel in billing)
                                    {
                                        var payment = crudpaymentmodeRepository.Get(s => s.PAYMENT_MODE_ID == billingContractPaymentModel.PAYMENT_MODE_ID);
                                        // A stored link whose payment mode has the same billing
                                        // business type as the incoming mode is deleted and
                                        // committed at once, so each business type keeps at most
                                        // the one new link.
                                        if (payment != null && paymentMode != null && payment.BILLING_BUSINESS_TYPE_SC == paymentMode.BILLING_BUSINESS_TYPE_SC)
                                        {
                                            crudbillingcontractpaymentmodeRepository.Delete(billingContractPaymentModel.GUID);
                                            uow.Commit(true);
                                        }
                                    }
                                    // The new link is inserted only when the payment mode exists,
                                    // and each insert is committed by itself. A later exception in
                                    // this row does not undo these link changes.
                                    if (paymentMode != null)
                                    {
                                        var newpayment = new billing_contract_payment_mode();
                                        newpayment.GUID = CommonMethod.GenerateGUID();
                                        newpayment.CONTRACT_ID = BillingContract.CONTRACT_ID;
                                        newpayment.PAYMENT_MODE_ID = BillingContract.PAYMENT_MODE_ID;
                                        AutoFillModelData(newpayment);
                                        crudbillingcontractpaymentmodeRepository.Insert(newpayment);
                                        uow.Commit(true);
                                    }
                                }
                            }
                            // The imported fields are mapped onto the stored contract, and its
                            // status goes back to New whatever it was before.
                            WmsAutoMapper.Mapper.Map(editModel, model);

                            model.STATUS = (decimal)ProcessStatus.New;
                            AutoFillModelData(model);
                            operationlogger.Log(new OperationInfo
                            {
                                BussnessId = model.CONTRACT_ID,
                                OperationModule = OperationModule.CONTRACT,
                                Operation = OperationLog.Operation.Edit
                            });
                        }
                        else
                        {
                            // For a new contract, links are inserted only for non-empty payment
                            // mode ids that exist, each committed right away.
                            foreach (var BillingContract in editModel.BillingContractPayment)
                            {
                                var paymentMode = crudpaymentmodeRepository.Get(s => s.PAYMENT_MODE_ID == BillingContract.PAYMENT_MODE_ID);
                                if (!string.IsNullOrEmpty(BillingContract.PAYMENT_MODE_ID) && paymentMode != null)
                                {
                                    var payment = new billing_contract_payment_mode();
                                    payment.GUID = CommonMethod.GenerateGUID();
                                    payment.CONTRACT_ID = BillingContract.CONTRACT_ID;
                                    payment.PAYMENT_MODE_ID = BillingContract.PAYMENT_MODE_ID;
                                    AutoFillModelData(payment);
                                    crudbillingcontractpaymentmodeRepository.Insert(payment);
                                    uow.Commit(true);
                                }
                            }
                            model = new billing_contract();
                            WmsAutoMapper.Mapper.Map(editModel, model);
                            AutoFillModelData(model);
                            // A missing or zero imported status becomes New; any other imported
                            // status is kept as given.
                            model.STATUS = editModel.STATUS == null || editModel.STATUS == 0 ? (decimal)ProcessStatus.New : editModel.STATUS;
                            crudbillingcontractRepository.Insert(model);
                            operationlogger.Log(new OperationInfo
                            {
                                BussnessId = model.CONTRACT_ID,
                                OperationModule = OperationModule.CONTRACT,
                                Operation = OperationLog.Operation.New
                            });
                            var loginUser1 = UserContext.GetLoginUser();

                            // Status history rows are copied from the import, with a new GUID and
                            // WH_ID set to the target warehouse GID. On an original call whModel
                            // is null, so WH_ID is empty.
                            foreach (var cs in editModel.ContractSatusList)
                            {
                                billing_contract_status bt = new billing_contract_status()
                                {
                                    GUID = Guid.NewGuid().ToString("N"),
                                    WH_ID = whModel == null ? string.Empty : whModel.WH_GID,
                                    CONTRACT_ID = editModel.CONTRACT_ID,
                                    STATUS = cs.STATUS,
                                    CONTRACT_TYPE = cs.CONTRACT_TYPE,
                                    STATUS_NAME = cs.STATUS_NAME,
                                    SEQ_NO = cs.SEQ_NO,
                                };
                                bt.EXECUTE_BY = cs.EXECUTE_BY;
                                bt.EXECUTE_DATE = cs.EXECUTE_DATE;
                                bt.CREATED_BY = cs.CREATED_BY;
                                bt.CREATED_DATE = cs.CREATED_DATE;
                                bt.UPDATED_BY = cs.UPDATED_BY;
                                bt.UPDATED_DATE = cs.UPDATED_DATE;
                                crudbillingcontractstatusRepository.Insert(bt);
                            }
                        }
                        // This commit saves the contract row and its status rows; the link changes
                        // were committed earlier.
                        uow.Commit(true);
                    }
                    catch (Exception ex)
                    {
                        // Any exception is recorded with its message as a failure for this row,
                        // and the loop goes on to the next row.
                        list.Add(new
                        {
                            result = false,
                            ID = editModel.CONTRACT_ID,
                            msg = ex.Message
                        });
                    }
                }
                nextstep:;
                // Only an original call with global mode or sync on repeats the import. The
                // warehouse list is filtered by whids on WH_ID or WH_GID, and one task per
                // warehouse is started and not waited on.
                if (flag)
                {
                    var user = UserContext.GetLoginUser();
                    var userssid = UserContext.GetUserSessionID();

                    var whlists = GetWhList(isGlobalWh);
                    if (whids != null && whids.Count > 0)
                    {
                        whlists = whlists.FindAll(d => whids.Contains(d.WH_ID) || whids.Contains(d.WH_GID));
                    }
                    foreach (var item in whlists)
                    {
                        var task = new ScopedTask(() =>
                        {
                            // Each task sets the captured login user and session as its logical
                            // user, then calls this method with the warehouse as whModel. It
                            // passes no whids, and because whModel is not null the nested call
                            // does not fan out again.
                            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
                            SaveImportBillingContractNew(operation, objectList, item, isGlobalWh);
                        });
                        task.Start();
                    }
                }
            }
            // Only failure entries are returned; each has result = false, the contract id and a
            // message. An empty list means no row was rejected on this warehouse, and results from
            // the sync tasks are not included.
            return list;
        }

        /// <summary>
        /// Whether the charge object chargeObjectId exists as the kind of object the contract type
        /// names (owner, customer, vendor, carrier or billing entity); chargeObjectName gets its
        /// name. An unknown contract type has no charge object.
        /// </summary>
        private bool ExistChargeObject(string contractType, string chargeObjectId, ref string chargeObjectName, IWmsWorkContext unity)
        {
            // The lookup uses the caller's work context, so it checks the charge object in the
            // warehouse being imported into.
            var repo = unity.Resolve<CrudRepositoryBase>();
            // For a known type, chargeObjectName is overwritten, and set to null when no record
            // matches. For an unknown type it is left unchanged and false is returned.
            switch (contractType)
            {
                case BillObjectType.Owner:
                    var ownerModel = repo.Get<owner>(o => o.OWNER_ID == chargeObjectId);
                    chargeObjectName = ownerModel?.OWNER_NAME;
                    return ownerModel != null;
                case BillObjectType.Customer:
                    var customerModel = repo.Get<customer>(o => o.CUSTOMER_ID == chargeObjectId);
                    chargeObjectName = customerModel?.CUSTOMER_NAME;
                    return customerModel != null;
                case BillObjectType.Vendor:
                    var vendorModel = repo.Get<vendor>(o => o.VENDOR_ID == chargeObjectId);
                    chargeObjectName = vendorModel?.VENDOR_NAME;
                    return vendorModel != null;
                case BillObjectType.Carrier:
                    var carrierModel = repo.Get<carrier>(o => o.CARRIER_ID == chargeObjectId);
                    chargeObjectName = carrierModel?.CARRIER_NAME;
                    return carrierModel != null;
                case BillObjectType.Entity:
                    var entityModel = repo.Get<billing_entity>(o => o.BILLING_ENTITY_ID == chargeObjectId);
                    chargeObjectName = entityModel?.BILLING_ENTITY_NAME;
                    return entityModel != null;
                default:
                    return false;
            }
        }
    }
}
