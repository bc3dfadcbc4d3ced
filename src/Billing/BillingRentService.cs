/*
 * Validates a storage-rent contract and saves it with its detail lines and status history.
 * SaveBillingRent checks each coded field in turn, either defaulting a blank field or looking the
 * code up, and returns a localized message on the first failure or an empty string after calling
 * SaveRentContract. SaveRentContract inserts or updates the header and details through a
 * repository resolved from the work context, rebuilds the contract's status rows, and commits
 * once. When the sync setting is on, it then starts one background task per warehouse, passing the
 * user and session id captured on the calling thread.
 */
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Configuration;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using SCM.Contract.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Billing
{
    /// <summary>
    /// 计费配置 库存租金合同服务
    /// </summary>
    public partial class BillingRentService : BaseService
    {
        private UnitOfWork<scmwmsContext> _unitOfWork;
        /// <summary>
        /// Work context used as the resolver for the repository, the unit of work and
        /// BillingService; it is set only by the constructor.
        /// </summary>
        private Quantum.Framework.IWmsWorkContext unity;

        public BillingRentService(Quantum.Framework.IWmsWorkContext _unity)
        {
            unity = _unity;
        }

        /// <summary>
        /// 保存租金合同
        /// </summary>
        /// <param name="rendeidt"></param>
        /// <returns></returns>
        public string SaveBillingRent(BillingRentEditDTO rendeidt)
        {
            // The raw codes are read into locals before any defaults are written back to the DTO,
            // so a blank field gets its default and is never looked up.
            string contractTypeSC = rendeidt.CONTRACT_TYPE_SC;
            var chargeObjectId = rendeidt.CHARGE_OBJECT_ID;
            string receivabletypesc = rendeidt.RECEIVABLE_TYPE_SC;
            string billingmethodsc = rendeidt.BILLING_METHOD_SC;
            string billingtimesc = rendeidt.BILLING_TIME_SC;
            string currencyCode = rendeidt.CURRENCY_SC;
            var crudRepositoryBase = unity.Resolve<CrudRepositoryBase>();
            if (string.IsNullOrEmpty(contractTypeSC))
            {
                //如果不填返回null 则默认给货主
                rendeidt.CONTRACT_TYPE_SC = BillObjectType.Owner;
            }
            else
            {
                // The contract type must match a SYS_CODE whose SYS_CODE_TYPE is "ContractType";
                // an unknown code stops the save before the charge object is checked.
                var sysCodeDetail = crudRepositoryBase.Get<sys_code_detail>(c => "ContractType".Equals(c.SYS_CODE_TYPE) && c.SYS_CODE.Equals(contractTypeSC));
                if (sysCodeDetail == null)
                {
                    return C.R("Billing_000004");
                }

                //根据枚举类型验证对象ID是否合法
                if (!Exist(contractTypeSC, rendeidt.CHARGE_OBJECT_ID))
                {
                    // The message reads as the contract type in brackets, a localized text, the
                    // charge object id in brackets, then a second localized text.
                    var msg = "【" + contractTypeSC + "】 " + C.R("Billing_000050")
                        + " 【" + rendeidt.CHARGE_OBJECT_ID + "】 "
                        + C.R("Billing_000055") + "  ";

                    return msg;
                }
            }

            // A blank receivable type becomes ReceivableType.Receivable; a given one must exist
            // under the "ReceivableType" code type.
            if (string.IsNullOrEmpty(receivabletypesc))
            {
                rendeidt.RECEIVABLE_TYPE_SC = ReceivableType.Receivable;
            }
            else
            {
                var sysCodeDetail = crudRepositoryBase.Get<sys_code_detail>(c => "ReceivableType".Equals(c.SYS_CODE_TYPE) && c.SYS_CODE.Equals(receivabletypesc));
                if (sysCodeDetail == null)
                {
                    return " " + C.R("Billing_000051") + "  【" + receivabletypesc + "】 " + C.R("Billing_000056") + "  ";
                }
            }

            if (string.IsNullOrEmpty(billingmethodsc))
            {
                // A blank billing method is stored as "Month"; a given one must exist under
                // "BillingMethod".
                rendeidt.BILLING_METHOD_SC = "Month";
            }
            else
            {
                var sysCodeDetail = crudRepositoryBase.Get<sys_code_detail>(c => "BillingMethod".Equals(c.SYS_CODE_TYPE) && c.SYS_CODE.Equals(billingmethodsc));

                if (sysCodeDetail == null)
                {
                    return " " + C.R("Billing_000052") + "   【" + billingmethodsc + "】  " + C.R("Billing_000056") + "  ";
                }
            }
            if (string.IsNullOrEmpty(currencyCode))
            {
                rendeidt.CURRENCY_SC = "CNY";//人民币
            }
            else
            {
                // The currency is checked against the keys of the "CurrencyPSC" conversion
                // dictionary, not against sys_code_detail, and must match a key exactly.
                var isCorrectCurrencyCode = ConvertValueRegister.ResolveConvertValue<SCM.Contract.ConvertValue.Configration.IPrivateSysCodeConvert>().GetConvertDictionary("CurrencyPSC").ContainsKey(currencyCode);

                if (!isCorrectCurrencyCode)
                {
                    return " " + C.R("Billing_000053") + "   【" + currencyCode + "】      " + C.R("Billing_000056") + " ";
                }
            }
            if (string.IsNullOrEmpty(billingtimesc))
            {
                // A blank billing time is stored as the fixed code "10"; a given one must exist
                // under "BillingTime".
                rendeidt.BILLING_TIME_SC = "10";
            }
            else
            {
                var sysCodeDetail = crudRepositoryBase.Get<sys_code_detail>(c => "BillingTime".Equals(c.SYS_CODE_TYPE) && billingtimesc.Equals(c.SYS_CODE));

                if (sysCodeDetail == null)
                {
                    return " " + C.R("Billing_000054") + " 【" + billingtimesc + "】    " + C.R("Billing_000056") + " ";
                }
            }

            // DateTime.MinValue is treated as not supplied, so the save fails if either date is
            // missing.
            if (rendeidt.EFFECTIVE_DATE == DateTime.MinValue || rendeidt.EXPIRATION_DATE == DateTime.MinValue)
            {
                return C.R("Billing_000005");
            }

            // Whatever the caller sent, the header is saved as active and with an empty warehouse
            // id.
            rendeidt.STATUS = (int)ContractStatus.Active;//主表状态固定为激活
            rendeidt.WH_ID = "";

            SaveRentContract(rendeidt);

            // An empty string is the success result; every failure path above returns a non-empty
            // message.
            return "";
        }

        //保存合同处理
        public void SaveRentContract(BillingRentEditDTO rentDTO, List<string> whids = null)
        {


            var cache = Quantum.FrameWorkCore.Cache.CacheManager.GetCache();



            //看是否为新增或编辑
            DTO_WMS_WAREHOUSE_INFO warehouseinfo = Contract.Common.CommonHelper.GetWarehouseFromSession();

            var crudRepositoryBase = unity.Resolve<CrudRepositoryBase>();

            // Whether a row already exists for RENT_ID decides between the insert path and the
            // update path.
            billing_rent rentmodel = crudRepositoryBase.GetByID<billing_rent>(rentDTO.RENT_ID);
            var user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            if (rentmodel == null)
            {
                rentmodel = new billing_rent();
                // For a new contract, the header is inserted, then every detail is mapped, filled
                // and inserted with IS_ACTIVE "Y". RentDetailList must not be null, because a
                // foreach over null throws.
                WmsAutoMapper.Mapper.Map(rentDTO, rentmodel);
                //设置主表信息
                AutoFillModelData(rentmodel);
                crudRepositoryBase.Insert(rentmodel);
                foreach (BillingRentDetailEditDTO item in rentDTO.RentDetailList)
                {
                    //设置主表信息
                    billing_rent_detail rentDetailModel = new billing_rent_detail();
                    WmsAutoMapper.Mapper.Map(item, rentDetailModel);
                    AutoFillModelData(rentDetailModel);

                    rentDetailModel.IS_ACTIVE = "Y";//默认设置Y

                    crudRepositoryBase.Insert(rentDetailModel);
                }
            }
            else
            {
                // For an existing contract, the entity is only mapped over and filled again;
                // Insert is not called for it.
                WmsAutoMapper.Mapper.Map(rentDTO, rentmodel);

                AutoFillModelData(rentmodel);
                //合同明细
                foreach (BillingRentDetailEditDTO item in rentDTO.RentDetailList)
                {
                    // A detail is matched by location, charge type and the detail item's own
                    // RENT_ID. Matches are updated in place, new combinations are inserted, and
                    // stored details missing from the list are left untouched.
                    var rentDetailModel = crudRepositoryBase.GetByQuery<billing_rent_detail>(c => c.RENT_LOCATION.Equals(item.RENT_LOCATION) && c.CHARGE_TYPE_SC.Equals(item.CHARGE_TYPE_SC) && c.RENT_ID.Equals(item.RENT_ID)).FirstOrDefault();
                    if (rentDetailModel == null)
                    {
                        rentDetailModel = new billing_rent_detail();
                        //设置主表信息
                        WmsAutoMapper.Mapper.Map(item, rentDetailModel);
                        AutoFillModelData(rentDetailModel);
                        rentDetailModel.IS_ACTIVE = "Y";//默认设置Y
                        crudRepositoryBase.Insert(rentDetailModel);
                    }
                    else
                    {
                        //设置主表信息
                        WmsAutoMapper.Mapper.Map(item, rentDetailModel);
                        AutoFillModelData(rentDetailModel);
                        rentDetailModel.IS_ACTIVE = "Y";//默认设置Y
                    }
                }
            }

            var _unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            List<string> fields = new List<string>() { "CONTRACT_ID" };
            List<string> values = new List<string>() { rentDTO.RENT_ID };
            // Every BILLING_CONTRACT_STATUS row for this contract is deleted before the rows are
            // rebuilt, so saving again does not duplicate the history.
            CommonMethod.ExecuteDeleteSqlCommand(_unitOfWork, "BILLING_CONTRACT_STATUS", fields, values);
            //插入状态历史
            var sysStatusDic = CommonMethod.GetSysCodeDictonary("BillingContractStatus", unity);
            // One status row is built per BillingContractStatus code. The code key is parsed into
            // both STATUS and SEQ_NO, so a non-numeric key throws a FormatException.
            foreach (var obj in sysStatusDic)
            {
                billing_contract_status contractStatusModel = new billing_contract_status
                {
                    GUID = Guid.NewGuid().ToString("N"),
                    WH_ID = warehouseinfo != null ? warehouseinfo.WH_GID : string.Empty,//WH_ID
                    CONTRACT_ID = rentDTO.RENT_ID,
                    STATUS = int.Parse(obj.Key),
                    CONTRACT_TYPE = "20",//租用
                    STATUS_NAME = obj.Value,
                    SEQ_NO = int.Parse(obj.Key)
                };
                // Statuses up to the contract's current status are stamped with the user and the
                // current time. For example, with current status 2, codes 1 and 2 are stamped and
                // code 3 is left blank.
                if (contractStatusModel.STATUS <= rentmodel.STATUS)
                {
                    //设置状态这段执行人，执行时间
                    contractStatusModel.EXECUTE_BY = user.UserID;
                    contractStatusModel.EXECUTE_DATE = DateTime.Now;
                }
                AutoFillModelData(contractStatusModel);
                crudRepositoryBase.Insert(contractStatusModel);

            }

            // A single commit persists the header, the details and the status rows together.
            _unitOfWork.Commit(true);

            var billingService = unity.Resolve<BillingService>();
            // GetSyncSysSet("") gates the per-warehouse sync; when it returns false, the method
            // ends after the commit.
            if (billingService.GetSyncSysSet(""))
            {
                //重新获取user，因在向execute_by赋值时，是通过获取登录user内含的UserID
                //在同步执行内部计算机名和用户名可能会发生变化
                user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                //将用户session信息传入线程内部
                var userssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();

                List<SCM.RoleManage.DTO.WHConfigQueryDTO> whs = billingService.GetWhList();
                // A non-empty whids list keeps only warehouses whose WH_ID or WH_GID is in the
                // list; a null or empty list syncs every warehouse from GetWhList.
                if (whids != null && whids.Count > 0)
                {
                    //按指定的whid同步
                    whs = whs.FindAll(d => whids.Contains(d.WH_ID) || whids.Contains(d.WH_GID));
                }
                foreach (var item in whs)
                {
                    // Each warehouse gets its own started task and none is awaited, so the method
                    // can return before the syncs finish. The foreach variable is a fresh capture
                    // in each iteration.
                    ScopedTask task = new ScopedTask(() =>
                    {
                        //这里还是会报脏数据异常，但不足以引发异常
                        SaveRentContract(rentDTO, item, user, userssid);
                    });
                    task.Start();
                }
            }

        }


        /// <summary>
        /// Fills the model through CommonMethod first and then through the base service, so the
        /// base service's values are applied last.
        /// </summary>
        private void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, unity);
            base.AutoFillModelData(oraModel);
        }

    }
}
