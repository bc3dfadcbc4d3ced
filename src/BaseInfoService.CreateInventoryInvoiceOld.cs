/*
 * Runs storage billing over inventory-history rows: it loads the matching history records and the
 * currently active storage rates, then bills each inventory day separately for four party kinds in
 * a fixed order (owner, billing entity, customer, vendor). For every party with a rate on a day,
 * one representative record is passed to BillingService.BuildInventoryCharge, and the receivable
 * and payable rows it reports are stamped with that record's RECEIPT_ID. Each day ends by handing
 * the search parameters to SetInventoryHistory and committing the unit of work. The history DTOs
 * are shared mutable state across the four blocks, and every outcome is returned as one
 * accumulated message string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Autofac;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.MultiLanguage;

using System.Data;

using Quantum.FrameWorkCore.BaseClass.Service;

using SCM.WMS7.DTO.Edit;

using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;

using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO;
using System.Collections.Concurrent;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Configration;


using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Exceptions;
using SCM.WMS7.DTO.Input;
using SCM.WMS7.DTO.View;
using Panda.DynamicWebApi.Attributes;
namespace SCM.WMS7.Service
{
    public partial class BaseInfoService: Quantum.FrameWorkCore.BaseClass.Service.BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        
        /// <summary>
        /// Returns a semicolon-separated text report and does not throw for billing failures; the
        /// one early exit is a missing receipt filter when isTrackReceipt is true. The caller's
        /// hissearchParameters may be changed in place, because a default condition is added to its
        /// Items when it has none.
        /// </summary>
        public string CreateInventoryInvoiceTrackReceipt_old(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters hissearchParameters, Quantum.Framework.IWmsWorkContext unity, bool isTrackReceipt = false)
        {
            // Collects the day-by-day results, the summary counts and any exception message, and
            // is both logged and returned at the end.
            StringBuilder strError = new StringBuilder();
            // All repositories and services come from the same work context, so the updates made
            // through crud and the charges built by serviceBilling are expected to be saved by the
            // unitWork resolved below.
            var repo_his = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<SCM.WMS7.Model.Models.inventory_history>>();
            var repo_rate = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<v_contract_rate_charge>>();
            var repo_rate2 = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<v_contract_rate_charge2>>();
            var serviceBilling = unity.Resolve<BillingService>();
            var crud = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
           

            // Committed once per inventory day inside the loop, not once at the end.
            var unitWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            // In receipt-tracking mode the caller must already have put a RECEIPT_ID condition in
            // the query. A condition with a null value counts as missing.
            if (isTrackReceipt)
            {
                var receiptFilter = hissearchParameters.QueryModel.Items.FirstOrDefault(f => f.Field == "RECEIPT_ID");
                if (receiptFilter == null || receiptFilter.Value == null)
                {
                    // Returns before any history is read or any rate is loaded, so nothing is
                    // billed or committed.
                    return C.R("BaseInfoService_000237");
                }

                LogEx.LogInfo(string.Format(C.R("BaseInfoService_000276..."), receiptFilter.Value.ToString()));
            }
            // The IS_BILLING = "N" default is added only when there are no conditions at all. Any
            // caller-supplied condition, including the RECEIPT_ID one in tracking mode, suppresses
            // it.
            if (hissearchParameters.QueryModel.Items.Count == 0)
                hissearchParameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("IS_BILLING", Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EqualTo, "N"));
            // Only the page described by hissearchParameters is loaded, not every matching history
            // row.
            var hislist = repo_his.GetByPage(hissearchParameters).ToList();
            var queries = new List<SCM.WMS7.DTO.Edit.InventoryHistoryQueryDTO>();
            // The mapped DTOs, not the entities, are what the rest of the method groups and
            // changes, so blanking fields later touches only these objects.
            WmsAutoMapper.Mapper.Map(hislist, queries);
            // With no history rows, only the localized message in the else branch is added to the
            // report. No rates are loaded and nothing is committed.
            if (queries.Count > 0)
            {
                try
                {
                    // Keeps storage rates whose contract is active and whose contract dates cover
                    // the present moment. A null rate start or end date counts as open-ended, so a
                    // rate with both dates null passes whenever its contract does.
                    var rates = repo_rate.GetByQuery(q => q.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Storage && q.EFFECTIVE_DATE <= DateTime.Now && q.EXPIRATION_DATE >= DateTime.Now &&
                                              ((q.RATE_EFFECTIVE_DATE <= DateTime.Now) || (q.RATE_EFFECTIVE_DATE == null)) && ((q.RATE_EXPIRATION_DATE >= DateTime.Now) || (q.RATE_EXPIRATION_DATE == null)) && q.STATUS == (decimal)ContractStatus.Active);
                    // Applies the same filter to the second rate view so both sources follow one
                    // set of date and status rules before they are merged.
                    var rates2 = repo_rate2.GetByQuery(q => q.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Storage && q.EFFECTIVE_DATE <= DateTime.Now && q.EXPIRATION_DATE >= DateTime.Now &&
                                                   ((q.RATE_EFFECTIVE_DATE <= DateTime.Now) || (q.RATE_EFFECTIVE_DATE == null)) && ((q.RATE_EXPIRATION_DATE >= DateTime.Now) || (q.RATE_EXPIRATION_DATE == null)) && q.STATUS == (decimal)ContractStatus.Active);
                    // The second view's rows are mapped into the first view's type so one list can
                    // hold both and be passed to UnionRate.
                    rates.AddRange(WmsAutoMapper.Mapper.Map<List<v_contract_rate_charge>>(rates2));
                    rates = CommonMethod.UnionRate(rates);//防止出现 通过客户明细，当客户存在过多合约时，客户明细里的信息会因为客户规则的原因，被视为几个不同的客户导致客户合约算出来是不唯一的
                    // Each distinct INV_DAY becomes one billing pass. For example, five history
                    // rows spread over two days give two passes, and the summary below is
                    // formatted with 5 and 2.
                    var groups = queries.GroupBy(q => q.INV_DAY);
                    strError.Append(string.Format(C.R("BaseInfoService_000277"), queries.Count, groups.Count()));
                    LogEx.LogInfo(string.Format(C.R("BaseInfoService_000277"), queries.Count, groups.Count()));
                    // The try block wraps this whole loop, so an exception on one day ends the
                    // loop there and later days are not processed in this call.
                    foreach (var group in groups)
                    {
                        // Only TOTAL_CHARGE is used, as a running sum of every party charge built
                        // for this day, and it decides which of the two day messages is appended.
                        BillingCharge AllbillingCharge = new BillingCharge();
                        //存货人
                        #region
                        var slist = rates.Where(q => q.CONTRACT_TYPE_SC == BillObjectType.Owner).ToList();
                        // Rates are filtered by contract type again for each day, even though the
                        // rate list itself does not change between days.
                        if (slist.Count > 0)
                        {
                            //取封装后数据来计算
                            slist = CommonMethod.EliminateRate(slist, unity);
                            // Logs the distinct RATE_ID values that are left after EliminateRate,
                            // which helps when a party is skipped for having no matching rate.
                            LogEx.LogInfo(C.R("BaseInfoService_000278:") + String.Join(",", slist.Select(s => s.RATE_ID).Distinct().ToArray()));
                            // Only this day's records are grouped by owner. For example, rows for
                            // owners A, A and B on one day give two groups, and a group is billed
                            // only if some owner rate has A or B as its CHARGE_OBJECT_ID.
                            var items_Owner = queries.Where(q => q.INV_DAY == group.Key).GroupBy(q => q.OWNER_ID);
                            foreach (var billingitem in items_Owner)
                            {
                                // Records with no owner form a group with a null or empty key, and
                                // that group is never billed here.
                                if (!string.IsNullOrEmpty(billingitem.Key))
                                {
                                    // Requires at least one remaining owner-type rate charged to
                                    // this exact owner id. Otherwise the owner gets no storage
                                    // charge for the day.
                                    if (slist.Where(q => q.CHARGE_OBJECT_ID == billingitem.Key).ToList().Count > 0)
                                    {
                                        // Only the first record of the owner's group is sent to
                                        // BuildInventoryCharge, so the group is billed once per
                                        // day and not once per row.
                                        var item = billingitem.FirstOrDefault();
                                        // Blanks the other party ids so the charge is built for
                                        // the owner alone. This changes the shared DTO, so later
                                        // blocks in this day's pass group this record under an
                                        // empty key for those fields, which makes the block order
                                        // matter.
                                        item.BILLING_ENTITY_ID = string.Empty;
                                        item.CUSTOMER_ID = string.Empty;
                                        item.VENDOR_ID = string.Empty;
                                        item.CARRIER_ID = string.Empty;

                                        // If several rates share this CHARGE_OBJECT_ID, the first
                                        // one decides the billing period.
                                        var receiceivperd = slist.Where(q => q.CHARGE_OBJECT_ID == billingitem.Key).FirstOrDefault();

                                        // The period comes from the chosen rate and is then
                                        // checked against the inventory day and the current time.
                                        var billingQuery = SCM.WMS7.Service.Common.BillingCommon.GetInventoryBillingPeriod(unity, receiceivperd);

                                        // Decides whether the period allows billing this inventory
                                        // day now. The check is per party, so one owner can be
                                        // billed on a day while another is deferred.
                                        var    isOkBilling = SCM.WMS7.Service.Common.BillingCommon.IsOkToRunBilling(group.Key, DateTime.Now, billingQuery);
                                        if (!isOkBilling)
                                        {
                                       
                                            // Skips only this owner, and the loop moves on to the
                                            // next owner group.
                                            continue;
                                        }
                                        // isTrackReceipt is passed on, so receipt-tracking mode
                                        // can change how the charge is built.
                                        var billingChargeOwner = serviceBilling.BuildInventoryCharge(unity, item, isTrackReceipt, BillObjectType.Owner);




                                        // A null result adds nothing to the day's total and leaves
                                        // no receivable or payable rows to stamp.
                                        if (billingChargeOwner != null)
                                        {
                                            // Adds this owner's charge to the day total that picks
                                            // the day message below.
                                            AllbillingCharge.TOTAL_CHARGE += billingChargeOwner.TOTAL_CHARGE;

                                            // Receivable ids are made distinct before the lookup,
                                            // so a row listed more than once is updated only once.
                                            if (billingChargeOwner.RECEIVABLE_IDS.Count > 0)
                                            {
                                                // The ids are copied to a list so the Contains call
                                                // inside the query works on a fixed set.
                                                var ids = billingChargeOwner.RECEIVABLE_IDS.Distinct().ToList();
                                                var receivables = crud.GetByQuery<billing_receivable>(q => ids.Contains(q.RECEIVABLE_ID));
                                                if (receivables.Count > 0)
                                                {
                                                    receivables.ForEach(f =>
                                                    {
                                                        // Links each new receivable row to the receipt of
                                                        // the record that was billed. In tracking mode this
                                                        // is the receipt given in the filter.
                                                        f.RECEIVABLE_UDF10 = item.RECEIPT_ID;
                                                        crud.Update(f);
                                                    });
                                                }
                                                
                                            }
                                            // Payables are stamped the same way as receivables,
                                            // through PAYABLE_UDF10 instead of RECEIVABLE_UDF10.
                                            if (billingChargeOwner.PAYABLE_IDS.Count > 0)
                                            {
                                                var ids = billingChargeOwner.PAYABLE_IDS.Distinct().ToList();
                                                var receivables = crud.GetByQuery<billing_payable>(q => ids.Contains(q.PAYABLE_ID));
                                                if (receivables.Count > 0)
                                                {
                                                    receivables.ForEach(f =>
                                                    {
                                                        // The same RECEIPT_ID is written to payable rows, so
                                                        // both sides of the charge point to the same source
                                                        // receipt.
                                                        f.PAYABLE_UDF10 = item.RECEIPT_ID;
                                                        crud.Update(f);
                                                    });
                                                }
                                               
                                            }

                                        }
                                    }
                                }
                            }


                        }
                        #endregion

                        //客户实体
                        #region
                        slist = rates.Where(q => q.CONTRACT_TYPE_SC == BillObjectType.Entity).ToList();
                        // The entity block follows the owner block step for step, apart from the
                        // contract type, the grouping key and the object type passed to
                        // BuildInventoryCharge.
                        if (slist.Count > 0)
                        {
                            slist = CommonMethod.EliminateRate(slist, unity);
                            LogEx.LogInfo(C.R("BaseInfoService_000250:") + String.Join(",", slist.Select(s => s.RATE_ID).Distinct().ToArray()));
                            // The grouping sees any BILLING_ENTITY_ID values already blanked by
                            // the owner block on its representative records.
                            var items_Entity = queries.Where(q => q.INV_DAY == group.Key).GroupBy(q => q.BILLING_ENTITY_ID);
                            foreach (var billingitem in items_Entity)
                            {
                                if (!string.IsNullOrEmpty(billingitem.Key))
                                {
                                    if (slist.Where(q => q.CHARGE_OBJECT_ID == billingitem.Key).ToList().Count > 0)
                                    {
                                        var item = billingitem.FirstOrDefault();
                                        // Clears the owner id along with the others, so the charge
                                        // is built only for the billing entity.
                                        item.OWNER_ID = string.Empty;
                                        item.CUSTOMER_ID = string.Empty;
                                        item.VENDOR_ID = string.Empty;
                                        item.CARRIER_ID = string.Empty;


                                        var receiceivperd = slist.Where(q => q.CHARGE_OBJECT_ID == billingitem.Key).FirstOrDefault();

                                        var billingQuery = SCM.WMS7.Service.Common.BillingCommon.GetInventoryBillingPeriod(unity, receiceivperd);
                                        var isOkBilling = SCM.WMS7.Service.Common.BillingCommon.IsOkToRunBilling(group.Key, DateTime.Now, billingQuery);
                                        if (!isOkBilling)
                                        {
                                          
                                            continue;
                                        }
                                        // Builds the entity charge. Its receivable and payable
                                        // rows are stamped the same way as in the owner block.
                                        var billingChargeEntity = serviceBilling.BuildInventoryCharge(unity, item, isTrackReceipt, BillObjectType.Entity);




                                        if (billingChargeEntity != null)
                                        {
                                            AllbillingCharge.TOTAL_CHARGE += billingChargeEntity.TOTAL_CHARGE;

                                            if (billingChargeEntity.RECEIVABLE_IDS.Count > 0)
                                            {
                                                var ids = billingChargeEntity.RECEIVABLE_IDS.Distinct().ToList();
                                                var receivables = crud.GetByQuery<billing_receivable>(q => ids.Contains(q.RECEIVABLE_ID));
                                                if (receivables.Count > 0)
                                                {
                                                    receivables.ForEach(f =>
                                                    {
                                                        f.RECEIVABLE_UDF10 = item.RECEIPT_ID;
                                                        crud.Update(f);
                                                    });
                                                }
                                              
                                            }
                                            if (billingChargeEntity.PAYABLE_IDS.Count > 0)
                                            {
                                                var ids = billingChargeEntity.PAYABLE_IDS.Distinct().ToList();
                                                var receivables = crud.GetByQuery<billing_payable>(q => ids.Contains(q.PAYABLE_ID));
                                                if (receivables.Count > 0)
                                                {
                                                    receivables.ForEach(f =>
                                                    {
                                                        f.PAYABLE_UDF10 = item.RECEIPT_ID;
                                                        crud.Update(f);
                                                    });
                                                }
                                               
                                            }

                                        }
                                    }
                                }
                            }

                        }

                        #endregion
                        //付款人
                        #region
                        slist = rates.Where(q => q.CONTRACT_TYPE_SC == BillObjectType.Customer).ToList();
                        if (slist.Count > 0)
                        {
                            slist = CommonMethod.EliminateRate(slist, unity);
                            LogEx.LogInfo(C.R("BaseInfoService_000278:") + String.Join(",", slist.Select(s => s.RATE_ID).Distinct().ToArray()));
                            // The customer grouping uses CUSTOMER_ID values that the owner or
                            // entity block may already have cleared on its representative records.
                            var items_Customer = queries.Where(q => q.INV_DAY == group.Key).GroupBy(q => q.CUSTOMER_ID);
                            foreach (var billingitem in items_Customer)
                            {
                                if (!string.IsNullOrEmpty(billingitem.Key))
                                {
                                    if (slist.Where(q => q.CHARGE_OBJECT_ID == billingitem.Key).ToList().Count > 0)
                                    {
                                        var item = billingitem.FirstOrDefault();
                                        // Keeps only CUSTOMER_ID set on the representative record.
                                        item.OWNER_ID = string.Empty;
                                        item.BILLING_ENTITY_ID = string.Empty;
                                        item.VENDOR_ID = string.Empty;
                                        item.CARRIER_ID = string.Empty;

                                        var receiceivperd = slist.Where(q => q.CHARGE_OBJECT_ID == billingitem.Key).FirstOrDefault();

                                        var billingQuery = SCM.WMS7.Service.Common.BillingCommon.GetInventoryBillingPeriod(unity, receiceivperd);
                                        var isOkBilling = SCM.WMS7.Service.Common.BillingCommon.IsOkToRunBilling(group.Key, DateTime.Now, billingQuery);
                                        if (!isOkBilling)
                                        {
                                           
                                            continue;
                                        }

                                        // Built with the customer object type, and its receivable
                                        // and payable ids are linked back to the receipt below.
                                        var billingChargeCustomer = serviceBilling.BuildInventoryCharge(unity, item, isTrackReceipt, BillObjectType.Customer);



                                        if (billingChargeCustomer != null)
                                        {
                                            AllbillingCharge.TOTAL_CHARGE += billingChargeCustomer.TOTAL_CHARGE;

                                            #region 更新单据来源

                                            if (billingChargeCustomer.RECEIVABLE_IDS.Count > 0)
                                            {
                                                var ids = billingChargeCustomer.RECEIVABLE_IDS.Distinct().ToList();
                                                var receivables = crud.GetByQuery<billing_receivable>(q => ids.Contains(q.RECEIVABLE_ID));
                                                if (receivables.Count > 0)
                                                {
                                                    receivables.ForEach(f =>
                                                    {
                                                        f.RECEIVABLE_UDF10 = item.RECEIPT_ID;
                                                        crud.Update(f);
                                                    });
                                                }

                                            }
                                            if (billingChargeCustomer.PAYABLE_IDS.Count > 0)
                                            {
                                                var ids = billingChargeCustomer.PAYABLE_IDS.Distinct().ToList();
                                                var receivables = crud.GetByQuery<billing_payable>(q => ids.Contains(q.PAYABLE_ID));
                                                if (receivables.Count > 0)
                                                {
                                                    receivables.ForEach(f =>
                                                    {
                                                        f.PAYABLE_UDF10 = item.RECEIPT_ID;
                                                        crud.Update(f);
                                                    });
                                                }

                                            }

                                            #endregion
                                        }
                                    }
                                }
                            }

                        }
                        #endregion
                        //供应商
                        #region
                        slist = rates.Where(q => q.CONTRACT_TYPE_SC == BillObjectType.Vendor).ToList();
                        if (slist.Count > 0)
                        {
                            slist = CommonMethod.EliminateRate(slist, unity);
                            LogEx.LogInfo(C.R("BaseInfoService_000266:") + String.Join(",", slist.Select(s => s.RATE_ID).Distinct().ToArray()));
                            // Vendor is the last block, so its grouping sees the blanks written by
                            // all three earlier blocks.
                            var items_Vendor = queries.Where(q => q.INV_DAY == group.Key).GroupBy(q => q.VENDOR_ID);
                            foreach (var billingitem in items_Vendor)
                            {
                                if (!string.IsNullOrEmpty(billingitem.Key))
                                {
                                    if (slist.Where(q => q.CHARGE_OBJECT_ID == billingitem.Key).ToList().Count > 0)
                                    {
                                        var item = billingitem.FirstOrDefault();
                                        // Leaves only VENDOR_ID set before the vendor charge is
                                        // built.
                                        item.OWNER_ID = string.Empty;
                                        item.CUSTOMER_ID = string.Empty;
                                        item.BILLING_ENTITY_ID = string.Empty;
                                        item.CARRIER_ID = string.Empty;

                                        var receiceivperd = slist.Where(q => q.CHARGE_OBJECT_ID == billingitem.Key).FirstOrDefault();

                                        var billingQuery = SCM.WMS7.Service.Common.BillingCommon.GetInventoryBillingPeriod(unity, receiceivperd);
                                        var isOkBilling = SCM.WMS7.Service.Common.BillingCommon.IsOkToRunBilling(group.Key, DateTime.Now, billingQuery);
                                        if (!isOkBilling)
                                        {
                                            
                                            continue;
                                        }

                                        // The charge total and the receipt stamping follow the
                                        // same rules as in the other three blocks.
                                        var billingChargeVendor = serviceBilling.BuildInventoryCharge(unity, item, isTrackReceipt, BillObjectType.Vendor);



                                        if (billingChargeVendor != null)
                                        {
                                            AllbillingCharge.TOTAL_CHARGE += billingChargeVendor.TOTAL_CHARGE;

                                            #region 更新单据来源

                                            if (billingChargeVendor.RECEIVABLE_IDS.Count > 0)
                                            {
                                                var ids = billingChargeVendor.RECEIVABLE_IDS.Distinct().ToList();
                                                var receivables = crud.GetByQuery<billing_receivable>(q => ids.Contains(q.RECEIVABLE_ID));
                                                if (receivables.Count > 0)
                                                {
                                                    receivables.ForEach(f =>
                                                    {
                                                        f.RECEIVABLE_UDF10 = item.RECEIPT_ID;
                                                        crud.Update(f);
                                                    });
                                                }

                                            }
                                            if (billingChargeVendor.PAYABLE_IDS.Count > 0)
                                            {
                                                var ids = billingChargeVendor.PAYABLE_IDS.Distinct().ToList();
                                                var receivables = crud.GetByQuery<billing_payable>(q => ids.Contains(q.PAYABLE_ID));
                                                if (receivables.Count > 0)
                                                {
                                                    receivables.ForEach(f =>
                                                    {
                                                        f.PAYABLE_UDF10 = item.RECEIPT_ID;
                                                        crud.Update(f);
                                                    });
                                                }

                                            }

                                            #endregion
                                        }
                                    }
                                }
                            }


                        }
                        #endregion
                        // Runs once per day after all four party blocks, whether or not any charge
                        // was built. It receives the day key and the same search parameters used
                        // to load the history.
                        serviceBilling.SetInventoryHistory(unity, group.Key, null, hissearchParameters, null);
                        LogEx.LogInfo(C.R("BaseInfoService_000279"));



                        // The day is reported as charged only when the summed total is positive.
                        // Zero, including a day where every party was skipped, gets the other
                        // message.
                        if (AllbillingCharge.TOTAL_CHARGE > 0)
                        {



                            // Each day adds one entry, prefixed by its INV_DAY value, to the
                            // report.
                            strError.Append(group.Key + C.R(": BaseInfoService_000263;"));
                        }
                        else
                        {
                            strError.Append(group.Key + C.R("BaseInfoService_000264;"));
                        }

                        // Commits this day's changes before the next day starts, so a later
                        // exception does not undo days already committed by this call.
                        unitWork.Commit();

                    }
                }
                catch (Exception e)
                {
                    // Only the exception message goes into the report. The exception is not
                    // rethrown, so the caller sees the failure only in the returned text.
                    strError.Append(e.Message + ";");

                }
            }
            else
            {
                // Added when the search finds no history rows to bill.
                strError.Append(C.R("BaseInfoService_000280;"));
            }

            // The whole report is logged once, right before it is returned.
            LogEx.LogInfo(string.Format(C.R("BaseInfoService_000275..."), strError.ToString()));

            // The caller gets the accumulated text: the summary counts, one entry per day
            // processed and any exception message.
            return strError.ToString();
        }
    }
}
