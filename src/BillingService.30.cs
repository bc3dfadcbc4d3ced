/*
 * Turns calculated contract charges into saved billing documents, with a receivable as the main
 * case. CalculationBillCharge and RepeatCalculationBillCharge run the shared
 * CalculationOfBillCharge and write its log; the first then hands lines to SaveBillingReceivable
 * or SaveBillingPayable. SaveBillingReceivable picks a payment mode through GetPaymentID. It
 * builds or reuses the receivable header, numbers its detail lines and creates the invoice status
 * rows. It then either commits them with a standard post message or only returns them through
 * BillingChargeParameters. The BillingChargeParameters object carries both inputs and outputs
 * between these calls: PaymentMode, InReceivableId, OutReceivableId and ReceivableInfo.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.ApplicationService;
using System;
using Autofac;
using SCM.Contract.WMS7.IService;
using System.Collections.Generic;
using SCM.WMS7.DTO;
using Quantum.Framework;
using Quantum.Framework.ServiceContracts;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.ServiceHost;
using SCM.WMS7.DTO.Excel;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.Security;
using System.Linq;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx;
using PMDataAccess;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.DTO.Edit;
using System.Data.SqlClient;
using System.IO.Compression;
using Quantum.FrameWorkCore.Security.Exception.User;
using Quantum.FrameWorkCore.Security.Exception.Identity;
using Quantum.FrameWorkCore.UserContext;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.OperationLog;
using Quantum.FrameWorkCore.Security.CryptOgraphy;
using SCM.WMS7.Service.ServiceHost.MQ;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Foundation;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.DataFilter;
using System.Linq.Dynamic.Core;
using SCM.WMS7.Service.UserTableConfig;
using SCM.Contract.Common.DTO;
using SCM.RoleManage.IService;
using SCM.Contract.Mobile.IService;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.Service.IntegratTable;
using SCM.Mobile.ServiceHost;
using SCM.Contract.Log;
using SCM.Contract.Log.Model;
using IBatisNet.DataAccess;
using SCM.WMS7.Service.Modules.Receive.Validator;
using FastReport;
using SCM.WMS7.Service.CacheData;
using SCM.WMS7.Service.FieldOperate;
using SCM.WMS7.Service.Modules.Common.Push;
using m2wms.Model.Constant;
using Z.EntityFramework.Plus;
using SCM.WMS7.Service.IntegrateService.Core;
using Microsoft.Extensions.Configuration;
using SCM.Contract.WMS7;
using Newtonsoft.Json;
using System.Net.Http;
using Quantum.ServicesContent;
using Quantum.FrameWorkCore.Security.Exception.Wechat;
using SCM.WMS7.Service.Appointment.Validator;
using SCM.WMS7.Service.IntegrateService;
using SCM.WMS7.DTO.DapperEx;
using MySqlConnector.Logging;
using Quantum.FrameWorkCore.Reflection;

namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService, IAppService
    {
        /// <summary>
        /// 保存应收账单
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="billCharge">计费数据</param>
        /// <param name="para">计算单价时的各种参数</param>
        /// <param name="bcParam">控制该方法业务的各种参数</param>
        public void SaveBillingReceivable(IWmsWorkContext unity, BillingCharge billCharge, PriceMethodPara para, BillingChargeParameters bcParam = null, WHConfigQueryDTO whconfig = null)
        {
            // The unit of work, repository and number generator are all taken from the same work
            // context, so the adds, update and delete below share one DataContext until Commit.
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var crud = unity.Resolve<CrudRepositoryBase>();
            var receivableInfo = new ReceivableInfo();
            var nextNumGenService = unity.Resolve<NextNumGenService>();

            // This stays the result when GetPaymentID returns an empty string, i.e. when no
            // payment mode row matched; a PaymentMode passed in through bcParam skips the lookup
            // entirely.
            var paymentId = "30"; //后仓默认为月结
            if (bcParam == null || string.IsNullOrEmpty(bcParam.PaymentMode))
            {
                var paymentMode = GetPaymentID(unity, billCharge, para); //获得结算方式
                if (!string.IsNullOrEmpty(paymentMode))
                {
                    paymentId = paymentMode;
                }
            }
            else
            {
                paymentId = bcParam.PaymentMode;
            }
            // The same warehouse id is stamped on the header, every detail and every status row.
            var whId = CommonMethod.GetWhGid(whconfig);
            var reveivable = null as billing_receivable;
            var isModify = false;

            // The edit path is taken only when the caller names an existing receivable of type
            // Receivable and it is found. Its old details are deleted and rebuilt below, its
            // status rows are left untouched, and the new-row defaults (number, invoice type, New
            // status, payment mode) are not applied. If the id is not found, a new receivable is
            // created instead.
            if (bcParam != null && bcParam.ReceivableType == ReceivableType.Receivable && !string.IsNullOrEmpty(bcParam.InReceivableId))
            {
                reveivable = crud.GetByID<billing_receivable>(bcParam.InReceivableId);
                if (reveivable != null)
                {
                    WmsAutoMapper.Mapper.Map(billCharge, reveivable);
                    crud.Delete<billing_receivable_detail>(d => d.RECEIVABLE_ID == bcParam.InReceivableId);
                    isModify = true;
                }
            }
            if (reveivable == null)
            {
                reveivable = new billing_receivable();
                WmsAutoMapper.Mapper.Map(billCharge, reveivable);
                // New ids come from the BILLING_RECEIVABLE sequence of the warehouse config, so
                // they are allocated before anything is committed.
                reveivable.RECEIVABLE_ID = nextNumGenService.GenNextNumStr("BILLING_RECEIVABLE", whconfig);
                reveivable.INVOICE_TYPE = "10";
                reveivable.STATUS = (decimal)CommonStatus.New;
                reveivable.PAYMENT_MODE = paymentId;
            }
            // These fields are reset on both new and edited receivables; both totals start equal
            // to the calculated TOTAL_CHARGE.
            reveivable.WH_ID = whId;
            reveivable.IS_EDI_SYNC_OMS = "N";
            reveivable.TOTAL_CONTRACT_CHARGE = billCharge.TOTAL_CHARGE;
            reveivable.TOTAL_RECEIVABLE_CHARGE = billCharge.TOTAL_CHARGE;
            // Receivable date priority: the contrast date when set, else the bill date of the
            // charged document, else the current time. DateTime.Parse throws if BILL_DATE is
            // non-empty but not a valid date.
            if (billCharge.CONTRAST_DATE != DateTime.MinValue)
            {
                reveivable.RECEIVABLE_DATE = billCharge.CONTRAST_DATE;
            }
            else if (!string.IsNullOrEmpty(para.BILL_DATE)) //运单作业日期
            {
                reveivable.RECEIVABLE_DATE = DateTime.Parse(para.BILL_DATE);
            }
            else
            {
                reveivable.RECEIVABLE_DATE = DateTime.Now;
            }
            // These status overrides run after the edit/new branch, so they also change the status
            // of an edited receivable.
            if (paymentId == "S100") //现金 
            {
                reveivable.STATUS = (decimal)CommonStatus.WaitAudit;  //现金流需自动审核
            }
            if (paymentId == "10" && bcParam != null && bcParam.IsCashChangeToWaitingPay)
            {
                reveivable.STATUS = (decimal)CommonStatus.WaitAudit; //款到发货由现金切换过去的需要自动审核
            }
            // Optionally copies the document's primary value onto a header property. The match
            // uses Contains, so the first cached property whose name includes saveField as a
            // substring receives it, and nothing is set when none matches.
            if (para.isSaveKeyValue)
            {
                var prop = typeof(billing_receivable).GetPropertyInfosFromCache().FirstOrDefault(f => f.Name.Contains(para.saveField));
                if (prop != null)
                {
                    prop.SetValue(reveivable, para.PrimaryValue);
                }
            }
            receivableInfo.Details = new List<billing_receivable_detail>();
            if (billCharge.BillingChargeLines != null && billCharge.BillingChargeLines.Any())
            {
                // Lines are numbered from 1 in input order; three charge lines become LINE_ID 1, 2
                // and 3, and an edit renumbers them the same way because the old details were
                // deleted.
                decimal lineId = 1;
                foreach (var line in billCharge.BillingChargeLines)
                {
                    var detail = new billing_receivable_detail();
                    WmsAutoMapper.Mapper.Map(line, detail);
                    detail.WH_ID = whId;
                    detail.RECEIVABLE_ID = reveivable.RECEIVABLE_ID;
                    detail.LINE_ID = lineId;
                    detail.CONTRACT_PRICE = detail.BILLING_PRICE;
                    detail.RECEIVABLE_STATUS_SC = CommonStatus.New.ToString();
                    // A missing billing quantity is stored as 0 in the original quantity, while
                    // contract and receivable charge both start as the line's calculated CHARGE.
                    detail.ORIGINAL_BILLING_QTY = detail.BILLING_QTY ?? 0;
                    detail.CONTRACT_CHARGE = line.CHARGE;
                    detail.RECEIVABLE_CHARGE = line.CHARGE;
                    detail.ORIGINAL_CHARGE = line.ORIGINAL_CHARGE;
                    detail.IS_SYS = "Y";
                    detail.TIME_PERIOD = line.TIME_PERIOD;
                    receivableInfo.Details.Add(detail);
                    lineId++;
                }
                // Header totals are recomputed from the lines only when lines exist; with no lines
                // the header keeps whatever the mapping or the existing row supplied.
                reveivable.TOTAL_ORIGINAL_BILLING_QTY = billCharge.BillingChargeLines.Sum(s => s.BILLING_QTY);
                reveivable.TOTAL_BILLING_QTY = reveivable.TOTAL_ORIGINAL_BILLING_QTY;
                reveivable.TOTAL_ORIGINAL_CHARGE = billCharge.BillingChargeLines.Sum(s => s.ORIGINAL_CHARGE);
                reveivable.TOTAL_TAX_CHARGE = billCharge.BillingChargeLines.Sum(s => s.TAX_CHARGE);
            }
            receivableInfo.Receivable = reveivable;
            //udf占位符替换
            SetReceivableUdf(receivableInfo, bcParam?.Udfs);
            //状态
            if (!isModify)
            {
                // Status rows are built only for a new receivable; an edited one keeps the rows it
                // already has.
                var userInfo = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                //1-保存：应收账单作业级别开关（SYS-10230，默认关）开启时生成状态。10-已提交，020-已价格计算，30-已出账，40-已财务审核，20-已价格计算，30-已出账，40-已财务审核；
                //关闭时生成状态。10-已提交，20-已价格计算，40-已财务审核
                //2-审核：应收账单作业级别开关（SYS-10230，默认关）开启时生成状态生成状态，20-已价格计算，2-费用分摊，30-已出账，40-已财务审核；
                //关闭时生成状态生成状态，20-已价格计算，2-费用分摊，40-已财务审核
                //3-同步开票：产生状态20-已价格计算，2-费用分摊，16-已发送；

                var statusList = CommonMethod.GetSysCodeDictonary("BillingInvoiceStatus", unity);
                // With switch SYS-10230 off, key 16 is dropped from the dictionary of
                // BillingInvoiceStatus codes.
                if (statusList != null && !CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10230"))
                {
                    if (statusList.ContainsKey("16")) //已发送
                    {
                        statusList.Remove("16");
                    }
                }

                // Keys kept for payment mode 30. For example, codes 10, 20, 30 and 40 yield rows
                // 10, 20 and 40 under mode 30, but all four under any other mode.
                List<string> onlinePayList = new List<string>() { "10", "20", "40", "150" };

                //账单出账状态生成
                receivableInfo.Status = new List<billing_invoice_status>();

                foreach (var status in statusList)
                {
                    //已发送 已失败 不生成
                    if (status.Key == "16" || status.Key == "15")
                    {
                        continue;
                    }
                    //款到发货线上付款  只生成下面几个
                    if (paymentId == "30" && !onlinePayList.Contains(status.Key))
                    {
                        continue;
                    }
                    // Each row uses the numeric code as both STATUS and SEQ_NO, so the codes order
                    // the workflow. int.Parse throws if a code in the dictionary is not numeric.
                    var invoiceStatus = new billing_invoice_status()
                    {
                        GUID = Guid.NewGuid().ToString("N"),
                        WH_ID = whId,
                        INVOICE_TYPE = InvoiceType.Receivable,
                        INVOICE_ID = reveivable.RECEIVABLE_ID,
                        STATUS = int.Parse(status.Key),
                        STATUS_NAME = status.Value,
                        SEQ_NO = int.Parse(status.Key)
                    };
                    // Only the Submitted row is marked as done, by the logged-in user at save
                    // time; the other rows stay pending.
                    if (invoiceStatus.STATUS == (int)CommonStatus.Submited)
                    {
                        invoiceStatus.EXECUTE_BY = userInfo.UserID;
                        invoiceStatus.EXECUTE_DATE = DateTime.Now;
                    }
                    receivableInfo.Status.Add(invoiceStatus);
                }
            }
            // Outputs are written back even when nothing is persisted, so a caller can read the
            // new id and chosen payment mode and later save ReceivableInfo itself.
            if (bcParam != null)
            {
                bcParam.OutReceivableId = reveivable.RECEIVABLE_ID;
                bcParam.ReceivableType = ReceivableType.Receivable;
                bcParam.PaymentMode = paymentId;
            }
            // A null bcParam always persists. Callers that pass parameters control persistence
            // through IsVoucherPersistence.
            if (bcParam == null || bcParam.IsVoucherPersistence) //根据参数来控制是否直接保存到数据库
            {
                //自动值填充
                AutoFillModelData(receivableInfo.Receivable);
                foreach (var detail in receivableInfo.Details)
                {
                    AutoFillModelData(detail);
                }
                StandardPostEventCode eventCode;
                if (!isModify)
                {
                    foreach (var status in receivableInfo.Status)
                    {
                        AutoFillModelData(status);
                    }
                    // A new receivable adds header, details and status rows. An edit updates the
                    // header and adds the rebuilt details, which replace those deleted at the
                    // start.
                    uow.DataContext.billing_receivable.Add(receivableInfo.Receivable);
                    uow.DataContext.billing_receivable_detail.AddRange(receivableInfo.Details);
                    uow.DataContext.billing_invoice_status.AddRange(receivableInfo.Status);
                    eventCode = StandardPostEventCode.BILLING_RECEIVABLE_CREATE;
                }
                else
                {
                    crud.Update<billing_receivable>(receivableInfo.Receivable);
                    uow.DataContext.billing_receivable_detail.AddRange(receivableInfo.Details);
                    eventCode = StandardPostEventCode.BILLING_RECEIVABLE_UPDATE;
                }
                //UDF日志保存
                _operationLogProcessor.UdfLog(new UdfOperationInfo
                {
                    BussnessId = reveivable.RECEIVABLE_ID,
                    OperationModule = OperationModule.RECEIVABLE,
                    OperationLog = "#BillingService_000136#"//生成应收账单
                });
                // The standard post message is built from the receivable as it stands before
                // Commit, and is keyed by its receivable id.
                SendBillingReceivableMessage(unity, eventCode, receivableInfo.Receivable);

                // Auto-audit runs only after this commit, so the receivable stays saved even if
                // the audit below fails.
                uow.Commit(true);
                //自动审核
                if (bcParam != null && bcParam.IsAutoAuditCredence)
                {
                    // The entity is reloaded before ReceivableService is initialised, so the audit
                    // works on the committed database values. An exception is caught and logged as
                    // a failed examination rather than rethrown.
                    var receivableService = new Billing.ReceivableService(unity);
                    try
                    {
                        crud.Reload(reveivable);
                        receivableService.Init(reveivable);
                        receivableService.Confirm();
                    }
                    catch (Exception ex)
                    {
                        Quantum.FrameWorkCore.Log.LogEx.LogInfo(Quantum.FrameWorkCore.WebUI.C.R("BillingService_000137:")+ex.Message);//应收单:审核出现异常
                        _operationLogProcessor.Log(new OperationInfo
                        {
                            BussnessId = reveivable.RECEIVABLE_ID,
                            Status = OperationStatus.Failure,
                            OperationModule = OperationModule.RECEIVABLE,
                            Operation = Operation.Examine
                        });
                    }
                    // This auto-examine entry is written after the try/catch, so it is logged
                    // whether or not the audit succeeded.
                    _operationLogProcessor.Log(new OperationInfo
                    {
                        BussnessId = reveivable.RECEIVABLE_ID,
                        OperationModule = OperationModule.RECEIVABLE,
                        Operation = Operation.AutoExamine
                    });
                }
            }
            if (bcParam != null)
            {
                bcParam.ReceivableInfo = receivableInfo;
            }
            // The id is appended on every call, persisted or not, so one BillingCharge collects
            // the ids of all receivables saved from it.
            billCharge.RECEIVABLE_IDS.Add(reveivable.RECEIVABLE_ID);
        }

        /// <summary>
        /// Applies the UDF settings of the first contract rate whose contract matches the
        /// receivable's CONTRACT_ID, copying them onto header fields with the RECEIVABLE_ prefix.
        /// Nothing happens when udfs is null, the header is missing, or no key matches:
        /// FirstOrDefault then gives a default pair whose Value is null.
        /// </summary>
        public void SetReceivableUdf(ReceivableInfo info, Dictionary<v_contract_rate_charge, UDFSettingDTO> udfs)
        {
            if (udfs != null)
            {
                if (info?.Receivable != null)
                {
                    var match = udfs.FirstOrDefault(f => f.Key.CONTRACT_ID == info.Receivable.CONTRACT_ID);
                    var udfDTO = match.Value;
                    if (udfDTO == null)
                    {
                        return;
                    }
                    SCM.WMS7.DTO.AutoMapper.Extend(info?.Receivable, udfDTO, "RECEIVABLE_");
                }
            }
        }

        /// <summary>
        /// 保存标准消息: the bill under the standard post event code, keyed by its id.
        /// </summary>
        private void SendMessage(IWmsWorkContext unity, StandardPostEventCode code, object data, string dataId)
        {
            // The event code is registered on the resolved MessageTool before the log is saved, so
            // the saved entry is filed under that code.
            var messageTool = unity.Resolve<MessageTool>();
            messageTool.RegisterStandardPostEventCode(code);
            messageTool.SaveStandardPostEventLog(data, dataId);
        }

        /// <summary>
        /// Receivables and payables are sent as their edit DTOs, keyed by RECEIVABLE_ID or
        /// PAYABLE_ID respectively.
        /// </summary>
        private void SendBillingReceivableMessage(IWmsWorkContext unity, StandardPostEventCode code, billing_receivable receivable)
        {
            SendMessage(unity, code, WmsAutoMapper.Mapper.Map(receivable, new BillingReceivableEditDTO()), receivable.RECEIVABLE_ID);
        }

        private void SendBillingPayableMessage(IWmsWorkContext unity, StandardPostEventCode code, billing_payable payable)
        {
            SendMessage(unity, code, WmsAutoMapper.Mapper.Map(payable, new BillingPayableEditDTO()), payable.PAYABLE_ID);
        }

        /// <summary>
        /// 获得结算方式 of the charge's contract (contract type, charge object, business type and
        /// contract of the calculated charge).
        /// </summary>
        public string GetPaymentID(IWmsWorkContext unity, BillingCharge billCharge, PriceMethodPara para)
        {
            // Because para is passed by ref from this method's own parameter, a PriceMethodPara
            // created inside for a null para is not seen by this method's caller.
            return GetPaymentID(unity, billCharge.CONTRACT_TYPE_SC, billCharge.CHARGE_OBJECT_ID, billCharge.BILLING_BUSINESS_TYPE_SC, ref para, billCharge.CONTRACT_ID);
        }

        /// <summary>
        /// 根据唯一字段获取结算方式和账单时间
        /// </summary>
        /// <param name="contracttype">合同类型</param>
        /// <param name="billingobjectid"></param>
        /// <param name="billingbusinesstype"></param>
        /// <returns></returns>
        public string GetPaymentID(IWmsWorkContext unity, string contracttype, string billingobjectID, string billingbusinesstype, ref PriceMethodPara para, string contractId = null)
        {
            // A null para is replaced so that BILL_DATE_FIELD can always be written when a mode is
            // found.
            if (para == null)
            {
                para = new PriceMethodPara();
            }
            List<payment_mode> payment_mode = null;
            // With a contract id, the ICalcPaymentMode service decides, and the list holds that
            // single mode or is empty.
            if (!string.IsNullOrEmpty(contractId))
            {
                var mode = unity.Resolve<SCM.WMS7.Service.Billing.ICalcPaymentMode>().Calc(new PaymentModeParameters
                {
                    ContractId = contractId,
                    ContractType = contracttype,
                    BusinessType = billingbusinesstype,
                    ObjectId = billingobjectID
                });
                payment_mode = new List<payment_mode>();
                if (mode != null)
                {
                    payment_mode.Add(mode);
                }
            }
            else
            {
                // Without a contract id, candidates are payment modes of this contract type and
                // business type that are either standard or specific to the charge object.
                CrudRepositoryBase crudRepository = unity.Resolve<CrudRepositoryBase>();
                //财务优先级:1-合同中有适用的,取合同中的
                //同级情况下：账单时间字段取结算方式优先级最高的
                payment_mode = crudRepository.GetByQuery<payment_mode>(s => s.CONTRACT_TYPE_SC == contracttype && (s.STANDARD_PAYMENT == "Y" || s.CHARGE_OBJECT_ID == billingobjectID) && s.BILLING_BUSINESS_TYPE_SC == billingbusinesstype).ToList();
                if (payment_mode != null && payment_mode.Count > 0)
                {
                    //查看合同中是否存在结算方式
                    if (!string.IsNullOrEmpty(contractId))
                    {
                        var c_payment_mode = crudRepository.GetByQuery<billing_contract_payment_mode>(n => n.CONTRACT_ID == contractId);
                        if (c_payment_mode.Count > 0)
                        {
                            var contractPaymentModeIds = c_payment_mode.Select(n => n.PAYMENT_MODE_ID).ToList();
                            payment_mode = payment_mode.Where(n => contractPaymentModeIds.Contains(n.PAYMENT_MODE_ID)).ToList();
                        }
                        else
                        {
                            payment_mode = payment_mode.Where(n => n.STANDARD_PAYMENT == "Y").OrderBy(o => o.PAYMENT_MODE_ID).ToList();
                        }
                    }
                    else
                    {
                        // The candidates are then narrowed by the object's valid contracts. If
                        // those contracts list payment modes that match candidates, only the
                        // matches are kept. Otherwise, or when the contracts list no modes, only
                        // standard modes are kept, ordered by PAYMENT_MODE_ID. With no valid
                        // contract, the query result is kept as returned.
                        var contracts = GetVaildContract(contracttype, billingobjectID, unity);

                        if (contracts.Count > 0)
                        {
                            var contractIds = contracts.Select(n => n.CONTRACT_ID).ToList();
                            var c_payment_mode = crudRepository.GetByQuery<billing_contract_payment_mode>(n => contractIds.Contains(n.CONTRACT_ID));
                            if (c_payment_mode.Count > 0)
                            {
                                var contractPaymentModeIds = c_payment_mode.Select(n => n.PAYMENT_MODE_ID).ToList();
                                var l_payment_mode = payment_mode.Where(n => contractPaymentModeIds.Contains(n.PAYMENT_MODE_ID)).ToList();
                                if (l_payment_mode.Count == 0)
                                {
                                    payment_mode = payment_mode.Where(n => n.STANDARD_PAYMENT == "Y").OrderBy(o => o.PAYMENT_MODE_ID).ToList();
                                }
                                else
                                {
                                    payment_mode = l_payment_mode;
                                }
                            }
                            else
                            {
                                payment_mode = payment_mode.Where(n => n.STANDARD_PAYMENT == "Y").OrderBy(o => o.PAYMENT_MODE_ID).ToList();
                            }
                        }
                    }
                }
            }
            // Only the first remaining mode counts: its bill date field is copied into para and
            // its code returned. An empty list returns an empty string and leaves para's
            // BILL_DATE_FIELD unchanged.
            if (payment_mode.Count > 0)
            {
                para.BILL_DATE_FIELD = payment_mode[0].CREDENCE_DATE_FIELD;
                return payment_mode[0].PAYMENT_MODE;
            }
            return string.Empty;
        }

        /// <summary>
        /// Lists the receivable contracts of one type and charge object that are Active and in
        /// force now, meaning EFFECTIVE_DATE &lt;= now &lt;= EXPIRATION_DATE. The six conditions
        /// are equality or range filters combined in one dynamic search. A single page of size 9999
        /// is read, so at most 9999 contracts are returned.
        /// </summary>
        private List<billing_contract> GetContract(string type, string objectId, CrudRepositoryBase crud)
        {
            var searchPara = new SearchParameters
            {
                PageInfo = new PageInfo
                {
                    PageSize = 9999
                }
            };
            //合同类型
            searchPara.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
            {
                Field = "CONTRACT_TYPE_SC",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                Value = type
            });

            //客户/供应商
            searchPara.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
            {
                Field = "CHARGE_OBJECT_ID",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                Value = objectId
            });

            //有效的合同类型
            searchPara.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
            {
                Field = "RECEIVABLE_TYPE_SC",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                Value = ReceivableType.Receivable
            });

            //合同状态
            searchPara.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
            {
                Field = "STATUS",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                Value = ContractStatus.Active
            });

            //有效时间
            searchPara.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
            {
                Field = "EFFECTIVE_DATE",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.LessEqual,
                Value = DateTime.Now
            });

            //失效时间
            searchPara.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
            {
                Field = "EXPIRATION_DATE",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.GreaterEqual,
                Value = DateTime.Now
            });
            return crud.GetByPage<billing_contract>(searchPara, "").ToList();
        }

        /// <summary>
        /// 重新计算费用
        /// </summary>
        /// <param name="contractRateList"></param>
        /// <param name="serviceTypes"></param>
        /// <param name="para"></param>
        /// <param name="bcParam"></param>
        /// <param name="whconfig"></param>
        /// <returns></returns>
        public BillingCharge RepeatCalculationBillCharge(IWmsWorkContext unity, List<v_contract_rate_charge> contractRateList, List<string> serviceTypes, PriceMethodPara para, BillingChargeParameters bcParam = null, WHConfigQueryDTO whconfig = null)
        {
            // A default parameter object is created so the calculation can set IsBuildRate without
            // null checks.
            if (bcParam == null)
            {
                bcParam = new BillingChargeParameters();
            }
            var totalChargeLog = new List<string>();
            var vBillCharge = CalculationOfBillCharge(unity, totalChargeLog, contractRateList, serviceTypes, para, bcParam, whconfig);
            if (vBillCharge.BillingChargeLines != null && vBillCharge.BillingChargeLines.Count > 0)
            {
                // IsBuildRate is set only when at least one charge line was calculated; contrast
                // charges are built on the result either way.
                bcParam.IsBuildRate = true;
            }
            BuildContrastCharge(vBillCharge, unity, whconfig);

            // The transaction id is the current time as 18 digits, from the two-digit year down to
            // ten-millionths of a second. It ties the bill charge to its calculation log.
            string TransactionID = DateTime.Now.ToString("yyMMddHHmmssffffff");
            vBillCharge.TRANSACTION_ID = TransactionID;
            Dictionary<string, List<string>> dicLogBusinessList = new Dictionary<string, List<string>>();
            dicLogBusinessList.Add(TransactionID, totalChargeLog);
            // The calculation log is written by LogBusiness on a started ScopedTask, so this
            // method returns without waiting for it.
            ScopedTask task = new ScopedTask(() => LogBusiness(dicLogBusinessList));
            task.Start();//异步处理日志业务

            if (vBillCharge.BillingChargeLines == null || !vBillCharge.BillingChargeLines.Any())
            {
                // When nothing was charged, the whole log is also written synchronously to the
                // info log as JSON.
                Quantum.FrameWorkCore.Log.LogEx.LogInfo(Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(totalChargeLog));//计费日志
            }

            // Nothing is saved here; the caller receives the recalculated charge and decides what
            // to do with it.
            return vBillCharge;
        }

        /// <summary>
        /// 计算并生成费用: the charges of the contract rates (CalculationOfBillCharge) for the business
        /// type and external order, saved as a receivable or, for a payable rate, a payable (as the
        /// rent billing does); the calculation log is appended to log.
        /// </summary>
        public BillingCharge CalculationBillCharge(System.Text.StringBuilder log, IWmsWorkContext unity, string billingBusinessType, List<v_contract_rate_charge> contractRateList, List<string> serviceTypes, PriceMethodPara para, string externOrderId, BillingChargeParameters bcParam = null, WHConfigQueryDTO whconfig = null)
        {
            // Since bcParam is never null past this point, whether SaveBillingReceivable persists
            // depends on bcParam.IsVoucherPersistence rather than on its null shortcut.
            if (bcParam == null)
            {
                bcParam = new BillingChargeParameters();
            }
            var chargeLog = new List<string>();
            var billCharge = CalculationOfBillCharge(unity, chargeLog, contractRateList, serviceTypes, para, bcParam, whconfig);
            billCharge.BILLING_BUSINESS_TYPE_SC = billingBusinessType;
            // The bill belongs to the charged document (the receipt, order... its PrimaryField's value), by which
            // its callers find it again (BILLING_ORDER_ID).
            billCharge.BILLING_ORDER_ID = para.PrimaryValue;
            billCharge.BILLING_EXTERN_ORDER_ID = externOrderId;
            // Log lines are copied into the caller's builder before the early return, so a run
            // with no charge still reports why; a null builder is skipped.
            chargeLog.ForEach(n => log?.AppendLine(n));
            // With no lines the charge is returned without a transaction id and without saving any
            // receivable or payable.
            if (billCharge.BillingChargeLines == null || billCharge.BillingChargeLines.Count == 0)
            {
                return billCharge;
            }

            bcParam.IsBuildRate = true;
            billCharge.TRANSACTION_ID = DateTime.Now.ToString("yyMMddHHmmssffffff");
            // The charge's receivable type decides the document: Receivable saves a receivable,
            // and every other value saves a payable. The same para and bcParam are passed on, so
            // their outputs come back to the caller.
            if (billCharge.RECEIVABLE_TYPE_SC == ReceivableType.Receivable)
            {
                SaveBillingReceivable(unity, billCharge, para, bcParam, whconfig);
            }
            else
            {
                SaveBillingPayable(unity, billCharge, para, bcParam, whconfig);
            }
            return billCharge;
        }
    }
}
