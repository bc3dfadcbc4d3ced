/*
 * Bills inventory move and transfer documents. Each Build method takes a per-document lock and
 * refuses a document already flagged as billed. Inside one database transaction it asks a
 * parameter builder for rate types, loads the matching rates, and for each contract resolves a
 * bill date and drops contracts whose first rate is not in force on that date. It then passes the
 * remaining rates to CalculationBillCharge. If bcParam.IsBuildRate is still false afterwards, the
 * rates tried are logged and a business exception rolls everything back; otherwise the document's
 * IS_BILLING is set to "Y" and the transaction is committed through TranCommitAndSendMessage.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.Framework.Core.ApiInvoker;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.MQAdapter;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Common;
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
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 计费服务类
    /// </summary>
    public partial class BillingService : BaseService, IAppService
    {
        /// <summary>
        /// 移动-计费服务(计算并生成计费单)
        /// </summary>
        /// <param name="unity">工作上下文</param>
        /// <param name="editDTO">移动DTO</param>
        /// <param name="bcParam">计费参数DTO</param>
        /// <returns></returns>
        public string BuildInvMoveCharge(IWmsWorkContext unity, InvMoveEditDTO editDTO, BillingChargeParameters bcParam = null, WHConfigQueryDTO whconfig = null)
        {
            // A missing context is replaced by the container from UnityTool, so callers may pass
            // null and still get resolved repositories below.
            if (unity == null)
                unity = UnityTool.GetUnityContainer();
            // The lock is named "BillingMoveCharge" and keyed on MOVE_ID, so two runs for the same
            // move share a key. An unsaved move with no MOVE_ID gets a fresh GUID as key, so such
            // a call gets a lock of its own.
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                "BillingMoveCharge",
                string.IsNullOrEmpty(editDTO.MOVE_ID) ? Guid.NewGuid().ToString("N") : editDTO.MOVE_ID
               ))
            {
                // The lock is scoped to the current warehouse and taken before the IS_BILLING
                // check, so the check and the later flag update both happen while it is held.
                lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                lockManager.Lock();
                // Without caller parameters a default set is built with IsCreatedVoucher turned
                // on.
                if (bcParam == null)
                {
                    bcParam = new BillingChargeParameters();
                    bcParam.IsCreatedVoucher = true;
                }
                var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                var baseDal = unity.Resolve<CrudRepositoryBase>();
                // The already-billed guard only runs when no InReceivableId is supplied and the
                // move has an ID. With InReceivableId set, a move whose IS_BILLING is "Y" is
                // billed again instead of rejected.
                if (string.IsNullOrEmpty(bcParam.InReceivableId) && !string.IsNullOrEmpty(editDTO.MOVE_ID))
                {
                    var im = baseDal.GetByID<inv_move>(editDTO.MOVE_ID);
                    if (im != null && im.IS_BILLING == "Y")
                        throw new BusinessException(C.R("BillingService_000063"/*单据已生成过计费单,不能再次操作！*/));
                }

                // Collects the trace text that is returned on success and written to the info log
                // on failure.
                var logBuilder = new StringBuilder();
                List<string> contractIds = new List<string>();

                // Starts as the service IDs given on the document and may be replaced below by
                // charge types.
                var serviceTypes = new List<string>();//服务类型和收费类型(权责发生制)
                var uoW = unity.Resolve<UnitOfWork<scmwmsContext>>();
                // The transaction is opened on the DbContext behind the unit of work; the lock and
                // the duplicate check above run outside it.
                using (var disposableTran = ((DbContext)uoW.DataContext).Database.BeginTransaction())
                {
                    try
                    {
                        //计费权责发生制
                        var billingService = unity.Resolve<CrudRepository<billing_service>>();
                        // SERVICE_TYPE is a comma-separated list of billing service IDs, for
                        // example "S1,S2" gives two entries.
                        if (!string.IsNullOrEmpty(editDTO.SERVICE_TYPE))
                            serviceTypes.AddRange(editDTO.SERVICE_TYPE.Split(',').ToList());
                        // Only billing services that carry a CHARGE_TYPE_PSC are loaded.
                        var listBill = billingService.GetByQuery(st => !string.IsNullOrEmpty(st.CHARGE_TYPE_PSC));
                        if (listBill != null && listBill.Any())
                        {
                            // The list is replaced by the distinct CHARGE_TYPE_PSC values of the
                            // services not named on the document. Example: services S1→P1, S2→P2,
                            // S3→P1 and SERVICE_TYPE "S1" give [P2, P1]. If no service has a
                            // CHARGE_TYPE_PSC, the raw IDs from the document are kept.
                            serviceTypes = listBill.FindAll(st => !serviceTypes.Contains(st.BILLING_SERVICE_ID)).Select(st => st.CHARGE_TYPE_PSC).Distinct().ToList();
                        }

                        // The builder is created for the Movement business type. Initialize must
                        // run before Build so that the builder knows the document.
                        var paraBuild = BillingChargeParaBuildFactory.CreateInstance(BillBusinessType.Movement);
                        paraBuild.Initialize(editDTO);//初始化
                        var tmp = new Dictionary<string, List<string>>();
                        // Each item pairs a rate type (TypeSC, ObjectId, BusinessType) with the
                        // pricing method used to charge it.
                        foreach (var typeRate in paraBuild.Build(bcParam))
                        {
                            // A rate type that matches no rates adds no log line, no charge and no
                            // entry to the failure log.
                            var rates = GetRateByQueryString(unity, typeRate.RateType, editDTO, true, bcParam);
                            if (rates != null && rates.Count > 0)
                            {
                                // Overwritten for each rate type, so it holds only the contracts
                                // of the current one.
                                contractIds = rates.Select(q => q.CONTRACT_ID).Distinct().ToList();
                                // One trace line per rate type, giving the document's primary
                                // field and value, the object type and ID, and how many contracts
                                // matched.
                                logBuilder.AppendLine($"{C.R(paraBuild.PrimaryField)}:{paraBuild.PrimaryValue}," +
                                    $"{C.R("BillingService_000064"/*对象*/)}{C.R(typeRate.RateType.TypeSC)}[{typeRate.RateType.ObjectId}]" +
                                    $"{C.R("BillingService_000065"/*能匹配到*/)}{contractIds.Count.ToString()}" +
                                    $"{C.R("BillingService_000066"/*个合同；开始计算计费........*/)}{C.R("BaseInfoService_000303")}.");
                                foreach (var contractId in contractIds)
                                {
                                    // The bill date is looked up only while para.BILL_DATE is
                                    // empty.
                                    var para = typeRate.PriceMethod;
                                    //If no bill date info, find it by GetPaymentID
                                    if (string.IsNullOrEmpty(para.BILL_DATE))
                                    {
                                        //根据结算方式获取单据时间
                                        GetPaymentID(unity, para.TypeSC, para.ObjectId, typeRate.RateType.BusinessType, ref para, contractId);
                                        // GetPaymentID sets para.BILL_DATE_FIELD, and the move DTO
                                        // property of that name is found through the cached
                                        // property list.
                                        var propertyInfo = ReflectionTool.GetPropertyInfosFromCache(typeof(InvMoveEditDTO)).FirstOrDefault(f => f.Name == para.BILL_DATE_FIELD);
                                        if (propertyInfo != default)
                                        {
                                            var fieldValue = propertyInfo.GetValue(editDTO, null);
                                            // Only DateTime or DateTime? properties are used; a
                                            // property of any other type, or no match, leaves
                                            // BILL_DATE empty.
                                            if (propertyInfo.PropertyType == typeof(DateTime) || propertyInfo.PropertyType == typeof(DateTime?))
                                            {
                                                // A null or DateTime.MinValue value counts as no
                                                // date. A set value is stored as text in the
                                                // "yyyy-MM-dd HH:mm:ss" pattern.
                                                if (fieldValue != null && (DateTime)fieldValue != DateTime.MinValue)
                                                {
                                                    para.BILL_DATE = ((DateTime)fieldValue).ToString("yyyy-MM-dd HH:mm:ss");
                                                }
                                            }
                                        }
                                    }
                                    //Filter those effective date not in the range of bill date
                                    var rateFilterContractId = rates.Where(q => q.CONTRACT_ID == contractId).ToList();
                                    // The date window is checked only when a bill date exists and
                                    // the contract has rates. Only the contract's first rate
                                    // decides whether the whole contract is skipped.
                                    if (!string.IsNullOrEmpty(para.BILL_DATE) && rateFilterContractId.Count > 0)
                                    {
                                        var tmpDiRate = rateFilterContractId.FirstOrDefault();
                                        // Storage and Rental rates are never filtered by date
                                        // here.
                                        if (!(new List<string>() { "Storage", "Rental" }.Contains(tmpDiRate.BILLING_BUSINESS_TYPE_SC)))
                                        {
                                            //根据生效日期、失效日期及当前计费日期，筛选出计费时使用到的与收货时间相关的费率信息
                                            if (tmpDiRate.EFFECTIVE_DATE != null && tmpDiRate.EFFECTIVE_DATE != DateTime.MinValue)
                                            {
                                                // A bill date earlier than the rate's effective date
                                                // skips this contract and moves on to the next; an
                                                // equal date still passes.
                                                if (DateTime.Parse(para.BILL_DATE) < tmpDiRate.EFFECTIVE_DATE)
                                                {
                                                    continue;
                                                }
                                            }
                                            if (tmpDiRate.EXPIRATION_DATE != null && tmpDiRate.EXPIRATION_DATE != DateTime.MinValue)
                                            {
                                                // A bill date later than the expiration date also
                                                // skips the contract; the expiration day itself is
                                                // still billed.
                                                if (DateTime.Parse(para.BILL_DATE) > tmpDiRate.EXPIRATION_DATE)
                                                {
                                                    continue;
                                                }
                                            }
                                        }
                                    }
                                    // Only this contract's rates are charged, along with the
                                    // service types, the pricing method, the external move number
                                    // and the shared parameters.
                                    CalculationBillCharge(logBuilder, unity, paraBuild.BusinessType, rateFilterContractId, serviceTypes, para, editDTO.EXTERNAL_MOVE_ID, bcParam, whconfig);
                                }

                                // Keyed by "TypeSC,ObjectId"; all matched rate IDs are recorded,
                                // including those of contracts skipped by the date check, and only
                                // for the failure log.
                                var key = string.Format("{0},{1}", typeRate.RateType.TypeSC, typeRate.RateType.ObjectId);
                                if (!tmp.ContainsKey(key))
                                {
                                    tmp.Add(key, rates.Select(n => n.RATE_ID).ToList());
                                }
                                else
                                {
                                    // A rate type that appears twice appends its rate IDs to the
                                    // existing entry instead of replacing it.
                                    tmp[key].AddRange(rates.Select(n => n.RATE_ID).ToList());
                                }
                            }
                        }

                        // If no rate was built after all rate types, the matched rate IDs and the
                        // whole DTO are logged. The exception then lands in the catch below, which
                        // rolls the transaction back.
                        if (!bcParam.IsBuildRate)
                        {
                            logBuilder.AppendLine(C.R("BillingService_000067:") + tmp.JsonSerializer());
                            logBuilder.AppendLine(C.R("BillingService_000068:") + editDTO.JsonSerializer());
                            LogEx.LogInfo(logBuilder.ToString());
                            throw new BusinessException(C.R("BillingService_000069"));
                        }

                        //修改库存移动表中该行数据为已计费，并保存
                        if (!string.IsNullOrEmpty(editDTO.MOVE_ID))
                        {
                            // The billed flag is written inside the same transaction, so it is
                            // committed only together with the charges.
                            SetInvMove(unity, editDTO.MOVE_ID, "Y");
                        }

                        // The commit happens here, and only after every charge and the flag update
                        // have succeeded.
                        TranCommitAndSendMessage(unity, disposableTran);

                        // The returned trace text is the same text that is logged on failure.
                        return logBuilder.ToString();
                    }
                    catch (Exception ex)
                    {
                        // The unit of work is reset before rollback so that its tracked changes
                        // are discarded. A failure during cleanup is only logged at debug level,
                        // so the original exception is the one the caller receives.
                        try
                        {
                            UnitOfWorkExtension.Reset(uoW);
                            disposableTran.Rollback();
                        }
                        catch (Exception ee)
                        {
                            LogEx.LogDebug(ee.Message);
                        }
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// 调拨-计费服务(计算并生成计费单)
        /// </summary>
        /// <param name="unity">工作上下文</param>
        /// <param name="editDTO">单据调拨DTO</param>
        /// <param name="bcParam"></param>
        /// <returns></returns>
        public string BuildInvTransferCharge(IWmsWorkContext unity, InvTransferEditDTO editDTO, BillingChargeParameters bcParam = null, WHConfigQueryDTO whconfig = null)
        {
            // Runs the same flow as BuildInvMoveCharge for a transfer document; the comments here
            // note only where it differs.
            if (unity == null)
                unity = UnityTool.GetUnityContainer();
            // Uses its own lock name, "BillingTransferCharge", keyed on TRANSFER_ID, or on a new
            // GUID when the ID is empty.
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                "BillingTransferCharge",
                string.IsNullOrEmpty(editDTO.TRANSFER_ID) ? Guid.NewGuid().ToString("N") : editDTO.TRANSFER_ID
               ))
            {
                // The lock is scoped to the warehouse and held before the billed check, as in the
                // move path.
                lockManager.SetWhId(CommonMethod.GetWhGid(unity));
                lockManager.Lock();
                // The default parameter set also has IsCreatedVoucher turned on.
                if (bcParam == null)
                {
                    bcParam = new BillingChargeParameters();
                    bcParam.IsCreatedVoucher = true;
                }
                // Unlike the move path, a charge header and an empty line list are created when
                // missing, so later code can add lines to bcParam.bCharge without null checks.
                if (bcParam.bCharge == null)
                {
                    bcParam.bCharge = new SCM.WMS7.DTO.Other.BillingCharge();
                }
                if (bcParam.bCharge.BillingChargeLines == null)
                {
                    bcParam.bCharge.BillingChargeLines = new List<SCM.WMS7.DTO.Other.BillingChargeLine>();
                }


                var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                var baseDal = unity.Resolve<CrudRepositoryBase>();
                // The same duplicate guard, read from inv_transfer; supplying InReceivableId
                // bypasses it.
                if (string.IsNullOrEmpty(bcParam.InReceivableId) && !string.IsNullOrEmpty(editDTO.TRANSFER_ID))
                {
                    var it = baseDal.GetByID<inv_transfer>(editDTO.TRANSFER_ID);
                    if (it != null && it.IS_BILLING == "Y")
                        throw new BusinessException(C.R("BillingService_000063"/*单据已生成过计费单,不能再次操作！*/));
                }
                var logBuilder = new StringBuilder();
                List<string> contractIds = new List<string>();
                var serviceTypes = new List<string>();//服务类型和收费类型(权责发生制)
                var uoW = unity.Resolve<UnitOfWork<scmwmsContext>>();
                using (var disposableTran = ((DbContext)uoW.DataContext).Database.BeginTransaction())
                {
                    try
                    {
                        //计费权责发生制
                        var billingService = unity.Resolve<CrudRepository<billing_service>>();
                        // Service IDs from the document exclude those services' charge types, as
                        // in the move path.
                        if (!string.IsNullOrEmpty(editDTO.SERVICE_TYPE))
                            serviceTypes.AddRange(editDTO.SERVICE_TYPE.Split(',').ToList());
                        var listBill = billingService.GetByQuery(st => !string.IsNullOrEmpty(st.CHARGE_TYPE_PSC));
                        if (listBill != null && listBill.Any())
                        {
                            serviceTypes = listBill.FindAll(st => !serviceTypes.Contains(st.BILLING_SERVICE_ID)).Select(st => st.CHARGE_TYPE_PSC).Distinct().ToList();
                        }
                        var tmp = new Dictionary<string, List<string>>();
                        // The builder is created for the Transfer business type and initialized
                        // with the transfer DTO before Build.
                        var paraBuild = BillingChargeParaBuildFactory.CreateInstance(BillBusinessType.Transfer);
                        paraBuild.Initialize(editDTO);//初始化
                        foreach (var typeRate in paraBuild.Build(bcParam))
                        {
                            // Each rate type from the builder is matched to rates; an empty result
                            // is skipped entirely.
                            var rates = GetRateByQueryString(unity, typeRate.RateType, editDTO, true, bcParam);
                            if (rates != null && rates.Count > 0)
                            {
                                contractIds = rates.Select(q => q.CONTRACT_ID).Distinct().ToList();
                                // The trace line names the transfer ID and the owner instead of
                                // the builder's primary field and object.
                                logBuilder.AppendLine($"{C.R(nameof(InvTransferEditDTO.TRANSFER_ID))}:{editDTO.TRANSFER_ID}," +
                                    $"{C.R("BillingService_000088"/*货主*/)}[{editDTO.OWNER_ID}]" +
                                    $"{C.R("BillingService_000065"/*能匹配到*/)}{contractIds.Count.ToString()}" +
                                    $"{C.R("BillingService_000066"/*个合同；开始计算计费........*/)}{C.R("BaseInfoService_000303")}.");
                                foreach (var contractId in contractIds)
                                {
                                    var para = typeRate.PriceMethod;
                                    //If no bill date info, find it by GetPaymentID
                                    if (string.IsNullOrEmpty(para.BILL_DATE))
                                    {
                                        //根据结算方式获取单据时间
                                        GetPaymentID(unity, para.TypeSC, para.ObjectId, typeRate.RateType.BusinessType, ref para, contractId);
                                        // The bill date field is looked up on InvTransferEditDTO
                                        // properties, so it must name a property of the transfer
                                        // DTO.
                                        var propertyInfo = ReflectionTool.GetPropertyInfosFromCache(typeof(InvTransferEditDTO)).FirstOrDefault(f => f.Name == para.BILL_DATE_FIELD);
                                        if (propertyInfo != default)
                                        {
                                            var fieldValue = propertyInfo.GetValue(editDTO, null);
                                            if (propertyInfo.PropertyType == typeof(DateTime) || propertyInfo.PropertyType == typeof(DateTime?))
                                            {
                                                if (fieldValue != null && (DateTime)fieldValue != DateTime.MinValue)
                                                {
                                                    // Stored in the same "yyyy-MM-dd HH:mm:ss" text
                                                    // pattern that DateTime.Parse reads back below.
                                                    para.BILL_DATE = ((DateTime)fieldValue).ToString("yyyy-MM-dd HH:mm:ss");
                                                }
                                            }
                                        }
                                    }
                                    //Filter those effective date not in the range of bill date
                                    var rateFilterContractId = rates.Where(q => q.CONTRACT_ID == contractId).ToList();
                                    // The date window check, with the same Storage and Rental
                                    // exemption and inclusive bounds.
                                    if (!string.IsNullOrEmpty(para.BILL_DATE) && rateFilterContractId.Count > 0)
                                    {
                                        var tmpDiRate = rateFilterContractId.FirstOrDefault();
                                        if (!(new List<string>() { "Storage", "Rental" }.Contains(tmpDiRate.BILLING_BUSINESS_TYPE_SC)))
                                        {
                                            //根据生效日期、失效日期及当前计费日期，筛选出计费时使用到的与收货时间相关的费率信息
                                            if (tmpDiRate.EFFECTIVE_DATE != null && tmpDiRate.EFFECTIVE_DATE != DateTime.MinValue)
                                            {
                                                if (DateTime.Parse(para.BILL_DATE) < tmpDiRate.EFFECTIVE_DATE)
                                                {
                                                    continue;
                                                }
                                            }
                                            if (tmpDiRate.EXPIRATION_DATE != null && tmpDiRate.EXPIRATION_DATE != DateTime.MinValue)
                                            {
                                                if (DateTime.Parse(para.BILL_DATE) > tmpDiRate.EXPIRATION_DATE)
                                                {
                                                    continue;
                                                }
                                            }
                                        }
                                    }
                                    // The business type is passed as Transfer directly, and the
                                    // external transfer number goes on the charge.
                                    CalculationBillCharge(logBuilder, unity, BillBusinessType.Transfer, rateFilterContractId, serviceTypes, para, editDTO.EXTERNAL_TRANSFER_ID, bcParam, whconfig);
                                }

                                // Rate IDs are grouped per "TypeSC,ObjectId" only for the failure
                                // log.
                                var key = string.Format("{0},{1}", typeRate.RateType.TypeSC, typeRate.RateType.ObjectId);
                                if (!tmp.ContainsKey(key))
                                {
                                    tmp.Add(key, rates.Select(n => n.RATE_ID).ToList());
                                }
                                else
                                {
                                    tmp[key].AddRange(rates.Select(n => n.RATE_ID).ToList());
                                }
                            }
                        }

                        // No rate built means the run is logged and rejected, which rolls back any
                        // charges written.
                        if (!bcParam.IsBuildRate)
                        {
                            logBuilder.AppendLine(C.R("BillingService_000067:") + tmp.JsonSerializer());
                            logBuilder.AppendLine(C.R("BillingService_000068:") + editDTO.JsonSerializer());
                            LogEx.LogInfo(logBuilder.ToString());
                            throw new BusinessException(C.R("BillingService_000069"));
                        }

                        //修改库存调拨表中该行数据为已计费，并保存
                        if (!string.IsNullOrEmpty(editDTO.TRANSFER_ID))
                        {
                            // The transfer is marked billed before the commit, inside the same
                            // transaction.
                            SetInvTransfer(unity, editDTO.TRANSFER_ID, "Y");
                        }

                        // The transaction is committed and messages are sent only after every step
                        // above has succeeded.
                        TranCommitAndSendMessage(unity, disposableTran);

                        return logBuilder.ToString();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Same cleanup as the move path: reset, then rollback, with cleanup
                            // errors logged and swallowed.
                            UnitOfWorkExtension.Reset(uoW);
                            disposableTran.Rollback();
                        }
                        catch (Exception ee)
                        {
                            LogEx.LogDebug(ee.Message);
                        }
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the billed flag IS_BILLING of the move order moveId to flag; it is saved with the
        /// caller's commit.
        /// </summary>
        private void SetInvMove(IWmsWorkContext unity, string moveId, string flag)
        {
            // Resolving from the same context gives the repository tied to the open transaction's
            // unit of work, as the summary's "saved with the caller's commit" relies on.
            var repo = unity.Resolve<CrudRepositoryBase>();
            var move = repo.GetByID<inv_move>(moveId);
            // The move must exist: the loaded entity is used without a null check.
            move.IS_BILLING = flag;
            repo.Update(move);
        }

        /// <summary>
        /// Sets the billed flag IS_BILLING of the transfer order transferId to flag; it is saved
        /// with the caller's commit.
        /// </summary>
        private void SetInvTransfer(IWmsWorkContext unity, string transferId, string flag)
        {
            var repo = unity.Resolve<CrudRepositoryBase>();
            var transfer = repo.GetByID<inv_transfer>(transferId);
            // The transfer must exist, because the loaded entity is dereferenced directly.
            transfer.IS_BILLING = flag;
            repo.Update(transfer);
        }

        /// <summary>
        /// Sets the billed flag IS_BILLING of the ownership transfer order otransferId to flag; it
        /// is saved with the caller's commit.
        /// </summary>
        private void SetInvOtransfer(IWmsWorkContext unity, string otransferId, string flag)
        {
            var repo = unity.Resolve<CrudRepositoryBase>();
            var otransfer = repo.GetByID<inv_otransfer>(otransferId);
            // As with the other two helpers, a missing inv_otransfer row fails here rather than
            // being skipped.
            otransfer.IS_BILLING = flag;
            repo.Update(otransfer);
        }
    }
}
