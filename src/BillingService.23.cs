/*
 * Computes transfer-out billing charges for one transfer and returns the log text it builds up
 * along the way. It takes a lock on the transfer ID and rejects a transfer that is already marked
 * as billed. It then works out the charge types to use and, inside a database transaction, looks
 * up rates for each billing object that the Otransfer parameter builder yields. Contracts whose
 * rate validity window does not cover the bill date are dropped, and charge lines come from
 * CalculationBillCharge. When BILLING_OWNER marks a warehouse transfer, a second pricing pass runs
 * against the receiving owner. If any messages were recorded and vouchers are wanted, the transfer
 * is flagged as billed, the charge object is rewritten on the matching receivable or payable rows,
 * and the work is committed; any exception resets the unit of work and rolls back.
 */
using Autofac;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SCM.WMS7.DTO.Base;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Configration;
using FunctionStatusProxyService;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.Processor.BillingCharge;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Add;
using SCM.WMS7.Service.Common.Tool.WaveStrategyService;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO.Other;
using SCM.Contract.Mobile;
using SCM.Contract.RoleManage;
using SCM.WMS7.Service.Base.BaseInfo;
using SCM.WMS7.DTO.Param;
using SCM.WMS7.DTO.RelativedMgms;
using SCM.WMS7.Service.Base.BaseInfo.BillingStrategyService;
using Quantum.Framework.Transaction;
using System.Transactions;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 计费服务
    /// </summary>
    public partial class BillingService : BaseService, IAppService
    {
        /// <summary>
        /// 调拨出库计费
        /// </summary>
        /// <param name="editDTO"></param>
        /// <returns></returns>
        public String BuildInvOtransferCharge(Quantum.Framework.IWmsWorkContext unity, InvOtransferEditDTO editDTO, BillingChargeParameters bcParam = null, RoleManage.DTO.WHConfigQueryDTO whconfig = null)
        {
            // With no context passed in, a container comes from UnityTool, so the method can be
            // called on its own; every later Resolve call goes through this context.
            if (unity == null)
            {
                unity = UnityTool.GetUnityContainer();
            }
            // The lock name pairs "BillingOtransferCharge" with the transfer ID, so two billing
            // runs on the same transfer are serialized. When the ID is empty, a fresh GUID is used
            // instead, which gives each call its own key. The lock's scope ends with this using
            // block.
            using (var lockContext = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("BillingOtransferCharge", string.IsNullOrEmpty(editDTO.OTRANSFER_ID) ? Guid.NewGuid().ToString("N") : editDTO.OTRANSFER_ID))
            {
                // The warehouse ID from the current context is set on the lock before Lock() is
                // called.
                lockContext.SetWhId(CommonMethod.GetWhGid(unity));
                lockContext.Lock();

                // A caller that passes no parameters is treated as a normal run that creates
                // vouchers; IsCreatedVoucher = true is what later lets the status update and
                // commit branch run.
                if (bcParam == null)
                {
                    bcParam = new BillingChargeParameters();
                    bcParam.IsCreatedVoucher = true;
                }
                // This unit of work is the one committed after the owner fields are rewritten; the
                // repository below serves the already-billed check.
                var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
                var crud = unity.Resolve<CrudRepositoryBase>();
                //判断该出库是否已经计费了（由于费单撤回和入库撤销都会取消计费的状态，所以支持重复计费的） 调拨出库如果是被调入配送确认单使用，则不验证
                if (string.IsNullOrEmpty(bcParam.InReceivableId) && !string.IsNullOrEmpty(editDTO.OTRANSFER_ID))
                {
                    // The transfer is loaded by primary key. If no row is found, the check passes
                    // and billing goes on.
                    var query = crud.GetByID<inv_otransfer>(new object[] { editDTO.OTRANSFER_ID });
                    if (query != null)
                    {
                        if (query.IS_BILLING == "Y")
                        {
                            throw new BusinessException(C.R("BillingService_000063"));
                        }
                    }
                }

                // Each rate lookup and calculation appends lines here. Whether it is empty decides
                // if billing records are updated, and its text is the method's return value.
                StringBuilder sbMsg = new StringBuilder();
                var crud2 = unity.Resolve<CrudRepositoryBase>();

                // IsSearchCheck is forced to false for this run, whatever the caller set.
                bcParam.IsSearchCheck = false;
                //调拨单- Owner对Owner 查价
                RateContractType param2 = new RateContractType();
                // param2 and priceMethodPara2 serve only the receiving-owner pass; their TypeSC
                // and ObjectId are filled in only inside the warehouse-transfer branch.
                param2.BusinessType = BillBusinessType.Otransfer;
                PriceMethodPara priceMethodPara2 = new PriceMethodPara();
                priceMethodPara2.PrimaryName = "OTRANSFER_ID";
                priceMethodPara2.PrimaryValue = editDTO.OTRANSFER_ID;

                // Reassigned on each rate lookup to the distinct contract IDs of that lookup's
                // rows.
                List<string> businessDetailIDS = new List<string>();

                List<string> serviceTypes = new List<string>();



                //事务开始
                var uow2 = unity.Resolve<UnitOfWork<scmwmsContext>>();
                // All reads and writes below run inside this transaction. On success it goes to
                // TranCommitAndSendMessage; on any exception the catch block rolls it back.
                using (var tran = uow2.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        #region 查询出可以排除的计费类型ID          


                        //查询出可以排除的计费类型ID

                        var BillServiceRepo = unity.Resolve<CrudRepository<billing_service>>();

                        //仓储成本科目、物流收益科目的ID
                         if (!string.IsNullOrEmpty(editDTO.SERVICE_TYPE))
                        {
                            // SERVICE_TYPE is a comma-separated list of billing service IDs to
                            // leave out; for example "S1,S2" adds two entries.
                            serviceTypes.AddRange(editDTO.SERVICE_TYPE.Split(',').ToList());
                        }

                        // Only billing services with a non-empty CHARGE_TYPE_PSC are loaded.
                        List<billing_service> billingServices = BillServiceRepo.GetByQuery(st => !string.IsNullOrEmpty(st.CHARGE_TYPE_PSC));

                        if (billingServices != null && billingServices.Any())
                        {
                            // The exclusion list is replaced by the distinct CHARGE_TYPE_PSC
                            // values of the services not excluded. For example, services A and B
                            // with PSC X and C with PSC Y, plus SERVICE_TYPE "C", give ["X"]. If
                            // no services are found, serviceTypes keeps the raw excluded IDs.
                            serviceTypes = billingServices
                                .FindAll(st => !serviceTypes.Contains(st.BILLING_SERVICE_ID))
                                .Select(st => st.CHARGE_TYPE_PSC)
                                .Distinct()
                                .ToList();
                        }


                        #endregion
                        WmsAutoMapper.Mapper.Map<InvOtransferEditDTO, inv_otransfer>(editDTO);

                        // The owner to charge is worked out from the DTO, and it must exist in the
                        // owner table or the run aborts with a business error.
                        string owner_id = BuiltBillingChargeObjectID(editDTO);
                        string owner_name = "";
                        var owner_model = unity.Resolve<CrudRepository<owner>>().GetByID(owner_id);
                        if (owner_model == null)
                        {
                            throw new BusinessException(C.R("货主代码" + owner_id + "不存在"));
                        }
                        owner_name = owner_model.OWNER_NAME;

                        // The full incoming DTO is logged before pricing starts.
                        LogEx.LogInfo(Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(editDTO));

                        List<BillingChargeLine> billingDetails = new List<BillingChargeLine>();
                        //Owner对应DC费率
                        var queryRate = new Dictionary<string, List<string>>();
                        // The factory returns the Otransfer parameter builder. Initialize must get
                        // the DTO before Build yields the rate-type and price-method pairs.
                        var paraBuilder = Common.Processor.BillingCharge.BillingChargeParaBuildFactory.CreateInstance(BillBusinessType.Otransfer);
                        paraBuilder.Initialize(editDTO);
                        foreach (var para in paraBuilder.Build(bcParam))
                        {
                            // Pairs with no object ID are skipped entirely and are not recorded in
                            // queryRate either.
                            if (string.IsNullOrEmpty(para.RateType.ObjectId)) continue;
                            //查费率
                            var rateOwner = GetRateByQueryString<InvOtransferEditDTO>(unity, para.RateType, editDTO, true, bcParam);
                            if (rateOwner != null && rateOwner.Count > 0)
                            {
                                //业务合同ID列表
                                businessDetailIDS = rateOwner.Select(q => q.CONTRACT_ID).Distinct().ToList();
                                sbMsg.AppendLine(C.R("OTRANSFER_ID") + ":" + editDTO.OTRANSFER_ID + "," + C.R("BillingService_000064") + C.R(para.RateType.TypeSC) + "[" + para.RateType.ObjectId + "]" + C.R("BillingService_000065") + businessDetailIDS.Count + C.R("BillingService_000066") + C.R("BaseInfoService_000303") + ".");

                                foreach (string contractId in businessDetailIDS)
                                {
                                    var paras = para.PriceMethod;

                                    // BILL_DATE is looked up only when it is still empty.
                                    // GetPaymentID fills paras by ref, including BILL_DATE_FIELD,
                                    // and that field is read just after.
                                    if (string.IsNullOrEmpty(paras.BILL_DATE))
                                    {
                                        GetPaymentID(unity, paras.TypeSC, paras.ObjectId, para.RateType.BusinessType, ref paras, contractId);

                                        //取计费日期时先看是否有参数指定了字段，直接从出库主表中获取日期赋值
                                        var targetPropertyInfo = Quantum.FrameWorkCore.Reflection.ReflectionTool
                                                                        .GetPropertyInfosFromCache(typeof(InvOtransferEditDTO))
                                                                        .FirstOrDefault(f => f.Name == paras.BILL_DATE_FIELD);

                                        if (targetPropertyInfo != null)
                                        {
                                            var value = targetPropertyInfo.GetValue(editDTO, null);
                                            if (targetPropertyInfo.PropertyType == typeof(DateTime) || targetPropertyInfo.PropertyType == typeof(DateTime?))
                                            {
                                                if (value != null && (DateTime)value != DateTime.MinValue)
                                                {
                                                    paras.BILL_DATE = ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss");
                                                }
                                            }
                                        }
                                    }

                                    //Storage：仓储费
                                    //Rental：固定资产
                                    List<v_contract_rate_charge> queryRateBillDate = rateOwner.Where(q => q.CONTRACT_ID == contractId).ToList();
                                    if (!string.IsNullOrEmpty(paras.BILL_DATE) && queryRateBillDate.Count > 0)
                                    {
                                        // Only the first row's dates are checked, and the Storage
                                        // and Rental business types skip the window entirely. For
                                        // example, a bill date before EFFECTIVE_DATE or after
                                        // EXPIRATION_DATE hits continue, so that contract yields
                                        // no lines.
                                        var rateData = queryRateBillDate.FirstOrDefault();
                                        List<string> storageRentalTypes = new List<string>() { "Storage", "Rental" };
                                        if (!storageRentalTypes.Contains(rateData.BILLING_BUSINESS_TYPE_SC))
                                        {
                                            DateTime dt;
                                            if (rateData.EFFECTIVE_DATE != null && rateData.EFFECTIVE_DATE != DateTime.MinValue)
                                            {
                                                dt = DateTime.Parse(paras.BILL_DATE);
                                                if (dt < rateData.EFFECTIVE_DATE) continue;
                                            }
                                            if (rateData.EXPIRATION_DATE != null && rateData.EXPIRATION_DATE != DateTime.MinValue)
                                            {
                                                dt = DateTime.Parse(paras.BILL_DATE);
                                                if (dt > rateData.EXPIRATION_DATE) continue;
                                            }
                                        }
                                    }

                                    // CalculationBillCharge appends its own messages to sbMsg and
                                    // returns the charge; its lines, if any, are gathered into
                                    // billingDetails.
                                    BillingCharge bc = CalculationBillCharge(sbMsg, unity, BillBusinessType.Otransfer, queryRateBillDate, serviceTypes, paras, editDTO.EXTERNAL_OTRANSFER_ID, bcParam, whconfig);

                                    if (bc.BillingChargeLines != null && bc.BillingChargeLines.Any())
                                    {
                                        billingDetails.AddRange(bc.BillingChargeLines);
                                    }
                                }
                            }

                            //获取到合同ID列表
                            var key = string.Format("{0},{1}", para.RateType.TypeSC, para.RateType.ObjectId);
                            if (!queryRate.ContainsKey(key))
                            {
                                queryRate.Add(key, rateOwner.Select(n => n.RATE_ID).ToList());
                            }
                            else
                            {
                                queryRate[key].AddRange(rateOwner.Select(n => n.RATE_ID).ToList());
                            }
                        }


                        // When IsBuildRate is still false after every pair, no rate was built. The
                        // rate map and DTO are logged, and the business error then triggers the
                        // rollback in the catch block.
                        if (!bcParam.IsBuildRate)
                        {
                            sbMsg.AppendLine(C.R("BillingService_000067:") + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(queryRate));
                            sbMsg.AppendLine(C.R("BillingService_000068:") + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(editDTO));
                            LogEx.LogInfo(sbMsg.ToString());
                            throw new BusinessException(C.R("BillingService_000069"));
                        }
                        //20201204 隐藏Owner计费行
                        if (bcParam != null && !bcParam.IsCreatedVoucher && billingDetails != null && billingDetails.Any())
                        {
                            editDTO.OTR_UDF7 = billingDetails.First().RATE_ID;
                            editDTO.detailList.ForEach(f => f.OTRD_UDF8 = string.Join(",", billingDetails.Select(n => string.Format("{0}-{1}", n.BILLING_QTY, n.BILLING_PRICE))));
                        }

                        //增加计算是否是转仓订单
                        if (!string.IsNullOrEmpty(editDTO.BILLING_OWNER) && editDTO.BILLING_OWNER.Contains("10") && editDTO.BILLING_OWNER.Contains("20"))
                        {
                            param2.TypeSC = BillObjectType.Owner;
                            param2.ObjectId = editDTO.TO_OWNER_ID;
                            priceMethodPara2.TypeSC = BillObjectType.Owner;
                            priceMethodPara2.ObjectId = editDTO.TO_OWNER_ID;

                            //查价
                            var rateOwner2 = GetRateByQueryString<InvOtransferEditDTO>(unity, param2, editDTO, true, bcParam);
                            // Unlike the first pass, finding no rate for the receiving owner
                            // aborts the whole run.
                            if (rateOwner2 != null && rateOwner2.Count > 0)
                            {
                                //业务合同ID列表
                                businessDetailIDS = rateOwner2.Select(q => q.CONTRACT_ID).Distinct().ToList();
                                sbMsg.AppendLine(C.R("OTRANSFER_ID") + ":" + editDTO.OTRANSFER_ID + "," + C.R("BillingService_000088") + "[" + editDTO.TO_OWNER_ID + "]" + C.R("BillingService_000065") + businessDetailIDS.Count + C.R("BillingService_000066") + C.R("BaseInfoService_000303") + ".");

                                foreach (string contractId in businessDetailIDS)
                                {
                                    // priceMethodPara2 is one local shared by every contract in
                                    // this loop, so once BILL_DATE is filled it carries over, and
                                    // GetPaymentID stops being called for later contracts.
                                    if (string.IsNullOrEmpty(priceMethodPara2.BILL_DATE))
                                    {
                                        GetPaymentID(unity, priceMethodPara2.TypeSC, priceMethodPara2.ObjectId, param2.BusinessType, ref priceMethodPara2, contractId);

                                        //取计费日期时先看是否有参数指定了字段，直接从出库主表中获取日期赋值
                                        var targetPropertyInfo = Quantum.FrameWorkCore.Reflection.ReflectionTool
                                                                        .GetPropertyInfosFromCache(typeof(InvOtransferEditDTO))
                                                                        .FirstOrDefault(f => f.Name == priceMethodPara2.BILL_DATE_FIELD);

                                        if (targetPropertyInfo != null)
                                        {
                                            object value1 = targetPropertyInfo.GetValue(editDTO, null);
                                            if (targetPropertyInfo.PropertyType == typeof(DateTime) || targetPropertyInfo.PropertyType == typeof(DateTime?))
                                            {
                                                if (value1 != null && (DateTime)value1 != DateTime.MinValue)
                                                {
                                                    priceMethodPara2.BILL_DATE = ((DateTime)value1).ToString("yyyy-MM-dd HH:mm:ss");
                                                }
                                            }
                                        }
                                    }

                                    List<v_contract_rate_charge> queryRateBillDate = rateOwner2.Where(q => q.CONTRACT_ID == contractId).ToList();
                                    // Same validity window rule as the first pass: first row only,
                                    // with Storage and Rental exempt.
                                    if (!string.IsNullOrEmpty(priceMethodPara2.BILL_DATE) && queryRateBillDate.Count > 0)
                                    {
                                        var rateData = queryRateBillDate.FirstOrDefault();
                                        List<string> storageRentalTypes = new List<string>() { "Storage", "Rental" };
                                        if (!storageRentalTypes.Contains(rateData.BILLING_BUSINESS_TYPE_SC))
                                        {
                                            DateTime dt;
                                            if (rateData.EFFECTIVE_DATE != null && rateData.EFFECTIVE_DATE != DateTime.MinValue)
                                            {
                                                dt = DateTime.Parse(priceMethodPara2.BILL_DATE);
                                                if (dt < rateData.EFFECTIVE_DATE) continue;
                                            }
                                            if (rateData.EXPIRATION_DATE != null && rateData.EXPIRATION_DATE != DateTime.MinValue)
                                            {
                                                dt = DateTime.Parse(priceMethodPara2.BILL_DATE);
                                                if (dt > rateData.EXPIRATION_DATE) continue;
                                            }
                                        }
                                    }

                                    // The receiving-owner charge adds its messages to sbMsg the
                                    // same way as the first pass.
                                    CalculationBillCharge(sbMsg, unity, BillBusinessType.Otransfer, queryRateBillDate,
                                         serviceTypes, priceMethodPara2, editDTO.EXTERNAL_OTRANSFER_ID, bcParam, whconfig);
                                }
                            }
                            else
                            {
                                throw new BusinessException(C.R("BillingService_000069"));
                            }

                            // The second IsBuildRate check again logs the rate IDs, joined with
                            // ";", along with the DTO, then aborts.
                            if (!bcParam.IsBuildRate)
                            {
                                sbMsg.AppendLine(C.R("BillingService_000089"));
                                sbMsg.AppendLine(C.R("BillingService_000067:") + string.Join(";", rateOwner2.Select(n => n.RATE_ID).ToList()));
                                sbMsg.AppendLine(C.R("BillingService_000068:") + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(editDTO));
                                LogEx.LogInfo(sbMsg.ToString());
                                throw new BusinessException(C.R("BillingService_000069"));
                            }
                        }
                        // Records are touched only when at least one message was recorded during
                        // pricing.
                        if (!string.IsNullOrEmpty(sbMsg.ToString()))
                        {
                            //如果参数为空或者参数createdVoucher=true则该方法为正常调用，首次调用或者由服务人员手动调起计费方法
                            if (bcParam == null || bcParam.IsCreatedVoucher)
                            {

                                // Marks the transfer with "Y", the flag the already-billed check
                                // at the top rejects on later runs.
                                SetInvOtransfer(unity, editDTO.OTRANSFER_ID, "Y");

                                CrudRepository<billing_payable> crudBillingPayable = unity.Resolve<CrudRepository<billing_payable>>();
                                var crudBillingPayableDetail = unity.Resolve<CrudRepository<billing_payable_detail>>();
                                var crudBillingReceivable = unity.Resolve<CrudRepository<billing_receivable>>();
                                var crudBillingReceivableDetail = unity.Resolve<CrudRepository<billing_receivable_detail>>();
                                // Receivables of type Otransfer under an Owner contract for this
                                // transfer get the owner's ID and name as the charge object.
                                // Payables are searched only when no such receivable exists.
                                List<billing_receivable> buildModels = crudBillingReceivable.GetByQuery(q =>
                               q.BILLING_ORDER_ID == editDTO.OTRANSFER_ID
                               && q.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Otransfer
                               && q.CONTRACT_TYPE_SC == "Owner");
                                if (buildModels.Count > 0)
                                {
                                    foreach (billing_receivable billingData in buildModels)
                                    {
                                        billingData.CHARGE_OBJECT_ID = owner_id;
                                        billingData.CHARGE_OBJECT_NAME = owner_name;
                                    }
                                }
                                else
                                {
                                    List<billing_payable> buildModelsInspection = crudBillingPayable.GetByQuery(q =>
                                           q.BILLING_ORDER_ID == editDTO.OTRANSFER_ID
                                           && q.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Otransfer
                                           && q.CONTRACT_TYPE_SC == "Owner");
                                    if (buildModelsInspection.Count > 0)
                                    {
                                        foreach (billing_payable billingData in buildModelsInspection)
                                        {
                                            billingData.CHARGE_OBJECT_ID = owner_id;
                                            billingData.CHARGE_OBJECT_NAME = owner_name;
                                        }
                                    }
                                }

                                // Saves the owner rewrites through the first unit of work before
                                // the transaction is handed on.
                                uow.Commit(true);
                            }



                        }
                        //判断提交服务器消息
                        TranCommitAndSendMessage(unity, tran);
                        // The accumulated message text is returned to the caller as the billing
                        // log.
                        return sbMsg.ToString();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // The unit of work is reset and the transaction rolled back. A failure
                            // here is only logged at debug level, so the original exception is the
                            // one rethrown.
                            uow2.Reset();
                            tran.Rollback();
                        }
                        catch (Exception exx)
                        {
                            LogEx.LogDebug(exx.Message);
                        }
                        throw ex;
                    }
                    finally
                    {
                        // The transaction is disposed whether the run succeeded or failed.
                        if (tran != null) tran.Dispose();
                    }
                }
            }
        }
    }
}
