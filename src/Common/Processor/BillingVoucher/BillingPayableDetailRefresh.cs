/*
 * Recalculates the charges of one payable line and rolls the results into its payable order.
 * Refresh reprices the current line in place from its contract rate and level line. Recalculate
 * replaces the line with freshly calculated lines numbered after the highest remaining line, then
 * updates the order totals, contract, payment mode and transaction. Recalculate2 re-rates the
 * whole billing order through the inherited GetRateData and RecalculateRateData. Refresh and
 * Recalculate run every check before any repository write and wrap their work in Start and Commit;
 * Recalculate2 calls neither.
 */
using Quantum.Applications.Processor;
using Quantum.Applications.Service;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService.Proxy;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Invoice;
using SCM.WMS7.Service.Labour;
using SCM.WMS7.Service.OperationLog;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Processor.BillingVoucher
{
    /// <summary>
    /// 应付明细 刷新
    /// </summary>
    public class BillingPayableDetailRefresh : BillingPayableDetail, IBillingVoucherDetailRefresh
    {
        /// <inheritdoc/>
        public BillingPayableDetailRefresh(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <inheritdoc/>
        public void Refresh()
        {
            // Start runs before the checks, so change detection is already off if a check throws.
            this.Start();//开始
            this.CheckExist();//检查数据
            // Only lines of orders still in New status can be refreshed.
            this.CheckOrderStatus((decimal)CommonStatus.New);//检查单据状态
            this.CheckHasRate();
            this.CheckCalculateType();//检查计价类型
            // Only rate lines with a zero or null STEP can be refreshed.
            this.CheckRateDetailStep();//检查计价负点
            // Makes sure the contract rate still matches the order's contract and the line's price
            // method, charge type and calculate type.
            this.CheckContractRateNoChange();
            // Empty charge line that the billing service fills with quantity, price, charge and
            // tax.
            BillingChargeLine billingChargeLine = new BillingChargeLine();
            CheckContractRateNoChange();
            var priceMethod = _repo.Get<billing_price_method>(p => p.PRICE_METHOD_ID == this.VContractRate.PRICE_METHOD_ID);
            // The single rate line is passed both as the candidate list and as the chosen level,
            // together with the line's billing quantity and the contract rate's low charge,
            // rounding, calculate type and tax settings.
            _billingService.CalChargeByRateLevel(new List<string>(), new List<billing_rate_detail> { this.RateDetail },
                    this.RateDetail, Detail.BILLING_QTY.Value, CommonMethod.GetDecValue(VContractRate.LOW_CHARGE),
                    this.VContractRate.DECIMAL_DISPOSE_SC, this.VContractRate.CALCULATE_TYPE,
                    this.VContractRate.IS_TAX_INCLUDED, this.VContractRate.TAX_CATEGORY, CommonMethod.GetDecValue( this.VContractRate.TAX_RATE),
                    billingChargeLine, priceMethod, true);
            // Quantity, price and charge are each copied to both their current and their original
            // or contract fields, so the line starts again with no manual adjustment.
            this.Detail.BILLING_QTY = billingChargeLine.BILLING_QTY;
            this.Detail.ORIGINAL_BILLING_QTY =  billingChargeLine.BILLING_QTY;
            this.Detail.BILLING_PRICE = billingChargeLine.BILLING_PRICE;
            this.Detail.CONTRACT_PRICE = billingChargeLine.BILLING_PRICE;
            this.Detail.CONTRACT_CHARGE = billingChargeLine.CHARGE;
            this.Detail.PAYABLE_CHARGE = billingChargeLine.CHARGE;
            this.Detail.TAX_CATEGORY = billingChargeLine.TAX_CATEGORY;
            this.Detail.TAX_RATE = billingChargeLine.TAX_RATE;
            this.Detail.TAX_CHARGE = billingChargeLine.TAX_CHARGE;
            // A null low charge is stored as zero.
            this.Detail.LOW_CHARGE = this.VContractRate.LOW_CHARGE.GetValueOrDefault();
            this.Detail.AutoFillModelData(WorkContext, true, true);
            // This line is updated and the order totals are recomputed from its lines.
            _repo.Update(this.Detail);//修改
            // Totals are the other lines' sums plus this line's new values. For example, other
            // lines of 100 and 50 plus a refreshed charge of 30 give 180.
            this.Order.TOTAL_CONTRACT_CHARGE = this.DetailAll.Where(w => w.LINE_ID != this.Detail.LINE_ID).Sum(s => s.CONTRACT_CHARGE) + this.Detail.CONTRACT_CHARGE;
            this.Order.TOTAL_RPAYABLE_CHARGE = this.DetailAll.Where(w => w.LINE_ID != this.Detail.LINE_ID).Sum(s => s.PAYABLE_CHARGE) + this.Detail.PAYABLE_CHARGE;
            _repo.Update(this.Order);

            this.Commit();//提交
        }

        private void CheckCalculateType()
        {
            // Only calculate type code "10" passes this check.
            if (this.VContractRate.CALCULATE_TYPE!="10")//检查计价类型
            {//计价类型不是仓租时，暂不支持刷新
                throw new BusinessException(C.R("Processor_BillingVoucher_000004"));
            }
     
        }

        private void CheckRateDetailStep()
        {
            if (this.RateDetail.STEP.GetValueOrDefault()!=0 )//检查计价梯度
            {//计价梯度不是0，暂不支持刷新
                throw new BusinessException(C.R("Processor_BillingVoucher_000005") );
            }

        }

        private void CheckContractRateNoChange()
        {
            if (VContractRate.CONTRACT_ID != Order.CONTRACT_ID)
            {
                throw new BusinessException(C.R("Processor_BillingVoucher_000006")
                    + C.R("Processor_BillingVoucher_000007"));
            }
            if (VContractRate.PRICE_METHOD_ID != Detail.PRICE_METHOD_ID)
            {
                throw new BusinessException(C.R("Processor_BillingVoucher_000008")
                    + C.R("Processor_BillingVoucher_000007"));
            }
            if (VContractRate.CHARGE_TYPE_SC != Detail.CHARGE_TYPE_SC)
            {
                throw new BusinessException(C.R("Processor_BillingVoucher_000009")
                    + C.R("Processor_BillingVoucher_000007"));
            }
            if (VContractRate.CHARGE_TYPE_SC != Detail.CHARGE_TYPE_SC)
            {
                throw new BusinessException(C.R("Processor_BillingVoucher_000009")
                    + C.R("Processor_BillingVoucher_000007"));
            }
            if (VContractRate.CALCULATE_TYPE != Detail.CALCULATE_TYPE)
            {
                throw new BusinessException(C.R("Processor_BillingVoucher_000010")
                    + C.R("Processor_BillingVoucher_000007"));
            }
        }

        /// <inheritdoc/>
        public void Recalculate()
        {
            Start();
            this.CheckExist();//检查数据
            this.CheckOrderStatus((decimal)CommonStatus.New);//检查单据状态
            // Rate candidates come from the inherited GetRateList, limited to filters that belong
            // to this line's rate.
            var rate = this.GetRateList(Order, Detail, DetailAllFilter.Where(w => w.RATE_ID == Detail.RATE_ID).ToList());
            if (rate.Count == 0)
            {
                throw new BusinessException(C.R("Billing_000030"));//无法重新计费
            }
            var rateFilLst1 = new List<string>();
            // LEVEL_LINE_ID and PAYABLE_DATE must both have values, because .Value is read while
            // building these parameters.
            PriceMethodPara bill = new SCM.WMS7.DTO.Other.PriceMethodPara()
            {
                ObjectId = this.Order.CHARGE_OBJECT_ID,
                TypeSC = this.Order.CONTRACT_TYPE_SC,
                AmountQty = this.Detail.BILLING_QTY.GetValueOrDefault(),
                GroupID = this.Detail.BILLING_LEVEL_FILED,
                GroupValue = this.Detail.BILLING_LEVEL_VALUE_ID,
                HolidayType = GetHolidayType(this.Detail.RATE_ID, this.Detail.LEVEL_LINE_ID.Value),
                BILL_DATE=this.Order.PAYABLE_DATE.Value.ToString("yyyy-MM-dd HH:mm:ss")
            };
            // The rate filter list passed in is empty.
            var billingCharge = _billingService.RepeatCalculationBillCharge(WorkContext, rate, rateFilLst1, bill, null, null);
            // When the calculation returns no lines, the old line is kept and nothing but Commit
            // runs.
            if (billingCharge.BillingChargeLines != null && billingCharge.BillingChargeLines.Any())
            {
                // The old line is deleted in the store and also removed from the cached list, so
                // the numbering and totals below ignore it.
                _repo.Delete<billing_payable_detail>(d => d.PAYABLE_ID == this.Order.PAYABLE_ID
                   && d.LINE_ID == this.Detail.LINE_ID);
                this.DetailAll.Remove(this.DetailAll.FirstOrDefault(f => f.LINE_ID == this.Detail.LINE_ID));
             
                var detailAdd = new List<billing_payable_detail>();//LINE_ID
                decimal lineId = 0;
                var detailTemp = DetailAll.Where(w => w.PAYABLE_ID == this.Order.PAYABLE_ID);
                if(detailTemp.Any())
                {
                    lineId = detailTemp.Max(m => m.LINE_ID) + 1 ;
                }
                // With no other lines left, Max is not called and numbering starts at 1.
                if (lineId ==0 )
                {
                     lineId = 1;
                }
                foreach(var c in billingCharge.BillingChargeLines)
                {
                    billing_payable_detail model = new billing_payable_detail();
                    // Fields are mapped from the charge line first; keys, status, contract price,
                    // original quantity and charges are then set over the mapped values.
                    WmsAutoMapper.Mapper.Map(c, model);
                    model.PAYABLE_ID = Order.PAYABLE_ID;
                    model.LINE_ID = lineId;
                    model.CONTRACT_PRICE = model.BILLING_PRICE;
                    model.PAYABLE_STATUS_SC = CommonStatus.New.ToString();
                    model.ORIGINAL_BILLING_QTY = model.BILLING_QTY.GetValueOrDefault();
                    model.CONTRACT_CHARGE = c.CHARGE;
                    model.PAYABLE_CHARGE = c.CHARGE;
                    model.IS_SYS = "Y";
                    model.AutoFillModelData(WorkContext, true, true);

                    detailAdd.Add(model);
                    // Each new line is also added to the cached list so that the totals below
                    // include it.
                    DetailAll.Add(model);
                    lineId += 1;
                }
                if (detailAdd.Count > 0)
                {
                    // The new lines are added to the context directly and saved by Commit.
                    _unitofWork.DataContext.billing_payable_detail.AddRange(detailAdd);
                }
                this.Order.TOTAL_CONTRACT_CHARGE = this.DetailAll.Sum(s => s.CONTRACT_CHARGE);
                this.Order.TOTAL_RPAYABLE_CHARGE = this.DetailAll.Sum(s => s.PAYABLE_CHARGE);
                this.Order.CONTRACT_ID = billingCharge.CONTRACT_ID;
                this.Order.CONTRACT_NAME = billingCharge.CONTRACT_NAME;
                // GetPaymentID receives the price method parameters by ref, so it can change bill.
                this.Order.PAYMENT_MODE = _billingService.GetPaymentID(WorkContext, billingCharge.CONTRACT_TYPE_SC,
                    billingCharge.CHARGE_OBJECT_ID, billingCharge.BILLING_BUSINESS_TYPE_SC,
                    ref bill, billingCharge.CONTRACT_ID);

                this.Order.TRANSACTION_ID = billingCharge.TRANSACTION_ID;

                //操作日志
                _operationLogProcessor.UdfLog(new UdfOperationInfo()
                {
                    BussnessId = this.Order.PAYABLE_ID,
                    OperationModule = OperationModule.PAYABLE,
                    OperationLog = C.R("Processor_BillingVoucher_000013")
                });//“重新计费”

                _repo.Update(this.Order);
            }
            // Commit runs whether or not new lines were produced, which also turns change
            // detection back on.
            Commit();
        }

        /// <inheritdoc/>
       public void Recalculate2()
        {
            // Unlike the other two methods, this one does not call Start or Commit.
            this.CheckExist();//检查数据
            CheckOrderType();//检查单据业务类型
            this.CheckOrderStatus((decimal)CommonStatus.New);//检查单据状态
            RateContractType rateContractType = new RateContractType { BusinessType = Order.BILLING_BUSINESS_TYPE_SC };
            // Rate data is looked up by the order's billing order id and business type; a null
            // result makes the method throw instead of recalculating.
            var rateData = GetRateData(Order.BILLING_ORDER_ID, rateContractType); //获取计价规则数据
            if (rateData != null)
            {
                var billingChargeParameters = new BillingChargeParameters
                {
                    ReceivableType = ReceivableType.Payable
                    ,
                    InReceivableId = Order.PAYABLE_ID
                    ,
                    ContractId = Order.CONTRACT_ID
                };
                // Recalculation is done by the inherited RecalculateRateData, scoped to this
                // payable and contract by the parameters above.
                RecalculateRateData(rateData, rateContractType, billingChargeParameters); //重算
                //操作日志
                _operationLogProcessor.UdfLog(new UdfOperationInfo()
                {
                    BussnessId = this.Order.PAYABLE_ID,
                    OperationModule = OperationModule.PAYABLE, 
                    OperationLog = "#Processor_BillingVoucher_000013#"
                });//“重新计费”

            }
            else
            {
                throw new BusinessException(C.R("Processor_BillingVoucher_000014"));
            }
        }
    }
}
