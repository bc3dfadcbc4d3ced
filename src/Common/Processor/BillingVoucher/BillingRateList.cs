/*
 * Finds the contract rates that apply to a receivable or payable billing line, and rebuilds
 * charges for the business document behind it. The GetRateList overloads build a RateContractType
 * from the header and detail, then call GetRateByQueryString to load candidate rates and their
 * billing_rate_filter rows. They narrow the candidates by the detail rate's transport-mode
 * constraint and by an exact match of its filter rows. GetRateData and RecalculateRateData switch
 * on the same BusinessType strings: the first loads the document by id as its edit DTO, and the
 * second passes that DTO to the matching BillingService builder.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.BillingVoucher
{
    public class BillingRateList
    {
        /// <summary>
        /// Work context from the constructor, passed on to every BillingService builder call.
        /// </summary>
        protected Quantum.Framework.IWmsWorkContext aiwi;
        /// <summary>
        /// Repository resolved from aiwi; all rate, constraint and filter queries in this class go
        /// through it.
        /// </summary>
        protected Quantum.FrameWorkCore.EFEx.CrudRepositoryBase aiwj;
        BillingService _billingService;

        /// <summary>
        /// Resolves the repository and the BillingService from the given context, so both depend on
        /// what that context has registered.
        /// </summary>
        public BillingRateList(Quantum.Framework.IWmsWorkContext unity)
        {
            aiwi = unity;
            aiwj = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            _billingService = unity.Resolve<BillingService>();
        }
        /// <summary>
        /// Created with the instance rather than taken from the context; only GetRateData reads
        /// through its DataContext.
        /// </summary>
        Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> _unitofWork = new Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>();
        /// <summary>
        /// Returns the candidate rates for a receivable detail that keep the same transport-mode
        /// constraint and the same filter rows as the detail's own RATE_ID. An empty list means no
        /// rate qualifies. ratefilterlist must hold the detail rate's filter rows, because only
        /// entries whose RATE_ID equals detailModel.RATE_ID are used.
        /// </summary>
        protected List<v_contract_rate_charge> GetRateList(billing_receivable rateModel, billing_receivable_detail detailModel, List<billing_rate_filter> ratefilterlist)
        {
            List<billing_rate_filter> rateFilter2 = new List<billing_rate_filter>();
            // Header fields select the contract and business type, and the detail adds the charge
            // type; all of these become query conditions in GetRateByQueryString.
            RateContractType rateType = new RateContractType
            {
                BusinessType = rateModel.BILLING_BUSINESS_TYPE_SC,
                TypeSC = rateModel.CONTRACT_TYPE_SC,
                ObjectId = rateModel.CHARGE_OBJECT_ID,
                ReceiveType = ReceivableType.Receivable,
                ChargeType = detailModel.CHARGE_TYPE_SC
            };
            var rateid = detailModel.RATE_ID;
            // Constraint of the detail's own rate, which is used as the reference when narrowing
            // the candidates.
            var constraint = aiwj.Get<billing_rate_constraint>(q => q.RATE_ID == rateid);
            // RECEIVABLE_DATE is read with .Value, so a header without a receivable date throws
            // InvalidOperationException here. rateFilter2 comes back holding the filter rows of
            // every candidate rate.
            var ratelist = GetRateByQueryString(aiwi, rateType, ref rateFilter2, rateModel.RECEIVABLE_DATE.Value);
            // Transport-mode narrowing applies only when the detail's rate has a constraint with a
            // non-empty TRANSPORT_MODE_ID; otherwise all candidates go on to filter matching.
            if (constraint != null && !string.IsNullOrEmpty(constraint.TRANSPORT_MODE_ID))
            {
                List<string> _rateids = ratelist.Select(s => s.RATE_ID).Distinct().ToList();
                string transportmodeid = constraint.TRANSPORT_MODE_ID;
                // One query returns the constraints of all candidate rates that carry the same
                // transport mode. Candidates with no such constraint row are dropped by the Where
                // below.
                List<billing_rate_constraint> constraintsSame = aiwj.GetByQuery<billing_rate_constraint>(q => _rateids.Contains(q.RATE_ID) && q.TRANSPORT_MODE_ID == transportmodeid, true);
                if (constraintsSame.Count > 0)
                {
                    List<string> torateids = constraintsSame.Select(s => s.RATE_ID).ToList();
                    ratelist = ratelist.Where(w => torateids.Contains(w.RATE_ID)).ToList();
                }
                else
                {
                    // No candidate shares the transport mode, so the filter step is skipped and an
                    // empty result is returned.
                    return new List<v_contract_rate_charge>();
                }
            }
            // Every property that the cache returns for billing_rate_filter takes part in the
            // comparison below.
            var filtertype = ReflectionTool.GetPropertyInfosFromCache(typeof(billing_rate_filter));
            var filterlistTemp = ratefilterlist.Where(w => w.RATE_ID == detailModel.RATE_ID).ToList();
            // If the detail's rate has no filter rows, this step is skipped and every remaining
            // candidate is kept.
            if (filterlistTemp.Count > 0)
            {
                // Runs from the last index to the first, so removing the current element never
                // shifts an element that has not been visited yet. With 3 candidates the indices
                // visited are 2, 1 and 0.
                for (int rateIndex2 = ratelist.Count - 1; rateIndex2 > -1; rateIndex2--)
                {
                    var RatefilterlistTemp = rateFilter2.Where(w => w.RATE_ID == ratelist[rateIndex2].RATE_ID).ToList();
                    // A candidate is kept only if it has exactly as many filter rows as the
                    // detail's rate. For example, 2 rows against 3 rows, or no rows at all, goes
                    // to the else branch and is removed.
                    if (RatefilterlistTemp.Any() && RatefilterlistTemp.Count == filterlistTemp.Count)
                    {
                        // Rows are paired by position, so a match also depends on both lists
                        // coming back in the same order.
                        for (int filIndex2 = 0; filIndex2 < filterlistTemp.Count; filIndex2++)
                        {
                            var flag = false;
                            foreach (var item in filtertype)
                            {
                                var val1 = item.GetValue(filterlistTemp[filIndex2], null);
                                var val2 = item.GetValue(RatefilterlistTemp[filIndex2], null);
                                // Object.Equals compares boxed values. The first property that
                                // differs removes the candidate, and flag then ends the outer loop
                                // so the candidate is not removed a second time.
                                if (!Equals(val1, val2))
                                {
                                    ratelist.Remove(ratelist[rateIndex2]);
                                    flag = true;
                                    break;
                                }
                            }
                            if (flag)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Removed because its filter rows are missing or their count differs from
                        // the detail rate's rows.
                        ratelist.Remove(ratelist[rateIndex2]);
                    }
                }
            }
            return ratelist;
        }


        /// <summary>
        /// Payable counterpart of the receivable overload. It takes the same steps, reads
        /// PAYABLE_DATE as the bill date, and sets the same ReceiveType value on the query.
        /// </summary>
        protected List<v_contract_rate_charge> GetRateList(billing_payable rateModel, billing_payable_detail detailModel, List<billing_rate_filter> ratefilterlist)
        {
            List<billing_rate_filter> rateFilter2 = new List<billing_rate_filter>();
            RateContractType rateType = new RateContractType
            {
                BusinessType = rateModel.BILLING_BUSINESS_TYPE_SC,
                TypeSC = rateModel.CONTRACT_TYPE_SC,
                ObjectId = rateModel.CHARGE_OBJECT_ID,
                ReceiveType = ReceivableType.Receivable,
                ChargeType = detailModel.CHARGE_TYPE_SC
            };
            var rateid = detailModel.RATE_ID;
            var constraint = aiwj.Get<billing_rate_constraint>(q => q.RATE_ID == rateid);
            // PAYABLE_DATE.Value throws InvalidOperationException when the payable header has no
            // date.
            var ratelist = GetRateByQueryString(aiwi, rateType, ref rateFilter2, rateModel.PAYABLE_DATE.Value);
            if (constraint != null && !string.IsNullOrEmpty(constraint.TRANSPORT_MODE_ID))
            {
                List<string> _rateids = ratelist.Select(s => s.RATE_ID).Distinct().ToList();
                string transportmodeid = constraint.TRANSPORT_MODE_ID;
                List<billing_rate_constraint> constraintsSame = aiwj.GetByQuery<billing_rate_constraint>(q => _rateids.Contains(q.RATE_ID) && q.TRANSPORT_MODE_ID == transportmodeid, true);
                if (constraintsSame.Count > 0)
                {
                    List<string> torateids = constraintsSame.Select(s => s.RATE_ID).ToList();
                    ratelist = ratelist.Where(w => torateids.Contains(w.RATE_ID)).ToList();
                }
                else
                {
                    return new List<v_contract_rate_charge>();
                }
            }
            var filtertype = ReflectionTool.GetPropertyInfosFromCache(typeof(billing_rate_filter));
            var filterlistTemp = ratefilterlist.Where(w => w.RATE_ID == detailModel.RATE_ID).ToList();
            if (filterlistTemp.Count > 0)
            {
                for (int rateIndex2 = ratelist.Count - 1; rateIndex2 > -1; rateIndex2--)
                {
                    var RatefilterlistTemp = rateFilter2.Where(w => w.RATE_ID == ratelist[rateIndex2].RATE_ID).ToList();
                    if (RatefilterlistTemp.Any() && RatefilterlistTemp.Count == filterlistTemp.Count)
                    {
                        for (int filIndex2 = 0; filIndex2 < filterlistTemp.Count; filIndex2++)
                        {
                            var flag = false;
                            foreach (var item in filtertype)
                            {
                                var val1 = item.GetValue(filterlistTemp[filIndex2], null);
                                var val2 = item.GetValue(RatefilterlistTemp[filIndex2], null);
                                if (!Equals(val1, val2))
                                {
                                    ratelist.Remove(ratelist[rateIndex2]);
                                    flag = true;
                                    break;
                                }
                            }
                            if (flag)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        ratelist.Remove(ratelist[rateIndex2]);
                    }
                }
            }
            return ratelist;
        }


        /// <summary>
        /// Loads candidate rates from both rate views in two passes. The first pass takes contracts
        /// with timing "10" or no timing and status 30 that are valid at the current time. Only if
        /// that returns nothing, the second pass takes timing "20" with status 30 or 40 that are
        /// valid on billDate. The filter rows for the distinct RATE_IDs found replace
        /// ratefilterlist; when no rate is found, the caller's list is left untouched.
        /// </summary>
        List<v_contract_rate_charge> GetRateByQueryString(Quantum.Framework.IWmsWorkContext unity, RateContractType type, ref List<billing_rate_filter> ratefilterlist, DateTime billDate)
        {
            int status30 = 30,
                status40 = 40;

            // Statuses accepted by the second pass; the first pass accepts status30 only.
            var status = new List<decimal?>() { status30, status40 };

            int currentPage = 1;
            int pageSize = 999;
            var totalCount = 10;
            // The page settings are set on the search object, but only its QueryModel conditions
            // are passed to the Where calls below.
            var search = new SearchParameters
            {
                PageInfo = new PageInfo
                {
                    CurrentPage = currentPage,
                    IsPaging = true,
                    PageSize = pageSize,
                    SortDirection = "",
                    SortField = "",
                    TotalCount = totalCount
                }
            };
            // Each condition is added only when its value is non-empty, so a null or empty field
            // does not restrict the search.
            if (!string.IsNullOrEmpty(type.BusinessType))
            {
                search.QueryModel.Items.Add(new ConditionItem() { Field = "BILLING_BUSINESS_TYPE_SC", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = type.BusinessType });
            }
            if (!string.IsNullOrEmpty(type.ChargeType))
            {
                search.QueryModel.Items.Add(new ConditionItem() { Field = "CHARGE_TYPE_SC", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = type.ChargeType });
            }
            if (!string.IsNullOrEmpty(type.ReceiveType))
            {
                search.QueryModel.Items.Add(new ConditionItem() { Field = "RECEIVABLE_TYPE_SC", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = type.ReceiveType });
            }

            var nowDate2 = DateTime.Now;
            string objid = type.ObjectId;
            string contractType = type.TypeSC;
            // Rows from v_contract_rate_charge whose contract dates, and rate dates where they are
            // set, enclose the current time. A null RATE_EFFECTIVE_DATE or RATE_EXPIRATION_DATE
            // counts as open-ended.
            var ratelist = aiwj.GetQueryableByQuery<v_contract_rate_charge>(q => q.CHARGE_OBJECT_ID == objid &&
                     q.CONTRACT_TYPE_SC == contractType && (q.CONTRACT_MATCHING_TIMING_SC == "10" || q.CONTRACT_MATCHING_TIMING_SC == null) && q.STATUS == (decimal?)status30 &&
                     q.EFFECTIVE_DATE <= nowDate2 && q.EXPIRATION_DATE >= nowDate2 &&
                     (q.RATE_EFFECTIVE_DATE <= nowDate2 || q.RATE_EFFECTIVE_DATE == null) &&
                          (q.RATE_EXPIRATION_DATE >= nowDate2 || q.RATE_EXPIRATION_DATE == null), false).Where(search.QueryModel, "").AsNoTracking().ToList();
            // Rows from v_contract_rate_charge2 that meet the same conditions are mapped to
            // v_contract_rate_charge and appended, so the result can hold rows from both views.
            ratelist.AddRange(WmsAutoMapper.Mapper.Map<List<v_contract_rate_charge2>, List<v_contract_rate_charge>>(aiwj.GetQueryableByQuery<v_contract_rate_charge2>(q => q.CHARGE_OBJECT_ID == objid &&
                        q.CONTRACT_TYPE_SC == contractType && (q.CONTRACT_MATCHING_TIMING_SC == "10" || q.CONTRACT_MATCHING_TIMING_SC == null) && q.STATUS == (decimal?)status30 &&
                        q.EFFECTIVE_DATE <= nowDate2 && q.EXPIRATION_DATE >= nowDate2 &&
                        (q.RATE_EFFECTIVE_DATE <= nowDate2 || q.RATE_EFFECTIVE_DATE == null) &&
                             (q.RATE_EXPIRATION_DATE >= nowDate2 || q.RATE_EXPIRATION_DATE == null), false).Where(search.QueryModel, "").AsNoTracking().ToList()));
            // The timing "20" pass runs only when the first pass found nothing from either view.
            if (!ratelist.Any())
            {
                // This pass checks validity against billDate instead of the current time, and it
                // replaces the empty list instead of adding to it.
                ratelist = aiwj.GetQueryableByQuery<v_contract_rate_charge>(q => q.CHARGE_OBJECT_ID == objid &&
                         q.CONTRACT_TYPE_SC == contractType && q.CONTRACT_MATCHING_TIMING_SC == "20" && status.Contains(q.STATUS) &&
                         q.EFFECTIVE_DATE <= billDate && q.EXPIRATION_DATE >= billDate &&
                         (q.RATE_EFFECTIVE_DATE <= billDate || q.RATE_EFFECTIVE_DATE == null) &&
                              (q.RATE_EXPIRATION_DATE >= billDate || q.RATE_EXPIRATION_DATE == null), false).Where(search.QueryModel, "").AsNoTracking().ToList();
                ratelist.AddRange(WmsAutoMapper.Mapper.Map<List<v_contract_rate_charge2>, List<v_contract_rate_charge>>(aiwj.GetQueryableByQuery<v_contract_rate_charge2>(q => q.CHARGE_OBJECT_ID == objid &&
                       q.CONTRACT_TYPE_SC == contractType && q.CONTRACT_MATCHING_TIMING_SC == "20" && status.Contains(q.STATUS) &&
                       q.EFFECTIVE_DATE <= billDate && q.EXPIRATION_DATE >= billDate &&
                       (q.RATE_EFFECTIVE_DATE <= billDate || q.RATE_EFFECTIVE_DATE == null) &&
                            (q.RATE_EXPIRATION_DATE >= billDate || q.RATE_EXPIRATION_DATE == null), false).Where(search.QueryModel, "").AsNoTracking().ToList()));
            }
            if (ratelist.Count > 0)
            {
                List<string> rateids = ratelist.Select(s => s.RATE_ID).Distinct().ToList();
                // One query returns the filter rows for every distinct candidate RATE_ID;
                // GetRateList later groups these rows by RATE_ID in memory.
                ratefilterlist = aiwj.GetByQuery<billing_rate_filter>(q => rateids.Contains(q.RATE_ID), true);
            }
            return ratelist;
        }
        /// <summary>
        /// Loads the business document with the given id as the edit DTO for its BusinessType.
        /// Returns null when the type matches no case or no row has that id.
        /// </summary>
        protected object GetRateData(string id, RateContractType type)
        {
            switch (type.BusinessType)
            {
                case "Inbound":
                    // AsNoTracking returns a row that the context does not track, so editing the
                    // mapped DTO does not change the context.
                    var rec = _unitofWork.DataContext.v_receipt_list.AsNoTracking().FirstOrDefault(w => w.RECEIPT_ID == id);
                    if (rec != null)
                        return AutoMapperTool.Map<v_receipt_list, ReceiptEditDTO>(rec);
                    break;
                case "Outbound":
                    var so = _unitofWork.DataContext.v_shipping_list.AsNoTracking().FirstOrDefault(w => w.SHIPPING_ORDER_ID == id);
                    if (so != null)
                        return AutoMapperTool.Map<v_shipping_list, ShippingOrderEditDTO>(so);
                    break;
                case "Movement":
                    var move = _unitofWork.DataContext.inv_move.AsNoTracking().FirstOrDefault(w => w.MOVE_ID == id);
                    if (move != null)
                        return AutoMapperTool.Map<inv_move, InvMoveEditDTO>(move);
                    break;
                case "Transfer":
                    var transfer = _unitofWork.DataContext.inv_transfer.AsNoTracking().FirstOrDefault(w => w.TRANSFER_ID == id);
                    if (transfer != null)
                        return AutoMapperTool.Map<inv_transfer, InvTransferEditDTO>(transfer);
                    break;
                case "Otransfer":
                    var otransfer = _unitofWork.DataContext.inv_otransfer.AsNoTracking().FirstOrDefault(w => w.OTRANSFER_ID == id);
                    if (otransfer != null)
                        return AutoMapperTool.Map<inv_otransfer, InvOtransferEditDTO>(otransfer);
                    break;
                case "InvCount":
                    var invcount = _unitofWork.DataContext.inv_count.AsNoTracking().FirstOrDefault(w => w.INVCOUNT_ID == id);
                    if (invcount != null)
                        return AutoMapperTool.Map<inv_count, InvCountEditDTO>(invcount);
                    break;
                case "Rental":
                    var rent = _unitofWork.DataContext.billing_rent.AsNoTracking().FirstOrDefault(w => w.RENT_ID == id);
                    if (rent != null)
                        return AutoMapperTool.Map<billing_rent, BillingRentEditDTO>(rent);
                    break;
                case "Vas":
                    var vas = _unitofWork.DataContext.vas_charge.AsNoTracking().FirstOrDefault(w => w.VAS_CHARGE_ID == id);
                    if (vas != null)
                        return AutoMapperTool.Map<vas_charge, VasChargeEditDTO>(vas);
                    break;
            }
            return null;
        }
        /// <summary>
        /// Casts objdto to the DTO type for BusinessType and returns the string result of the
        /// matching BillingService builder. objdto must come from GetRateData with the same type;
        /// any other object makes the cast throw InvalidCastException.
        /// </summary>
        protected string RecalculateRateData(object objdto, RateContractType type, SCM.WMS7.DTO.Other.BillingChargeParameters bcParam = null, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            switch (type.BusinessType)
            {
                case "Inbound":
                    return _billingService.BuildReceiptCharge(aiwi, (ReceiptEditDTO)objdto, bcParam, wh);
                case "Outbound":
                    return _billingService.BuildShippingOrderCharge(aiwi, (ShippingOrderEditDTO)objdto, bcParam, wh);
                case "Movement":
                    return _billingService.BuildInvMoveCharge(aiwi, (InvMoveEditDTO)objdto, bcParam, wh);
                case "Transfer":
                    return _billingService.BuildInvTransferCharge(aiwi, (InvTransferEditDTO)objdto, bcParam, wh);
                case "Otransfer":
                    return _billingService.BuildInvOtransferCharge(aiwi, (InvOtransferEditDTO)objdto, bcParam, wh);
                case "InvCount":
                    return _billingService.BuildInvCountCharge(aiwi, (InvCountEditDTO)objdto, bcParam, wh);
                case "Rental":
                    return _billingService.BuildRentStorageCharge(aiwi, (BillingRentEditDTO)objdto, bcParam, wh);
                case "Vas":
                    return _billingService.BuildVasCharge(aiwi, (VasChargeEditDTO)objdto, bcParam, wh);
            }
            // An unrecognised BusinessType reaches this line without calling any builder.
            return null;
        }
    }
}
