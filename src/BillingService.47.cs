/*
 * Generates and deletes billing documents for a warehouse system. The delete methods split one set
 * of page search filters into receivable and payable queries by matching field names to each
 * entity's properties. One method checks the matched vouchers and reports any not in New status;
 * the other deletes only the New ones, with their detail rows. BuildReceiptCharge takes a lock for
 * the receipt and opens a database transaction. For each charge subject built from the receipt, it
 * picks matching contract rates, filters contracts by billing date and calculates charge lines. It
 * then commits the work and queued messages together, or rolls everything back. Smaller helpers
 * save billing messages, run mark-update SQL and choose charge object IDs.
 */
using FENLARIA.WMS7.Service.Common.Processor.BillingCharge;
using Quantum.FrameWorkCore.ExceptionEx;
using AutoMapper;
using DotNetCore.CAP;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using MySqlConnector;
using Quantum.DbAssistant;
using Quantum.DbAssistant.Enums;
using Quantum.Framework;
using Quantum.FrameWork.WCF;
using Quantum.FrameWorkCore.BaseClass.Model;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Extend.EFEx.BatchOperation;
using Quantum.FrameWorkCore.Extend.EFEx.BatchOperation.Common;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.Serializer;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Cloud.DTO;
using SCM.Configration.DTO;
using SCM.Contract;
using SCM.Contract.Log;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.Method.Import;
using SCM.Log.DTO;
using SCM.Message.DTO;
using SCM.Message.DTO.WMSDTO;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Extension.Enum;
using SCM.TMS7.DTO;
using SCM.WMS7.DTO.DataImport;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.MethodResult;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.DTO.Summary;
using SCM.WMS7.Extension.Enum;
using SCM.WMS7.Method.Import;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Client;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.CompositeService.CommandService;
using SCM.WMS7.Service.Components;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;
using TMS7_Model = SCM.TMS7.Model.Models;
using System.Text;
using SCM.WMS7.Service.Common.Processor.BillingCharge;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.Service.Inbound;

namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService,IAppService
    {
        #region 发送费用消息
        /// <summary>
        /// 发送费用消息
        /// </summary>
        /// <param name="messageTool"></param>
        /// <param name="messages"></param>
        private void SaveMessage(MessageTool messageTool, List<InventoryHistoryToInvoiceMessageDTO> messages)
        {
            // Each message is saved on its own, keyed by its BILLING_ID, so one failure is only
            // logged and the rest are still saved.
            foreach (var message in messages)
            {
                try
                {
                    // The trailing true is passed straight through; its meaning is set by
                    // MessageTool.
                    messageTool.SaveStandardPostEventLog(message, message.BILLING_ID,null,null,true);
                }
                catch (Exception ex)
                {
                    LogEx.LogError("Message-消息发送失败", ex);
                }
            }
        }

        /// <summary>
        /// 更新费用表标记和单据能耗标记
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="updateSqls"></param>
        private void SyncBillingMark(IWmsWorkContext unity, List<string> updateSqls)
        {
            // All statements run on the same unit-of-work context resolved from this work context.
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Each raw SQL string runs independently. A failing statement is logged together with
            // its SQL text, and later statements still run.
            foreach (var sql in updateSqls)
            {
                try
                {
                    unitOfWork.DataContext.Database.ExecuteSqlRaw(sql);
                }
                catch (Exception ex)
                {
                    LogEx.LogError("标记修改失败:" + sql, ex);
                    continue;
                }
            }
        }
        #endregion
        #region 删除应收/应付单(页面删除)
        /// <summary>
        /// 删除应收、应付单(页面操作，状态不为新建不允许删除-->returns可以删除的应收/应付ID)
        /// </summary>
        /// <param name="delsearchParameters"></param>
        /// <param name="whid"></param>
        /// <returns></returns>
        public WebApiResult DeleteVoucherCheck(SearchParameters delsearchParameters, string whid)
        {
            // Resolves the warehouse configuration from its GID and delegates to the overload
            // below.
            var wh = CommonMethod.GetWHConfigByWHGID(whid);
            return DeleteVoucherCheck(delsearchParameters, wh);
        }
        /// <summary>
        /// 删除应收、应付单(页面操作，状态不为新建不允许删除-->returns可以删除的应收/应付ID)
        /// </summary>
        /// <param name="delsearchParameters"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public WebApiResult DeleteVoucherCheck(SearchParameters delsearchParameters, WHConfigQueryDTO wh)
        {
            // The container is built for this warehouse, and wh is passed by ref so the call may
            // replace it.
            var unity = UnityTool.GetUnityContainer(ref wh);

            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            // Auto change detection is turned off because this method only reads vouchers.
            unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            //应收字段
            List<string> receivableprops = ReflectionTool.GetPropertyInfosFromCache(typeof(billing_receivable)).Select(s => s.Name).ToList();
            //应付字段
            List<string> payableprops = ReflectionTool.GetPropertyInfosFromCache(typeof(billing_payable)).Select(s => s.Name).ToList();

            //应收
            SearchParameters receivablesearchParameters = new SearchParameters();
            // The caller's page info is reused, so only the vouchers on the requested page are
            // checked, the same page DeleteVoucher would delete.
            receivablesearchParameters.PageInfo = delsearchParameters.PageInfo;
            // Only filter items whose Field names a billing_receivable property are kept. A field
            // present on both entities goes into both queries.
            receivablesearchParameters.QueryModel.Items.AddRange(
                delsearchParameters.QueryModel.Items.Where(f => receivableprops.Contains(f.Field)).ToList());

            // With no matching filter items the receivable query is skipped entirely instead of
            // reading every receivable.
            if (receivablesearchParameters.QueryModel.Items.Count > 0)
            {
                var receivableVouchers = crudRepository.GetByPage<billing_receivable>(receivablesearchParameters).ToList();
                if (receivableVouchers.Count > 0)
                {
                    // Any status other than New blocks the delete.
                    List<billing_receivable> exceptionsReceivableVouchers = receivableVouchers.Where(w => w.STATUS != (int)CommonStatus.New).ToList();
                    if (exceptionsReceivableVouchers.Count > 0)
                    {
                        // Returns on the first failing group. Receivables are checked first, so
                        // payable problems are reported only when every receivable is New. The
                        // message lists the distinct blocking IDs joined by commas, for example
                        // "R1,R2".
                        return new WebApiResult
                        {
                            EXEC_RESULT = "N",
                            ERROR_MSG = string.Format("BillingService_000083".R(), string.Join(",", exceptionsReceivableVouchers.Select(s => s.RECEIVABLE_ID).Distinct().ToArray())).R()
                        };
                    }
                }
            }
            //应付
            SearchParameters payablesearchParameters = new SearchParameters();
            payablesearchParameters.PageInfo = delsearchParameters.PageInfo;
            // Same field-name split as above, this time against billing_payable properties.
            payablesearchParameters.QueryModel.Items.AddRange(
                delsearchParameters.QueryModel.Items.Where(f => payableprops.Contains(f.Field)).ToList());

            if (payablesearchParameters.QueryModel.Items.Count > 0)
            {
                var payableVouchers = crudRepository.GetByPage<billing_payable>(payablesearchParameters).ToList();
                if (payableVouchers.Count > 0)
                {
                    List<billing_payable> exceptionsPayableVouchers = payableVouchers.Where(w => w.STATUS != (int)CommonStatus.New).ToList();
                    if (exceptionsPayableVouchers.Count > 0)
                    {
                        return new WebApiResult
                        {
                            EXEC_RESULT = "N",
                            ERROR_MSG = string.Format("BillingService_000084".R(), string.Join(",", exceptionsPayableVouchers.Select(s => s.PAYABLE_ID).Distinct().ToArray())).R()
                        };
                    }
                }
            }
            // "Y" means every matched voucher on the page is New, or nothing matched.
            return new WebApiResult
            {
                EXEC_RESULT = "Y",
            };
        }
        /// <summary>
        /// 删除应收、应付单(页面操作，状态不为新建不允许删除)
        /// </summary>
        /// <param name="delsearchParameters"></param>
        /// <param name="whid"></param>
        /// <returns></returns>
        public WebApiResult DeleteVoucher(SearchParameters delsearchParameters, string whid)
        {
            // Resolves the warehouse configuration from its GID and delegates to the overload
            // below.
            var wh = CommonMethod.GetWHConfigByWHGID(whid);
            return DeleteVoucher(delsearchParameters, wh);
        }
        /// <summary>
        /// 删除应收、应付单(页面操作，状态不为新建不允许删除)
        /// </summary>
        /// <param name="delsearchParameters"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public WebApiResult DeleteVoucher(SearchParameters delsearchParameters, WHConfigQueryDTO wh)
        {
            var unity = UnityTool.GetUnityContainer(ref wh);

            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            UnitOfWork<scmwmsContext> unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Auto change detection is off here as well, because deletes go through the
            // repository, not through tracked entity edits.
            unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            //应收字段
            List<string> receivableprops = ReflectionTool.GetPropertyInfosFromCache(typeof(billing_receivable)).Select(s => s.Name).ToList();
            //应付字段
            List<string> payableprops = ReflectionTool.GetPropertyInfosFromCache(typeof(billing_payable)).Select(s => s.Name).ToList();

            //应收
            SearchParameters receivablesearchParameters = new SearchParameters();
            // Uses the same paging and field split as DeleteVoucherCheck, so a check followed by a
            // delete with the same parameters covers the same rows.
            receivablesearchParameters.PageInfo = delsearchParameters.PageInfo;
            receivablesearchParameters.QueryModel.Items.AddRange(
                delsearchParameters.QueryModel.Items.Where(f => receivableprops.Contains(f.Field)).ToList());

            // Without matching receivable filters, no receivables are touched.
            if (receivablesearchParameters.QueryModel.Items.Count > 0)
            {
                var receivableVouchers = crudRepository.GetByPage<billing_receivable>(receivablesearchParameters).ToList();
                if (receivableVouchers.Count > 0)
                {
                    foreach (var item in receivableVouchers)
                    {
                        // Vouchers that are not New are skipped without any error. Callers rely on
                        // DeleteVoucherCheck to report them.
                        if (item.STATUS == (int)CommonStatus.New)
                        {
                            // Detail rows are deleted by RECEIVABLE_ID before their header row.
                            crudRepository.Delete<billing_receivable_detail>(d => d.RECEIVABLE_ID == item.RECEIVABLE_ID);
                            crudRepository.Delete<billing_receivable>(item);
                        }
                    }
                }
            }
            //应付
            SearchParameters payablesearchParameters = new SearchParameters();
            payablesearchParameters.PageInfo = delsearchParameters.PageInfo;
            payablesearchParameters.QueryModel.Items.AddRange(
                delsearchParameters.QueryModel.Items.Where(f => payableprops.Contains(f.Field)).ToList());

            if (payablesearchParameters.QueryModel.Items.Count > 0)
            {
                var payableVouchers = crudRepository.GetByPage<billing_payable>(payablesearchParameters).ToList();
                if (payableVouchers.Count > 0)
                {
                    foreach (var item in payableVouchers)
                    {
                        if (item.STATUS == (int)CommonStatus.New)
                        {
                            // Payable details go before their header, as with receivables.
                            crudRepository.Delete<billing_payable_detail>(d => d.PAYABLE_ID == item.PAYABLE_ID);
                            crudRepository.Delete<billing_payable>(item);
                        }
                    }
                }
            }
            // A single Commit after both loops writes out all deletions made through this unit of
            // work.
            unitOfWork.Commit(true);

            return new WebApiResult
            {
                EXEC_RESULT = "Y",
            };
        }
        #endregion
        /// <summary>
        /// The charge object is CHARGE_OBJECT_ID when set. Otherwise it falls back to OWNER_ID, so
        /// an empty charge object bills the receipt's owner.
        /// </summary>
        public string BuiltBillingChargeObjectID(ReceiptEditDTO receiptDto)
        {
            string result = "";
            if (!string.IsNullOrEmpty(receiptDto.CHARGE_OBJECT_ID))
            {
                result = receiptDto.CHARGE_OBJECT_ID;
            }
            else
            {
                result = receiptDto.OWNER_ID;
            }
            return result;
        }
        /// <summary>
        /// Same fallback rule for the rate object: RATE_OBJECT_ID if set, otherwise OWNER_ID.
        /// </summary>
        public string BuiltMarchRantChargeObjectID(ReceiptEditDTO receiptDto)
        {
            string result = "";
            if (!string.IsNullOrEmpty(receiptDto.RATE_OBJECT_ID))
            {
                result = receiptDto.RATE_OBJECT_ID;
            }
            else
            {
                result = receiptDto.OWNER_ID;
            }
            return result;
        }

        #region 同步提交事务和发送EQueue消息
        /// <summary>
        /// 同步提交事务和消息
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="tran"></param>
        private void TranCommitAndSendMessage(IWmsWorkContext unity, IDbContextTransaction tran)
        {
            // Commits the database transaction and its pending messages in one call, so messages
            // go out only with a successful commit.
            tran.CommitAndSendMessage();
        }
        #endregion

        /// <summary>
        /// 入库单计费单生成
        /// </summary>
        /// <param name="editDTO">入库单编辑DTO</param>
        /// <param name="bcParam">相关参数
        ///                     1.InReceivableId：入库签收ID 应收计费单使用,用于记录所有费用属于哪个签收计费对象ID
        ///                     2.WriteOffIds：已冲销应收计费单ID，作为已冲销应收计费单条件,搜索合同合同计费条目
        /// </param>
        public string BuildReceiptCharge(IWmsWorkContext unity, ReceiptEditDTO editDTO, BillingChargeParameters bcParam = null, WHConfigQueryDTO whconfig = null)
        {
            // Without a supplied work context, a default container is created.
            if (unity == null)
            {
                unity = UnityTool.GetUnityContainer();
            }
            // The lock is keyed by the receipt ID, so concurrent billing of the same receipt is
            // serialized. A receipt without an ID gets a fresh GUID key, so such calls never wait
            // on each other.
            using (var qlp = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("BillingReceiptCharge", string.IsNullOrEmpty(editDTO.RECEIPT_ID) ? Guid.NewGuid().ToString("N") : editDTO.RECEIPT_ID))
            {
                // Scopes the lock to the current warehouse before acquiring it.
                qlp.SetWhId(CommonMethod.GetWhGid(unity));
                qlp.Lock();

                //参数初始化
                if (bcParam == null)
                    bcParam = new BillingChargeParameters();
                // Fills in missing parameter objects so later code can use
                // bcParam.bCharge.BillingChargeLines without null checks.
                if (bcParam.bCharge == null)
                    bcParam.bCharge = new BillingCharge();
                if (bcParam.bCharge.BillingChargeLines == null)
                    bcParam.bCharge.BillingChargeLines = new System.Collections.Generic.List<BillingChargeLine>();

                var uow = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
                CrudRepository<receipt> drp = unity.Resolve<CrudRepository<Model.Models.receipt>>();
                //已经计费的单据不能再次计费
                Model.Models.receipt receiptModel = null;
                // The already-billed guard runs only when InReceivableId is empty and the receipt
                // has an ID. In every other case receiptModel stays null, so IS_BILLING is neither
                // checked nor set below.
                if (string.IsNullOrEmpty(bcParam.InReceivableId) && !string.IsNullOrEmpty(editDTO.RECEIPT_ID))
                {
                    receiptModel = drp.GetByID(editDTO.RECEIPT_ID);
                    if (receiptModel != null && receiptModel.IS_BILLING == "Y")
                    {
                        // A receipt already marked IS_BILLING = "Y" is rejected before any
                        // transaction starts.
                        throw new BusinessException(C.R("BillingService_000063"));
                    }
                }

                // sb collects a readable trace of contract matching and calculation. It is
                // returned on success and logged on the rate failure path.
                StringBuilder sb = new StringBuilder();
                List<string> contractids = new List<string>();
                List<string> serviceTypes = new List<string>();
                //开启事物
                using (var tran = uow.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        var recbillingRep = unity.Resolve<CrudRepository<billing_service>>();
                        //获取计费所需数据 serviceTypes传参,只计算该种计费服务类型的
                        if (!string.IsNullOrEmpty(editDTO.SERVICE_TYPE))
                        {
                            // SERVICE_TYPE is a comma-separated list of billing service IDs.
                            serviceTypes.AddRange(editDTO.SERVICE_TYPE.Split(',').ToList());
                        }
                        // Loads every billing service that has a non-empty CHARGE_TYPE_PSC.
                        List<billing_service> addbilling_services = recbillingRep.GetByQuery(st => st.CHARGE_TYPE_PSC != null && st.CHARGE_TYPE_PSC != string.Empty);
                        if (addbilling_services != null && addbilling_services.Any())
                        {
                            // When such services exist, serviceTypes is replaced with the distinct
                            // CHARGE_TYPE_PSC values of services whose ID is not in the requested
                            // list. For example, with SERVICE_TYPE "A" and services A(PSC X) and
                            // B(PSC Y), the result is [Y].
                            serviceTypes = addbilling_services.FindAll(st => !serviceTypes.Contains(st.BILLING_SERVICE_ID)).Select(st => st.CHARGE_TYPE_PSC).Distinct().ToList();
                        }
                        //正式开启计费

                        //计费对象ObjectId
                        bcParam.ObjectId = this.BuiltBillingChargeObjectID(editDTO);

                        // Maps "TypeSC,ObjectId" to the RATE_IDs found for that rate subject. It
                        // is only used in the diagnostic output below.
                        Dictionary<string, List<string>> rateDic = new Dictionary<string, List<string>>();
                        // The inbound builder is initialized with the receipt, then Build turns
                        // bcParam into one BillingChargePara per rate subject.
                        BillingChargeParaBuildAbstact bcPBA = BillingChargeParaBuildFactory.CreateInstance(SCM.WMS7.DTO.Enum.BillBusinessType.Inbound);
                        bcPBA.Initialize(editDTO);
                        List<BillingChargePara> bcParas = bcPBA.Build(bcParam);//生成计费主体 计费对象为入库单所属货主
                        foreach (var bcPara in bcParas)
                        {
                            // Rates come back ordered by contract date, newest first.
                            List<v_contract_rate_charge> contractQuery = this.GetRateByQueryString(unity, bcPara.RateType, editDTO, isOrderByContractDateDesc: true, bcParam);//帅选合同
                            if (contractQuery != null && contractQuery.Count > 0)
                            {
                                // contractids is rebuilt for each charge subject and holds the
                                // distinct contracts among the matched rates.
                                contractids = contractQuery.Select(q => q.CONTRACT_ID).Distinct().ToList();
                                sb.AppendLine(C.R(bcPBA.PrimaryField) + ":" + bcPBA.PrimaryValue + "," + C.R("BillingService_000064") + C.R(bcPara.RateType.TypeSC) + "[" + bcPara.RateType.ObjectId + "]" + C.R("BillingService_000065") + contractids.Count + C.R("BillingService_000066") + C.R("BaseInfoService_000303") + ".");
                                //遍历所有合同,获取计费条目生成计费明细
                                foreach (var contractId in contractids)
                                {
                                    var paraBill = bcPara.PriceMethod;
                                    //优先取标准流程单据自身的业务时间获取，不取计费参数中的时间
                                    if (string.IsNullOrEmpty(paraBill.BILL_DATE))
                                    {
                                        // GetPaymentID fills paraBill by ref. Its BILL_DATE_FIELD
                                        // names the ReceiptEditDTO property that supplies the
                                        // billing date.
                                        this.GetPaymentID(unity, paraBill.TypeSC, paraBill.ObjectId, bcPara.RateType.BusinessType, ref paraBill, contractId);

                                        //WMSTEL-832【功能修改】计费单中入库时间如果入库时间是空，应取入库完成时间
                                        var receiptProperty = typeof(ReceiptEditDTO).GetPropertyInfosFromCache().FirstOrDefault(f => f.Name == paraBill.BILL_DATE_FIELD);
                                        if (receiptProperty != null)
                                        {
                                            // The date is used only when that property is a
                                            // DateTime or nullable DateTime, is non-null and is
                                            // not MinValue. Other property types leave BILL_DATE
                                            // empty.
                                            var propertyValue = receiptProperty.GetValue(editDTO);

                                            if (
                                               receiptProperty.PropertyType == typeof(DateTime) || //yyyy-MM-dd
                                               receiptProperty.PropertyType == typeof(DateTime?) //yyyy-MM-dd
                                               )
                                            {
                                                if (propertyValue != null && ((DateTime)propertyValue) != DateTime.MinValue)
                                                {
                                                    // Stored as text in "yyyy-MM-dd HH:mm:ss" and parsed
                                                    // back with Convert.ToDateTime for the contract
                                                    // window check.
                                                    paraBill.BILL_DATE = ((DateTime)propertyValue).ToString("yyyy-MM-dd HH:mm:ss");
                                                }
                                            }
                                        }
                                    }

                                    // Keeps only this contract's rate rows for the calculation.
                                    var contractItems = contractQuery.Where(q => q.CONTRACT_ID == contractId).ToList();

                                    // The validity window is checked only when a billing date
                                    // exists and the contract's business type is not Storage or
                                    // Rental. Those two types are calculated regardless of the
                                    // receipt date.
                                    if (!string.IsNullOrEmpty(paraBill.BILL_DATE)
                                        && contractItems.Count > 0
                                        && !new List<string> { "Storage", "Rental" }.Contains(contractItems.FirstOrDefault().BILLING_BUSINESS_TYPE_SC)
                                        )
                                    {
                                        // The window comes from the contract's first rate row.
                                        // MinValue dates are treated as unset.
                                        var contract = contractItems.FirstOrDefault();
                                        if (contract.EFFECTIVE_DATE != null && contract.EFFECTIVE_DATE != DateTime.MinValue)
                                        {
                                            // A bill date before EFFECTIVE_DATE skips this
                                            // contract. For example, a receipt dated a day before
                                            // the contract starts produces no charges from it.
                                            if (Convert.ToDateTime(paraBill.BILL_DATE) < contract.EFFECTIVE_DATE)
                                                continue;
                                        }

                                        if (contract.EXPIRATION_DATE != null && contract.EXPIRATION_DATE != DateTime.MinValue)
                                        {
                                            // A bill date after EXPIRATION_DATE also skips this
                                            // contract. Dates on either boundary still count as
                                            // inside the window.
                                            if (Convert.ToDateTime(paraBill.BILL_DATE) > contract.EXPIRATION_DATE)
                                                continue;
                                        }
                                    }

                                    // Calculates charge lines for this contract's rates, limited
                                    // to serviceTypes, and appends its trace to sb.
                                    CalculationBillCharge(sb, unity, bcPBA.BusinessType, contractItems, serviceTypes, paraBill, editDTO.EXTERNAL_RECEIPT_ID, bcParam, whconfig);
                                }
                            }

                            // Rate IDs for a repeated subject key are appended to the existing
                            // list instead of replacing it.
                            if (!rateDic.ContainsKey(bcPara.RateType.TypeSC + "," + bcPara.RateType.ObjectId))
                            {
                                rateDic.Add(bcPara.RateType.TypeSC + "," + bcPara.RateType.ObjectId,
                                            contractQuery.Select(n => n.RATE_ID).ToList());
                            }
                            else
                            {
                                rateDic[bcPara.RateType.TypeSC + "," + bcPara.RateType.ObjectId].AddRange(contractQuery.Select(n => n.RATE_ID).ToList());
                            }

                        }

                        //自动计费中的计费参数为false 提示信息无意义
                        if (!bcParam.IsBuildRate)
                        {
                            // Before throwing, the matched rates and the receipt are serialized
                            // into the log so a missing rate setup can be diagnosed.
                            sb.AppendLine(C.R("BillingService_000067:") + JsonConvert.JsonSerializer(rateDic, false));
                            sb.AppendLine(C.R("BillingService_000068:") + JsonConvert.JsonSerializer(editDTO, false));
                            LogEx.LogInfo(sb.ToString());
                            // Throwing here lands in the catch below, which rolls back everything
                            // written so far.
                            throw new BusinessException(C.R("BillingService_000069"));
                        }
                        // Sets IS_BILLING only on a receipt loaded by the guard above, then logs
                        // the operation and saves through the unit of work inside the still-open
                        // transaction.
                        if (!string.IsNullOrEmpty(editDTO.RECEIPT_ID) && receiptModel != null)
                        {
                            //更新生成应收 标识 
                            receiptModel.IS_BILLING = "Y";
                            //添加日志
                            var inboundService = unity.Resolve<InboundCommonMethod>();
                            //新版单据操作日志
                            inboundService.ReceiptOperationNew(editDTO.RECEIPT_ID, "", "InboundInfoService_000333", "", "BillingService_000086", unity, uow);
                            // Saves the flag and log rows within the transaction. They persist
                            // only when the transaction commits below.
                            uow.Commit(true);
                        }

                        //消息的提交
                        this.TranCommitAndSendMessage(unity, tran);
                        //提交成功，将所有的消息发送出去
                        return sb.ToString();
                    }
                    catch (System.Exception ex)
                    {
                        try
                        {
                            // Clears the unit of work's pending state before rolling back, so the
                            // context is not reused with half-applied changes.
                            uow.Reset();
                            tran.Rollback();
                        }
                        catch (System.Exception reex)
                        {
                            // Rollback failures are logged and swallowed, so the rethrow below
                            // still carries the original exception.
                            LogEx.LogDebug(reex.Message);
                        }
                        // Rethrows with the original stack.
                        throw;
                    }
                    finally
                    {
                        // Disposes the transaction on every path, success or failure.
                        if (tran != null)
                            tran.Dispose();
                    }
                }
            }
        }
    }
}
