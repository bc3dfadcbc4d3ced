    /*
     * Computes billing charges for a disassembly order and for a value-added-service order, and
     * both methods follow the same sequence. Each call takes a named lock keyed by the order id
     * and refuses an order already flagged IS_BILLING = "Y". It then opens a database transaction
     * and walks the charge parameters built for that order type. For each parameter it fetches
     * contract rates, fills a missing bill date from the order DTO, skips contracts whose validity
     * window excludes that date, and passes each remaining contract's rates to
     * CalculationBillCharge with the shared bcParam. It then either throws after logging the rates
     * it used, or, when the order row was loaded, flags it as billed, commits and returns the
     * collected log text.
     */
    using FunctionStatusProxyService;
using FENLARIA.WMS7.Service.Common.Processor.BillingCharge;
namespace SCM.WMS7.Service
{
    using Microsoft.EntityFrameworkCore.Storage;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.Data.BaseInfo;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.JsonEx;
    using Quantum.FrameWorkCore.Log;
    using Quantum.FrameWorkCore.Reflection;
    using Quantum.FrameWorkCore.WebUI;
    using Quantum.Framework;
    using SCM.WMS7.DTO.Dto.OutBound;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.Model.Enum.BasicInfo;
    using SCM.WMS7.Model.Enum.InterfaceCenter;
    using SCM.WMS7.Model.Enum.Wave;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Billing.Recalculation;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.ApplicationService;
    using SCM.WMS7.Service.Common.Processor.BillingCharge;
    using SCM.WMS7.Service.Common.TriggerPoints;
    using SCM.WMS7.Service.Inv;
    using SCM.WMS7.Service.Tools;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    public partial class BillingService : BaseService, IAppService
    {
        /// <summary>
        /// 创建拆卸单费用
        /// </summary>
        /// <param name="bcParam">计费参数</param>
        /// <returns>计费日志</returns>
        public string BuildDisassemblyOrderCharge(Quantum.Framework.IWmsWorkContext unity, DisassemblyOrderEditDTO editDTO, BillingChargeParameters bcParam = null, RoleManage.DTO.WHConfigQueryDTO whconfig = null)
        {
            // A null context falls back to the container from UnityTool, so callers may pass null
            // and still resolve the unit of work, repository and log processor below.
            if (unity == null) unity = UnityTool.GetUnityContainer();
            // The lock name plus the disassembly id makes concurrent billing of the same order
            // wait on one another. When the id is empty a fresh GUID is used as the key, so such
            // calls never contend with each other.
            using (FunctionStatusProxyService.QuantumLockManagerProxy locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("BillingDisassemblyOrderCharge", string.IsNullOrEmpty(editDTO.DISASSEMBLY_ID) ? Guid.NewGuid().ToString("N") : editDTO.DISASSEMBLY_ID))
            {
                locker.SetWhId(CommonMethod.GetWhGid(unity));
                locker.Lock();
                // These three defaults guarantee that bcParam, its bCharge and the line list are
                // non-null before the builder and CalculationBillCharge receive bcParam.
                if (bcParam == null) bcParam = new BillingChargeParameters();
                if (bcParam.bCharge == null) bcParam.bCharge = new BillingCharge();
                if (bcParam.bCharge.BillingChargeLines == null) bcParam.bCharge.BillingChargeLines = new List<BillingChargeLine>();

                var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                var rep = unity.Resolve<CrudRepositoryBase>();

                #region 初判
                // Stays null when InReceivableId is given or the id is empty. A null entity later
                // means no IS_BILLING update, no operation log and no commit in this method.
                disassembly_order entity = null;
                if (string.IsNullOrEmpty(bcParam.InReceivableId) && !string.IsNullOrEmpty(editDTO.DISASSEMBLY_ID))
                {
                    entity = rep.GetByID<disassembly_order>(editDTO.DISASSEMBLY_ID);
                    //在执行计费之前做初判,避免重复计费的发生
                    if (entity != null && entity.IS_BILLING == "Y")
                    {
                        // Thrown before any transaction is opened, so an already billed order
                        // leaves no database work behind.
                        throw new BusinessException(C.R("BillingService_000063"));
                    }
                }
                #endregion 初判

                // Collects human-readable trace lines across every parameter and contract. It is
                // the method's return value and is also written to the info log on the failure
                // path.
                var logBld = new StringBuilder();
                List<string> primaryQuery = new List<string>();
                var unityObj = unity.Resolve<UnitOfWork<scmwmsContext>>();
                // Every rate lookup, charge calculation and the IS_BILLING update run inside this
                // one transaction. The catch block rolls all of them back together.
                using (IDbContextTransaction transaction = unityObj.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        // Maps "RateTypeSC,ObjectId" to the RATE_IDs found for that rate type.
                        // Here it is only serialized into the log when IsBuildRate is false.
                        var charge_distribution = new Dictionary<string, List<string>>();
                        //构建参数
                        BillingChargeParaBuildAbstact bcpBuild = BillingChargeParaBuildFactory.CreateInstance("DisassemblyOrder");
                        bcpBuild.Initialize(editDTO);
                        // The "DisassemblyOrder" builder was initialized with this DTO, and Build
                        // yields one BillingChargePara per rate type and price method to evaluate.
                        // A parameter with no matching rates is skipped silently.
                        foreach (BillingChargePara item in bcpBuild.Build(bcParam))
                        {

                            //按客户合同查询
                            var rates = this.GetRateByQueryString(unity, item.RateType, editDTO, true, bcParam);//有可能存在多个合同
                            if (rates != null && rates.Count > 0)
                            {
                                // Distinct keeps the first-seen order of contract ids. For
                                // example, rates on contracts A, A, B give [A, B], and the log
                                // line reports 2.
                                primaryQuery = rates.Select(q => q.CONTRACT_ID).Distinct().ToList();
                                logBld.AppendLine(C.R(bcpBuild.PrimaryField) + ":" + bcpBuild.PrimaryValue + "," + C.R("BillingService_000064")
                                        + C.R(item.RateType.TypeSC) + "[" + item.RateType.ObjectId + "]" + C.R("BillingService_000065")
                                        + primaryQuery.Count.ToString() + C.R("BillingService_000066") + C.R("BaseInfoService_000303") + ".");

                                foreach (var contractId in primaryQuery)
                                {
                                    #region 设置计价单位的开始日期

                                    var priceMethodPara = item.PriceMethod;
                                    // The bill date is only derived when the price method does not
                                    // already carry one. GetPaymentID receives priceMethodPara by
                                    // ref so it can fill in the payer id for this contract.
                                    if (string.IsNullOrEmpty(priceMethodPara.BILL_DATE))
                                    {
                                        GetPaymentID(unity, priceMethodPara.TypeSC, priceMethodPara.ObjectId, item.RateType.BusinessType, ref priceMethodPara, contractId);//计价方法中根据反追朔支付方类型查询支付方ID
                                        //如果费用中没有确定计费日期（仓储费、租赁费除外），则使用单据的日期
                                        var billDateProp = ReflectionTool.GetPropertyInfosFromCache(typeof(DisassemblyOrderEditDTO))
                                           .FirstOrDefault(f => f.Name == priceMethodPara.BILL_DATE_FIELD);
                                        // The DTO property is looked up by the name held in
                                        // BILL_DATE_FIELD. An unknown name leaves BILL_DATE empty,
                                        // and the contract validity check below is then skipped
                                        // entirely.
                                        if (billDateProp != null)
                                        {
                                            var objValue = billDateProp.GetValue(editDTO, null);
                                            // Only DateTime or DateTime? values count. A property
                                            // of type string is ignored even if it holds a date,
                                            // and DateTime.MinValue is treated as "no date".
                                            if (billDateProp.PropertyType == typeof(DateTime) || billDateProp.PropertyType == typeof(DateTime?))
                                            {
                                                if (objValue != null && (DateTime)objValue != DateTime.MinValue)
                                                    priceMethodPara.BILL_DATE = ((DateTime)objValue).ToString("yyyy-MM-dd HH:mm:ss");
                                            }
                                        }
                                    }
                                    #endregion 设置计价单位的开始日期

                                    #region 如果计费业务类型不是仓储，同时计费日期存在,则验证合同的有效、失效时间

                                    // Narrows the rates to the current contract so
                                    // CalculationBillCharge only sees that contract's rates.
                                    var newRates = rates.Where(q => q.CONTRACT_ID == contractId).ToList();
                                    if (!string.IsNullOrEmpty(priceMethodPara.BILL_DATE) && newRates.Count > 0)
                                    {
                                        var rateSample = newRates.FirstOrDefault();
                                        // Storage and Rental rates are exempt from the window
                                        // check. Every other business type is tested against its
                                        // contract dates.
                                        if (!new List<string> { BillingBusinessType.Storage.ToString(), BillingBusinessType.Rental.ToString() }.Contains(rateSample.BILLING_BUSINESS_TYPE_SC))
                                        {
                                            // The first rate is taken as representative of the
                                            // whole contract's window. A bill date one day before
                                            // EFFECTIVE_DATE, or one day after EXPIRATION_DATE,
                                            // skips this contract without charging it. A null or
                                            // MinValue bound is treated as open.
                                            if (rateSample.EFFECTIVE_DATE != null
                                            && rateSample.EFFECTIVE_DATE != DateTime.MinValue
                                            && DateTime.Parse(priceMethodPara.BILL_DATE) < rateSample.EFFECTIVE_DATE) continue;
                                            if (rateSample.EXPIRATION_DATE != null
                                            && rateSample.EXPIRATION_DATE != DateTime.MinValue
                                            && DateTime.Parse(priceMethodPara.BILL_DATE) > rateSample.EXPIRATION_DATE) continue;
                                        }
                                    }
                                    #endregion 如果计费业务类型不是仓储，同时计费日期存在,则验证合同的有效、失效时间

                                    //计算费用
                                    this.CalculationBillCharge(logBld, unity, bcpBuild.BusinessType, //主业务类型
                                                                    newRates, //合同费率信息
                                                                    null,
                                                                    priceMethodPara, //计价单位
                                                                    string.Empty, bcParam, whconfig);
                                }

                                #region 记录使用过的费率,已做备用
                                // The RATE_IDs are recorded for all rates of this parameter,
                                // including contracts skipped by the date check. A repeated key
                                // appends, so the same RATE_ID can appear twice.
                                var key = $"{item.RateType.TypeSC},{item.RateType.ObjectId}";
                                if (!charge_distribution.ContainsKey(key))
                                    charge_distribution.Add(key, rates.Select(n => n.RATE_ID).ToList());
                                else
                                    charge_distribution[key].AddRange(rates.Select(n => n.RATE_ID).ToList());

                                #endregion 记录使用过的费率,已做备用
                            }
                        }

                        // When bcParam.IsBuildRate is false at this point, the used-rate map and
                        // the DTO are written to the info log. The resulting BusinessException
                        // then goes through the rollback path below.
                        if (!bcParam.IsBuildRate)
                        {
                            logBld.AppendLine(C.R("BillingService_000067:") + JsonConvert.JsonSerializer(charge_distribution));
                            logBld.AppendLine(C.R("BillingService_000068:") + JsonConvert.JsonSerializer(editDTO));
                            LogEx.LogInfo(logBld.ToString());
                            throw new BusinessException(C.R("BillingService_000069"));
                        }

                        #region 更新状态：计费单的生成
                        // An order without an id is charged but never marked as billed, so nothing
                        // here prevents billing it again.
                        if (!string.IsNullOrEmpty(editDTO.DISASSEMBLY_ID))
                        {
                            unity.Resolve<InvCommonMethod>();

                            // Setting IS_BILLING = "Y" on the tracked entity is what makes the
                            // pre-check above reject a second run for this order.
                            if (entity != null)
                            {
                                entity.IS_BILLING = "Y";
                                #region 写入操作日志
                                unity.Resolve<OperationLog.IOperationLogProcessor>().Log(new SCM.WMS7.Service.OperationLog.OperationInfo()
                                {
                                    BussnessId = editDTO.DISASSEMBLY_ID,
                                    OperationModule = SCM.WMS7.Service.OperationLog.OperationModule.DISASSEMBLY,
                                    Operation = Service.OperationLog.Operation.CreateInvoice
                                });
                                #endregion 写入操作日志

                                // The commit covers the charge rows and the status flag together.
                                // TranCommitAndSendMessage then receives the transaction so that
                                // message tasks go out after the commit.
                                unitOfWork.Commit(true);//提交
                                //事务提交之后提交消息任务
                                TranCommitAndSendMessage(unity, transaction);
                            }
                        }
                        #endregion 更新状态：计费单的生成

                        // Returned from inside the try, so the finally block still disposes the
                        // transaction before control leaves.
                        return logBld.ToString();
                    }
                    catch (Exception ex)
                    {
                        // The unit of work is reset before the rollback. A failure during either
                        // step is only logged at debug level, so the original exception is the one
                        // rethrown.
                        try
                        {
                            unityObj.Reset();
                            transaction.Rollback();//回滚事务
                        }
                        catch (Exception exRollBack)
                        {
                            LogEx.LogDebug(exRollBack.Message);
                        }
                        throw ex;
                    }
                    finally
                    {
                        // Disposes the transaction on both the success and the error path, before
                        // the enclosing using block ends.
                        if (transaction != null)
                        {
                            transaction.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds charges for a value-added-service order by the same steps as the disassembly
        /// method. It uses the "VasOrder" builder, VAS_ORDER_ID as the lock and lookup key, the
        /// vas_order table and the VAS operation module.
        /// </summary>
        public string BuildVasOrderCharge(Quantum.Framework.IWmsWorkContext unity, VasOrderEditDTO editDTO, BillingChargeParameters bcParam = null, RoleManage.DTO.WHConfigQueryDTO whconfig = null)
        {
            if (unity == null) unity = UnityTool.GetUnityContainer();
            // The lock name differs from the disassembly one, so a VAS order and a disassembly
            // order with equal ids do not block each other.
            using (FunctionStatusProxyService.QuantumLockManagerProxy locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("BillingVasOrderCharge", string.IsNullOrEmpty(editDTO.VAS_ORDER_ID) ? Guid.NewGuid().ToString("N") : editDTO.VAS_ORDER_ID))
            {
                locker.SetWhId(CommonMethod.GetWhGid(unity));
                locker.Lock();
                if (bcParam == null) bcParam = new BillingChargeParameters();
                if (bcParam.bCharge == null) bcParam.bCharge = new BillingCharge();
                if (bcParam.bCharge.BillingChargeLines == null) bcParam.bCharge.BillingChargeLines = new List<BillingChargeLine>();

                var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                var rep = unity.Resolve<CrudRepositoryBase>();

                #region 初判
                vas_order entity = null;
                // With InReceivableId set, the duplicate-billing check is bypassed and entity
                // stays null, so the order's IS_BILLING flag is neither read nor changed.
                if (string.IsNullOrEmpty(bcParam.InReceivableId) && !string.IsNullOrEmpty(editDTO.VAS_ORDER_ID))
                {
                    entity = rep.GetByID<vas_order>(editDTO.VAS_ORDER_ID);
                    //在执行计费之前做初判,避免重复计费的发生
                    if (entity != null && entity.IS_BILLING == "Y")
                    {
                        throw new BusinessException(C.R("BillingService_000063"));
                    }
                }
                #endregion 初判

                var logBld = new StringBuilder();
                List<string> primaryQuery = new List<string>();
                var unityObj = unity.Resolve<UnitOfWork<scmwmsContext>>();
                using (IDbContextTransaction transaction = unityObj.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        var charge_distribution = new Dictionary<string, List<string>>();
                        //构建参数
                        BillingChargeParaBuildAbstact bcpBuild = BillingChargeParaBuildFactory.CreateInstance("VasOrder");
                        bcpBuild.Initialize(editDTO);
                        // Each yielded parameter is charged independently. A rate type with no
                        // contract rates adds no log line and no entry in charge_distribution.
                        foreach (BillingChargePara item in bcpBuild.Build(bcParam))
                        {

                            //按客户合同查询
                            var rates = this.GetRateByQueryString(unity, item.RateType, editDTO, true, bcParam);//有可能存在多个合同
                            if (rates != null && rates.Count > 0)
                            {
                                primaryQuery = rates.Select(q => q.CONTRACT_ID).Distinct().ToList();
                                logBld.AppendLine(C.R(bcpBuild.PrimaryField) + ":" + bcpBuild.PrimaryValue + "," + C.R("BillingService_000064")
                                        + C.R(item.RateType.TypeSC) + "[" + item.RateType.ObjectId + "]" + C.R("BillingService_000065")
                                        + primaryQuery.Count.ToString() + C.R("BillingService_000066") + C.R("BaseInfoService_000303") + ".");

                                foreach (var contractId in primaryQuery)
                                {
                                    #region 设置计价单位的开始日期

                                    var priceMethodPara = item.PriceMethod;
                                    // Once BILL_DATE is already present, GetPaymentID is not
                                    // called for this contract, and the date from the parameter is
                                    // used unchanged.
                                    if (string.IsNullOrEmpty(priceMethodPara.BILL_DATE))
                                    {
                                        GetPaymentID(unity, priceMethodPara.TypeSC, priceMethodPara.ObjectId, item.RateType.BusinessType, ref priceMethodPara, contractId);//计价方法中根据反追朔支付方类型查询支付方ID
                                        //如果费用中没有确定计费日期（仓储费、租赁费除外），则使用单据的日期
                                        var billDateProp = ReflectionTool.GetPropertyInfosFromCache(typeof(VasOrderEditDTO))
                                           .FirstOrDefault(f => f.Name == priceMethodPara.BILL_DATE_FIELD);
                                        if (billDateProp != null)
                                        {
                                            var objValue = billDateProp.GetValue(editDTO, null);
                                            if (billDateProp.PropertyType == typeof(DateTime) || billDateProp.PropertyType == typeof(DateTime?))
                                            {
                                                if (objValue != null && (DateTime)objValue != DateTime.MinValue)
                                                    priceMethodPara.BILL_DATE = ((DateTime)objValue).ToString("yyyy-MM-dd HH:mm:ss");
                                            }
                                        }
                                    }
                                    #endregion 设置计价单位的开始日期

                                    #region 如果计费业务类型不是仓储，同时计费日期存在,则验证合同的有效、失效时间

                                    var newRates = rates.Where(q => q.CONTRACT_ID == contractId).ToList();
                                    if (!string.IsNullOrEmpty(priceMethodPara.BILL_DATE) && newRates.Count > 0)
                                    {
                                        var rateSample = newRates.FirstOrDefault();
                                        // A contract whose first rate is Storage or Rental is
                                        // charged regardless of its effective and expiration
                                        // dates.
                                        if (!new List<string> { BillingBusinessType.Storage.ToString(), BillingBusinessType.Rental.ToString() }.Contains(rateSample.BILLING_BUSINESS_TYPE_SC))
                                        {
                                            if (rateSample.EFFECTIVE_DATE != null
                                            && rateSample.EFFECTIVE_DATE != DateTime.MinValue
                                            && DateTime.Parse(priceMethodPara.BILL_DATE) < rateSample.EFFECTIVE_DATE) continue;
                                            if (rateSample.EXPIRATION_DATE != null
                                            && rateSample.EXPIRATION_DATE != DateTime.MinValue
                                            && DateTime.Parse(priceMethodPara.BILL_DATE) > rateSample.EXPIRATION_DATE) continue;
                                        }
                                    }
                                    #endregion 如果计费业务类型不是仓储，同时计费日期存在,则验证合同的有效、失效时间

                                    //计算费用
                                    this.CalculationBillCharge(logBld, unity, bcpBuild.BusinessType, //主业务类型
                                                                    newRates, //合同费率信息
                                                                    null,
                                                                    priceMethodPara, //计价单位
                                                                    string.Empty, bcParam, whconfig);
                                }

                                #region 记录使用过的费率,已做备用
                                // The key joins rate type code and object id with a comma, for
                                // example "T,42", so two parameters sharing both values merge
                                // their rate ids.
                                var key = $"{item.RateType.TypeSC},{item.RateType.ObjectId}";
                                if (!charge_distribution.ContainsKey(key))
                                    charge_distribution.Add(key, rates.Select(n => n.RATE_ID).ToList());
                                else
                                    charge_distribution[key].AddRange(rates.Select(n => n.RATE_ID).ToList());

                                #endregion 记录使用过的费率,已做备用
                            }
                        }

                        // The same failure path as for disassembly: log the used rates and the
                        // DTO, then throw so that the transaction is rolled back.
                        if (!bcParam.IsBuildRate)
                        {
                            logBld.AppendLine(C.R("BillingService_000067:") + JsonConvert.JsonSerializer(charge_distribution));
                            logBld.AppendLine(C.R("BillingService_000068:") + JsonConvert.JsonSerializer(editDTO));
                            LogEx.LogInfo(logBld.ToString());
                            throw new BusinessException(C.R("BillingService_000069"));
                        }

                        #region 更新状态：计费单的生成
                        if (!string.IsNullOrEmpty(editDTO.VAS_ORDER_ID))
                        {
                            unity.Resolve<InvCommonMethod>();
                            // Only an order row loaded by the pre-check gets flagged and
                            // committed. Without one, the transaction ends by disposal without
                            // this commit.
                            if (entity != null)
                            {
                                entity.IS_BILLING = "Y";
                                #region 写入操作日志
                                unity.Resolve<OperationLog.IOperationLogProcessor>().Log(new SCM.WMS7.Service.OperationLog.OperationInfo()
                                {
                                    BussnessId = editDTO.VAS_ORDER_ID,
                                    OperationModule = SCM.WMS7.Service.OperationLog.OperationModule.VAS,
                                    Operation = Service.OperationLog.Operation.CreateInvoice
                                });
                                #endregion 写入操作日志
                                // The flag change and the operation log entry are committed in the
                                // same unit of work as the calculated charges.
                                unitOfWork.Commit(true);//提交
                                //事务提交之后提交消息任务
                                TranCommitAndSendMessage(unity, transaction);
                            }
                        }
                        #endregion 更新状态：计费单的生成

                        return logBld.ToString();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Reset runs before Rollback. If either throws, the message is logged
                            // at debug level and the original exception is still rethrown.
                            unityObj.Reset();
                            transaction.Rollback();//回滚事务
                        }
                        catch (Exception exRollBack)
                        {
                            LogEx.LogDebug(exRollBack.Message);
                        }
                        throw ex;
                    }
                    finally
                    {
                        // Releases the transaction here on every path, including after a
                        // successful commit.
                        if (transaction != null)
                        {
                            transaction.Dispose();
                        }
                    }
                }
            }
        }
    }
}
