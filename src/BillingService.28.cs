/*
 * Generates the rent (包仓) charge for one rent record and returns a text summary of what was done.
 * IsBillingRent first decides whether billing is due and supplies a date window. Each active
 * detail line is then priced in one of two ways: through contract rate templates
 * (GetRateByQueryString and CalculationOfBillCharge), or directly from the detail amounts, with a
 * tax split from CheckTaxCharge. The lines are summed and checked against any voucher already made
 * for the same window. Depending on that check, the charge is saved as a receivable or payable,
 * returned early, or rejected. After a save the last billing date is updated and the business log
 * is written in a background ScopedTask.
 */
using SCM.WMS7.DTO;
#region Using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Dapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Data;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.ERP.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.User;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Tools;
using SCM.RoleManage.DTO;
using static Dapper.SqlMapper;
using SCM.WMS7.Service.Common.BLLService;
using Quantum.FrameWorkCore.BaseClass.WorkContext;
using Quantum.FrameWorkCore.Web;
using Microsoft.AspNetCore.Http;
// ReSharper disable StringLiteralTypo
// ReSharper disable IdentifierTypo

#endregion

namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService, IAppService
    {
        #region 包仓计费

        /// <summary>
        /// 生成计费
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="editDTO"></param>
        /// <returns></returns>
        public string BuildRentStorageCharge(IWmsWorkContext unity, BillingRentEditDTO editDTO,
            BillingChargeParameters bcParam = null, WHConfigQueryDTO whconfig = null)
        {
            #region init unity container

            // With no context passed in, one is built here, and whconfig may be filled by ref;
            // that whconfig is later handed to CalculationOfBillCharge and the save methods.
            if (unity == null)
            {
                unity = UnityTool.GetUnityContainer(ref whconfig);
            }

            #endregion init unity container
           
            // Without caller parameters, the defaults ask for voucher creation.
            if (bcParam == null)
            {
                bcParam = new BillingChargeParameters { IsCreatedVoucher = true };
            }

            // sb gathers the text returned to the caller, while logList separately gathers the
            // lines written to the business log under the transaction id.
            var sb = new StringBuilder();

            var isReceivable = false;
            var beginDate = DateTime.MinValue;
            var endData = DateTime.MinValue;
            // When billing is not due, only a message is returned. When it is due, isReceivable
            // and the beginDate/endData window decide whether, and over which creation dates, an
            // existing voucher for this rent is looked for further down.
            if (IsBillingRent(editDTO, out isReceivable,out beginDate,out endData))
            {

                //列表
                var billingErrorStringList = new List<string>();
                var logList = new List<string>();
                logList.Add(C.R("BillingService_000104"));
                var crudRepositoryRent = unity.Resolve<CrudRepository<billing_rent_detail>>();
                var crudRepositoryBase = unity.Resolve<CrudRepositoryBase>();

                // The rent header is loaded by key. A missing record stops the run with its id in
                // the message.
                var rentUpdate = crudRepositoryBase.GetByID<billing_rent>(editDTO.RENT_ID);
                if (rentUpdate == null)
                {
                    throw new BusinessException($"{editDTO.RENT_ID},{C.R("单据不存在或已删除")}");
                }

                //获取天数
                var billingDays = 1;

                // Only the "Month-Day" method counts days; every other method leaves billingDays
                // at 1. The span is the current calendar month, clipped to the contract's
                // effective and expiration dates.
                if (rentUpdate.BILLING_METHOD_SC == "Month-Day")
                {
                    //获取当前月份1日0点 和 最后一天23点59分
                    var monthStart = DateTime.Now;
                    //取当月
                    var beginTime = new DateTime(monthStart.Year, monthStart.Month, 1, 0, 0, 0);
                    // Last day of the current month: step back to day 1, add one month, then
                    // subtract one day. For example, 15 Feb 2024 becomes 1 Feb, then 1 Mar, then
                    // 29 Feb.
                    var monthEnd = monthStart.AddDays(1 - monthStart.Day).AddMonths(1).AddDays(-1);
                    var endTime = new DateTime(monthEnd.Year, monthEnd.Month, monthEnd.Day, 23, 59, 59);

                    //根据合同生效日期和失效日期判定区间
                    if (rentUpdate.EFFECTIVE_DATE > beginTime)
                    {
                        // EFFECTIVE_DATE is nullable, and a lifted comparison with null is false.
                        // A null date therefore keeps the month start, and .Value is only read
                        // when a date exists.
                        beginTime = new DateTime(rentUpdate.EFFECTIVE_DATE.Value.Year, rentUpdate.EFFECTIVE_DATE.Value.Month,
                            rentUpdate.EFFECTIVE_DATE.Value.Day, 0, 0, 0);
                    }

                    // Same rule for a null EXPIRATION_DATE: the month end is kept.
                    if (rentUpdate.EXPIRATION_DATE < endTime)
                    {
                        endTime = new DateTime(rentUpdate.EXPIRATION_DATE.Value.Year, rentUpdate.EXPIRATION_DATE.Value.Month,
                            rentUpdate.EXPIRATION_DATE.Value.Day, 23, 59, 59);
                    }

                    var days = endTime.Subtract(beginTime);
                    // The span ends at 23:59:59, so it falls one second short of whole days, and
                    // Ceiling restores the count. A 31-day month gives 30.99999 days, which
                    // becomes 31. An effective date of the 10th in a 30-day month gives 21.
                    billingDays = Convert.ToInt32(Math.Ceiling(days.TotalDays));

                    // A negative count is reset to 1. This arises when the clipped end falls well
                    // before the clipped start, as with a contract that expired before this month.
                    if (billingDays < 0) { billingDays = 1; }
                }

                // Only active details of this rent are billed. With none, nothing is saved and the
                // returned text stays empty.
                var billingRentDetails = crudRepositoryRent.GetByQuery(q => q.RENT_ID == editDTO.RENT_ID && q.IS_ACTIVE == "Y", true);
                if (billingRentDetails.Count > 0)
                {
                    sb.AppendLine(C.R("RENT_ID") + ":" + editDTO.RENT_ID + "," + C.R("BillingService_000118") + ":" +
                                  billingRentDetails.Count + C.R("条") + ".");

                    logList.Add(sb.ToString());

                    // billingCharge and lines accumulate over all details. The single rate and
                    // para objects are reused for every detail, with their charge type and line
                    // fields overwritten on each pass.
                    var billingCharge = new BillingCharge();
                    var lines = new List<BillingChargeLine>();

                    var rate = new RateContractType();
                    rate.BusinessType = BillBusinessType.Rental;
                    rate.TypeSC = editDTO.CONTRACT_TYPE_SC;
                    rate.ObjectId = editDTO.CHARGE_OBJECT_ID;
                    rate.ReceiveType = editDTO.RECEIVABLE_TYPE_SC;

                    var para = new PriceMethodPara();
                    para.PrimaryName = "RENT_ID";
                    para.PrimaryValue = editDTO.RENT_ID;


                    foreach (var d in billingRentDetails)
                    {
                        // Details flagged "Y" are priced by the rate templates; all others take
                        // quantity, price and amount straight from the detail.
                        if (d.IS_BYRATE == "Y") //明细费用由模板计算
                        {
                            sb.AppendLine(string.Format(C.R("BillingService_000119."), d.LINE_ID, d.CHARGE_TYPE_SC));

                            rate.ChargeType = d.CHARGE_TYPE_SC;

                            // Rates are matched on contract type, charge object, receivable type
                            // and this detail's charge type.
                            var rates = GetRateByQueryString(unity, rate, editDTO, true, bcParam);

                            sb.AppendLine(string.Format(C.R("BillingService_000120."), editDTO.CONTRACT_TYPE_SC, editDTO.CHARGE_OBJECT_ID,
                                rates.Count));

                            logList.Add(string.Format(C.R("BillingService_000121."), d.LINE_ID,
                                d.CHARGE_TYPE_SC, editDTO.CONTRACT_TYPE_SC, editDTO.CHARGE_OBJECT_ID,
                                rates.Count));

                            // An empty rate list adds no line for this detail and raises no error.
                            // Only a non-empty list that yields no charge lines aborts the run.
                            if (rates != null && rates.Count > 0)
                            {
                                para.LineFieldName = "LINE_ID";
                                para.LineFieldValue = d.LINE_ID.ToString();
                                // para is shared, so the payment id and BILL_DATE are filled only
                                // for the first rated detail; later details find BILL_DATE set and
                                // skip this block.
                                if (string.IsNullOrEmpty(para.BILL_DATE))
                                {
                                    GetPaymentID(unity, para.TypeSC, para.ObjectId, rate.BusinessType, ref para, null);

                                    // The bill date is read by reflection from the SHIPMENT_SEQ
                                    // property, and only if that property is DateTime or DateTime?
                                    // and holds a value other than DateTime.MinValue.
                                    var propertyInfo = typeof(BillingRentEditDTO).GetPropertyInfosFromCache()
                                        .FirstOrDefault(p => p.Name == "SHIPMENT_SEQ");
                                    if (propertyInfo != null)
                                    {
                                        var value = propertyInfo.GetValue(editDTO, null);
                                        if (propertyInfo.PropertyType == typeof(DateTime)
                                            || propertyInfo.PropertyType == typeof(DateTime?))
                                        {
                                            if (value != null)
                                                if ((DateTime) value != DateTime.MinValue)
                                                {
                                                    para.BILL_DATE = ((DateTime) value).ToString("yyyy-MM-dd HH:mm:ss");
                                                }
                                        }
                                    }
                                }

                                // para tells the calculation which rent and line are being priced;
                                // it appends its trace to logList and its errors to
                                // billingErrorStringList.
                                var charge = CalculationOfBillCharge(unity, logList, rates, billingErrorStringList, para, bcParam, whconfig); //计费定义

                                // The contract id and name are overwritten by each rated detail,
                                // so the last rated detail's contract ends up on the charge.
                                billingCharge.CONTRACT_ID = charge.CONTRACT_ID;
                                billingCharge.CONTRACT_NAME = charge.CONTRACT_NAME;
                                //============= 未匹配到费率 終止运行 ================
                                if (!charge.BillingChargeLines.Any())
                                {
                                    // Rates were found but none produced a line, so the whole
                                    // billing run stops with the rent and line ids.
                                    throw new BusinessException(string.Format("包仓单号：{0},明细：{1}未匹配到合同费率", editDTO.RENT_ID, d.LINE_ID));
                                }

                                //============= 未匹配到费率 終止运行 ================
                                lines.AddRange(charge.BillingChargeLines);
                            }
                        }
                        else
                        {
                            sb.AppendLine(C.R("行号:") + d.LINE_ID + C.R(",直接取明细费用:") + d.RENT_AMOUNT + ".");
                            logList.Add(C.R("行号:") + d.LINE_ID + C.R(",直接取明细费用:") + d.RENT_AMOUNT + ".");

                            // The direct line copies detail quantity, price and amount, taking
                            // currency from the rent and marking the line as system-made.
                            // CheckTaxCharge then adds tax fields if the rent carries a tax rate.
                            var line = new BillingChargeLine();
                            line.CHARGE_TYPE_SC = d.CHARGE_TYPE_SC;
                            line.BILLING_QTY = CommonMethod.GetDecValue(d.RENT_QTY);
                            line.BILLING_PRICE = CommonMethod.GetDecValue(d.UNIT_PRICE);
                            line.CHARGE = CommonMethod.GetDecValue(d.RENT_AMOUNT);
                            line.CURRENCY_SC = editDTO.CURRENCY_SC;
                            line.IS_SYS = "Y";
                            CheckTaxCharge(editDTO, line); //税费
                            lines.Add(line);
                        }

                    }

                    // The same billingDays is stamped on every line, rated or direct. TOTAL_CHARGE
                    // is the sum of the line CHARGE values.
                    if (lines.Count > 0)
                    {
                        //为每一笔账单天
                        lines.ForEach(l => { l.BILLING_DAYS = billingDays; });
                        sb.AppendLine(string.Format("{0}:{1}", C.R("BILLING_DAYS"), billingDays));
                        logList.Add(string.Format("{0}:{1}", C.R("BILLING_DAYS"), billingDays));


                        billingCharge.CONTRACT_TYPE_SC = editDTO.CONTRACT_TYPE_SC;
                        billingCharge.CHARGE_OBJECT_ID = editDTO.CHARGE_OBJECT_ID;
                        billingCharge.CHARGE_OBJECT_NAME = editDTO.CHARGE_OBJECT_NAME;
                        billingCharge.BILLING_ORDER_ID = editDTO.RENT_ID;
                        //把计费明细的订单金额求和
                        billingCharge.TOTAL_CHARGE = lines.Select(scl => scl.CHARGE).Sum();
                    }

                    billingCharge.BillingChargeLines = lines;
                    // Only a charge with at least one line goes on to the duplicate check and
                    // save. Otherwise the accumulated text is returned as is.
                    if (billingCharge.BillingChargeLines.Count() != 0)
                    {
                        billingCharge.RECEIVABLE_TYPE_SC = editDTO.RECEIVABLE_TYPE_SC;
                        billingCharge.BILLING_BUSINESS_TYPE_SC = BillBusinessType.Rental;

                        // The existing-voucher check runs only when IsBillingRent reported
                        // isReceivable. It looks for a rental voucher for this rent created inside
                        // the beginDate–endData window.
                        if (isReceivable)
                        {
                            if (billingCharge.RECEIVABLE_TYPE_SC == ReceivableType.Receivable)
                            {
                                //检查上次的账单是否已生成相同的凭证
                                var nowBillingReceivable  = crudRepositoryBase.Get<billing_receivable>(q =>
                                    q.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Rental
                                    && q.BILLING_ORDER_ID == editDTO.RENT_ID
                                    && q.CREATED_DATE >= beginDate
                                    && q.CREATED_DATE <= endData);

                                if (nowBillingReceivable != null)
                                {
                                    // If the total differs from the existing receivable, that
                                    // receivable is deleted and rebuilt only if its STATUS is 10;
                                    // any other status throws. Deletion removes the status rows
                                    // and details before the header.
                                    if (billingCharge.TOTAL_CHARGE !=
                                        nowBillingReceivable.TOTAL_RECEIVABLE_CHARGE )
                                    {
                                        //包仓代码:{0},上次计费日期:{1},已生成金额不相同的应收凭证,需要有天需要重新生成凭证.
                                        if (nowBillingReceivable.STATUS != 10)
                                        {
                                            throw new BusinessException(
                                                $"已存在非开放状态的应收凭证,不能重复生成!");
                                        }
                                        else
                                        {
                                            //删除旧凭证
                                            crudRepositoryBase.Delete<billing_invoice_status>(d =>  d.INVOICE_ID == nowBillingReceivable.RECEIVABLE_ID && d.INVOICE_TYPE == InvoiceType.Receivable);  
                                            crudRepositoryBase.Delete<billing_receivable_detail>(d => d.RECEIVABLE_ID == nowBillingReceivable.RECEIVABLE_ID); 
                                            crudRepositoryBase.Delete<billing_receivable>(d => d.RECEIVABLE_ID == nowBillingReceivable.RECEIVABLE_ID); 
                                        }
                                    }
                                    else
                                    {
                                        //已生成相同金额的应收凭证,不需要重复生成"
                                        if (nowBillingReceivable.TOTAL_RECEIVABLE_CHARGE == billingCharge.TOTAL_CHARGE)
                                        {
                                            // An equal amount returns early, with no save and no
                                            // last billing date update.
                                            sb.Append("包仓代码:" + editDTO.RENT_ID + ",上次计费日期:" +
                                                    editDTO.LAST_BILLING_DATE + ",已生成相同金额的应收凭证,不需要重复生成");
                                            return sb.ToString();
                                        }
                                      
                                    }
                                }
                                
                            }
                            else //计算付
                            {
                                //检查上次的账单是否已生成相同的凭证
                                var nowBillingPayable  = crudRepositoryBase.Get<billing_payable>(q =>
                                    q.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Rental
                                    && q.BILLING_ORDER_ID == editDTO.RENT_ID
                                    && q.CREATED_DATE >= beginDate
                                    && q.CREATED_DATE <= endData);

                                // Payable mirror of the receivable check, using the payable id,
                                // payable details and TOTAL_RPAYABLE_CHARGE.
                                if (nowBillingPayable != null)
                                {
                                    if (billingCharge.TOTAL_CHARGE !=
                                        nowBillingPayable.TOTAL_RPAYABLE_CHARGE )
                                    {
                                        //包仓代码:{0},上次计费日期:{1},已生成金额不相同的应付凭证,需要重新生成凭证.
                                        if (nowBillingPayable.STATUS != 10)
                                        {
                                            // A differing payable whose STATUS is not 10 stops the
                                            // run; one with STATUS 10 is deleted so it can be
                                            // rebuilt.
                                            throw new BusinessException(
                                                $"已存在非开放状态的应付凭证,不能重复生成!");
                                        }
                                        else
                                        {
                                            //删除旧凭证
                                            crudRepositoryBase.Delete<billing_invoice_status>(d =>  d.INVOICE_ID == nowBillingPayable.PAYABLE_ID && d.INVOICE_TYPE == InvoiceType.Payable);  
                                            crudRepositoryBase.Delete<billing_payable_detail>(d => d.PAYABLE_ID == nowBillingPayable.PAYABLE_ID); 
                                            crudRepositoryBase.Delete<billing_payable>(d => d.PAYABLE_ID == nowBillingPayable.PAYABLE_ID); 
                                        }
                                    }
                                    else
                                    {
                                        //已生成相同金额的应付凭证,不需要重复生成"
                                        if (nowBillingPayable.TOTAL_RPAYABLE_CHARGE == billingCharge.TOTAL_CHARGE)
                                        {
                                            // An equal payable amount returns early, leaving the
                                            // last billing date unchanged.
                                            sb.Append("包仓代码:" + editDTO.RENT_ID + ",上次计费日期:" +
                                                      editDTO.LAST_BILLING_DATE + ",已生成相同金额的应付凭证,不需要重复生成");
                                            return sb.ToString();
                                        }
                                        
                                    }
                                }
                               
                            }
                            
                        }

                        sb.AppendLine(C.R("BillingService_000111:") + billingCharge.TOTAL_CHARGE + C.R(",BillingService_000112") +
                                      billingCharge.BillingChargeLines.Count() + C.R("BillingService_000066") + ".");
                        logList.Add(C.R("BillingService_000111:") + billingCharge.TOTAL_CHARGE + C.R(",BillingService_000112") +
                                    billingCharge.BillingChargeLines.Count() + C.R("BillingService_000066") + ".");
                        // The transaction id is the current time down to millionths of a second.
                        // It links the saved charge to its log entry.
                        var transactionId = DateTime.Now.ToString("yyMMddHHmmssffffff");
                        billingCharge.TRANSACTION_ID = transactionId;
                        // RECEIVABLE_TYPE_SC picks the save path. para still carries the rent id
                        // and the line of the last rated detail.
                        if (billingCharge.RECEIVABLE_TYPE_SC == ReceivableType.Receivable)
                        {
                            
                            SaveBillingReceivable(unity, billingCharge, para, bcParam, whconfig);
                        }
                        else
                        {
                            SaveBillingPayable(unity, billingCharge, para, bcParam, whconfig);
                        }
                        var receiveText = billingCharge.RECEIVABLE_TYPE_SC == ReceivableType.Receivable ? "应收." : "应付.";
                        sb.AppendLine(C.R("BillingService_000125:") +
                                      receiveText);

                        // The last billing date moves only after a successful save. It is never
                        // moved on the early returns or on the not-due path.
                        SetLastBillingDate(unity, editDTO.RENT_ID);

                        var dicLogBusinessList = new Dictionary<string, List<string>>();
                        dicLogBusinessList.Add(transactionId, logList);

                        // The log is written by a started ScopedTask that is not awaited, so the
                        // method returns without waiting for it. The local function captures
                        // billingCharge and a dictionary holding this one transaction's lines.
                        var saveLogTask = new ScopedTask(SaveLogBusiness);
                        saveLogTask.Start();

                        void SaveLogBusiness()
                        {
                            foreach (KeyValuePair<string, List<string>> sdKeyValuePair in dicLogBusinessList)
                            {
                                SaveLog(billingCharge.BILLING_BUSINESS_TYPE_SC, billingCharge.BILLING_ORDER_ID,
                                    sdKeyValuePair.Key, sdKeyValuePair.Value);
                            }
                        }
                    }
                }
            }
            else
            {
                // Not-due message, built from the rent id, last billing date, billing method and
                // billing time.
                sb.Append(string.Format(C.R("BillingService_000126"), new object[] { editDTO.RENT_ID,
                    editDTO.LAST_BILLING_DATE,editDTO.BILLING_METHOD_SC,editDTO.BILLING_TIME_SC}));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Tax fields are set only when the rent has a non-empty tax category and a non-zero rate.
        /// Otherwise the line keeps only CHARGE. CHARGE itself is never changed here.
        /// </summary>
        private void CheckTaxCharge(BillingRentEditDTO editDTO,    BillingChargeLine chargeLine)
        {
            if (!string.IsNullOrEmpty(editDTO.TAX_CATEGORY) && (editDTO.TAX_RATE ?? 0) != 0)
            {
                chargeLine.TAX_CATEGORY = editDTO.TAX_CATEGORY;
                chargeLine.TAX_RATE = editDTO.TAX_RATE;
                var charge = chargeLine.CHARGE;
                var taxRate =  editDTO.TAX_RATE.Value;
                //含税,主金额 = 【含税金额】 ÷ （1 ＋税率）
                if (editDTO.IS_TAX_INCLUDED == "Y")
                {
                    // Tax-included case: charge 113 at rate 0.13 gives 100 net and 13 tax. Both
                    // are rounded separately from the unrounded charge using the user's rounding
                    // method, so net plus tax can differ from CHARGE by a rounding step.
                    var originalCharge = charge / (1 + taxRate);
                    ConvertChargeByDecimalDispose("10", ref originalCharge,
                        UserSetting.ROUND_METHOD_SC);
                    chargeLine.ORIGINAL_CHARGE = originalCharge;
                    //税额 = 主金额 ×税率
                    var taxCharge = charge / (1 + taxRate) * taxRate;
                    ConvertChargeByDecimalDispose("10", ref taxCharge,
                        UserSetting.ROUND_METHOD_SC);
                 
                    chargeLine.TAX_CHARGE = taxCharge;
                }
                else
                {
                    // Tax-excluded case: the net equals CHARGE unrounded, and the tax is added on
                    // top. For example, 100 at 0.13 gives 13 tax after rounding.
                    chargeLine.ORIGINAL_CHARGE = charge;
                    //税额 = 主金额 ×税率
                    var taxCharge = charge * taxRate;
                    ConvertChargeByDecimalDispose("10", ref taxCharge,
                        UserSetting.ROUND_METHOD_SC);
                    chargeLine.TAX_CHARGE = taxCharge;
                }

              
            }
        }
        #endregion 包仓计费
    
    }
}
