/*
 * Recalculates receivable voucher lines and handles confirming or cancelling a chargeback through
 * OMS and the message service. Refresh recomputes one line in place from its current contract rate
 * after a series of guards. Recalculate deletes one line and adds the lines from a fresh rate
 * match, while Recalculate2 rematches rates for the whole voucher. All of them work on the
 * inherited Order, Detail and DetailAll state. Refresh and Recalculate run between Start() and
 * Commit(); the chargeback methods call an external event, then update invoice status rows and the
 * voucher STATUS, and commit with _unitofWork.Commit(true).
 */
using Quantum.Framework;
using SCM.Contract.WMS7.Processor;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.BillingVoucher
{
    public class BillingReceivableDetailRefresh : BillingReceivableDetail, IBillingVoucherDetailRefresh
    {
        public BillingReceivableDetailRefresh(IWmsWorkContext unity) : base(unity) { }
        /// <summary>
        /// 刷新应收凭证明细重算
        /// </summary>
        public void Refresh()
        {
            /*---------------步骤----------------
            1、检查原始数据有效性
            2、检查应收凭证状态
            3、校验是否存在应付费率明细
            4、校验是否存在多级别费率明细
            5、检查费率是否自动匹配
            6、重新计算应收明细并保存
            -----------------------------------*/
            Start();
            // Every guard below throws a BusinessException, so if any one fails, nothing is
            // recalculated or updated.
            CheckExist();
            // Only a voucher still in New status may have a line refreshed.
            CheckOrderStatus(CommonStatus.New);
            CheckHasRate();
            CheckCalculateType();
            // This guard must come before the calculation, because CalChargeByRateLevel receives
            // only this one RateDetail and cannot cover several levels.
            CheckRateDetailStep();
            CheckContractRateNoChange();

            //按选中费率重新计算的费用
            var chargeLine = new SCM.WMS7.DTO.Other.BillingChargeLine();
            // Loads the price method record that matches the contract rate's PRICE_METHOD_ID, and
            // it is passed along to the charge calculation.
            var priceMethodInfo = _repo.Get<SCM.WMS7.Model.Models.billing_price_method>(p => p.PRICE_METHOD_ID == VContractRate.PRICE_METHOD_ID);

            // Reprices the line's existing BILLING_QTY with the single rate detail, using the
            // rate's low charge, decimal handling, calculation type and tax settings; the results
            // are written into chargeLine. BILLING_QTY.Value requires the quantity to be non-null.
            _billingService.CalChargeByRateLevel(new List<string>(), new List<SCM.WMS7.Model.Models.billing_rate_detail>() { RateDetail }, RateDetail, Detail.BILLING_QTY.Value,
                VContractRate.LOW_CHARGE.GetDecValue(), VContractRate.DECIMAL_DISPOSE_SC, VContractRate.CALCULATE_TYPE, VContractRate.IS_TAX_INCLUDED, VContractRate.TAX_CATEGORY, VContractRate.TAX_RATE.GetDecValue(), chargeLine, priceMethodInfo, true);

            // Both the original and the current quantity, and both the contract and the receivable
            // amounts, take the new figures, so any earlier adjustment to the line is replaced.
            Detail.BILLING_QTY = chargeLine.BILLING_QTY;
            Detail.ORIGINAL_BILLING_QTY = chargeLine.BILLING_QTY;
            Detail.BILLING_PRICE = chargeLine.BILLING_PRICE;
            Detail.CONTRACT_PRICE = chargeLine.BILLING_PRICE;
            Detail.CONTRACT_CHARGE = chargeLine.CHARGE;
            Detail.RECEIVABLE_CHARGE = chargeLine.CHARGE;
            Detail.TAX_CATEGORY = chargeLine.TAX_CATEGORY;
            Detail.TAX_RATE = chargeLine.TAX_RATE;
            Detail.TAX_CHARGE = chargeLine.TAX_CHARGE;
            // A null low charge on the rate is stored as 0.
            Detail.LOW_CHARGE = VContractRate.LOW_CHARGE ?? 0;

            Detail.AutoFillModelData(_unity, true);
            _repo.Update(Detail);
            Order.TOTAL_CONTRACT_CHARGE = DetailAll.Where(w => w.LINE_ID != Detail.LINE_ID).Sum(s => s.CONTRACT_CHARGE) + Detail.CONTRACT_CHARGE;
            Order.TOTAL_RECEIVABLE_CHARGE = DetailAll.Where(w => w.LINE_ID != Detail.LINE_ID).Sum(s => s.RECEIVABLE_CHARGE) + Detail.RECEIVABLE_CHARGE;
            _repo.Update(Order);

            Commit();
        }

        /// <summary>
        /// 校验计费方式是否与明细一致
        /// </summary>
        private void CheckCalculateType()
        {
            // Only rates whose CALCULATE_TYPE is "10" may be refreshed.
            if (VContractRate.CALCULATE_TYPE != "10")
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Processor_BillingVoucher_000004"));//计费项目下的记费项才可重新计算。
            }
        }

        /// <summary>
        /// 校验计费明细中是否存在阶梯费率
        /// </summary>
        private void CheckRateDetailStep()
        {
            // A null STEP counts as 0; any other value means a multi-level rate, which is
            // rejected.
            if (RateDetail.STEP.GetValueOrDefault() != 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Processor_BillingVoucher_000005"));//该费率为多级别费率，不能刷新重算。
            }
        }

        /// <summary>
        /// 校验买卖双方合同记费信息是否发生变化
        /// </summary>
        private void CheckContractRateNoChange()
        {
            // Each mismatch between the current contract rate and the stored voucher or line
            // raises its own message, followed by the shared hint to reverse the calculation and
            // rematch the rate.
            if (VContractRate.CONTRACT_ID != Order.CONTRACT_ID)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Processor_BillingVoucher_000006") + Quantum.FrameWorkCore.WebUI.C.R("Processor_BillingVoucher_000007"));//合同编号,价格方式,记费方式,计费单位,收费方式,计费方式已发生变化\n请通过反算，并重新匹配费率。
            }
            else if (VContractRate.PRICE_METHOD_ID != Detail.PRICE_METHOD_ID)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Processor_BillingVoucher_000008") + Quantum.FrameWorkCore.WebUI.C.R("Processor_BillingVoucher_000007"));
            }
            else if (VContractRate.CHARGE_TYPE_SC != Detail.CHARGE_TYPE_SC)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Processor_BillingVoucher_000009") + Quantum.FrameWorkCore.WebUI.C.R("Processor_BillingVoucher_000007"));
            }
            else if (VContractRate.CHARGE_TYPE_SC != Detail.CHARGE_TYPE_SC)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Processor_BillingVoucher_000009") + Quantum.FrameWorkCore.WebUI.C.R("Processor_BillingVoucher_000007"));
            }
            else if (VContractRate.CALCULATE_TYPE != Detail.CALCULATE_TYPE)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Processor_BillingVoucher_000010") + Quantum.FrameWorkCore.WebUI.C.R("Processor_BillingVoucher_000007"));
            }
        }

        /// <summary>
        /// 重算
        /// </summary>
        public void Recalculate()
        {
            // Unlike Refresh, this path does not require the line's own rate to be unchanged; it
            // matches rates again from the voucher and line data.
            Start();
            CheckExist();
            CheckOrderStatus(CommonStatus.New);
            // Candidate rates are chosen for the voucher and this line, together with the filtered
            // lines that share the same RATE_ID.
            var rateList = GetRateList(Order, Detail, DetailAllFilter.Where(w => w.RATE_ID == Detail.RATE_ID).ToList());
            if (rateList.Count == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Billing_000030"));//无可收费费率记录关联明细
            }
            // Bundles the line's billing context for the rate engine. LEVEL_LINE_ID and
            // RECEIVABLE_DATE must have values, because .Value throws on null, and a null
            // BILLING_QTY is sent as 0.
            SCM.WMS7.DTO.Other.PriceMethodPara priceMethodPara = new SCM.WMS7.DTO.Other.PriceMethodPara()
            {
                ObjectId = Order.CHARGE_OBJECT_ID,
                TypeSC = Order.CONTRACT_TYPE_SC,
                AmountQty = Detail.BILLING_QTY ?? 0,
                GroupID = Detail.BILLING_LEVEL_FILED,
                GroupValue = Detail.BILLING_LEVEL_VALUE_ID,
                ConstraintID = Detail.BILLING_CONSTRAINT_FIELD,
                ConstraintValue = Detail.BILLING_CONSTRAINT_VALUE,
                TimePeriod = Detail.TIME_PERIOD,
                TableName = Detail.BILLING_TABLE,
                TableField = Detail.BILLING_FIELD,
                HolidayType = GetHolidayType(Detail.RATE_ID, Detail.LEVEL_LINE_ID.Value),
                BILL_DATE = Order.RECEIVABLE_DATE.Value.ToString("yyyy-MM-dd HH:mm:ss"),
            };

            var priceInfo = _billingService.RepeatCalculationBillCharge(_unity, rateList, new List<string>(), priceMethodPara, null);
            // If no charge lines come back, the existing line is left untouched, but Commit still
            // runs.
            if (priceInfo.BillingChargeLines != null && priceInfo.BillingChargeLines.Any())
            {
                //删除应收凭证明细
                _repo.Delete<billing_receivable_detail>(d => d.RECEIVABLE_ID == Order.RECEIVABLE_ID && d.LINE_ID == Detail.LINE_ID);
                DetailAll.Remove(DetailAll.FirstOrDefault(f => f.LINE_ID == Detail.LINE_ID));
                //新增明细
                List<billing_receivable_detail> details = new List<billing_receivable_detail>();
                decimal lineId = 0;
                var detailAllWhere = DetailAll.Where(w => w.RECEIVABLE_ID == Order.RECEIVABLE_ID);
                if (detailAllWhere.Any())
                {
                    lineId = detailAllWhere.Max(m => m.LINE_ID) + 1;
                }
                if (lineId == 0)
                {
                    lineId = 1;
                }
                foreach (var item in priceInfo.BillingChargeLines)
                {
                    billing_receivable_detail model = new billing_receivable_detail();
                    // AutoMapper copies the charge line fields, and then the voucher keys, prices,
                    // status and amounts are set explicitly.
                    WmsAutoMapper.Mapper.Map(item, model);
                    model.RECEIVABLE_ID = Order.RECEIVABLE_ID;
                    model.LINE_ID = lineId;
                    model.CONTRACT_PRICE = model.BILLING_PRICE;
                    model.RECEIVABLE_STATUS_SC = CommonStatus.New.ToString();
                    model.ORIGINAL_BILLING_QTY = model.BILLING_QTY.GetValueOrDefault();
                    model.CONTRACT_CHARGE = item.CHARGE;
                    model.RECEIVABLE_CHARGE = item.CHARGE;
                    // New lines are flagged IS_SYS "Y" and are also added to DetailAll, so that
                    // the totals below include them.
                    model.IS_SYS = "Y";
                    model.AutoFillModelData(_unity, true);
                    details.Add(model);
                    DetailAll.Add(model);
                    lineId++;
                }
                if (details.Count>0)
                {
                    _unitofWork.DataContext.billing_receivable_detail.AddRange(details);
                }

                //应收凭证费用统计
                Order.TOTAL_CONTRACT_CHARGE = DetailAll.Sum(s => s.CONTRACT_CHARGE);
                Order.TOTAL_RECEIVABLE_CHARGE = DetailAll.Sum(s => s.RECEIVABLE_CHARGE);
                Order.CONTRACT_ID = priceInfo.CONTRACT_ID;
                Order.CONTRACT_NAME = priceInfo.CONTRACT_NAME;
                // priceMethodPara is passed by ref, so GetPaymentID may change it.
                Order.PAYMENT_MODE = _billingService.GetPaymentID(_unity, priceInfo.CONTRACT_TYPE_SC, priceInfo.CHARGE_OBJECT_ID, priceInfo.BILLING_BUSINESS_TYPE_SC, ref priceMethodPara, priceInfo.CONTRACT_ID);
                Order.TRANSACTION_ID = priceInfo.TRANSACTION_ID;
                _repo.Update(Order);

                _operationLogProcessor.UdfLog(new OperationLog.UdfOperationInfo()
                {
                    BussnessId = Order.RECEIVABLE_ID,
                    OperationModule = OperationLog.OperationModule.RECEIVABLE,
                    OperationLog = "#Processor_BillingVoucher_000026#",
                });
            }
            Commit();
        }

        /// <summary>
        /// 重算2
        /// </summary>
        public void Recalculate2()
        {
            // Works on the whole voucher rather than one line, and allows status New or 25.
            CheckExist();
            CheckOrderType();
            CheckOrderStatus(CommonStatus.New, 25);
            SCM.WMS7.DTO.Other.RateContractType rateContractType = new DTO.Other.RateContractType() { BusinessType = Order.BILLING_BUSINESS_TYPE_SC };
            // A null result means no rate matched and raises a BusinessException; otherwise the
            // voucher is recalculated as a receivable under its current CONTRACT_ID and the action
            // is logged.
            var rateContractInfo = GetRateData(Order.BILLING_ORDER_ID, rateContractType);
            if (rateContractInfo != null)
            {
                SCM.WMS7.DTO.Other.BillingChargeParameters parameter = new DTO.Other.BillingChargeParameters()
                {
                    ReceivableType = DTO.Enum.ReceivableType.Receivable,
                    InReceivableId = Order.RECEIVABLE_ID,
                    ContractId = Order.CONTRACT_ID
                };
                RecalculateRateData(rateContractInfo, rateContractType, parameter, null);

                _operationLogProcessor.UdfLog(new OperationLog.UdfOperationInfo()
                {
                    BussnessId = Order.RECEIVABLE_ID,
                    OperationModule = OperationLog.OperationModule.RECEIVABLE,
                    OperationLog = "#Processor_BillingVoucher_000026#",
                });
            }
            else
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Processor_BillingVoucher_000014"));//没有满足条件的费率
            }
        }

        /// <summary>
        /// 撤销扣款
        /// </summary>
        public void CancelChargeback()
        {
            CheckExist();
            // Only vouchers in status 25 or 30 can have a chargeback cancelled.
            CheckOrderStatus(25, 30);
            var loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            if (Order != null)
            {
                // A voucher already synced to OMS is deleted there first. Any call failure is
                // rethrown as an Exception, and any result entry with Type false aborts the
                // cancellation.
                if (Order.IS_EDI_SYNC_OMS == "Y")//是否已同步OMS
                {
                    SCM.Message.DTO.BatchResult result = null;
                    try
                    {
                        var oms = SCM.WMS7.Proxy.ThirdParty.SCMOMSClient.GetInstance();
                        SCM.WMS7.Proxy.ApiDataDTO.BatchArgs b = new Proxy.ApiDataDTO.BatchArgs() { Ids = new List<string>() { Order.RECEIVABLE_ID }.ToArray() };
                        result = oms.DeleteBillingReceivable(b);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(Quantum.FrameWorkCore.WebUI.C.R("OMS删除凭证异常:" + ex.Message));//"OMS删除凭证异常:"+ex.Message
                    }
                    // On success the sync flag is reset and committed at once, before the
                    // chargeback event is sent. If the result is null, the flag stays as it was
                    // and processing continues.
                    if (result != null)
                    {
                        var failResult = result.Result.FirstOrDefault(f => !f.Type);
                        if (failResult != null)
                        {
                            throw new Exception(Order.RECEIVABLE_ID + "," + Quantum.FrameWorkCore.WebUI.C.R("OMS删除凭证错误:" + failResult.Message));//OMS删除凭证错误:
                        }
                        Order.IS_EDI_SYNC_OMS = "N";
                        _repo.Update(Order);
                        _unitofWork.Commit(true);
                    }
                }
                // A null result means the business type is not handled or the source order was not
                // found, so no event can be sent.
                var torbeza_chargeback = GetOmsIDByOrder(Order);
                if (torbeza_chargeback == null)
                {
                    throw new Exception("OMS单号为空不能撤销扣款");
                }
                // The payload order is: OMS order ID, business type name, billing order ID, total
                // contract charge, the last '.' segment of WH_ID (e.g. "A.B.C" gives "C"), charge
                // object ID and name, the action text, and the user ID.
                Quantum.FrameWorkCore.CommonModels.SimpleJsonData result2 = SCM.WMS7.Proxy.ThirdParty.SCMMessageClinet.GetInstance()
                    .ExcuteEvent("", "WMS中储实际收款", loginUser.TTID, Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(
                        new string[] { torbeza_chargeback.OMS_ORDER_ID, torbeza_chargeback.BILLING_BUSINESS_TYPE_NAME,//oms单号
                            Order.BILLING_ORDER_ID, Order.TOTAL_CONTRACT_CHARGE.ToString(),
                            Order.WH_ID.Split('.').LastOrDefault(),
                            Order.CHARGE_OBJECT_ID, Order.CHARGE_OBJECT_NAME,"取消扣款", loginUser.UserID}));
                // Only a non-null result with Flag false counts as a failure; a null result is
                // accepted.
                if (result2 != null && !result2.Flag)
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("取消扣款失败" + result2.Msg);
                }

                //取消扣款时更新执行状态
                var invoices = _repo.GetByQuery<billing_invoice_status>(n => n.INVOICE_ID == Order.RECEIVABLE_ID && n.INVOICE_TYPE == InvoiceType.Receivable, true, false).Where(w => w.STATUS > 10);
                foreach (var item in invoices)
                {
                    item.EXECUTE_DATE = null;
                    item.EXECUTE_BY = null;
                    item.AutoFillModelData(_unity, true);
                    _repo.Update(item);
                }

                // The voucher returns to status 25.
                Order.STATUS = 25;
                Order.UPDATED_DATE = DateTime.Now;
                Order.UPDATED_BY = loginUser.UserID;
                _repo.Update(Order);
                _unitofWork.Commit(true);
            }
        }

        /// <summary>
        /// 确认扣款
        /// </summary>
        public void ConfirmChargeback()
        {
            CheckExist();
            // Uses the same status gate, OMS lookup and event payload as the cancellation, with
            // the action text "扣款" instead of "取消扣款".
            CheckOrderStatus(25, 30);
            var loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var torbeza_chargeback = GetOmsIDByOrder(Order);
            if (torbeza_chargeback == null)
            {
                throw new Exception("OMS单号为空不能撤销扣款");
            }
            Quantum.FrameWorkCore.CommonModels.SimpleJsonData result2 = SCM.WMS7.Proxy.ThirdParty.SCMMessageClinet.GetInstance()
                .ExcuteEvent("", "WMS中储实际收款", loginUser.TTID, Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(
                    new string[] { torbeza_chargeback.OMS_ORDER_ID, torbeza_chargeback.BILLING_BUSINESS_TYPE_NAME,//oms单号
                            Order.BILLING_ORDER_ID, Order.TOTAL_CONTRACT_CHARGE.ToString(),
                            Order.WH_ID.Split('.').LastOrDefault(),
                            Order.CHARGE_OBJECT_ID, Order.CHARGE_OBJECT_NAME,"扣款", loginUser.UserID}));
            if (result2 != null && !result2.Flag)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("扣款失败:{0}"), result2.Msg));
            }
            //扣款时也同时更新已确认结果的状态
            var invoiceStatusList = _repo.GetQueryableByQuery<SCM.WMS7.Model.Models.billing_invoice_status>(q => q.INVOICE_ID == Order.RECEIVABLE_ID && q.INVOICE_TYPE == InvoiceType.Receivable).OrderBy(o => o.SEQ_NO).ToList();
            decimal newStatus = Order.STATUS;
            if (invoiceStatusList != null && invoiceStatusList.Count > 0)
            {
                foreach (var h in invoiceStatusList)
                {
                    // A row counts as not yet executed if it has no date or the default DateTime.
                    // Example: rows 20 (executed), 25 and 30 (both unexecuted) stamp 25 and 30,
                    // and the voucher takes 30. If no row qualifies, the STATUS is unchanged.
                    if (h.STATUS <= 30 && (!h.EXECUTE_DATE.HasValue || h.EXECUTE_DATE == default(DateTime)))//确认未完成，状态为空时，则更新为已确认，新值给应收凭证主表
                    {
                        h.EXECUTE_DATE = DateTime.Now;
                        h.EXECUTE_BY = loginUser.UserID;
                        newStatus = h.STATUS;
                    }
                }
            }
            Order.STATUS = newStatus;

            Order.UPDATED_DATE = DateTime.Now;
            Order.UPDATED_BY = loginUser.UserID;
            _repo.Update(Order);
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// 根据单据ID获取OMS单据ID
        /// </summary>
        /// <returns></returns>
        private SCM.WMS7.DTO.Query.TorbezaReceivableChargeback GetOmsIDByOrder(SCM.WMS7.Model.Models.billing_receivable receivable)
        {
            string orderId = receivable.BILLING_ORDER_ID;
            string business = receivable.BILLING_BUSINESS_TYPE_SC;
            // Maps the voucher's business type to its source document: Inbound uses
            // receipt.INBOUND_ID, Outbound uses shipping_order.OUTBOUND_ID, and Otransfer uses
            // inv_otransfer.OMS_TRANSFER_ID, each with a display name. Any other type, or a
            // missing record, returns null.
            switch (business)
            {
                case "Inbound":
                    var inbound = _repo.GetByID<receipt>(orderId);
                    if (inbound != null)
                    {
                        return new SCM.WMS7.DTO.Query.TorbezaReceivableChargeback() { BILLING_BUSINESS_TYPE_NAME = "入库单", OMS_ORDER_ID = inbound.INBOUND_ID };
                    }
                    break;
                case "Outbound":
                    var outbound = _repo.GetByID<shipping_order>(orderId);
                    if (outbound != null)
                    {
                        return new SCM.WMS7.DTO.Query.TorbezaReceivableChargeback() { BILLING_BUSINESS_TYPE_NAME = "出库单", OMS_ORDER_ID = outbound.OUTBOUND_ID };
                    }
                    break;
                case "Otransfer":
                    var transfer = _repo.GetByID<inv_otransfer>(orderId);
                    if (transfer != null)
                    {
                        return new SCM.WMS7.DTO.Query.TorbezaReceivableChargeback() { BILLING_BUSINESS_TYPE_NAME = "货权转移单", OMS_ORDER_ID = transfer.OMS_TRANSFER_ID };
                    }
                    break;
            }
            return null;
        }
    }
}
