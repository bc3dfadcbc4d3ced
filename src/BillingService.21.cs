/*
 * Charges outbound shipping orders and load orders by matching billing rates to the order and
 * passing each contract's rates to CalculationBillCharge, returning the accumulated log text. Each
 * method takes a named lock keyed by the order id for the current warehouse, rejects an order
 * already flagged as billed unless a receivable id is supplied, and then opens a database
 * transaction. Inside it, a factory-built parameter builder yields charge parameters; rates are
 * looked up per rate type, grouped by contract, and filtered by the bill date against the first
 * rate's effective and expiration dates. If bcParam.IsBuildRate is false after the loop, the
 * matched rate ids and the order are logged and a business exception is thrown. Otherwise the
 * order is flagged as billed and the transaction goes through TranCommitAndSendMessage. Any
 * failure resets the unit of work, rolls back and rethrows.
 */
using SCM.WMS7.Service.Common;
using FENLARIA.WMS7.Service.Common.Processor.BillingCharge;
using Dapper;
using FunctionStatusProxyService;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Applications.Notification.Message;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Const.Http;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.MessageBus;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.RESTFultClient;
using Quantum.FrameWorkCore.WebUI;
using SCM.Common.PubMethod;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.MQ;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Driver.Drivers;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.BillingCharge;
using SCM.WMS7.Service.Common.Processor.BillingCharge.RateExecutor;
using SCM.WMS7.Service.Common.Query;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Receipt;
using SCM.WMS7.Service.Receipt.LoadReceipt;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Security;
using System.Text;
using WebUI = Quantum.FrameWorkCore.WebUI.C;
using SCM.WMS7.DTO.Menu;
using SCM.WMS7.Model.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.RoleMange.Common;
using static FunctionStatusProxyService.QuantumLockManagerProxy;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 计费接口
    /// </summary>
    public partial class BillingService : BaseService, IAppService
    {

        #region >>计费<<

        /// <summary>
        /// 计费出库费用
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="editDTO"></param>
        /// <param name="bcParam"></param>
        /// <returns></returns>
        public string BuildShippingOrderCharge(IWmsWorkContext unity, ShippingOrderEditDTO editDTO, BillingChargeParameters bcParam = null, WHConfigQueryDTO whconfig = null)
        {
            // A null context falls back to the container from UnityTool, so callers outside a
            // request can pass null.
            if (unity == null)
            {
                unity = UnityTool.GetUnityContainer();
            }
            using QuantumLockManagerProxy quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("BillingShippingCharge", string.IsNullOrEmpty(editDTO.SHIPPING_ORDER_ID) ? Guid.NewGuid().ToString("N") : editDTO.SHIPPING_ORDER_ID);
            // The lock key is the shipping order id, or a fresh GUID when the id is empty, so
            // calls for orders without an id never block each other. The lock is scoped to the
            // warehouse id and released when the using declaration disposes it at method exit.
            quantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
            quantumLockManager.Lock();
            // Callers may omit bcParam; the default asks for a voucher to be created. The next two
            // lines make sure the charge and its line list exist, so later steps can add lines
            // without null checks.
            if (bcParam == null)
            {
                bcParam = new BillingChargeParameters { IsCreatedVoucher = true };
            }
            if (bcParam.bCharge == null) bcParam.bCharge = new BillingCharge();
            if (bcParam.bCharge.BillingChargeLines == null) bcParam.bCharge.BillingChargeLines = new List<BillingChargeLine>();
            var unitOfWork0 = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var repo = unity.Resolve<CrudRepository<shipping_order>>();
            shipping_order shippingOrderTem = null;

            // The already-billed check runs only when no receivable id is given and the order has
            // an id. Otherwise shippingOrderTem stays null, and the billed flag is not set at the
            // end.
            if (string.IsNullOrEmpty(bcParam.InReceivableId) && !string.IsNullOrEmpty(editDTO.SHIPPING_ORDER_ID))
            {
                shippingOrderTem = repo.GetByID(editDTO.SHIPPING_ORDER_ID);
                if (shippingOrderTem != null && shippingOrderTem.IS_BILLING == "Y")
                {
                    throw new BusinessException(WebUI.C.R("BillingService_000063"/*需要计费的出库单已计费*/));
                }
            }

            // strLog collects every match and calculation message and becomes the return value on
            // success.
            var strLog = new StringBuilder();
            var listrateId = new List<string>();
            var serviceTypes = new List<string>();
            var uofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            using (var trans = uofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    //订单服务
                    CrudRepository<billing_service> repoBillingService = unity.Resolve<CrudRepository<billing_service>>();
                    // SERVICE_TYPE is a comma-separated list of billing service ids, e.g. "S1,S2"
                    // becomes ["S1","S2"].
                    if (!string.IsNullOrEmpty(editDTO.SERVICE_TYPE))
                    {
                        serviceTypes.AddRange(editDTO.SERVICE_TYPE.Split(",").ToList());
                    }
                    // Only billing services that have a CHARGE_TYPE_PSC are read.
                    var billingServicelist = repoBillingService.GetByQuery(st => !string.IsNullOrEmpty(st.CHARGE_TYPE_PSC));
                    if (billingServicelist != null && billingServicelist.Any())
                    {
                        // serviceTypes is replaced by the distinct CHARGE_TYPE_PSC values of the
                        // services whose id is not in the order's list. Example: services S1→P1,
                        // S2→P2 and S3→P1 with order "S1" give [P2, P1]. If no such services
                        // exist, the raw id list is kept.
                        serviceTypes = billingServicelist.FindAll(delegate (billing_service st)
                        {
                            return !serviceTypes.Contains(st.BILLING_SERVICE_ID);
                        }).Select(st => st.CHARGE_TYPE_PSC).Distinct().ToList();
                    }

                    // Maps "TypeSC,ObjectId" to the rate ids found for that key; it is used only
                    // for the diagnostic log when the call fails.
                    var objTypeList = new Dictionary<string, List<string>>();
                    // The outbound builder is initialised with the order DTO; Build then yields
                    // one charge parameter per rate type and price method to evaluate.
                    BillingChargeParaBuildAbstact instance = BillingChargeParaBuildFactory.CreateInstance(BillBusinessType.Outbound);
                    instance.Initialize(editDTO);
                    foreach (BillingChargePara item in instance.Build(bcParam))
                    {
                        var rateList = GetRateByQueryString<ShippingOrderEditDTO>(unity, item.RateType, editDTO, true, bcParam);
                        if (rateList != null && rateList.Count > 0)
                        {
                            // listrateId holds the distinct CONTRACT_ID values of the matched
                            // rates, and each contract is evaluated separately below.
                            listrateId = rateList.Select(q => q.CONTRACT_ID).Distinct().ToList();
                            strLog.AppendLine($"{WebUI.C.R(instance.PrimaryField)}:{instance.PrimaryValue},{WebUI.C.R("BillingService_000064"/*匹配到.*/)}{WebUI.C.R(item.RateType.TypeSC)}[{item.RateType.ObjectId}]{WebUI.C.R("BillingService_000065"/*序列的费率:*/)}{listrateId.Count}{WebUI.C.R("BillingService_000066")/*个.*/}{WebUI.C.R("BaseInfoService_000303")}.");
                            foreach (var contractId in listrateId)
                            {
                                PriceMethodPara priceMethod = item.PriceMethod;
                                //取用费时间字段作月租的执行时间
                                if (string.IsNullOrEmpty(priceMethod.BILL_DATE))
                                {
                                    GetPaymentID(unity, priceMethod.TypeSC, priceMethod.ObjectId, item.RateType.BusinessType, ref priceMethod, contractId);
                                    var feildinfo = ReflectionTool.GetPropertyInfosFromCache(typeof(ShippingOrderEditDTO)).FirstOrDefault(f => f.Name == priceMethod.BILL_DATE_FIELD);
                                    if (feildinfo != null)
                                    {
                                        var fieldvalue = feildinfo.GetValue(editDTO, null);
                                        if (feildinfo.PropertyType == typeof(DateTime) || feildinfo.PropertyType == typeof(DateTime?))
                                        {
                                            if (fieldvalue != null && (DateTime)fieldvalue != DateTime.MinValue)
                                            {
                                                priceMethod.BILL_DATE = ((DateTime)fieldvalue).ToString("yyyy-MM-dd HH:mm:ss");
                                            }
                                        }
                                    }
                                }
                                // Narrows the matched rates to those belonging to the current
                                // contract.
                                var rateListSub = rateList.Where(q => q.CONTRACT_ID == contractId).ToList();
                                // The validity window is checked only when a bill date exists. It
                                // uses the first rate of the contract and is skipped for Storage
                                // and Rental business types. A null or MinValue date means an open
                                // bound. A bill date before EFFECTIVE_DATE or after
                                // EXPIRATION_DATE skips the whole contract.
                                if (!string.IsNullOrEmpty(priceMethod.BILL_DATE) && rateListSub.Count > 0)
                                {
                                    var tryAssign = rateListSub.FirstOrDefault();
                                    if (!new List<string> { "Storage", "Rental" }.Contains(tryAssign.BILLING_BUSINESS_TYPE_SC))
                                    {
                                        if (tryAssign.EFFECTIVE_DATE != null && tryAssign.EFFECTIVE_DATE!= DateTime.MinValue)
                                        {
                                            if (DateTime.Parse(priceMethod.BILL_DATE) < tryAssign.EFFECTIVE_DATE)
                                            {
                                                continue;
                                            }
                                        }
                                        if (tryAssign.EXPIRATION_DATE != null && tryAssign.EXPIRATION_DATE != DateTime.MinValue)
                                        {
                                            if (DateTime.Parse(priceMethod.BILL_DATE) > tryAssign.EXPIRATION_DATE)
                                            {
                                                continue;
                                            }
                                        }
                                    }
                                }

                                // Calculates charges for this contract's rates with the derived
                                // service types, price method and external order id, writing into
                                // strLog and bcParam.
                                CalculationBillCharge(strLog, unity, instance.BusinessType, rateListSub, serviceTypes, priceMethod, editDTO.EXTERNAL_ORDER_ID, bcParam, whconfig);
                            }
                        }
                        // The diagnostic key is recorded even when the rate list is empty, and
                        // repeated keys append their rate ids to the existing entry.
                        var b = string.Format("{0},{1}", item.RateType.TypeSC, item.RateType.ObjectId);
                        if (!objTypeList.ContainsKey(b))
                            objTypeList.Add(b, rateList.Select(n => n.RATE_ID).ToList());
                        else
                            objTypeList[b].AddRange(rateList.Select(n => n.RATE_ID).ToList());
                    }
                    // A false IsBuildRate after all parameters are processed makes the call fail.
                    // The log with the rate map and the serialized order is written first, and the
                    // exception inside the try triggers the rollback below.
                    if (!bcParam.IsBuildRate)
                    {
                        strLog.AppendLine(WebUI.C.R("BillingService_000067:") + objTypeList.JsonSerializer());
                        strLog.AppendLine(WebUI.C.R("BillingService_000068:") + editDTO.JsonSerializer());
                        LogEx.LogInfo(strLog.ToString());
                        throw new BusinessException(WebUI.C.R("BillingService_000069"/*没有匹配到任何费率*/));
                    }
                    else
                    {
                        // The billed flag is set only on the order loaded by the earlier check. An
                        // operation record is written before Commit(true) persists both.
                        if (!string.IsNullOrEmpty(editDTO.SHIPPING_ORDER_ID) && shippingOrderTem != null)
                        {
                            shippingOrderTem.IS_BILLING = "Y";
                            #region 加日志		
                            unity.Resolve<OutboundCommonMethod>()
                                .ShippingOrderOperationNew(editDTO.SHIPPING_ORDER_ID, string.Empty,
                                       "Outbound_000112",
                                      string.Empty,
                                      "BillingService_000087"/*计费出库单*/,
                                      unity,
                                      unity.Resolve<UnitOfWork<scmwmsContext>>());
                            #endregion
                            unitOfWork0.Commit(true);
                        }
                    }
                    // The transaction is handed to TranCommitAndSendMessage only on this success
                    // path; every failure goes to the rollback below.
                    TranCommitAndSendMessage(unity, trans);
                    return strLog.ToString();
                }
                catch (Exception eximp)
                {
                    // The unit of work is reset before rollback so tracked changes are discarded.
                    // Errors during cleanup are only logged at debug level, so the original
                    // exception is the one that propagates.
                    try
                    {
                        uofWork.Reset();
                        trans.Rollback();
                    }
                    catch (Exception exReset)
                    {
                        LogEx.LogDebug(exReset.Message);
                    }
                    throw eximp;

                }
                finally
                {
                    trans?.Dispose();
                }
            }

        }




        /// <summary>
        /// 计费--运输单
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="editDTO"></param>
        /// <param name="bcParam"></param>
        /// <returns></returns>
        public string BuildLoadOrderCharge(IWmsWorkContext unity, LoadOrderEditDTO editDTO, BillingChargeParameters bcParam = null, WHConfigQueryDTO whconfig = null)
        {
            // A null context falls back to the container from UnityTool.
            if (unity == null)
            {
                unity = UnityTool.GetUnityContainer();
            }
            using QuantumLockManagerProxy quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("BillingLoadOrderCharge", string.IsNullOrEmpty(editDTO.LOAD_ID) ? Guid.NewGuid().ToString("N") : editDTO.LOAD_ID);
            // The lock name differs from the shipping charge, and the key is the load id or a
            // fresh GUID. The lock is bound to the current warehouse and released at method exit.
            quantumLockManager.SetWhId(CommonMethod.GetWhGid(unity));
            quantumLockManager.Lock();
            // Same defaults as the shipping charge: a voucher-creating parameter set with a
            // non-null charge and line list.
            if (bcParam == null)
            {
                bcParam = new BillingChargeParameters { IsCreatedVoucher = true };
            }
            if (bcParam.bCharge == null) bcParam.bCharge = new BillingCharge();
            if (bcParam.bCharge.BillingChargeLines == null) bcParam.bCharge.BillingChargeLines = new List<BillingChargeLine>();
            load_order loadOrderTmp = null;
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var repo = unity.Resolve<CrudRepositoryBase>();
            // The duplicate check is skipped when a receivable id is given or the load has no id,
            // leaving loadOrderTmp null so the billed flag is not set later.
            if (string.IsNullOrEmpty(bcParam.InReceivableId) && !string.IsNullOrEmpty(editDTO.LOAD_ID))
            {
                loadOrderTmp = repo.GetByID<load_order>(editDTO.LOAD_ID);
                if (loadOrderTmp != null && loadOrderTmp.IS_BILLING == "Y")
                {
                    throw new BusinessException(WebUI.C.R("BillingService_000063"/*需要计费的出库单已计费*/));
                }
            }
            var strLog = new StringBuilder();
            var listrateId = new List<string>();
            var objTypeList = new Dictionary<string, List<string>>();
            var uofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            using (var trans = uofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // The builder is chosen by the "LoadOrder" key, and no order service types are
                    // derived for loads.
                    BillingChargeParaBuildAbstact instance = BillingChargeParaBuildFactory.CreateInstance("LoadOrder");
                    instance.Initialize(editDTO);
                    foreach (BillingChargePara item in instance.Build(bcParam))
                    {
                        var rateList = GetRateByQueryString(unity, item.RateType, editDTO, true, bcParam);
                        if (rateList != null && rateList.Count > 0)
                        {
                            // Contract ids are taken from the matched rates, and each contract is
                            // priced separately.
                            listrateId = rateList.Select(q => q.CONTRACT_ID).Distinct().ToList();
                            strLog.AppendLine($"{WebUI.C.R(instance.PrimaryField)}:{instance.PrimaryValue},{WebUI.C.R("BillingService_000064"/*匹配到.*/)}{WebUI.C.R(item.RateType.TypeSC)}[{item.RateType.ObjectId}]{WebUI.C.R("BillingService_000065"/*序列的费率:*/)}{listrateId.Count}{WebUI.C.R("BillingService_000066")/*个.*/}{WebUI.C.R("BaseInfoService_000303"/*.*/)}.");
                            foreach (var contractId in listrateId)
                            {
                                PriceMethodPara priceMethod = item.PriceMethod;
                                //取用费时间字段作月租的执行时间
                                if (string.IsNullOrEmpty(priceMethod.BILL_DATE))
                                {
                                    GetPaymentID(unity, priceMethod.TypeSC, priceMethod.ObjectId, item.RateType.BusinessType, ref priceMethod, contractId);
                                    var feildinfo = ReflectionTool.GetPropertyInfosFromCache(typeof(LoadOrderEditDTO)).FirstOrDefault(f => f.Name == priceMethod.BILL_DATE_FIELD);
                                    if (feildinfo != null)
                                    {
                                        var fieldvalue = feildinfo.GetValue(editDTO, null);
                                        if (feildinfo.PropertyType == typeof(DateTime) || feildinfo.PropertyType == typeof(DateTime?))
                                        {
                                            if (fieldvalue != null && (DateTime)fieldvalue != DateTime.MinValue)
                                            {
                                                priceMethod.BILL_DATE = ((DateTime)fieldvalue).ToString("yyyy-MM-dd HH:mm:ss");
                                            }
                                        }
                                    }
                                }
                                var rateListSub = rateList.Where(q => q.CONTRACT_ID == contractId).ToList();
                                // The contract is skipped when the bill date falls outside the
                                // first rate's effective and expiration dates. Storage and Rental
                                // rates and contracts without a bill date are not filtered.
                                if (!string.IsNullOrEmpty(priceMethod.BILL_DATE) && rateListSub.Count > 0)
                                {
                                    var tryAssign = rateListSub.FirstOrDefault();
                                    if (!new List<string> { "Storage", "Rental" }.Contains(tryAssign.BILLING_BUSINESS_TYPE_SC))
                                    {
                                        if (tryAssign.EFFECTIVE_DATE != null && tryAssign.EFFECTIVE_DATE != DateTime.MinValue)
                                        {
                                            if (DateTime.Parse(priceMethod.BILL_DATE) < tryAssign.EFFECTIVE_DATE)
                                            {
                                                continue;
                                            }
                                        }
                                        if (tryAssign.EXPIRATION_DATE != null && tryAssign.EXPIRATION_DATE != DateTime.MinValue)
                                        {
                                            if (DateTime.Parse(priceMethod.BILL_DATE) > tryAssign.EXPIRATION_DATE)
                                            {
                                                continue;
                                            }
                                        }
                                    }
                                }
                                // Service types are passed as null, so the calculation gets no
                                // order service filter for loads.
                                CalculationBillCharge(strLog, unity, instance.BusinessType, rateListSub, null, priceMethod, editDTO.EXTERNAL_ORDER_ID, bcParam, whconfig);
                            }

                            // Unlike the shipping charge, the diagnostic map is updated only for
                            // parameters that matched at least one rate.
                            var b = string.Format("{0},{1}", item.RateType.TypeSC, item.RateType.ObjectId);
                            if (!objTypeList.ContainsKey(b))
                                objTypeList.Add(b, rateList.Select(n => n.RATE_ID).ToList());
                            else
                                objTypeList[b].AddRange(rateList.Select(n => n.RATE_ID).ToList());
                        }
                    }

                    // A false IsBuildRate logs the rate map and the load order and throws, which
                    // rolls back the transaction.
                    if (!bcParam.IsBuildRate)
                    {
                        strLog.AppendLine(WebUI.C.R("BillingService_000067:") + objTypeList.JsonSerializer());
                        strLog.AppendLine(WebUI.C.R("BillingService_000068:") + editDTO.JsonSerializer());
                        LogEx.LogInfo(strLog.ToString());
                        throw new BusinessException(WebUI.C.R("BillingService_000069"/*没有匹配到任何费率*/));
                    }
                    else
                    {
                        // Only a load order loaded by the earlier check is flagged as billed; no
                        // operation record is written for loads.
                        if (!string.IsNullOrEmpty(editDTO.LOAD_ID) && loadOrderTmp != null)
                        {
                            loadOrderTmp.IS_BILLING = "Y";
                            unitOfWork.Commit(true);
                        }
                    }
                    // Completes the transaction through the shared helper, then returns the
                    // accumulated log.
                    TranCommitAndSendMessage(unity, trans);
                    return strLog.ToString();
                }
                catch (Exception eximp)
                {
                    // Cleanup mirrors the shipping charge: reset, then roll back, logging any
                    // cleanup error and rethrowing the original exception.
                    try
                    {
                        uofWork.Reset();
                        trans.Rollback();
                    }
                    catch (Exception exReset)
                    {
                        LogEx.LogDebug(exReset.Message);
                    }
                    throw eximp;

                }
                finally
                {
                    trans?.Dispose();
                }
            }

        }
        #endregion
    }
}
