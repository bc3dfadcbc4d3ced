/*
 * Turns a value-added-service charge into a payable (or, through SaveBillingReceivable, a
 * receivable) billing document. BuildVasCharge re-reads the charge's detail lines. It prices each
 * line either through the rate lookup and CalculationOfBillCharge, or straight from the line's own
 * amount and tax. It gathers the results into one BillingCharge and hands it to the receivable or
 * payable saver. SaveBillingPayable maps that charge onto a billing_payable with numbered details
 * and invoice-status rows, then commits them through the unit of work. A PriceMethodPara and a
 * BillingChargeParameters object are shared by both methods: the first carries the bill date and
 * source key, the second carries options in and the created document's ID out.
 */
using SCM.WMS7.DTO;
using MySql.Data.MySqlClient;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.Ext;
using SCM.WMS7.Service.Billing;
using SCM.WMS7.Service.Billing.Chg;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Tools.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 计费  服务
    /// </summary>
    public partial class BillingService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, Common.ApplicationService.IAppService
    {
        #region 增值计费
        /// <summary>
        /// 创建增值计费
        /// </summary>
        public string BuildVasCharge(Quantum.Framework.IWmsWorkContext unity, VasChargeEditDTO editDTO, BillingChargeParameters bcParam = null, WHConfigQueryDTO whconfig = null)
        {
            // Acts as the "1 +" in the tax-included split below, so a charge is divided by (1 +
            // rate).
            int taxRateRatio = 1;
            // Without a work context, one is built from the warehouse config; passing it by ref
            // lets that call fill or change whconfig, which later calls reuse.
            if (unity == null)
                unity = UnityTool.GetUnityContainer(ref whconfig);

            #region 初始化计费参数
            if (bcParam == null)//如果未指定相关的参数
            {
                // Callers that pass no parameters get document creation by default; every later
                // read of bcParam relies on it now being non-null.
                bcParam = new BillingChargeParameters() { IsCreatedVoucher = true };//默认生成单据
            }
            #endregion

            #region 日志记录
            // sbLog becomes the method's return text, while receAcc is written to the business log
            // under the transaction ID once the document is saved.
            StringBuilder sbLog = new StringBuilder();
            var chargeDetailInfo = new List<string>();
            var receAcc = new List<string>();
            receAcc.Add(C.R("BillingService_000104"));
            var repo = unity.Resolve<CrudRepository<Model.Models.vas_charge_detail>>();

            var repoBilling = unity.Resolve<CrudRepositoryBase>();
            var details = repo.GetByQuery(q => q.VAS_CHARGE_ID == editDTO.VAS_CHARGE_ID, true);//从数据库中读取记录，防止计费前，记录有变化
            #endregion

            if (details.Count > 0)
            {

                sbLog.AppendLine(C.R("BillingService_000127:") + editDTO.VAS_CHARGE_ID + C.R(",BillingService_000128:") + details.Count + C.R("BillingService_000066."));
                receAcc.Add(sbLog.ToString());

                #region ①、需要按草稿、②、按费率计算的，需按费率获取费用
                var chgDeptl = new BillingCharge();
                var chgLines = new List<BillingChargeLine>();


                // One RateContractType is reused for every detail line, so its ChargeType and
                // BusinessType carry the last assigned values into later lines and into the header
                // built after the loop.
                var rateToepy = new RateContractType();
                rateToepy.BusinessType = BillBusinessType.Vas;
                rateToepy.TypeSC = editDTO.CONTRACT_TYPE_SC;
                rateToepy.ObjectId = editDTO.CHARGE_OBJECT_ID;

                //计费的合同类型
                rateToepy.ReceiveType = editDTO.RECEIVABLE_TYPE_SC;
                // Tells the pricing code which source record it works for: the key column name and
                // this charge's ID.
                PriceMethodPara paraPrior = new PriceMethodPara() { TypeSC = editDTO.CONTRACT_TYPE_SC, ObjectId = editDTO.CHARGE_OBJECT_ID };
                paraPrior.PrimaryName = "VAS_CHARGE_ID";
                paraPrior.PrimaryValue = editDTO.VAS_CHARGE_ID;
                foreach (var detail in details)
                {
                    // Lines flagged "Y" are priced from contracted rates; any other value takes
                    // the amount already stored on the line.
                    if (detail.IS_BYRATE == "Y")//按费率获取
                    {
                        sbLog.AppendLine(string.Format(C.R("BillingService_000129."), detail.LINE_ID, detail.CHARGE_TYPE_SC));
                        rateToepy.ChargeType = detail.CHARGE_TYPE_SC;
                        // RateId is overwritten for each by-rate line, so GetRateByQueryString and
                        // the calculation always see the current line's rate.
                        bcParam.RateId = detail.RATE_ID;
                        if (!string.IsNullOrEmpty(bcParam.RateId))
                        {
                            // The business type is first taken from the charge. It is then
                            // replaced by the one on the rate's price method, which may be null if
                            // no price method is found. The header later falls back to Vas when it
                            // is empty.
                            rateToepy.BusinessType = editDTO.BILLING_BUSINESS_TYPE_SC;
                            var rateData = repoBilling.Get<billing_rate>(q => q.RATE_ID == bcParam.RateId, true);
                            if (rateData != null)
                            {
                                var priceMethod = repoBilling.Get<billing_price_method>(q => q.PRICE_METHOD_ID == rateData.PRICE_METHOD_ID, true);
                                rateToepy.BusinessType = priceMethod?.BILLING_BUSINESS_TYPE_SC;
                            }
                            // AmountQty is only reassigned when the line has a RateId, so a
                            // by-rate line without one keeps the quantity of the previous line.
                            paraPrior.AmountQty = detail.CHARGE_QTY??0;
                        }

                        var rateDatas = GetRateByQueryString(unity, rateToepy, editDTO,true, bcParam);

                        sbLog.AppendLine(string.Format(C.R("BillingService_000120."), editDTO.CONTRACT_TYPE_SC, editDTO.CHARGE_OBJECT_ID, rateDatas.Count));
                        chargeDetailInfo.Add(string.Format(C.R("BillingService_000121."), detail.LINE_ID, detail.CHARGE_TYPE_SC, editDTO.CONTRACT_TYPE_SC, editDTO.CHARGE_OBJECT_ID, rateDatas.Count));
                        // With no matching rates, the line adds no charge line at all, but it is
                        // still counted in the log text above.
                        if (rateDatas != null && rateDatas.Count > 0)
                        {
                            paraPrior.LineFieldName = "LINE_ID";
                            paraPrior.LineFieldValue = detail.LINE_ID.ToString();
                            // The bill date is resolved once, on the first by-rate line that finds
                            // rates, and reused for every later line and for the saved document's
                            // date.
                            if (string.IsNullOrEmpty(paraPrior.BILL_DATE))
                            {
                                // GetPaymentID fills paraPrior by ref. The code then reads the
                                // name in BILL_DATE_FIELD and looks up the VasChargeEditDTO
                                // property of that name by reflection.
                                GetPaymentID(unity, paraPrior.TypeSC, paraPrior.ObjectId, rateToepy.BusinessType, ref paraPrior);
                                var property =
                                    ReflectionTool
                                        .GetPropertyInfosFromCache(typeof(VasChargeEditDTO))
                                        .FirstOrDefault(f => f.Name == paraPrior.BILL_DATE_FIELD);
                                if (property != null)
                                {
                                    var dataValue = property.GetValue(editDTO, null);
                                    if (property.PropertyType == typeof(DateTime)
                                        || property.PropertyType == typeof(DateTime?))
                                    {
                                        // Only a set date is used; null or DateTime.MinValue
                                        // leaves BILL_DATE empty, so a later line may try again.
                                        if (dataValue != null && (DateTime)dataValue != DateTime.MinValue)
                                        {
                                            paraPrior.BILL_DATE = ((DateTime)dataValue).ToString("yyyy-MM-dd HH:mm:ss");
                                        }
                                    }
                                }
                            }
                            var tmpCds = CalculationOfBillCharge(unity, receAcc, rateDatas, chargeDetailInfo, paraPrior, bcParam, whconfig);//计算待计费的计费项中的费用
                            // Each calculation overwrites the contract fields, so the header keeps
                            // the contract of the last priced line.
                            chgDeptl.CONTRACT_ID = tmpCds.CONTRACT_ID;
                            chgDeptl.CONTRACT_NAME = tmpCds.CONTRACT_NAME;
                            chgLines.AddRange(tmpCds.BillingChargeLines);
                        }

                    }
                    else//直接取明细费用
                    {
                        sbLog.AppendLine(C.R("行号:") + detail.LINE_ID + C.R(",直接取明细费用:") + detail.TOTAL_AMOUNT + ".");
                        receAcc.Add(C.R("行号:") + detail.LINE_ID + C.R(",直接取明细费用:") + detail.TOTAL_AMOUNT + ".");
                        var line = new BillingChargeLine();
                        line.CHARGE_TYPE_SC = detail.CHARGE_TYPE_SC;
                        line.BILLING_QTY = CommonMethod.GetDecValue(detail.CHARGE_QTY);
                        line.BILLING_PRICE = CommonMethod.GetDecValue(detail.UNIT_PRICE);
                        // The stored amount is rounded to the money-decimals setting first, away
                        // from zero; with 2 digits, 12.345 becomes 12.35. The tax figures computed
                        // from it below are not rounded again.
                        line.CHARGE = Math.Round((decimal)detail.TOTAL_AMOUNT, CommonMethod.GetSettingValue(UserSetting.Rounding_Decimal_Money), MidpointRounding.AwayFromZero);
                        line.CURRENCY_SC = editDTO.CURRENCY_SC;
                        line.TAX_CATEGORY = detail.TAX_CATEGORY;
                        if (detail.TAX_RATE > 0)//取明细上税率
                        {
                            // Tax-included example: CHARGE 113 at rate 0.13 gives ORIGINAL_CHARGE
                            // 113 / 1.13 = 100 and TAX_CHARGE 13, while CHARGE stays 113.
                            if (detail.IS_TAX_INCLUDED == "Y")//包含税
                            {
                                line.TAX_RATE = detail.TAX_RATE;
                                line.ORIGINAL_CHARGE = line.CHARGE / (taxRateRatio + line.TAX_RATE);
                                line.TAX_CHARGE = (line.ORIGINAL_CHARGE * line.TAX_RATE);
                            }
                            else//
                            {
                                // Tax-excluded example: CHARGE 100 at rate 0.13 keeps
                                // ORIGINAL_CHARGE 100, sets TAX_CHARGE 13 and raises CHARGE to
                                // 113.
                                line.TAX_RATE = detail.TAX_RATE;
                                line.ORIGINAL_CHARGE = line.CHARGE;
                                var tmpCharge = line.CHARGE * (decimal)detail.TAX_RATE;
                                line.TAX_CHARGE = tmpCharge;
                                line.CHARGE += tmpCharge;

                            }
                        }
                        else//没有税率
                        {
                            // A zero, negative or null rate gives a tax-free line, so the original
                            // and final charge are equal.
                            line.TAX_RATE = 0;
                            line.TAX_CHARGE = 0;
                            line.ORIGINAL_CHARGE = line.CHARGE;
                        }
                        line.IS_SYS = "Y";
                        chgLines.Add(line);
                    }
                }

                // Header fields are only filled when some line was produced; otherwise the
                // empty-line branch further down throws before anything is saved.
                if (chgLines.Count > 0)
                {
                    chgDeptl.RECEIVABLE_TYPE_SC = editDTO.RECEIVABLE_TYPE_SC;
                    chgDeptl.BILLING_BUSINESS_TYPE_SC = !string.IsNullOrEmpty(rateToepy.BusinessType) ?
                        rateToepy.BusinessType : BillBusinessType.Vas;
                    chgDeptl.CONTRACT_TYPE_SC = editDTO.CONTRACT_TYPE_SC;
                    chgDeptl.CHARGE_OBJECT_ID = editDTO.CHARGE_OBJECT_ID;
                    chgDeptl.CHARGE_OBJECT_NAME = editDTO.CHARGE_OBJECT_NAME;
                    chgDeptl.BILLING_ORDER_ID = editDTO.VAS_CHARGE_ID;
                    chgDeptl.BILLING_EXTERN_ORDER_ID = editDTO.EXTERNAL_ORDER_ID;
                    // TOTAL_CHARGE sums the final CHARGE of every line, so it includes tax on
                    // tax-excluded lines.
                    chgDeptl.TOTAL_CHARGE = chgLines.Select(scl => scl.CHARGE).Sum();//算总额
                }
                chgDeptl.BillingChargeLines = chgLines;
                #endregion

                #region  ②生成单据
                if (chgDeptl.BillingChargeLines.Count() != 0)
                {
                    sbLog.AppendLine(string.Format(C.R("BillingService_000130."), chgDeptl.TOTAL_CHARGE, chgDeptl.BillingChargeLines.Count()));
                    chargeDetailInfo.Add(string.Format(C.R("BillingService_000130."), chgDeptl.TOTAL_CHARGE, chgDeptl.BillingChargeLines.Count()));

                    // The transaction ID is the current local time down to six fractional-second
                    // digits. It keys both the saved document and the business-log entry.
                    string transId = DateTime.Now.ToString("yyMMddHHmmssffffff");
                    chgDeptl.TRANSACTION_ID = transId;
                    // Only ReceivableType.Receivable creates a receivable; any other receivable
                    // type, including an empty one, is saved as a payable.
                    if (chgDeptl.RECEIVABLE_TYPE_SC == ReceivableType.Receivable)
                    {
                        SaveBillingReceivable(unity, chgDeptl, paraPrior, bcParam, whconfig);//生成应收单据
                    }
                    else
                    {
                        SaveBillingPayable(unity, chgDeptl, paraPrior, bcParam ,whconfig); //生成应付单据   
                    }
                    var sendType = chgDeptl.RECEIVABLE_TYPE_SC == ReceivableType.Receivable ? "应收." : "应付.";
                    sbLog.AppendLine(C.R("BillingService_000125:") + sendType);

                    // The charge's status is set to 30 only after the document save returns, so a
                    // failure while saving leaves the status unchanged.
                    SetVasCharge(unity, editDTO.VAS_CHARGE_ID, 30);//改变增值计费单的状态
                    var dicLogBusinessList = new Dictionary<string, List<string>>();
                    dicLogBusinessList.Add(transId, receAcc);
                    // Business logging runs in a separate task started here and not awaited, so
                    // the method returns its log text without waiting for it.
                    var st = new ScopedTask(() =>
                    {
                        LogBusiness(dicLogBusinessList);
                    });
                    st.Start();
                }
                else
                {
                    // Reached when every by-rate line found no rates and no line used its own
                    // amount.
                    throw new BusinessException(C.R("BillingService_000069"));
                }
                #endregion
            }
            else
            {
                // A charge with no detail lines in the database is rejected before any pricing.
                throw new BusinessException(C.R("BillingService_000131"));
            }

            return sbLog.ToString();
        }

        #endregion
        /// <summary>
        /// 将需要计算费用的合同汇总到计费单 应付
        /// </summary>
        public void SaveBillingPayable(Quantum.Framework.IWmsWorkContext unity, BillingCharge billCharge, PriceMethodPara para, BillingChargeParameters bcParam = null, WHConfigQueryDTO whconfig = null)
        {
              // The warehouse ID from the config is stamped on the header and every detail line.
              string whId = CommonMethod.GetWhGid(whconfig);
            var UnitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var nextNumGenService = unity.Resolve<NextNumGenService>();
            var repo = unity.Resolve<CrudRepositoryBase>();
            PayableInfo pId = new PayableInfo();
            // The payment mode starts at "30". A non-empty GetPaymentID result replaces it when
            // the caller gave no mode; a caller-given mode always wins.
            var paymentStatus = "30";
            if (bcParam == null || string.IsNullOrEmpty(bcParam.PaymentMode))//查询支付方式
            {
                var payId = GetPaymentID(unity, billCharge, para);
                if (!string.IsNullOrEmpty(payId))
                {
                    paymentStatus = payId;
                }
            }
            else
            {
                paymentStatus = bcParam.PaymentMode;
            }
            billing_payable payable = null;
            var isModify = false;
            #region 取得主档信息
            // Recalculation path: an existing payable named by InReceivableId is overwritten with
            // the new charge and loses its old details, which are rebuilt below. PAYABLE_ID,
            // INVOICE_TYPE, STATUS and PAYMENT_MODE are not reset on this path.
            if (bcParam != null && bcParam.ReceivableType == ReceivableType.Payable && !string.IsNullOrEmpty(bcParam.InReceivableId))//重算
            {
                payable = repo.GetByID<billing_payable>(bcParam.InReceivableId);
                if (payable != null)
                {
                    WmsAutoMapper.Mapper.Map<BillingCharge, billing_payable>(billCharge, payable);
                    repo.Delete<billing_payable_detail>(d => d.PAYABLE_ID == bcParam.InReceivableId);
                    isModify = true;
                }
            }
            else
            {
                payable = new billing_payable();
                WmsAutoMapper.Mapper.Map<BillingCharge, billing_payable>(billCharge, payable);
                // New payables take the next number from the "BILLING_PAYABLE" sequence for this
                // warehouse.
                payable.PAYABLE_ID = nextNumGenService.GenNextNumStr("BILLING_PAYABLE", whconfig);
                payable.INVOICE_TYPE = "10";
                payable.STATUS = (decimal)CommonStatus.New;
                payable.PAYMENT_MODE = paymentStatus;
            }
            payable.WH_ID = whId;
            payable.IS_EDI_SYNC_OMS = "N";
            payable.TOTAL_CONTRACT_CHARGE = billCharge.TOTAL_CHARGE;
            payable.TOTAL_RPAYABLE_CHARGE = billCharge.TOTAL_CHARGE;
            // Date priority: the charge's CONTRAST_DATE when it is not MinValue, else the resolved
            // BILL_DATE string, else the current time. For example, a VAS charge with no contrast
            // date but a bill date field takes that parsed date.
            if (billCharge.CONTRAST_DATE != DateTime.MinValue)
            {
                payable.PAYABLE_DATE = billCharge.CONTRAST_DATE;
            }
            else if (!string.IsNullOrEmpty(para.BILL_DATE))
            {
                payable.PAYABLE_DATE = DateTime.Parse(para.BILL_DATE);
            }
            else
            {
                payable.PAYABLE_DATE = DateTime.Now;
            }
            if (para.isSaveKeyValue)
            {
                // The first property whose name contains saveField, as a substring and not an
                // exact match, receives the source record's key, such as the VAS charge ID passed
                // by BuildVasCharge.
                var pro = ReflectionTool.GetPropertyInfosFromCache(typeof(billing_payable))
                    .FirstOrDefault(f => f.Name.Contains(para.saveField));
                if (pro != null)
                {
                    pro.SetValue(payable, para.PrimaryValue);
                }
            }
            #endregion
            #region 取得计费明细
            pId.Details = new List<billing_payable_detail>();
            if (billCharge.BillingChargeLines != null && billCharge.BillingChargeLines.Any())
            {
                // Detail LINE_IDs run 1, 2, 3… in the order of the charge lines, whatever numbers
                // the source lines had.
                decimal line = 1;
                foreach (var bcl in billCharge.BillingChargeLines)
                {

                    var payableDetail = new billing_payable_detail();

                    WmsAutoMapper.Mapper.Map<BillingChargeLine, billing_payable_detail>(bcl, payableDetail);
                    payableDetail.WH_ID = whId;
                    payableDetail.PAYABLE_ID = payable.PAYABLE_ID;
                    payableDetail.LINE_ID = line;
                    // Contract and payable figures start equal to the billed ones, so the document
                    // begins with no adjustment.
                    payableDetail.CONTRACT_PRICE = payableDetail.BILLING_PRICE;
                    payableDetail.PAYABLE_STATUS_SC = CommonStatus.New.ToString();
                    payableDetail.ORIGINAL_BILLING_QTY = payableDetail.BILLING_QTY ?? 0;
                    payableDetail.CONTRACT_CHARGE = bcl.CHARGE;
                    payableDetail.PAYABLE_CHARGE = bcl.CHARGE;
                    payableDetail.ORIGINAL_CHARGE = bcl.ORIGINAL_CHARGE;
                    payableDetail.IS_SYS = "Y";
                    payableDetail.TIME_PERIOD = bcl.TIME_PERIOD;
                    pId.Details.Add(payableDetail);
                    line++;
                }
                // Header totals are only set when lines exist, and they sum the lines' quantity,
                // pre-tax charge and tax.
                payable.TOTAL_ORIGINAL_BILLING_QTY = billCharge.BillingChargeLines.Sum(s => s.BILLING_QTY);
                payable.TOTAL_BILLING_QTY = payable.TOTAL_ORIGINAL_BILLING_QTY;
                payable.TOTAL_ORIGINAL_CHARGE = billCharge.BillingChargeLines.Sum(s => s.ORIGINAL_CHARGE);
                payable.TOTAL_TAX_CHARGE = billCharge.BillingChargeLines.Sum(s => s.TAX_CHARGE);
            }
            pId.Payable = payable;
            #endregion
            // Status rows are built only for a new payable; a recalculated one keeps its existing
            // status rows.
            if (!isModify)
            {
                var userInfo = UserContext.GetLoginUser();
                var dicInvoiceStatus = CommonMethod.GetSysCodeDictonary("BillingInvoiceStatus", unity);
                var statusbool = new List<string>() { "10", "20", "40", "150" };
                // Key "16" stays in the status list only when setting SYS-10230 is on, and is then
                // also allowed for mode "30".
                if (dicInvoiceStatus != null && dicInvoiceStatus.ContainsKey("16"))
                {
                    //参数开关是否打开，不打开则把16去掉
                    if (!CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10230", null))
                    {
                        dicInvoiceStatus.Remove("16");
                    }
                    else
                    {
                        statusbool.Add("16");
                    }
                }
                //状态
                pId.Status = new List<billing_invoice_status>();
                foreach (var kv in dicInvoiceStatus)
                {
                    // Key "15" is never written. With mode "30" only the listed keys become rows,
                    // while any other mode gets every remaining key. Keys must be numeric, since
                    // both STATUS and SEQ_NO are parsed from them.
                    if (kv.Key != "15")
                    {
                        //如果payst是30转结，只取 "10", "20", "40", "150"
                        if ((paymentStatus == "30" && statusbool.Contains(kv.Key)) || paymentStatus != "30")
                        {
                            var bPS = new billing_invoice_status()
                            {
                                GUID = System.Guid.NewGuid().ToString("N"),
                                WH_ID = whId,
                                INVOICE_TYPE = InvoiceType.Payable,
                                INVOICE_ID = payable.PAYABLE_ID,
                                STATUS = int.Parse(kv.Key),
                                STATUS_NAME = kv.Value,
                                SEQ_NO = int.Parse(kv.Key)
                            };
                            // Only status 10 is marked executed, by the logged-in user at creation
                            // time.
                            if (bPS.STATUS == 10)
                            {
                                bPS.EXECUTE_BY = userInfo.UserID;
                                bPS.EXECUTE_DATE = DateTime.Now;
                            }
                            pId.Status.Add(bPS);
                        }
                    }
                }
            }
            // The caller reads the created or reused payable ID, its type and the final payment
            // mode back from bcParam.
            if (bcParam != null)
            {
                bcParam.OutReceivableId = payable.PAYABLE_ID;
                bcParam.ReceivableType = ReceivableType.Payable;
                bcParam.PaymentMode = paymentStatus;
            }
            #region 应付单据的持久化，一个事务中
            // Persisting is the default; AutoFillModelData runs on every entity before it is added
            // to or updated in the context.
            if (bcParam == null || bcParam.IsVoucherPersistence)
            {
                AutoFillModelData<billing_payable>(pId.Payable);
                foreach (var d in pId.Details)
                {
                    AutoFillModelData<billing_payable_detail>(d);
                }
                StandardPostEventCode eventCode;
                if (!isModify)
                {
                    foreach (var s in pId.Status)
                    {
                        AutoFillModelData<billing_invoice_status>(s);
                    }
                    UnitOfWork.DataContext.billing_payable.Add(pId.Payable);
                    UnitOfWork.DataContext.billing_payable_detail.AddRange(pId.Details);
                    UnitOfWork.DataContext.billing_invoice_status.AddRange(pId.Status);
                    eventCode = StandardPostEventCode.BILLING_PAYABLE_CREATE;
                }
                else
                {
                    // Old details were deleted earlier in this method, so only the rebuilt ones
                    // are added here.
                    repo.Update<billing_payable>(pId.Payable);
                    UnitOfWork.DataContext.billing_payable_detail.AddRange(pId.Details);
                    eventCode = StandardPostEventCode.BILLING_PAYABLE_UPDATE;
                }
                this._operationLogProcessor.UdfLog(new UdfOperationInfo
                {
                    BussnessId = payable.PAYABLE_ID,
                    OperationModule = OperationModule.PAYABLE,
                    OperationLog = "#BillingService_000132#"
                });

                // The create or update event is sent before the commit, from the same in-memory
                // payable.
                SendBillingPayableMessage(unity, eventCode, pId.Payable);
                UnitOfWork.Commit();
                // Auto-confirm reloads the committed payable and confirms it. A failure is logged
                // and swallowed, so the saved payable remains and an AutoExamine entry is still
                // written after the catch.
                if (bcParam != null && bcParam.IsAutoAuditCredence) //是否自动确认并记账
                {
                    var svc = new PayableService(unity);
                    try
                    {
                        repo.Reload<billing_payable>(payable);
                        svc.Init(payable);
                        svc.Confirm();
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogInfo(C.R("BillingService_000133:") + ex.Message);
                        _operationLogProcessor.Log(new OperationInfo
                        {
                            BussnessId = payable.PAYABLE_ID,
                            OperationModule = OperationModule.PAYABLE,
                            Status = OperationStatus.Failure,
                            Operation = Operation.AutoExamine
                        });
                    }

                    _operationLogProcessor.Log(new OperationInfo
                    {
                        BussnessId = payable.PAYABLE_ID,
                        OperationModule = OperationModule.PAYABLE,
                        Operation = Operation.AutoExamine
                    });
                }
            }
            else
            {
                // Only reached with a non-null bcParam whose IsVoucherPersistence is false. The
                // built entities are handed to the caller instead of being added to the context
                // here.
                bcParam.PayableInfo = pId;
            }
            #endregion
            // The commit runs on both paths, so anything pending in the unit of work is saved even
            // when this payable was only handed back.
            UnitOfWork.Commit();//提交刚生成单据的事务
            // PAYABLE_IDS must already be a list; each call appends the payable it produced.
            billCharge.PAYABLE_IDS.Add(payable.PAYABLE_ID);
        }
    }
}
