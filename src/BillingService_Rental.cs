/*
 * Recalculates the charges of one rental order and pushes them onto the order's existing payable
 * vouchers. It loads the order and its active detail lines. Each line is priced either from
 * matching contract rates through CalculationOfBillCharge or straight from the line's own
 * quantity, price and amount, and every charge is then multiplied by a day count. It then finds
 * the payables created for the order between sDate and eDate, saves the same charge into each
 * through SaveBillingPayable, records the last billing date and writes the collected log entries
 * on a background task. The text log built along the way is returned.
 */
using SCM.WMS7.DTO;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Text;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI.Microsoft;
using SCM.WMS7.Contract.Configration;
using SCM.WMS7.Contract;
using Quantum.FrameWorkCore.SugarEx;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService, IAppService
    {

        /// <summary>
        /// 生成和计算包仓费
        /// </summary>
        public string BuildRentStorageChargeSOLTETOR(IWmsWorkContext unity, BillingRentEditDTO editDTO, DateTime sDate, DateTime eDate, BillingChargeParameters bcParam = null, WHConfigQueryDTO whconfig = null, List<decimal> deleteStatus = null)
        {
            if (unity == null)
            {
                // A missing context is built by the container helper, which may also fill whconfig
                // through the ref argument.
                unity = UnityTool.GetUnityContainer(ref whconfig);
            }
            if (bcParam == null)
            {
                // Without caller parameters a fresh set is used with IsCreatedVoucher on; a
                // caller's instance is modified later for each payable.
                bcParam = new BillingChargeParameters();
                bcParam.IsCreatedVoucher = true;
            }

            StringBuilder sbLog = new StringBuilder();
            List<String> alLastRemark = new List<string>();
            List<String> allLogBusinessList = new List<string>();
            allLogBusinessList.Add(C.R("BillingService_000104"));//用于调用合同规则找费用传人ID

            var repositoryBillingRentDetail = unity.Resolve<CrudRepository<billing_rent_detail>>();
            var crud = unity.Resolve<CrudRepositoryBase>();
            billing_rent rent = crud.GetByID<billing_rent>(editDTO.RENT_ID);
            // Stops with a BusinessException naming the RENT_ID when the order cannot be loaded.
            if (rent == null)
            {
                throw new BusinessException(string.Format("{0},{1}", editDTO.RENT_ID, C.R("单据不存在或已删除")));
            }
            // Stays 1 unless the order bills by Month-Day, so other billing methods charge each
            // line once at its priced amount.
            int billingDays = 1;
            if (rent.BILLING_METHOD_SC == "Month-Day")
            {
                //计费天数=min(用户填写的结束计费日期,本月最后一天)-max(用户填写的开始计费日期,本月第一天)+1

                DateTime nowDateTime = DateTime.Now;
                DateTime firstDayOfNowMonth = new DateTime(nowDateTime.Year, nowDateTime.Month, 1, 0, 0, 0);
                // Moves to the first of this month, then one month forward and one day back, which
                // gives the last day of the current month; the next line sets its time to
                // 23:59:59.
                DateTime lastDayOfNowMonth = nowDateTime.AddDays(1 - nowDateTime.Day).AddMonths(1).AddDays(-1);
                lastDayOfNowMonth = new DateTime(lastDayOfNowMonth.Year, lastDayOfNowMonth.Month, lastDayOfNowMonth.Day, 23, 59, 59);
                // Clips the window to the order's own dates; a null EFFECTIVE_DATE or
                // EXPIRATION_DATE makes the comparison false and leaves the month bound unchanged.
                if (rent.EFFECTIVE_DATE > firstDayOfNowMonth)
                {
                    firstDayOfNowMonth = new DateTime(rent.EFFECTIVE_DATE.Value.Year, rent.EFFECTIVE_DATE.Value.Month, rent.EFFECTIVE_DATE.Value.Day, 0, 0, 0);
                }
                if (rent.EXPIRATION_DATE < lastDayOfNowMonth)
                {
                    lastDayOfNowMonth = new DateTime(rent.EXPIRATION_DATE.Value.Year, rent.EXPIRATION_DATE.Value.Month, rent.EXPIRATION_DATE.Value.Day, 23, 59, 59);
                }
                var timeSpan = lastDayOfNowMonth.Subtract(firstDayOfNowMonth);
                // The window runs from 00:00:00 to 23:59:59, so rounding up counts days
                // inclusively. For example, in a 30-day month with an order effective on the 10th,
                // the 10th at 00:00 to the 30th at 23:59:59 is just under 21 days and gives 21.
                billingDays = Convert.ToInt32(Math.Ceiling(timeSpan.TotalDays));
                // A negative count, from an order that expired well before the window starts, is
                // replaced by 1.
                if (billingDays < 0)
                {
                    billingDays = 1;
                }


            }
            // Only active lines count; with none, everything below is skipped and the still-empty
            // log is returned.
            List<billing_rent_detail> billingRentDetails = repositoryBillingRentDetail.GetByQuery(q => q.RENT_ID == editDTO.RENT_ID && q.IS_ACTIVE == "Y");
            if (billingRentDetails.Count > 0)
            {
                sbLog.AppendLine(C.R("RENT_ID") + ":" + editDTO.RENT_ID + "," + C.R("BillingService_000118") + ":" + billingRentDetails.Count + C.R("条") + ".");//开放包仓单对应的费用明细
                allLogBusinessList.Add(sbLog.ToString());
                //开始生成收费
                BillingCharge billCharge = new BillingCharge();
                List<BillingChargeLine> submitBillingChargeLines = new List<BillingChargeLine>();
                var rateContractType = new RateContractType();
                rateContractType.BusinessType = BillBusinessType.Rental;
                rateContractType.TypeSC = editDTO.CONTRACT_TYPE_SC;
                rateContractType.ObjectId = editDTO.CHARGE_OBJECT_ID;
                rateContractType.ReceiveType = editDTO.RECEIVABLE_TYPE_SC;
                // rateContractType and para are created once and reused for every line; per-line
                // fields are overwritten in the loop, while BILL_DATE, once set, carries over to
                // later lines.
                PriceMethodPara para = new PriceMethodPara(); ;
                para.PrimaryName = "RENT_ID";
                para.PrimaryValue = editDTO.RENT_ID;
                para.TypeSC = editDTO.CONTRACT_TYPE_SC;
                para.ObjectId = editDTO.CHARGE_OBJECT_ID;
                foreach (var item in billingRentDetails)//迭代包仓单明细一条一条判断
                {
                    if (item.IS_BYRATE == "Y")//按合同规则计算
                    {
                        sbLog.AppendLine(string.Format(C.R("BillingService_000119."), item.LINE_ID, item.CHARGE_TYPE_SC));//明细"{0}"取合同费率，收费类型:{1}
                        rateContractType.ChargeType = item.CHARGE_TYPE_SC;
                        List<v_contract_rate_charge> ratelines = GetRateByQueryString(unity, rateContractType, editDTO, true, bcParam);
                        sbLog.AppendLine(string.Format(C.R("BillingService_000120."), editDTO.CONTRACT_TYPE_SC, editDTO.CHARGE_OBJECT_ID, ratelines.Count));//合同类型:{0},客户:{1}的合同条款数:{2}
                        allLogBusinessList.Add(string.Format(C.R("BillingService_000121."), item.LINE_ID, item.CHARGE_TYPE_SC, editDTO.CONTRACT_TYPE_SC, editDTO.CHARGE_OBJECT_ID, ratelines.Count));//在入库流水{0}中，收费类型为：{1}，合同类型为：{2}，客户为：{3}的合同条款为：{4}
                        // A rate-priced line with no matching contract rates adds nothing and
                        // raises no error.
                        if (ratelines != null && ratelines.Count > 0)
                        {
                            para.LineFieldName = "LINE_ID";
                            para.LineFieldValue = item.LINE_ID.ToString();
                            // The bill date is resolved only until one rate-priced line manages to
                            // set it.
                            if (string.IsNullOrEmpty(para.BILL_DATE))
                            {
                                GetPaymentID(unity, para.TypeSC, para.ObjectId, rateContractType.BusinessType, ref para, null);
                                // GetPaymentID fills para by reference; then the
                                // BillingRentEditDTO property named by para.BILL_DATE_FIELD is
                                // read. Only a DateTime other than MinValue becomes BILL_DATE;
                                // otherwise it stays empty and is tried again on the next line.
                                var pro = ReflectionTool.GetPropertyInfosFromCache(typeof(BillingRentEditDTO)).FirstOrDefault(f => f.Name == para.BILL_DATE_FIELD);
                                if (pro != null)
                                {
                                    var proValue = pro.GetValue(editDTO);
                                    if ((pro.PropertyType == typeof(DateTime) || pro.PropertyType == typeof(DateTime?)) && proValue != null && (DateTime)proValue != DateTime.MinValue)
                                    {
                                        para.BILL_DATE = ((DateTime)proValue).ToString("yyyy-MM-dd HH:mm:ss");
                                    }
                                }
                            }
                            var billCharge2 = CalculationOfBillCharge(unity, allLogBusinessList, ratelines, alLastRemark, para, bcParam, whconfig);
                            // The header keeps the contract of the last rate-priced line
                            // calculated.
                            billCharge.CONTRACT_ID = billCharge2.CONTRACT_ID;
                            billCharge.CONTRACT_NAME = billCharge2.CONTRACT_NAME;
                            // Rates were found but produced no charge lines, which aborts the
                            // whole build for this order.
                            if (!billCharge2.BillingChargeLines.Any())
                            {
                                throw new BusinessException(string.Format("包仓单号：{0},明细：{1}未匹配到合同费率", editDTO.RENT_ID, item.LINE_ID));
                            }
                            else
                            {
                                submitBillingChargeLines.AddRange(billCharge2.BillingChargeLines);
                            }
                        }
                    }
                    else//不按规则计算,直接取明细单上的
                    {
                        sbLog.AppendLine(C.R("行号:") + item.LINE_ID + C.R(",直接取明细费用:") + item.RENT_AMOUNT + ".");
                        allLogBusinessList.Add(C.R("行号:") + item.LINE_ID + C.R(",直接取明细费用:") + item.RENT_AMOUNT + ".");
                        BillingChargeLine billingChargeLine = new BillingChargeLine();
                        billingChargeLine.CHARGE_TYPE_SC = item.CHARGE_TYPE_SC;
                        // Direct lines copy quantity, unit price and amount from the detail
                        // through GetDecValue and take the order's currency.
                        billingChargeLine.BILLING_QTY = CommonMethod.GetDecValue(item.RENT_QTY);
                        billingChargeLine.BILLING_PRICE = CommonMethod.GetDecValue(item.UNIT_PRICE);
                        billingChargeLine.CHARGE = CommonMethod.GetDecValue(item.RENT_AMOUNT);
                        billingChargeLine.CURRENCY_SC = editDTO.CURRENCY_SC;
                        billingChargeLine.IS_SYS = "Y";
                        CheckTaxCharge(editDTO, billingChargeLine);
                        submitBillingChargeLines.Add(billingChargeLine);
                    }
                }
                if (submitBillingChargeLines.Count > 0)
                {
                    // Every line, rate-based or direct, is scaled by the day count; a charge of
                    // 100 over 21 days becomes 2100. TOTAL_CHARGE is summed after this scaling.
                    submitBillingChargeLines.ForEach(f => f.CHARGE = f.CHARGE * CommonMethod.GetDecValue(billingDays));
                    sbLog.AppendLine($"{C.R("BILLING_DAYS")}:{billingDays}");//计费天数按{0}计算
                    allLogBusinessList.Add($"{C.R("BILLING_DAYS")}:{billingDays}");//计费天数按{0}计算
                    billCharge.CONTRACT_TYPE_SC = editDTO.CONTRACT_TYPE_SC;
                    billCharge.CHARGE_OBJECT_ID = editDTO.CHARGE_OBJECT_ID;
                    billCharge.CHARGE_OBJECT_NAME = editDTO.CHARGE_OBJECT_NAME;
                    billCharge.BILLING_ORDER_ID = editDTO.RENT_ID;
                    billCharge.TOTAL_CHARGE = submitBillingChargeLines.Select(scl => scl.CHARGE).Sum();
                }
                billCharge.BillingChargeLines = submitBillingChargeLines;
                // An empty list here means no line was priced, which ends in the BusinessException
                // of the else branch.
                if (billCharge.BillingChargeLines.Count() != 0)
                {

                    billCharge.RECEIVABLE_TYPE_SC = editDTO.RECEIVABLE_TYPE_SC;
                    billCharge.BILLING_BUSINESS_TYPE_SC = BillBusinessType.Rental;
                    sbLog.AppendLine(C.R("BillingService_000111:") + billCharge.TOTAL_CHARGE.ToString() + C.R(",BillingService_000112") + billCharge.BillingChargeLines.Count().ToString() + C.R("BillingService_000066") + ".");//费用合计： 共 0 条
                    allLogBusinessList.Add(C.R("BillingService_000111:") + billCharge.TOTAL_CHARGE.ToString() + C.R(",BillingService_000112") + billCharge.BillingChargeLines.Count().ToString() + C.R("BillingService_000066") + ".");//费用合计： 共 0 条

                    //生成应收,应付逻辑
                    DateTime nowDt = DateTime.Now;
                    // Twelve date-time digits plus six fractional digits identify this run and key
                    // the business log entries.
                    string transactionID = nowDt.ToString("yyMMddHHmmssffffff");
                    billCharge.TRANSACTION_ID = transactionID;
                    // Only payables already created for this order with CREATED_DATE from sDate
                    // through eDate, both inclusive, are refreshed; none is created when none
                    // exist.
                    var paybleList = crud.GetByQuery<billing_payable>(q => q.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Rental && q.BILLING_ORDER_ID == editDTO.RENT_ID && q.CREATED_DATE >= sDate && q.CREATED_DATE <= eDate);
                    if (paybleList == null || !paybleList.Any())
                    {
                        throw new BusinessException("没有可刷新的凭证信息,请检查!");
                    }
                    paybleList.ForEach(nowBillingPayable =>
                    {
                        // When deleteStatus is given and non-empty, each payable's STATUS must be
                        // in it; the exception is raised after earlier payables in the list have
                        // already been passed to SaveBillingPayable.
                        if (deleteStatus != null && deleteStatus.Count > 0 && !deleteStatus.Contains(nowBillingPayable.STATUS))
                        {
                            throw new BusinessException("已存在非开放,审核状态的应付凭证,不能重复生成!");
                        }
                        // bcParam and para are shared, so each payable overwrites the previous
                        // payable's ID, mode and bill date before the same billCharge is saved
                        // against it; PAYABLE_DATE must have a value.
                        bcParam.InReceivableId = nowBillingPayable.PAYABLE_ID;
                        bcParam.PaymentMode = editDTO.BILLING_METHOD_SC;
                        bcParam.ReceivableType = ReceivableType.Payable;
                        para.BILL_DATE = nowBillingPayable.PAYABLE_DATE.Value.ToString("yyyy-MM-dd HH:mm:ss");
                        SaveBillingPayable(unity, billCharge, para, bcParam, whconfig);

                    });

                    // The label only reflects the order's RECEIVABLE_TYPE_SC, while the vouchers
                    // above are always saved as payables.
                    var recpayStr = billCharge.RECEIVABLE_TYPE_SC == ReceivableType.Receivable ? "应收." : "应付.";
                    sbLog.AppendLine(C.R("BillingService_000125:") + recpayStr);//费用计算后，单据已转为       

                    // Runs only after every payable has been saved without an exception.
                    SetLastBillingDate(unity, editDTO.RENT_ID);//插入计费日期

                    Dictionary<string, List<string>> dicLogBusinessList = new Dictionary<string, List<string>>();
                    dicLogBusinessList.Add(transactionID, allLogBusinessList);
                    // The log is written on a separate task, so the method returns without waiting
                    // for it.
                    new ScopedTask(() => LogBusiness(dicLogBusinessList)).Start();
                }
                else
                {
                    throw new BusinessException("没有费用明细,请检查!");
                }
            }
            // Returns the short text log; the business list logged above also holds per-line rate
            // counts.
            return sbLog.ToString();
        }


    }
}
