/*
 * Generates billing charges for an inventory-count document inside a named lock and a database
 * transaction. A builder from BillingChargeParaBuildFactory turns the count DTO into
 * rate-type/price-method parameter sets, and rates are looked up for each one. For each contract
 * found, payer and bill date are filled in, out-of-window contracts are skipped, and
 * CalculationBillCharge produces the charges into a shared message log. If bcParam.IsBuildRate is
 * not set afterwards, the method logs the rate ids it tried and throws. On success it flags the
 * count record as billed and commits.
 */
using FENLARIA.WMS7.Service.Common.Processor.BillingCharge;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Service;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor.BillingCharge;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService, IAppService
    {
        #region 盘点单
        /// <summary>
        /// 生成盘点单的计费
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="editDTO"></param>
        /// <param name="bcParam"></param>
        /// <param name="whconfig"></param>
        /// <returns></returns>
        public string BuildInvCountCharge(IWmsWorkContext? unity, InvCountEditDTO editDTO, BillingChargeParameters? bcParam = null, WHConfigQueryDTO? whconfig = null)
        {
            // A missing work context is created from the warehouse config, and whconfig is passed
            // by ref so it can be filled in along the way.
            if (unity == null)
                unity = UnityTool.GetUnityContainer(ref whconfig);

            // The lock is keyed by the count id, so two calls for the same count run one after the
            // other. A count without an id gets a fresh GUID key, so such calls never block each
            // other.
            using (var lockObj = Quantum.FrameWorkCore.Function.FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("BillingInvCountCharge", string.IsNullOrEmpty(editDTO.INVCOUNT_ID) ? Guid.NewGuid().ToString("N") : editDTO.INVCOUNT_ID))
            {
                lockObj.SetWhId(CommonMethod.GetWhGid(unity));
                lockObj.Lock();
                // Without caller parameters, the defaults ask for vouchers to be created.
                if (bcParam == null)
                {
                    bcParam = new BillingChargeParameters();
                    bcParam.IsCreatedVoucher = true;
                }

                var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
                var df = unity.Resolve<CrudRepositoryBase>();
                inv_count? count = null;
                // The count record is loaded only when no receivable id is given. Only then can
                // the already-billed check stop a second billing and the record later be flagged.
                if (string.IsNullOrEmpty(bcParam.InReceivableId) && !string.IsNullOrEmpty(editDTO.INVCOUNT_ID))
                {
                    count = df.GetByID<inv_count>(editDTO.INVCOUNT_ID);
                    if (count != null && count.IS_BILLING == "Y")
                        throw new BusinessException(R("BillingService_000063"));
                }
                StringBuilder msg = new StringBuilder();
                List<string> contractList = new List<string>();
                List<string> serviceTypes = new List<string>();
                var tranUow = unity.Resolve<UnitOfWork<scmwmsContext>>();

                // Any failure from here on resets the context and rolls the transaction back
                // before the exception is rethrown.
                using (var tran = tranUow.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        #region 如果没有传入计算服务类型
                        var dc = unity.Resolve<CrudRepository<billing_service>>();
                        // SERVICE_TYPE is read as a comma-separated list of billing service ids.
                        if (!string.IsNullOrEmpty(editDTO.SERVICE_TYPE))
                            serviceTypes.AddRange((editDTO.SERVICE_TYPE.Split(',') ?? new string[0]).ToList());

                        var tmpList = dc.GetByQuery(st => !string.IsNullOrEmpty(st.CHARGE_TYPE_PSC));
                        if (tmpList != null && tmpList.Any())
                        {
                            // When any billing service has a CHARGE_TYPE_PSC, the list is replaced
                            // by the distinct CHARGE_TYPE_PSC values of services whose ids are not
                            // in the passed list. For example, passing "S1" with services S1→A,
                            // S2→B, S3→B gives ["B"].
                            serviceTypes = tmpList.FindAll(st => !serviceTypes.Contains(st.BILLING_SERVICE_ID)).Select(st => st.CHARGE_TYPE_PSC).Distinct().ToList();

                        }
                        #endregion

                        Dictionary<string, List<string>> dic = new Dictionary<string, List<string>>();
                        // The factory returns the inventory-count builder. It must be initialized
                        // with the DTO before Build is enumerated.
                        BillingChargeParaBuildAbstact command = BillingChargeParaBuildFactory.CreateInstance(BillBusinessType.InvCount);
                        command.Initialize(editDTO);

                        foreach (BillingChargePara buildPara in command.Build(bcParam))
                        {
                            //通过带查询条件的计费展开方法
                            var rates = GetRateByQueryString<InvCountEditDTO>(unity, buildPara.RateType, editDTO, true, bcParam);
                            // Rates come from a query-string based lookup against the DTO. Only a
                            // non-empty result leads to charge calculation.
                            if (rates != null && rates.Count > 0)
                            {
                                // Rates are grouped per contract so each contract is priced on its
                                // own with its own payer and validity check.
                                contractList = rates.Select(q => q.CONTRACT_ID).Distinct().ToList();
                                msg.AppendLine($"{R("BillingService_000096:")}{editDTO.INVCOUNT_ID}{R(",BillingService_000064")}{R(buildPara.RateType.TypeSC)}[{buildPara.RateType.ObjectId}{R("]BillingService_000065")}{contractList.Count}{R("BillingService_000113.")}");
                                foreach (string contractId in contractList)
                                {
                                    PriceMethodPara para = buildPara.PriceMethod;
                                    #region 付款方构建

                                    //传入参数没有默认承租方
                                    if (string.IsNullOrEmpty(para.BILL_DATE))
                                    {
                                        //取得费率经租方式下的付款人id
                                        GetPaymentID(unity, para.TypeSC, para.ObjectId, buildPara.RateType.BusinessType, ref para, contractId);

                                        // BILL_DATE_FIELD names a property of the DTO, which is
                                        // found by reflection. Its value becomes the bill date
                                        // only if it is a DateTime, is not null and is not
                                        // DateTime.MinValue, formatted as "yyyy-MM-dd HH:mm:ss".
                                        var dateProp = ReflectionTool.GetPropertyInfosFromCache(typeof(InvCountEditDTO)).FirstOrDefault(f => f.Name == para.BILL_DATE_FIELD);
                                        if (dateProp != null)
                                        {
                                            var val = dateProp.GetValue(editDTO);
                                            if (dateProp.PropertyType == typeof(DateTime) || dateProp.PropertyType == typeof(DateTime?))
                                                if (val != null && (DateTime)val != DateTime.MinValue) para.BILL_DATE = ((DateTime)val).ToString("yyyy-MM-dd HH:mm:ss");
                                        }
                                    }

                                    List<v_contract_rate_charge> lists = rates.Where(q => q.CONTRACT_ID == contractId).ToList();
                                    //这个实际上已经是合同和费率层面的循环，最新均不可能为null，如果有为null的情况应该是合同关联的可能是如下情况：
                                    // 合同已生效或者失效
                                    // 合同的USER_DEF4已经被设置成了无效的值，如'98'
                                    if (!string.IsNullOrEmpty(para.BILL_DATE) && lists.Count > 0)
                                    {
                                        // The validity window is read from the contract's first
                                        // rate, since all rates in this list share the contract.
                                        var first = lists.FirstOrDefault();
                                        // Storage and Rental rates skip the window check and are
                                        // always charged.
                                        if (!new List<string> { "Storage", "Rental" }.Contains(first.BILLING_BUSINESS_TYPE_SC))
                                        {
                                            // A null or MinValue bound counts as open. For
                                            // example, a bill date one day after a set
                                            // EXPIRATION_DATE skips this contract.
                                            if ((first.EFFECTIVE_DATE != null && first.EFFECTIVE_DATE != DateTime.MinValue && DateTime.Parse(para.BILL_DATE) < first.EFFECTIVE_DATE)
                                                || (first.EXPIRATION_DATE != null && first.EXPIRATION_DATE != DateTime.MinValue && DateTime.Parse(para.BILL_DATE) > first.EXPIRATION_DATE))
                                                continue;
                                        }
                                    }

                                    #endregion
                                    // Charge lines and messages accumulate in msg, and bcParam is
                                    // passed along to this call.
                                    CalculationBillCharge(msg, unity, BillBusinessType.InvCount, lists, serviceTypes, para, "", bcParam, whconfig);
                                }
                            }

                            // Rate ids are collected per "TypeSC,ObjectId" key only for the
                            // diagnostic log written when no rate is built.
                            string typeObjIdxx = $"{buildPara.RateType.TypeSC},{buildPara.RateType.ObjectId}";
                            if (!dic.ContainsKey(typeObjIdxx))
                            {
                                dic.Add(typeObjIdxx, rates.Select(n => n.RATE_ID).ToList());
                            }
                            else
                            {
                                dic[typeObjIdxx].AddRange(rates.Select(n => n.RATE_ID).ToList());
                            }

                        }

                        // If nothing marked bcParam.IsBuildRate during the loop, the tried rate
                        // ids and the full DTO are logged, and the thrown exception rolls the
                        // transaction back.
                        if (!bcParam.IsBuildRate)
                        {
                            msg.AppendLine($"{R("BillingService_000067:")}{dic.JsonSerializer(false)}");
                            msg.AppendLine($"{R("BillingService_000068:")}{editDTO.JsonSerializer(false)}");
                            LogEx.LogInfo(msg.ToString());
                            throw new BusinessException(R("BillingService_000069"));
                        }

                        // The billed flag is set only when a count record was loaded. Otherwise
                        // this method commits nothing itself and only returns the message.
                        if (!string.IsNullOrEmpty(editDTO.INVCOUNT_ID) && count != null)
                        {
                            count.IS_BILLING = "Y";
                            uow.Commit();
                            TranCommitAndSendMessage(unity, tran);
                        }

                        return msg.ToString();
                    }
                    catch (Exception ex)
                    {
                        // The rollback is wrapped so that a failure during cleanup is logged and
                        // does not replace the original exception.
                        try
                        {
                            tranUow.Reset();
                            tran.Rollback();
                        }
                        catch (Exception ex2)
                        {
                            LogEx.LogDebug(ex2.Message);
                        }
                        throw ex;
                    }
                    finally
                    {
                        // Disposal runs on every path, including after a commit or a rollback.
                        if (tran != null) tran.Dispose();
                    }
                }
            }
        }
        #endregion      
    }
}
