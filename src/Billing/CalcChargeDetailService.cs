/*
 * Computes billing charge lines for one quantity against a contract's tiered rate levels. SetParam
 * must run first: it stores the inputs, copies rounding, tax and minimum-charge settings from the
 * contract rate, and picks one applicable level. CalChargeByRateLevel then builds lines according
 * to the contract's calculation type. It also rounds each line, applies tax and the minimum
 * charge, and logs the collected messages. GetBillingChargeLines returns the result. All state
 * lives in instance fields, so each SetParam and CalChargeByRateLevel pair overwrites the previous
 * lines.
 */
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other.Billing;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Billing
{
    public class CalcChargeDetailService
    {
        /// <summary>
        /// 费用明细，1开始
        /// </summary>
        private List<DTO.Other.BillingChargeLine> chargeLines;
        /// <summary>
        /// Message list supplied by the caller; this class appends to it, and WriteLog writes every
        /// entry, including any the caller added beforehand.
        /// </summary>
        private List<string> busList;
        /// <summary>
        /// Rate tiers; Init sorts them by BREAK ascending, and the cumulative loops rely on that
        /// order to walk bands from lowest to highest.
        /// </summary>
        private List<billing_rate_detail> rateLevels;
        /// <summary>
        /// The single level picked by GetUsedRateLevel; flat pricing uses it, and the fixed-charge
        /// line and the log messages also read it.
        /// </summary>
        private billing_rate_detail rateLevel;
        /// <summary>
        /// 计费数量
        /// </summary>
        private decimal billingQty;
        /// <summary>
        /// Minimum charge from the contract; ChargeInfoProcess treats zero as no minimum.
        /// </summary>
        private decimal lowCharge;
        /// <summary>
        /// 小数精度
        /// </summary>
        private string decimalDispose;
        /// <summary>
        /// 计算方式
        /// </summary>
        private string calculateType;
        /// <summary>
        /// 价格是否含税
        /// </summary>
        private string isTaxIncluded;
        /// <summary>
        /// 税种
        /// </summary>
        private string taxCategory;
        /// <summary>
        /// 税率
        /// </summary>
        private decimal taxRate;
        /// <summary>
        /// Supplies the rounding code used when a quantity is turned into a step count, plus the
        /// table, field and name stamped on each line.
        /// </summary>
        private billing_price_method priceMethodModel;
        /// <summary>
        /// ChargeInfoProcess applies the minimum charge only when this is true.
        /// </summary>
        private bool isGetLow;
        private v_contract_rate_charge contractRate;
        /// <summary>
        /// The line currently being built; InitChargeLine replaces it, so lines already added to
        /// chargeLines keep their values.
        /// </summary>
        private DTO.Other.BillingChargeLine chargeLine;
        public CalcChargeDetailService()
        {

        }
        /// <summary>
        /// Must be called before CalChargeByRateLevel. Init reads contractRate and rateLevels
        /// straight away, so neither may be null.
        /// </summary>
        public void SetParam(CalcChargeDetailParamDTO param)
        {
            busList = param.busList;
            rateLevels = param.rateLevels;
            billingQty = param.billingQty;
            priceMethodModel = param.priceMethodModel;
            isGetLow = param.isGetLow;
            contractRate = param.contractRate;
            Init();
        }
        /// <summary>
        /// 初始化计费参数
        /// </summary>
        private void Init()
        {
            decimalDispose = contractRate.DECIMAL_DISPOSE_SC;
            calculateType = contractRate.CALCULATE_TYPE;
            isTaxIncluded = contractRate.IS_TAX_INCLUDED;
            taxCategory = contractRate.TAX_CATEGORY;
            taxRate = CommonMethod.GetDecValue(contractRate.TAX_RATE);
            lowCharge = CommonMethod.GetDecValue(contractRate.LOW_CHARGE);
            // The level is chosen before the sort below; GetUsedRateLevel orders its own queries,
            // so its result does not depend on the input order.
            rateLevel = this.GetUsedRateLevel();
            this.rateLevels = this.rateLevels.OrderBy(q => q.BREAK).ToList();
        }
        /// <summary>
        /// 构建费用明细对象
        /// </summary>
        private void InitChargeLine()
        {
            chargeLine = new DTO.Other.BillingChargeLine();
            // Each new line is passed with contractRate to DTO.AutoMapper.Extend before the
            // level-specific fields are set on it.
            DTO.AutoMapper.Extend<DTO.Other.BillingChargeLine, v_contract_rate_charge>(chargeLine, contractRate);
        }
        /// <summary>
        /// 调整计费结果
        /// </summary>
        /// <param name="decimalDisposeSC"></param>
        /// <param name="charge">计费重量</param>
        /// <param name="ussetting"></param>
        /// <returns></returns>
        private decimal ConvertChargeByDecimalDispose(string decimalDisposeSC, decimal charge, UserSetting ussetting = UserSetting.BillChargeDecimalDigits)
        {
            LogEx.LogBusiness(C.R("BillingService_000172：") + charge.ToString("0.000000"));
            // Codes: 20 rounds up and 30 rounds down. 15 rounds half away from zero to a whole
            // number but lifts any value strictly between 0 and 1 to 1 (0.4 gives 1, 2.5 gives 3,
            // 2.4 gives 2). 10 or any unknown code rounds half away from zero to the digit count
            // held in the ussetting user setting.
            switch (decimalDisposeSC)
            {
                case "20":
                    charge = Math.Ceiling(charge);
                    LogEx.LogBusiness(C.R("BillingService_000173"));
                    break;
                case "30":
                    charge = Math.Floor(charge);
                    LogEx.LogBusiness(C.R("BillingService_000174"));
                    break;
                case "15":
                    LogEx.LogBusiness(C.R("BillingService_000175"));
                    if (charge > 0 && charge < 1)
                    {
                        charge = 1;
                    }
                    else
                    {
                        charge = Math.Round(charge, 0, MidpointRounding.AwayFromZero);
                    }
                    break;
                case "10":
                default:
                    LogEx.LogBusiness(C.R("BillingService_000176"));
                    charge = Math.Round(charge, CommonMethod.GetSettingValue(ussetting), MidpointRounding.AwayFromZero);
                    break;
            }
            LogEx.LogBusiness(string.Format(C.R("BillingService_000177"), decimalDisposeSC, charge));
            return charge;
        }

        /// <summary>
        /// 统一计费金额计算公式
        /// </summary>
        /// <param name="currentBillingQty"></param>
        /// <param name="price"></param>
        /// <returns></returns>
        private decimal CalcCharge(decimal currentBillingQty, decimal price)
        {
            // Multiplies the step count or raw quantity exactly as given; any rounding of the
            // amount happens later in ChargeInfoProcess.
            return currentBillingQty * price;
        }
        /// <summary>
        /// 计算当前计费数量（按起计数按步长进位）
        /// </summary>
        /// <param name="currentBillingQty"></param>
        /// <param name="step"></param>
        /// <returns></returns>
        private decimal CalcCurrentBillingQty(decimal currentBillingQty, decimal step)
        {
            // A zero step returns the quantity unchanged. Otherwise the quantity is divided by the
            // step and rounded with the price method's code, so the result counts steps rather
            // than units. For example, 25 with step 10 and code 20 gives 2.5, then 3.
            decimal roundingBillingQty = 0;
            if (step != 0)
            {
                roundingBillingQty = currentBillingQty / step;
                roundingBillingQty = this.ConvertChargeByDecimalDispose(priceMethodModel.DECIMAL_DISPOSE_SC, roundingBillingQty);
            }
            return step == 0 ? currentBillingQty : roundingBillingQty;
        }
        /// <summary>
        /// With levels present this runs the calculation. With none it records a message and one
        /// zero line, and that line skips ChargeInfoProcess, so it gets no tax, minimum charge or
        /// price-method fields. Either way the message list is logged afterwards.
        /// </summary>
        public void CalChargeByRateLevel()
        {
            if (rateLevels != null && rateLevels.Any())
            {
                this.CalcChargeByRateLevel();
            }
            else
            {
                busList.Add(C.R("BillingService_000169"));
                chargeLines = new List<DTO.Other.BillingChargeLine>();
                this.InitChargeLine();
                chargeLine.BILLING_PRICE = 0;
                chargeLine.BILLING_QTY = 0;
                chargeLine.CHARGE = 0;
                chargeLines.Add(chargeLine);
            }
            WriteLog();
        }

        private void WriteLog()
        {
            foreach (var item in busList)
            {
                LogEx.LogBusiness(item);
            }
        }

        private void CalcChargeByRateLevel()
        {
            decimal price;
            chargeLines = new List<DTO.Other.BillingChargeLine>();
            // Type 10 is flat: the whole quantity is priced at the one level chosen by
            // GetUsedRateLevel. Any type other than 10, 20 or 30 produces no lines.
            if (this.calculateType == "10")
            {
                price = CommonMethod.GetDecValue(rateLevel.PRICE);
                InitChargeLine();
                chargeLine.LEVEL_LINE_ID = rateLevel.LINE_ID;
                chargeLine.BILLING_QTY = CalcCurrentBillingQty(billingQty, CommonMethod.GetDecValue(rateLevel.STEP));// 计费数量
                chargeLine.CHARGE = CalcCharge(chargeLine.BILLING_QTY, price);
                chargeLine.BILLING_PRICE = price;
                chargeLines.Add(chargeLine);
            }
            else if (this.calculateType == "20")
            {
                CalChargeByCumulative(); // 累计计费
            }
            else if (this.calculateType == "30")
            {
                this.CalChargeByCumulativeStep(); // 累计阶梯计费
            }
            this.ChargeInfoProcess();
        }

        public List<DTO.Other.BillingChargeLine> GetBillingChargeLines()
        {
            return this.chargeLines;
        }
        /// <summary>
        /// 计费结果处理
        /// </summary>
        private void ChargeInfoProcess()
        {
            // Each line is rounded with the contract's code before tax, so tax is computed on the
            // rounded amount.
            foreach (var item in this.chargeLines)
            {
                item.CHARGE = this.ConvertChargeByDecimalDispose(decimalDispose, item.CHARGE);// 计费结果根据小数精度进行设置
                if (!string.IsNullOrEmpty(this.taxCategory) && this.taxRate != 0)//需要计算税
                {
                    item.TAX_CATEGORY = this.taxCategory;
                    item.TAX_RATE = this.taxRate;
                    // Tax-inclusive prices leave CHARGE unchanged and split it: 113 at rate 0.13
                    // gives ORIGINAL_CHARGE 100 and TAX_CHARGE 13.00.
                    if (isTaxIncluded == "Y")
                    {
                        var cost = item.CHARGE / (1 + taxRate);
                        var tax = item.CHARGE / (1 + taxRate) * taxRate;
                        item.ORIGINAL_CHARGE = cost;
                        tax = Math.Round(tax, 2, MidpointRounding.AwayFromZero);
                        item.TAX_CHARGE = tax;
                    }
                    else
                    {
                        // Tax-exclusive prices add the tax on top: 100 at rate 0.13 gives
                        // TAX_CHARGE 13.00 and CHARGE 113.
                        item.ORIGINAL_CHARGE = item.CHARGE;
                        var tax = item.CHARGE * taxRate;
                        item.TAX_CHARGE = Math.Round(tax, 2, MidpointRounding.AwayFromZero);
                        item.CHARGE += item.TAX_CHARGE.Value;
                    }
                }
                else
                {
                    item.ORIGINAL_CHARGE = item.CHARGE;
                }
                // The minimum is checked per line after tax, not against the sum of the lines.
                // Only CHARGE and BILLING_PRICE change here; ORIGINAL_CHARGE and TAX_CHARGE keep
                // their computed values.
                if (isGetLow && this.lowCharge != 0 && this.lowCharge > item.CHARGE)//最低计费小于计算的费用则保留订单费用
                {
                    item.CHARGE = this.lowCharge;
                    item.BILLING_PRICE = 0;
                    busList.Add(C.R("BillingService_000171"));
                }
                // This final rounding uses the user-setting digit count whatever the contract code
                // is, so an amount raised to lowCharge is rounded too.
                item.CHARGE = Math.Round(item.CHARGE, CommonMethod.GetSettingValue(UserSetting.BillChargeDecimalDigits), MidpointRounding.AwayFromZero);
                item.BILLING_TABLE = priceMethodModel.VALUE_TABLE;
                item.BILLING_FIELD = priceMethodModel.VALUE_FIELD;
                item.PRICE_METHOD_NAME = priceMethodModel.PRICE_METHOD_NAME;
            }
        }
        /// <summary>
        /// 累计阶梯计费
        /// </summary>
        private void CalChargeByCumulativeStep()
        {
            // Prices the quantity at one level only: an optional fixed amount for reaching that
            // level plus the excess above its break.
            if (billingQty <= 0) return;
            if (rateLevels == null || !rateLevels.Any()) return;
            billing_rate_detail beforeRateLevel = rateLevels.First();
            decimal price = 0;
            // Finds the level whose band holds the quantity. Once billingQty lies above
            // beforeRateLevel.BREAK and at or below a later break, the larger breaks after it keep
            // the same match. With breaks 0, 100 and 200, quantity 150 settles on 100 and quantity
            // 100 stays on 0.
            foreach (var item in this.rateLevels)
            {
                if (billingQty > beforeRateLevel.BREAK && billingQty <= item.BREAK) continue;
                beforeRateLevel = item;
            }
            // A nonzero DEFAULT_CHARGE on the matched level adds a fixed line. Its id, quantity
            // and price come from rateLevel, while the amount comes from the matched level.
            if ((beforeRateLevel.DEFAULT_CHARGE ?? 0) != 0)
            {
                InitChargeLine();
                chargeLine.LEVEL_LINE_ID = rateLevel.LINE_ID;
                chargeLine.BILLING_QTY = CommonMethod.GetDecValue(rateLevel.BREAK);
                chargeLine.CHARGE = beforeRateLevel.DEFAULT_CHARGE ?? 0;
                chargeLine.BILLING_PRICE = CommonMethod.GetDecValue(rateLevel.PRICE);
                chargeLines.Add(chargeLine);
            }
            var noStepRate = CommonMethod.GetDecValue(beforeRateLevel.BREAK); // 阶梯起点
            price = CommonMethod.GetDecValue(beforeRateLevel.PRICE);
            // Example: break 100, price 2, step 0 and quantity 150 bill 50 units for 100, added to
            // any fixed line.
            var noSteprcp = billingQty - noStepRate; //当前收费量
            InitChargeLine();
            chargeLine.LEVEL_LINE_ID = beforeRateLevel.LINE_ID;
            chargeLine.BILLING_QTY = CalcCurrentBillingQty(noSteprcp, CommonMethod.GetDecValue(beforeRateLevel.STEP)); // 计费数量
            chargeLine.CHARGE = CalcCharge(chargeLine.BILLING_QTY, price);
            chargeLine.BILLING_PRICE = price;
            chargeLines.Add(chargeLine);
        }
        /// <summary>
        /// 累计计费
        /// </summary>
        private void CalChargeByCumulative()
        {
            if (billingQty <= 0) return;
            if (rateLevels == null || !rateLevels.Any()) return;
            decimal remainQty = billingQty;//剩余计费数量
            billing_rate_detail beforeRateLevel = rateLevels.First();
            decimal price = 0;
            //累计计费模式是指每一阶段采用同样的价格进行计算,阶梯计费是价格不同
            foreach (var item in this.rateLevels)
            {
                // Each nonzero break closes a band that starts at the previous level's break and
                // is billed at that previous level's price and step. Breaks 0, 100 and 200 priced
                // 1, 2 and 3, with steps 0 and quantity 250, give 100 at 1, then 100 at 2, then
                // the remaining 50 at 3 after the loop: 450 in total.
                decimal itemBreak = CommonMethod.GetDecValue(item.BREAK);
                // Zero breaks are skipped without advancing beforeRateLevel, so a leading 0 tier
                // becomes the start of the first band.
                if (itemBreak == 0) continue;
                price = CommonMethod.GetDecValue(beforeRateLevel.PRICE); //获取单价
                decimal currchargebreak = itemBreak - CommonMethod.GetDecValue(beforeRateLevel.BREAK); //本阶段总结算量
                // A zero-width band, such as the first level when its break is nonzero, bills
                // nothing. remainQty is adjusted through GetDecReduce with that break, and the
                // loop moves on without advancing beforeRateLevel.
                if (currchargebreak == 0)
                {
                    remainQty = CommonMethod.GetDecReduce(remainQty, beforeRateLevel.BREAK); // 除前一阶段总结算量
                    continue;
                }
                // Bills the band width or whatever quantity is left, whichever is smaller.
                decimal currbillqty = remainQty > currchargebreak ? currchargebreak : remainQty; // 当前阶段计费量
                InitChargeLine();
                chargeLine.LEVEL_LINE_ID = beforeRateLevel.LINE_ID;
                chargeLine.BILLING_QTY = CalcCurrentBillingQty(currbillqty, CommonMethod.GetDecValue(beforeRateLevel.STEP)); // 计费数量
                chargeLine.CHARGE = CalcCharge(chargeLine.BILLING_QTY, price);
                chargeLine.BILLING_PRICE = price;
                chargeLines.Add(chargeLine);
                // beforeRateLevel advances only after a line is written, so the next band is
                // priced at this item.
                beforeRateLevel = item;
                remainQty -= CommonMethod.GetDecValue(currbillqty);  // 剩余计费重量
                busList.Add(C.R("BillingService_000170：") + rateLevel.LINE_ID.ToString("0") + C.R(",BillingService_000109：") + price.ToString("0.00") + C.R(",BillingService_000110：") + chargeLine.CHARGE.ToString("0.00"));
                if (remainQty <= 0) break; // 计费数量为0
            }
            // Quantity beyond the highest break reached is billed at that level's price. If a line
            // for that level already exists, the amount is merged into the last line instead of a
            // new one being added.
            if (remainQty > 0)
            {
                price = CommonMethod.GetDecValue(beforeRateLevel.PRICE);
                if (!this.chargeLines.Any(n => n.LEVEL_LINE_ID == beforeRateLevel.LINE_ID))//找到是否存在总结算量的价格
                {
                    //没有则进位最后一条价格
                    InitChargeLine();
                    chargeLine.LEVEL_LINE_ID = beforeRateLevel.LINE_ID;
                    chargeLine.BILLING_QTY = CalcCurrentBillingQty(remainQty, CommonMethod.GetDecValue(beforeRateLevel.STEP)); // 计费数量
                    chargeLine.CHARGE = CalcCharge(chargeLine.BILLING_QTY, price);
                    chargeLine.BILLING_PRICE = price;
                    chargeLines.Add(chargeLine);
                }
                else
                {
                    //有则叠加最后一条价格
                    var lastchargeline = this.chargeLines.Last(); ;
                    var addBillingQty = CalcCurrentBillingQty(remainQty, CommonMethod.GetDecValue(beforeRateLevel.STEP));
                    lastchargeline.BILLING_QTY += addBillingQty;
                    lastchargeline.CHARGE += CalcCharge(addBillingQty, price);
                }
                busList.Add(C.R("BillingService_000170：") + rateLevel.LINE_ID.ToString("0") + C.R(",BillingService_000109：") + price.ToString("0.00") + C.R(",BillingService_000110：") + chargeLine.CHARGE.ToString("0.00"));
            }
        }
        /// <summary>
        /// 取最适用的价格段
        /// </summary>
        private billing_rate_detail GetUsedRateLevel()
        {
            // With no levels an empty detail is returned, so rateLevel is never null afterwards.
            if (!this.rateLevels.Any())
            {
                return new billing_rate_detail();
            }
            // With IS_CONTAIN_BREAK set to Y, a break counts as reached when the quantity equals
            // it; otherwise the quantity must exceed it. Quantities below every break fall back to
            // the lowest level, and quantities above every break to the highest. Breaks 0, 100 and
            // 200 with quantity 100 select 100 under Y and 0 otherwise.
            if (this.contractRate.IS_CONTAIN_BREAK == "Y")
            {
                if (!rateLevels.Any(w => billingQty < w.BREAK))
                {
                    return rateLevels.OrderByDescending(o => o.BREAK).First();
                }
                if (!rateLevels.Any(w => billingQty >= w.BREAK))
                {
                    return rateLevels.OrderBy(o => o.BREAK).First();
                }
                return rateLevels.Where(w => billingQty >= w.BREAK).OrderByDescending(o => o.BREAK).First();
            }
            if (!rateLevels.Any(w => billingQty <= w.BREAK))
            {
                return rateLevels.OrderByDescending(o => o.BREAK).First();
            }
            if (!rateLevels.Any(w => billingQty > w.BREAK))
            {
                return rateLevels.OrderBy(o => o.BREAK).First();
            }
            else
            {
                return rateLevels.Where(w => billingQty > w.BREAK).OrderByDescending(o => o.BREAK).First();
            }
        }
    }
}
