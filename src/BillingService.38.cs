/*
 * Billing data-access and recalculation helpers over receivables, payables, statements, receipts,
 * contracts and rates, all working through the shared _dbFactory.Context.
 * GetReceivableDetails(billing_receivable) picks the detail lines that belong to a receivable
 * according to its contract type. The recalculation and summing methods reuse that selection, so
 * they all see the same lines. Recalculations rewrite line or header charges, mark the entities
 * with Update and then call SaveChanges; some helpers only call Update and leave saving to later
 * code. Rate pricing runs from CalculationRate through CalculationByPriceMethod to
 * CalculateOperationByQty.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceModel;
using System.Xml.XPath;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.Common.Exceptions;
using Quantum.FrameWorkCore.EntityFrameworkCore;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Interface;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;

namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService, IAppService
    {
        /// <summary>
        /// Single throws when no payment-mode row, or more than one, has the given CONTRACT_ID. For
        /// the entity type the id matched is BILLING_ENTITY_ID, for the customer type it is
        /// CUSTOMER_ID, and any other contract type returns an empty string.
        /// </summary>
        private string GetChargeObjectNameByContractType(string CONTRACT_TYPE_SC, string BILLING_ENTITY_ID, string CUSTOMER_ID)
        {
            if (CONTRACT_TYPE_SC== BillObjectType.Entity)
                return this._dbFactory.Context.billing_contract_payment_mode.Single(s => s.CONTRACT_ID== BILLING_ENTITY_ID).PAYMENT_MODE_NAME;
            else if (CONTRACT_TYPE_SC == BillObjectType.Customer)
                return this._dbFactory.Context.billing_contract_payment_mode.Single(s => s.CONTRACT_ID == CUSTOMER_ID).PAYMENT_MODE_NAME;

            return string.Empty;
        }

        #region billing_receivable_detail

        /// <summary>
        /// Adds up the receipt charges of every statement linked to the receivable, issuing one
        /// receipt query per statement.
        /// </summary>
        public decimal GetReceiptChargeByReceivableId(string RECEIVABLE_ID)
        {
            decimal totalCharge = 0;
            List<billing_rec_statement> Statements= this._dbFactory.Context.billing_rec_statement.Where(w => w.RECEIVABLE_ID== RECEIVABLE_ID).ToList();

            foreach (var statement in Statements)
            {
                List<billing_statement_receipt> receipts= this._dbFactory.Context.billing_statement_receipt.Where(w => w.STATEMENT_ID== statement.STATEMENT_ID).ToList();
                // Because + binds tighter than ??, the fallback applies to the whole sum. Sum over
                // nullable decimals skips null RECEIPT_CHARGE values and yields 0 for a statement
                // with no receipts, so the running total is kept. Example: receipts 10 and null on
                // one statement and 5 on another give 15.
                totalCharge = totalCharge + receipts.Sum(s => s.RECEIPT_CHARGE)??0;

            }


            return totalCharge;
  

        }
        /// <summary>
        /// Owner receivables take only lines already attached to this RECEIVABLE_ID. Entity and
        /// customer receivables also take lines of the same billing entity or customer and owner
        /// whose RECEIVABLE_ID is "-". Any other contract type throws BusiException.
        /// </summary>
        public List<billing_receivable_detail> GetReceivableDetails(billing_receivable billing_receivable)
        {
            List<billing_receivable_detail> result = new List<billing_receivable_detail>();
            if (billing_receivable.CONTRACT_TYPE_SC == BillObjectType.Owner)

            {

                result = this._dbFactory.Context.billing_receivable_detail.Where(w => w.RECEIVABLE_ID == billing_receivable.RECEIVABLE_ID).ToList();

            }

            else if (billing_receivable.CONTRACT_TYPE_SC == BillObjectType.Entity)

            {

                result = this._dbFactory.Context.billing_receivable_detail.Where(w => w.BILLING_ENTITY_ID == billing_receivable.BILLING_ENTITY_ID && w.OWNER_ID == billing_receivable.OWNER_ID && (w.RECEIVABLE_ID == "-" || w.RECEIVABLE_ID == billing_receivable.RECEIVABLE_ID)).ToList();

            }

            else if (billing_receivable.CONTRACT_TYPE_SC == BillObjectType.Customer)

            {

                result = this._dbFactory.Context.billing_receivable_detail.Where(w => w.CUSTOMER_ID == billing_receivable.CUSTOMER_ID && w.OWNER_ID == billing_receivable.OWNER_ID && (w.RECEIVABLE_ID == "-" || w.RECEIVABLE_ID == billing_receivable.RECEIVABLE_ID)).ToList();

            }

            else
            {
                throw new BusiException("应收账单类型不存在");
            }

            return result;
        }
        /// <summary>
        /// 重算应收单金额
        /// </summary>
        /// <returns></returns>
        public decimal RecalculationReceivableDetialCharge(billing_receivable billing_receivable)
        {
            // Uses the same contract-type selection, so for entity and customer receivables the
            // lines with RECEIVABLE_ID "-" are recomputed as well.
            var details = GetReceivableDetails(billing_receivable);
            foreach (billing_receivable_detail deal in details)
            {
                // Nullable multiplication: if price or quantity is null the charge becomes null.
                // Example: price 2.5 and quantity 4 give 10.
                deal.RECEIVABLE_CHARGE = deal.BILLING_PRICE * deal.BILLING_QTY;
                this._dbFactory.Context.billing_receivable_detail.Update(deal);
            }

            // One SaveChanges commits all line updates together after the loop.
            this._dbFactory.Context.SaveChanges();
            // Null charges contribute nothing, and an empty selection returns 0.
            return details.Sum(s => s.RECEIVABLE_CHARGE) ?? 0;
             
        }
        /// <summary>
        /// 重算应收单金额
        /// </summary>
        /// <returns></returns>
        public decimal ReCalculation_Rec_Pay_Tax(billing_receivable billing_receivable)
        {
            //应收单明细金额合计
            decimal[] detialCharge_rec = { 0m, 0m,0m };
            // An array is used because the lambda must accumulate into captured storage. Index 0
            // holds the charge, 1 the tax and 2 their total. Example: lines (100, 6) and (null, 3)
            // give 100, 9 and 109.
            GetReceivableDetails(billing_receivable).ForEach(a => { detialCharge_rec[0] += a.RECEIVABLE_CHARGE ?? 0; detialCharge_rec[1] += a.TAX_CHARGE ?? 0; detialCharge_rec[2] += (a.RECEIVABLE_CHARGE ?? 0)+ (a.TAX_CHARGE??0); });
            billing_receivable.RECEIVABLE_CHARGE = detialCharge_rec[0];
            billing_receivable.TAX_CHARGE = detialCharge_rec[1];
            billing_receivable.TOTAL_RECEIVABLE_CHARGE = detialCharge_rec[2];
            // The receivable header is saved before the payable step begins, so its new totals are
            // committed on their own.
            this._dbFactory.Context.billing_receivable.Update(billing_receivable);
            this._dbFactory.Context.SaveChanges();

            //应付单明细金额合计
            decimal[] detialCharge_pay = { 0m, 0m };
            // Payable lines are found through their RECEIVABLE_ID, the same link
            // GetPayableByReceivable uses to locate the payable header.
            GetPayableDetails(billing_receivable).ForEach(a => { detialCharge_pay[0] += a.PAYABLE_CHARGE ?? 0; detialCharge_pay[1] += a.TAX_CHARGE ?? 0; });
            var billing_payable = GetPayableByReceivable(billing_receivable.RECEIVABLE_ID);
            // Only PAYABLE_CHARGE and TAX_CHARGE are set on the payable; no total is written on
            // this side.
            billing_payable.PAYABLE_CHARGE = detialCharge_pay[0];
            billing_payable.TAX_CHARGE = detialCharge_pay[1];
            this._dbFactory.Context.billing_payable.Update(billing_payable);
            this._dbFactory.Context.SaveChanges();

            // The method returns 0 in every case; its results are the totals written to the
            // receivable and payable entities.
            return 0;
        }


        /// <summary>
        /// Sums the charges of the lines chosen by the contract-type selection above, with null
        /// charges ignored and 0 for none.
        /// </summary>
        public decimal GetReceivableDetailCharge(billing_receivable billing_receivable)
        {
            return GetReceivableDetails(billing_receivable).Sum(s => s.RECEIVABLE_CHARGE) ?? 0;
        }
        /// <summary>
        /// 根据ID获取明细行
        /// </summary>
        /// <param name="lineId"></param>
        /// <returns></returns>
        public billing_receivable_detail GetReceivableDetailById(decimal lineId)
        {
            // FirstOrDefault returns null when no line has this LINE_ID.
            return this._dbFactory.Context.billing_receivable_detail.FirstOrDefault(w =>w.LINE_ID==lineId);
        }
        #endregion

      


        #region billing_payable_detail

        /// <summary>
        /// Selects lines by RECEIVABLE_ID, whereas RecalculationPayableDetialCharge selects by
        /// PAYABLE_ID.
        /// </summary>
        public List<billing_payable_detail> GetPayableDetails(billing_receivable billing_receivable)
        {
            List<billing_payable_detail> result = this._dbFactory.Context.billing_payable_detail.Where(w => w.RECEIVABLE_ID == billing_receivable.RECEIVABLE_ID).ToList();
    

            return result;
        }

        /// <summary>
        /// 重算应付单金额
        /// </summary>
        /// <returns></returns>
        public decimal RecalculationPayableDetialCharge(billing_payable billing_payable)
        {
            // Lines are matched to the payable by PAYABLE_ID here.
            List<billing_payable_detail> details = this._dbFactory.Context.billing_payable_detail.Where(w => w.PAYABLE_ID == billing_payable.PAYABLE_ID).ToList();

            foreach (billing_payable_detail deal in details)
            {
                // Same rule as for receivable lines: price times quantity, null if either is null.
                deal.PAYABLE_CHARGE = deal.BILLING_PRICE * deal.BILLING_QTY;
                this._dbFactory.Context.billing_payable_detail.Update(deal);
            }

            // All line updates are committed together, and the returned sum ignores null charges.
            this._dbFactory.Context.SaveChanges();
            return details.Sum(s => s.PAYABLE_CHARGE) ?? 0;

        }
    
        public decimal GetPayableDetailCharge(billing_receivable billing_receivable)
        {
            return GetPayableDetails(billing_receivable).Sum(s => s.PAYABLE_CHARGE) ?? 0;
        }
        /// <summary>
        /// 根据ID获取明细行
        /// </summary>
        /// <param name="lineId"></param>
        /// <returns></returns>
        public billing_payable_detail GetPayableDetailById(decimal lineId)
        {
            return this._dbFactory.Context.billing_payable_detail.FirstOrDefault(w =>w.LINE_ID==lineId);
        }
        #endregion

        #region billing_receivable

        public billing_receivable GetReceivableById(string id)
        {
            return this._dbFactory.Context.billing_receivable.FirstOrDefault(w => w.RECEIVABLE_ID == id);
        }


        /// <summary>
        /// 获取应收应付账单通过账单方上
        /// </summary>
        /// <param name="receivables"></param>
        /// <param name="payables"></param>
        private void PullBillTotalCharge(List<billing_receivable> receivables, List<billing_payable> payables)
        {
 
            List<billing_receivable> result = new List<billing_receivable>();
            // Rows sharing a RECEIVABLE_ID collapse into the first row of the group, which is
            // changed in place to carry the group's summed TOTAL_RECEIVABLE_CHARGE. Example: two
            // R1 rows of 30 and 20 leave the first with 50.
            receivables.GroupBy(g => g.RECEIVABLE_ID).ToList().ForEach(c =>
            {
                c.First().TOTAL_RECEIVABLE_CHARGE = c.Sum(s=>s.TOTAL_RECEIVABLE_CHARGE);

                result.Add(c.First());
            });
            // Reassigning the parameter affects only the rest of this method. The caller's list
            // keeps all its rows, though the first row of each group already carries the summed
            // total.
            receivables = result;

            // When at least one payable is not in New status, every payable group is processed,
            // including the New ones.
            if (payables.Any(w => w.STATUS != (decimal)CommonStatus.New))
            {
                payables.GroupBy(g => g.PAYABLE_ID).ToList().ForEach(c =>
                {
                    var payable = this.GetPayableById(c.Key);
                    // First throws if no deduplicated receivable carries this PAYABLE_ID.
                    billing_receivable rec = receivables.First(f => f.PAYABLE_ID == payable.PAYABLE_ID);
                    // The receivable's PAYABLE_CHARGE is copied into the payable's
                    // RECEIVABLE_CHARGE.
                    payable.RECEIVABLE_CHARGE = rec.PAYABLE_CHARGE;
                    // No SaveChanges is called here, so the change is only tracked by the context.
                    this._dbFactory.Context.Update(payable);
                });
                
            }
                
            

        }



        #endregion

        #region billing_receivable_detail


        /// <summary>
        /// Unlike the overload taking the entity, this overload matches only by RECEIVABLE_ID and
        /// never includes "-" lines.
        /// </summary>
        public List<billing_receivable_detail> GetReceivableDetails(string receivable_id)
        {
            return this._dbFactory.Context.billing_receivable_detail.Where(w => w.RECEIVABLE_ID==receivable_id).ToList();
        
        }
        #endregion

        #region billing_payable


        public billing_payable GetPayableById(string id)
        {
            return this._dbFactory.Context.billing_payable.FirstOrDefault(w => w.PAYABLE_ID == id);
        }

        /// <summary>
        /// The payable whose lines are linked to the receivable receivable_id (through the
        /// lines' RECEIVABLE_ID), or null when no payable line is.
        /// </summary>
        public billing_payable GetPayableByReceivable(string receivable_id)
        {
            // Takes the PAYABLE_ID of the first matching payable line. With no ordering, which
            // line is used when several match is up to the database.
            var payableId = this._dbFactory.Context.billing_payable_detail.Where(w => w.RECEIVABLE_ID == receivable_id).Select(s => s.PAYABLE_ID).FirstOrDefault();
            return payableId == null ? null : GetPayableById(payableId);
        }
        public decimal GetPayableDetailsCharge(billing_receivable receivable) {

            List < billing_payable_detail > payable_Details = new List<billing_payable_detail>();

            return payable_Details.Sum(a => a.PAYABLE_CHARGE).Value ;
                }


        #endregion



        #region   billing_rec_statement
        /// <summary>
        /// 根据应收单ID获取明细信息
        /// </summary>
        /// <param name="receivable_id"></param>
        /// <returns></returns>
        public List<billing_rec_statement> GetRecStatmentDetailsByRecId(string receivable_id)
        {
            return this._dbFactory.Context.billing_rec_statement.Where(w => w.RECEIVABLE_ID==receivable_id).ToList();
            
        }

        /// <summary>
        /// 根据应收单ID获取选中对账单明细
        /// </summary>
        /// <param name="receivable_id"></param>
        /// <returns></returns>
        public List<billing_rec_statement> GetStatmentDetailsByRecIdSelected(string receivable_id)
        {
            // The RECEIVABLE_ID filter runs in the query, while the O_BRS_UDF1 == "Y" filter runs
            // in memory after ToList.
            return this._dbFactory.Context.billing_rec_statement.Where(w => w.RECEIVABLE_ID==receivable_id).ToList().Where(n=>n.O_BRS_UDF1=="Y").ToList();
        }
        /// <summary>
        /// 根据对账单ID获取已选的对账单明细行
        /// </summary>
        /// <param name="statement_id"></param>
        /// <returns></returns>
        public List<billing_rec_statement> GetRecStatmentDetailSelectedByStatementId(string statement_id)
        {
            // Both conditions run in the database query here.
            return this._dbFactory.Context.billing_rec_statement.Where(w => w.O_BRS_UDF1 == "Y" && w.STATEMENT_ID == statement_id).ToList();
        }


        /// <summary>
        /// 根据对账单ID获取对账单收据明细行收据金额大于0的集合
        /// </summary>
        /// <param name="statement_id"></param>
        /// <returns></returns>
        public List<billing_statement_receipt> GetstatementReceiptsByStatementId(string statement_id)
        {
            // Only receipts with a positive charge are returned; zero, negative and null charges
            // are left out.
            return this._dbFactory.Context.billing_statement_receipt.Where(w => w.RECEIPT_CHARGE > 0 && w.STATEMENT_ID == statement_id).ToList();
        }
        #endregion

          #region billing_statement_receipt

        public List<billing_statement_receipt> GetReceiptDetailsByRecIdSelected(string receivable_id)
        {
            
            // Receipts are selected by RECEIVABLE_ID and the BSR_UDF2 == "Y" flag.
            return this._dbFactory.Context.billing_statement_receipt.Where(w => w.BSR_UDF2=="Y" && w.RECEIVABLE_ID==receivable_id).ToList();
        }

        /// <summary>
        /// 根据对账单收据明细ID获取收据明细已选行
        /// </summary>
        /// <param name="statement_id"></param>
        /// <returns></returns>
        public List<billing_statement_receipt> GetReceiptDetailsByStatementIdSelected(string statement_id)
        {

            // Same flag as above, but keyed by STATEMENT_ID.
            return this._dbFactory.Context.billing_statement_receipt.Where(w => w.BSR_UDF2 == "Y" && w.STATEMENT_ID == statement_id).ToList();
        }
        /// <summary>
        /// 根据对账单ID和费用类型获取收据明细集合
        /// </summary>
        /// <param name="statement_id"></param>
        /// <param name="charge_type_psc"></param>
        /// <returns></returns>
        public List<billing_statement_receipt> GetstatementReceiptsByStatementIdAndServiceType(string statement_id, string charge_type_psc)
        {
            return this._dbFactory.Context.billing_statement_receipt.Where(w => w.STATEMENT_ID == statement_id && w.CHARGE_TYPE_PSC==charge_type_psc).ToList();
        }

        #endregion


        
        #region   billing_statement_receipt
        /// <summary>
        /// 加载收据明细选中
        /// </summary>
        /// <param name="q"></param>
        /// <returns></returns>
        public ResultMsg LoadReceiveBySelect(BillingStatementReceiptEditDTO q)
        {
            // Wraps the list from ReturnQry in a success ResultMsg.
            return ResultMsg.SuccessMsg("执行成功",
                ReturnQry(q).ToList());
        }

        /// <summary>
        /// 分组返回选中的账单明细集合
        /// </summary>
        /// <param name="q"></param>
        /// <returns></returns>
        public List<billing_statement_receipt> ReturnQry(BillingStatementReceiptEditDTO q)
        {
            // Returns the receipts of the given statement with the given charge type, in database
            // order.
            List<billing_statement_receipt> data =
                GetstatementReceiptsByStatementIdAndServiceType(q.STATEMENT_ID, q.CHARGE_TYPE_PSC);

           return data;
        }
        #endregion


        /// <summary>
        /// 根据ID集合批量核销应收明细
        /// </summary>
        /// <param name="billing_receivable_details"></param>
        private void ConfirmedChargeByReceivableId(List<billing_receivable_detail> billing_receivable_details)
        {
            
            // Each line's CONFIRMED_CHARGE is set to its RECEIVABLE_CHARGE, with null becoming 0.
            // Lines are only marked with Update and nothing is saved here.
            billing_receivable_details.ForEach(u =>
            {
                if (u.RECEIVABLE_CHARGE == null)
                {
                    u.CONFIRMED_CHARGE = 0;
                }
                else {
                    u.CONFIRMED_CHARGE = u.RECEIVABLE_CHARGE;
                }

                this._dbFactory.Context.Update(u);
            });

        }
        #region billing_contract
        /// <summary>
        /// 根据ID获取合同实体
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public billing_contract GetBillingContractById(string id)
        {
            return this._dbFactory.Context.billing_contract.FirstOrDefault(w =>w.CONTRACT_ID==id);
        }

        /// <summary>
        /// 合同修改
        /// </summary>
        /// <param name="billing_contractEditDTO"></param>
        /// <returns></returns>
        public ResultMsg UpdateBillingContractEditDTO(BillingContractEditDTO billing_contractEditDTO)
        {
            billing_contract entity = ConvertValues.As(billing_contractEditDTO, new billing_contract());

            // The clause code is always overwritten with "20", whatever the DTO carries.
            entity.CONTRACT_CLAUSSE_SC = "20";

            List<billing_contract_payment_mode> mode_entitys = ConvertValues.For<BillingContractPaymentModeEditDTO, billing_contract_payment_mode>(billing_contractEditDTO.Payment_Modes);

            // Each payment mode's IO_TYPE takes the string form of the contract type.
            mode_entitys.ForEach(a => a.IO_TYPE = entity.CONTRACT_TYPE_SC.ToString());

            var line_list = ConvertValues.For<BillingContractDetailEditDTO, billing_contract_detail>(billing_contractEditDTO.Details);
            // New lines take CONTRACT_ID from the DTO, while the old lines are looked up through
            // the converted entity's CONTRACT_ID.
            line_list.ForEach(a => a.CONTRACT_ID = billing_contractEditDTO.CONTRACT_ID);
            List<billing_contract_detail> details = this._dbFactory.Context.billing_contract_detail.Where(n => n.CONTRACT_ID == entity.CONTRACT_ID).ToList();
            // The existing lines are deleted and committed before the new set is inserted. The
            // contract ends up with exactly the DTO's lines, and any line missing from the DTO is
            // removed.
            this._dbFactory.Context.billing_contract_detail.RemoveRange(details);
            this._dbFactory.Context.SaveChanges();
            this._dbFactory.Context.billing_contract_detail.AddRange(line_list);
            this._dbFactory.Context.SaveChanges();
            // The contract header is saved last, through the factory rather than the context.
            this._dbFactory.SaveChanges(entity);


            return ResultMsg.SuccessMsg("执行成功");
        }


        /// <summary>
        /// 获取最新的费率价格
        /// </summary>
        /// <returns></returns>
        public List<v_contract_rate_list> FetchContractRateList(string rate_id, string contract_id)
        {


            return this._dbFactory.Context.v_contract_rate_list.Where(w => w.CONTRACT_ID == contract_id && w.RATE_ID == rate_id).ToList();


        }


        /// <summary>
        /// 合同明细服务
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="contract_id"></param>
        /// <returns></returns>
        public List<v_contract_rate_list> FetchContractRateDetList(DataTable dt,string contract_id)
        {
            List<v_contract_rate_list> result = new List<v_contract_rate_list>();
            // Runs one query per row, using column "L" as RATE_ID. Only the first match is kept
            // and rows with no match are skipped. Example: three rows with one unmatched give two
            // results.
            foreach (DataRow row in dt.Rows)
            {
                
                var data = this._dbFactory.Context.v_contract_rate_list.Where(w => w.CONTRACT_ID == contract_id && w.RATE_ID == row["L"].ToString()).ToList();
                if (data !=null && data.Count > 0 && data[0]!=null) { 
                result.Add(data[0]);
                }
            }

            return result;


        }

        /// <summary>
        /// 获取合同对应费率明细价格
        /// </summary>
        /// <param name="contract_id"></param>
        /// <returns></returns>
        public List<v_contract_rate_list> GetContractRateList(string contract_id)
        {


            return this._dbFactory.Context.v_contract_rate_list.Where(w =>w.CONTRACT_ID==contract_id).ToList();


        }

        /// <summary>
        /// 获取全部费率明细
        /// </summary>
        /// <returns></returns>
        public List<billing_rate_detail> GetAllRatedetails()
        {


            // Loads the whole rate-detail table into memory.
            return this._dbFactory.Context.billing_rate_detail.ToList();


        }
        #endregion

        #region 费率相关接口
        /// <summary>
        /// 计算费率
        /// </summary>
        /// <param name="rate_id"></param>
        /// <param name="time_frame_id"></param>
        /// <param name="price_methed_id"></param>
        /// <returns></returns>
        public decimal CalculationRate(string rate_id,string time_frame_id,string price_methed_id) {

            // Adds up PRICE over every charge row of the rate; time_frame_id takes no part.
            // Example: prices 5 and 7 with no price method give 12.
            List<v_contract_rate_charge> datas= this._dbFactory.Context.v_contract_rate_charge.Where(w => w.RATE_ID == rate_id ).ToList();

            decimal result = 0M;

            // IsNullOrEmpty also covers null, so either an empty or a missing method adds the raw
            // prices.
            datas.ForEach(c => {if (price_methed_id==null|| string.IsNullOrEmpty(price_methed_id)) {
                    result += c.PRICE;
                }
                else {

                    result += CalculationByPriceMethod(c.PRICE,price_methed_id, c.RATE_ID);
                }
            
            });

            return result;

        }

        /// <summary>
        /// 根据计价方法计算价格
        /// </summary>
        /// <param name="price"></param>
        /// <param name="price_methed_id"></param>
        /// <param name="rate_id"></param>
        /// <returns></returns>
        private decimal CalculationByPriceMethod(decimal price,string price_methed_id, string rate_id) {
            // An unknown price method id yields 0 for that row.
            billing_price_method price_method = this._dbFactory.Context.billing_price_method.FirstOrDefault(w => w.PRICE_METHOD_ID==price_methed_id);
            if (price_method!=null) {

                // The quantity branch needs a rate id starting with "S" and at least two
                // characters long, plus a method whose charge type is "SC01".
                if (rate_id.Length >= 2 && rate_id.StartsWith("S") && "SC01".Equals(price_method.CHARGE_TYPE_PSC))//作业费按数量计算
                {
                    return CalculateOperationByQty(price_methed_id, price);

                }
                else if ("SC02".Equals(price_method.CHARGE_TYPE_PSC))
                {
                    // Charge type "SC02" yields 0, as does every other combination.
                    return 0;
                }



                return 0;

            }


            return 0;
        }

        /// <summary>
        /// 计算作业费按数量计算
        /// </summary>
        /// <returns></returns>
        private decimal CalculateOperationByQty(string price_method,decimal price) {
            // Receives the method id, not the entity; it is trimmed so ids padded with spaces
            // still match.
            price_method =price_method.Trim();
            string[] prices;
            decimal ret = 0;
            switch (price_method)
            {
                // Unrecognised method ids return the price unchanged.
                default:
                    ret = price;
                    break;
                case "QTYPRICE":
                    // The price is turned into text, split on "@" and each part added up. A plain
                    // decimal such as 12.5 gives the single part "12.5", so the result is 12.5.
                    prices = price.ToString().Split("@");
                    foreach (String price1 in prices)
                    {
                        ret += Convert.ToDecimal(price1);
                    }
                    break;
                case "QTYFIRSTPRICE":
                    // Takes only the first "@" part, which for a plain decimal is the price
                    // itself.
                    prices = price.ToString().Split("@");
                    ret = Convert.ToDecimal(prices[0]);
                    break;
            }

            return ret;

        }



        /// <summary>
        /// 获取仓库(S54特殊，其他以'S'开头)费率表数据
        /// </summary>
        /// <returns></returns>
        public List<v_contract_rate_list> GetContractRateListBut54() {

            // Keeps rate ids starting with "S" except those starting with "S54". Example: "S01" is
            // kept, while "S54" and "S540" are dropped.
            return this._dbFactory.Context.v_contract_rate_list.Where(w =>w.RATE_ID.StartsWith("S")&&!w.RATE_ID.StartsWith("S54")).ToList();

        }
        #endregion

        /// <summary>
        /// Receives the IDbFactory by constructor injection and keeps it in _dbFactoryValue.
        /// </summary>
        public BillingService(IDbFactory dbFactory)
        {
            _dbFactoryValue = dbFactory;
        }
    }
}
