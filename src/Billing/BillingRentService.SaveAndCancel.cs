/*
 * Creates, validates and cancels rent billing contracts, and reads them back with their detail
 * lines. A save or cancel first writes to the repository resolved from the injected work context,
 * then rebuilds that contract's BILLING_CONTRACT_STATUS rows from the BillingContractStatus code
 * list and commits. If the billing service reports that sync is enabled, the same work is then
 * repeated for each warehouse on a background ScopedTask. Each task runs against the container for
 * that warehouse, with the login user and session id captured on the calling thread.
 * SaveBillingRent validates and fills defaults before it calls SaveRentContract.
 */
using SCM.WMS7.DTO;
using AutoMapper;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.Contract.ConvertValue.Configration;
using SCM.Contract.Log;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using System;
using System.Linq;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Billing
{
    /// <summary>
    /// Every repository, unit of work and service is resolved from the work context given to the
    /// constructor, except inside the per-warehouse private overloads.
    /// </summary>
    public class BillingRentService : BaseService
    {
        UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> _unitOfWork;
        /// <summary>
        /// Work context used to resolve repositories, units of work and BillingService, and passed
        /// to CommonMethod for code lookups and model filling.
        /// </summary>
        private IWmsWorkContext unity;
        public BillingRentService(IWmsWorkContext _unity)
        {
            unity = _unity;
        }

        /// <summary>
        /// Detail lines are loaded with one query per contract, so a page of N contracts costs N
        /// extra queries.
        /// </summary>
        public List<BillingRentQueryDTO> GetRent(SearchParameters queryparameters)
        {
            CrudRepositoryBase cr = unity.Resolve<CrudRepositoryBase>();
            // The search parameters decide which page of billing_rent rows is read, and in what
            // order, before any mapping takes place.
            var oralist = cr.GetByPage<SCM.WMS7.Model.Models.billing_rent>(queryparameters).ToList();
            var dtolist= WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.billing_rent>,List<SCM.WMS7.DTO.Query.BillingRentQueryDTO>>(oralist);
            foreach (var item in dtolist)
            {
                // Details are matched on RENT_ID, and each list is mapped and attached to the DTO
                // that has the same RENT_ID.
                var renddetail = cr.GetByQuery<SCM.WMS7.Model.Models.billing_rent_detail>(c=>c.RENT_ID.Equals(item.RENT_ID),true);
                var rendetaildto = WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.billing_rent_detail>,List<SCM.WMS7.DTO.Query.BillingRentDetailQueryDTO>>(renddetail);
                item.RentDetails = rendetaildto;
            }
            return dtolist;
        }

        /// <summary>
        /// Returns an empty string on success, or else the first validation message built from
        /// resource keys through R(). It stops at the first failing check, and nothing is written
        /// until every check passes.
        /// </summary>
        public string SaveBillingRent(BillingRentEditDTO rendeidt)
        {
            // The locals keep the values as received, so the checks and messages below use them
            // even after a default is written into the DTO.
            string ContractTypesc = rendeidt.CONTRACT_TYPE_SC;
            string ChargeObjectId = rendeidt.CHARGE_OBJECT_ID;
            string ReceivableTypesc = rendeidt.RECEIVABLE_TYPE_SC;
            string BillingMethodsc = rendeidt.BILLING_METHOD_SC;
            string BillingTimesc = rendeidt.BILLING_TIME_SC;
            string Currencysc = rendeidt.CURRENCY_SC;
            CrudRepositoryBase cr = unity.Resolve<CrudRepositoryBase>();
            // A missing contract type defaults to Owner, while a given one must exist as a
            // sys_code_detail row of type ContractType.
            if (string.IsNullOrEmpty(ContractTypesc))
            {
                rendeidt.CONTRACT_TYPE_SC = SCM.WMS7.DTO.Enum.BillObjectType.Owner;
            }
            else
            {
                if (cr.Get<sys_code_detail>(c => "ContractType".Equals(c.SYS_CODE_TYPE) && c.SYS_CODE.Equals(ContractTypesc)) == null)
                {
                    return "Billing_000004".R();
                }
            }
            // The value passed here is the original one, so an empty contract type reaches the
            // final branch of Exist, which queries owners and agrees with the Owner default above.
            bool isExist = Exist(ContractTypesc, rendeidt.CHARGE_OBJECT_ID);
            if (!isExist)
            {
                return "【" + ContractTypesc + "】 " + "Billing_000050".R() + " 【" + rendeidt.CHARGE_OBJECT_ID + "】 " + "Billing_000055".R() + "  ";
            }
            // A missing receivable type defaults to ReceivableType.Receivable, while a given one
            // must be a ReceivableType code.
            if (string.IsNullOrEmpty(ReceivableTypesc))
            {
                rendeidt.RECEIVABLE_TYPE_SC = SCM.WMS7.DTO.Enum.ReceivableType.Receivable;
            }
            else
            {
                if (cr.Get<sys_code_detail>(c => "ReceivableType".Equals(c.SYS_CODE_TYPE) && c.SYS_CODE.Equals(ReceivableTypesc)) == null)
                {
                    return " " + "Billing_000051".R() + "  【" + ReceivableTypesc + "】 " + "Billing_000056".R() + "  ";
                }
            }
            // A missing billing method is set to "Month", while a given one must be a
            // BillingMethod code.
            if (string.IsNullOrEmpty(BillingMethodsc))
            {
                rendeidt.BILLING_METHOD_SC = "Month";
            }
            else
            {
                if (cr.Get<sys_code_detail>(c => "BillingMethod".Equals(c.SYS_CODE_TYPE) && c.SYS_CODE.Equals(BillingMethodsc)) == null)
                {
                    return " " + "Billing_000052".R() + "   【" + BillingMethodsc + "】  " + "Billing_000056".R() + "  ";
                }
            }
            if (string.IsNullOrEmpty(Currencysc))
            {
                rendeidt.CURRENCY_SC = "CNY";
            }
            else
            {
                // Currency is checked against the CurrencyPSC convert dictionary from the
                // registered IPrivateSysCodeConvert, not against sys_code_detail, so the valid set
                // comes from that converter.
                var dic = Quantum.Framework.Core.StandardLib.WebUI.AttributeTool.ConvertValueRegister.ResolveConvertValue<IPrivateSysCodeConvert>()
.GetConvertDictionary("CurrencyPSC");
                if (!dic.ContainsKey(Currencysc))
                {
                    return " " + "Billing_000053".R() + "   【" + Currencysc + "】      " + "Billing_000056".R() + " ";
                }
            }
            // A missing billing time is set to "10", while a given one must be a BillingTime code.
            if (string.IsNullOrEmpty(BillingTimesc))
            {
                rendeidt.BILLING_TIME_SC = "10";
            }
            else
            {
                if (cr.Get<sys_code_detail>(c => "BillingTime".Equals(c.SYS_CODE_TYPE) && BillingTimesc.Equals(c.SYS_CODE)) == null)
                {
                    return " " + "Billing_000054".R() + " 【" + BillingTimesc + "】    " + "Billing_000056".R() + " ";
                }
            }
            // DateTime.MinValue is the default of an unset DateTime, so either date left unset
            // rejects the save.
            if (rendeidt.EFFECTIVE_DATE == DateTime.MinValue || rendeidt.EXPIRATION_DATE == DateTime.MinValue)
            {
                return "Billing_000005".R();
            }
            // Forcing Active here means every status row up to Active is stamped with the executor
            // in SaveRentContract.
            rendeidt.STATUS = (Decimal)ContractStatus.Active;
            rendeidt.WH_ID = "";
            this.SaveRentContract(rendeidt);
            return "";
        }

        /// <summary>
        /// This is an upsert keyed by RENT_ID, followed by a full rebuild of the status rows. When
        /// whids is given, the sync step is limited to warehouses whose WH_ID or WH_GID appears in
        /// it.
        /// </summary>
        public void SaveRentContract(BillingRentEditDTO rentDTO, List<string> whids = null)
        {
            var cache = CacheManager.GetCache();
            // The warehouse comes from the session and supplies WH_ID for the status rows; when
            // none is found, the rows get an empty string.
            var warehouse = CommonHelper.GetWarehouseFromSession();

            CrudRepositoryBase cr = unity.Resolve<CrudRepositoryBase>();
            var rent = cr.GetByID<billing_rent>(rentDTO.RENT_ID);
            var user = UserContext.GetLoginUser();
            // When no row exists for RENT_ID, the contract and all of its detail lines are
            // inserted as new, and every detail is marked active.
            if (rent == null)//已删除
            {
                rent = new billing_rent();
                WmsAutoMapper.Mapper.Map(rentDTO, rent);
                AutoFillModelData(rent);
                cr.Insert(rent);
                foreach (var item in rentDTO.RentDetailList)
                {
                    var renddetail = new billing_rent_detail();
                    WmsAutoMapper.Mapper.Map(item, renddetail);
                    AutoFillModelData(renddetail);
                    renddetail.IS_ACTIVE = "Y";
                    cr.Insert(renddetail);
                }
            }
            else
            {
                // An existing contract is overwritten from the DTO. Detail rows in the database
                // that do not appear in RentDetailList are left as they are.
                WmsAutoMapper.Mapper.Map(rentDTO, rent);
               
                AutoFillModelData(rent);
                foreach (var item in rentDTO.RentDetailList)
                {
                    // A detail line is identified by location, charge type and RENT_ID. A match is
                    // overwritten and reactivated, and a line with no match is inserted.
                    var renddetail = cr.GetByQuery<billing_rent_detail>(c => c.RENT_LOCATION.Equals(item.RENT_LOCATION) 
                    && c.CHARGE_TYPE_SC.Equals(item.CHARGE_TYPE_SC) && c.RENT_ID.Equals(item.RENT_ID), true).FirstOrDefault();
                    if (renddetail == null)
                    {
                        renddetail = new billing_rent_detail();
                        WmsAutoMapper.Mapper.Map(item, renddetail);
                        AutoFillModelData(renddetail);
                        renddetail.IS_ACTIVE = "Y";
                        cr.Insert(renddetail);
                    }
                    else
                    { 
                         WmsAutoMapper.Mapper.Map(item, renddetail);
                        AutoFillModelData(renddetail);
                        renddetail.IS_ACTIVE = "Y";
                    }
                }
            }
            
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            List<string> whereFiled = new List<string>() { "CONTRACT_ID" };
            List<string> whereValue = new List<string>() { rentDTO.RENT_ID };
            // All existing status rows for this contract are deleted first, so the loop below
            // recreates the full set instead of adding duplicates.
            CommonMethod.ExecuteDeleteSqlCommand(uow, "BILLING_CONTRACT_STATUS", whereFiled, whereValue, null);
            // The code list gives one row per status code. The key is parsed as an int for both
            // STATUS and SEQ_NO, so a non-numeric key throws.
            var statusList = CommonMethod.GetSysCodeDictonary("BillingContractStatus", unity);
            foreach (var item in statusList)
            {
                billing_contract_status status = new billing_contract_status()
                {
                    GUID = Guid.NewGuid().ToString("N"),
                    WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty,
                    CONTRACT_ID = rentDTO.RENT_ID,
                    STATUS = int.Parse(item.Key),
                    CONTRACT_TYPE = "20",
                    STATUS_NAME = item.Value,
                    SEQ_NO = int.Parse(item.Key)
                };
                // Only statuses up to the contract's current one get an executor and a time. For
                // example, with codes 10, 20 and 30 and rent.STATUS 20, the rows for 10 and 20 are
                // stamped and the row for 30 is not.
                if ((decimal)status.STATUS <=  rent.STATUS)
                {
                    status.EXECUTE_BY = user.UserID;
                    status.EXECUTE_DATE = DateTime.Now;
                }
                AutoFillModelData(status);
                cr.Insert(status);
            }
            // Commit is called once, after the contract, detail and status changes, and before any
            // sync task starts.
            uow.Commit(true);

            var service = unity.Resolve<BillingService>();
            // The user and session id are read here on the request thread and captured by each
            // task, because the task sets them itself through SetLogicalLoginUser.
            if (service.GetSyncSysSet(string.Empty))//多仓库需同步合同条款信息
            {
                user = UserContext.GetLoginUser();
                string userssid = UserContext.GetUserSessionID();
                var whs = service.GetWhList(false);
                if (whids != null && whids.Count > 0)
                {
                    // An empty or null whids list leaves the full warehouse list in place.
                    whs = whs.FindAll(d => whids.Contains(d.WH_ID) || whids.Contains(d.WH_GID));
                }
                foreach (var item in whs)
                {
                    // Each warehouse gets its own started task, and this method returns without
                    // waiting for them, so their results and exceptions are not observed here.
                    ScopedTask task = new ScopedTask(() =>
                    {
                        this.SaveRentContract(rentDTO, item, user, userssid);
                    });
                    task.Start();
                }
            }
            
        }

        /// <summary>
        /// Runs the same upsert and status rebuild against one warehouse. It uses a container,
        /// repository and unit of work resolved for whModel rather than the class-level context.
        /// </summary>
        private void SaveRentContract(BillingRentEditDTO rentDTO, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // From this point, cr and uow read and write through the container returned for
            // whModel.
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref whModel);
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var cr = unity.Resolve<CrudRepositoryBase>();
            var cache = CacheManager.GetCache();
            var warehouse = whModel;

            var rent = cr.GetByID<billing_rent>(rentDTO.RENT_ID);
            if (rent == null)//已删除
            {
                UserContext.GetLoginUser();
                // A contract that is new in this warehouse is written with the New status, not the
                // status from the caller. This is done by changing the shared DTO before it is
                // mapped.
                rentDTO.STATUS = (Decimal)CommonStatus.New;
                rent = new billing_rent();
                WmsAutoMapper.Mapper.Map(rentDTO, rent);
                AutoFillModelData(rent);
                cr.Insert(rent);
                foreach (var item in rentDTO.RentDetailList)
                {
                    var renddetail = new billing_rent_detail();
                    WmsAutoMapper.Mapper.Map(item, renddetail);
                    AutoFillModelData(renddetail);
                    renddetail.IS_ACTIVE = "Y";
                    cr.Insert(renddetail);
                }
            }
            else
            {
                // An existing contract keeps the STATUS carried by the DTO, so the stamping below
                // follows the caller's status.
                WmsAutoMapper.Mapper.Map(rentDTO, rent);
                AutoFillModelData(rent);
                foreach (var item in rentDTO.RentDetailList)
                {
                    var renddetail = cr.GetByQuery<billing_rent_detail>(c => c.RENT_LOCATION.Equals(item.RENT_LOCATION) && c.CHARGE_TYPE_SC.Equals(item.CHARGE_TYPE_SC) && c.RENT_ID.Equals(item.RENT_ID), true).FirstOrDefault();
                    if (renddetail == null)
                    {
                        renddetail = new billing_rent_detail();
                        WmsAutoMapper.Mapper.Map(item, renddetail);
                        AutoFillModelData(renddetail);
                        renddetail.IS_ACTIVE = "Y";
                        cr.Insert(renddetail);
                    }
                    else
                    {
                        WmsAutoMapper.Mapper.Map(item, renddetail);
                        AutoFillModelData(renddetail);
                        renddetail.IS_ACTIVE = "Y";
                    }
                }
            }
            
            List<string> whereFiled = new List<string>() { "CONTRACT_ID" };
            List<string> whereValue = new List<string>() { rentDTO.RENT_ID };
            CommonMethod.ExecuteDeleteSqlCommand(uow, "BILLING_CONTRACT_STATUS", whereFiled, whereValue, null);
            var statusList = CommonMethod.GetSysCodeDictonary("BillingContractStatus", unity);
            foreach (var item in statusList)
            {
                billing_contract_status status = new billing_contract_status()
                {
                    GUID = Guid.NewGuid().ToString("N"),
                    WH_ID = warehouse != null ? warehouse.WH_GID : string.Empty,
                    CONTRACT_ID = rentDTO.RENT_ID,
                    STATUS = int.Parse(item.Key),
                    CONTRACT_TYPE = "20",
                    STATUS_NAME = item.Value,
                    SEQ_NO = int.Parse(item.Key)
                };
                if ((decimal)status.STATUS <= rent.STATUS)
                {
                    // The executor is the captured login user passed in, not a lookup on this
                    // thread.
                    status.EXECUTE_BY = loginUser.UserID;
                    status.EXECUTE_DATE = DateTime.Now;
                }
                AutoFillModelData(status);
                cr.Insert(status);
            }
            uow.Commit(true);
        }

        /// <summary>
        /// Sets the contract's status to the BillingContractStatus code whose Chinese description
        /// matches the literal, rebuilds the status rows, deactivates every detail line, commits,
        /// and then repeats the work in every warehouse when sync is enabled. Always returns an
        /// empty string.
        /// </summary>
        public string CancelBillingRent(string rentid)
        {
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var cr = unity.Resolve<CrudRepositoryBase>();
            var rent = cr.GetByID<billing_rent>(rentid);
            var sysCodeDetail= cr.GetByQuery<sys_code_detail>(c => c.SYS_CODE_TYPE.Equals("BillingContractStatus") && c.SYS_CODE_DESCR_CH.Equals("审核"))
                    .FirstOrDefault();
            // When no such code exists, the status falls back to 20. Otherwise the code string is
            // converted to decimal, and a non-numeric code throws.
            rent.STATUS = sysCodeDetail == null?20: Convert.ToDecimal(sysCodeDetail.SYS_CODE);
           
            List<string> whereFiled = new List<string>() { "CONTRACT_ID" };
            List<string> whereValue = new List<string>() { rentid };
            CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "BILLING_CONTRACT_STATUS", whereFiled, whereValue, null);

            var user = UserContext.GetLoginUser();
            var statusList = CommonMethod.GetSysCodeDictonary("BillingContractStatus", unity);
            foreach (var item in statusList)
            {
                billing_contract_status status = new billing_contract_status()
                {
                    GUID = Guid.NewGuid().ToString("N"),
                    WH_ID = rent.WH_ID,
                    CONTRACT_ID = rentid,
                    STATUS = int.Parse(item.Key),
                    CONTRACT_TYPE = "20",
                    STATUS_NAME = item.Value,
                    SEQ_NO = int.Parse(item.Key)
                };
                if ((decimal)status.STATUS <=rent.STATUS)
                {
                    status.EXECUTE_BY = user.UserID;
                    status.EXECUTE_DATE = DateTime.Now;
                }
                AutoFillModelData(status);
                cr.Insert(status);
            }
            // Every detail line of the contract is set to "N", and nothing is deleted. The saves
            // pick these changes up at the single commit that follows.
            foreach (var item in cr.GetByQuery<billing_rent_detail>(c=>c.RENT_ID.Equals(rentid),true))
            {
                item.IS_ACTIVE = "N";
            }
            unitOfWork.Commit(true);
            var service = unity.Resolve<BillingService>();
            if (service.GetSyncSysSet(string.Empty))
            {
                user = UserContext.GetLoginUser();
                var userssid = UserContext.GetUserSessionID();
                // Unlike the save path, cancel syncs to the full warehouse list with no filter.
                foreach (var item in service.GetWhList(false))
                {
                    ScopedTask task = new ScopedTask(() =>
                    {
                        this.CancelBillingRent(rentid, item, user, userssid);
                    });
                    task.Start();
                }
            }
            return "";
        }

        /// <summary>
        /// Performs the cancel against one warehouse's container, after it restores the captured
        /// user and session for the task's thread.
        /// </summary>
        private void CancelBillingRent(string rentid, WHConfigQueryDTO whModel, DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref whModel);
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var cr = unity.Resolve<CrudRepositoryBase>();
            var rent = cr.GetByID<billing_rent>(rentid);
            var status= cr.GetByQuery<sys_code_detail>(c => c.SYS_CODE_TYPE.Equals("BillingContractStatus") && c.SYS_CODE_DESCR_CH.Equals("审核")).FirstOrDefault();
            rent.STATUS = status == null ? 20 : Convert.ToDecimal(status.SYS_CODE);
            var cache = CacheManager.GetCache();
            List<string> whereFiled = new List<string>() { "CONTRACT_ID" };
            List<string> whereValue = new List<string>() { rentid };
            CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "BILLING_CONTRACT_STATUS", whereFiled, whereValue, null);

            // This call runs after SetLogicalLoginUser, so the executor stamped below is the
            // captured user.
            var user = UserContext.GetLoginUser();
            var statusList = CommonMethod.GetSysCodeDictonary("BillingContractStatus", unity);
            foreach (var item in statusList)
            {
                billing_contract_status sta = new billing_contract_status()
                {
                    GUID = Guid.NewGuid().ToString("N"),
                    WH_ID = rent.WH_ID,
                    CONTRACT_ID = rentid,
                    STATUS = int.Parse(item.Key),
                    CONTRACT_TYPE = "20",
                    STATUS_NAME = item.Value,
                    SEQ_NO = int.Parse(item.Key)
                };

                 if ((decimal)sta.STATUS <= rent.STATUS)
                {
                    sta.EXECUTE_BY = user.UserID;
                    sta.EXECUTE_DATE = DateTime.Now;
                }
                AutoFillModelData(sta);
                cr.Insert(sta);
            }
            foreach (var item in cr.GetByQuery<billing_rent_detail>(c => c.RENT_ID.Equals(rentid), true))
            {
                item.IS_ACTIVE = "N";
            }
            unitOfWork.Commit(true);
        }
        /// <summary>
        /// Reports whether the charge object exists in the table chosen by contract type. Customer,
        /// Vendor, Carrier and Entity each map to their own table, and the result is true when at
        /// least one row matches the id.
        /// </summary>
        private bool Exist(string contractTypeSC, string chargeObjectID)
        {
            CrudRepositoryBase cr = unity.Resolve<CrudRepositoryBase>();
            if (contractTypeSC == SCM.WMS7.DTO.Enum.BillObjectType.Customer)
            {
                var list = cr.GetByQuery<customer>(c => c.CUSTOMER_ID.Equals(chargeObjectID));
                if (list.Count > 0) return true;
            }
            else if (contractTypeSC == SCM.WMS7.DTO.Enum.BillObjectType.Vendor)
            {
                var list = cr.GetByQuery<vendor>(c => c.VENDOR_ID.Equals(chargeObjectID));
                if (list.Count > 0) return true;
            }
            else if (contractTypeSC == SCM.WMS7.DTO.Enum.BillObjectType.Carrier)
            {
                var list = cr.GetByQuery<carrier>(c => c.CARRIER_ID.Equals(chargeObjectID));
                if (list.Count > 0) return true;
            }
            else if (contractTypeSC == SCM.WMS7.DTO.Enum.BillObjectType.Entity)
            {
                var list = cr.GetByQuery<billing_entity>(c => c.BILLING_ENTITY_ID.Equals(chargeObjectID));
                if (list.Count > 0) return true;
            }
            else
            {
                var list = cr.GetByQuery<owner>(c => c.OWNER_ID.Equals(chargeObjectID));
                if (list.Count > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Applies CommonMethod's fill, which uses this class's work context, and then the base
        /// class fill, in that order, to any model before insert or update.
        /// </summary>
        private void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, unity);
            base.AutoFillModelData(oraModel);
        }
    }
}
