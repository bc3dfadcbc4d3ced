/*
 * Picks the contract rates that apply to a warehouse document and records rent billing times.
 * GetRaleDatasByBillDate queries two rate views by charge object, contract type and optional
 * filters. It then reads each row's bill-date field name from GetPaymentID and keeps rows whose
 * contract and rate windows contain that date on the document. GetRateByQueryString runs it when a
 * document is given and then drops rates whose stored filters reject the document via
 * FilterContactRateCharge. Without a document, it returns the effective rates valid now.
 * SetLastBillingDate stamps and commits a rent's last billing time.
 */
using Dapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Enum;
using Quantum.FrameWorkCore.ModelMap;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.DTO.BaseData.BillingModel;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 计费服务
    /// </summary>
    public partial class BillingService : BaseService,Common.ApplicationService.  IAppService
    {
        /// <summary>
        /// 获取费率
        /// </summary>
        public List<Model.Models.v_contract_rate_charge> GetRaleDatasByBillDate<T>(Quantum.Framework.IWmsWorkContext unity, RateContractType type, T editDTO, BillingChargeParameters bcParam=null)
        {
            var 生效 = 30;
            var 已过期 = 40;
            var repository = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            // Of these parameters only para.QueryModel is read below; it collects the optional
            // equality conditions, which are applied to both views after the fixed filters.
            var para = new SearchParameters
            {
                PageInfo = new Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo()
                {
                    CurrentPage = 1,
                    IsPaging = true,
                    PageSize = 999,
                    SortDirection = "",
                    SortField = "",
                    TotalCount = 10
                }
            };
            // Each optional condition is added only when its value is non-empty, so an empty value
            // leaves that column unrestricted.
            if (!string.IsNullOrEmpty(type.BusinessType))
            {
                para.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "BILLING_BUSINESS_TYPE_SC",
                    Method = QueryMethod.Equal,
                    Value = type.BusinessType
                });
            }
            if (!string.IsNullOrEmpty(type.ChargeType))
            {
                para.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "CHARGE_TYPE_SC",
                    Method = QueryMethod.Equal,
                    Value = type.ChargeType
                });
            }
            if (!string.IsNullOrEmpty(type.ReceiveType))
            {
                para.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "RECEIVABLE_TYPE_SC",
                    Method = QueryMethod.Equal,
                    Value = type.ReceiveType
                });
            }
            // bcParam is optional; when it is null, neither the contract nor the rate condition is
            // added.
            if (bcParam != null && !string.IsNullOrEmpty(bcParam.ContractId))
            {
                para.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "CONTRACT_ID",
                    Method = QueryMethod.Equal,
                    Value = bcParam.ContractId
                });
            }
            if (bcParam != null && !string.IsNullOrEmpty(bcParam.RateId))
            {
                para.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "RATE_ID",
                    Method = QueryMethod.Equal,
                    Value = bcParam.RateId
                });
            }
            if(type != null && !string.IsNullOrEmpty(type.PriceMethodId))
            {
                para.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "PRICE_METHOD_ID",
                    Method = QueryMethod.Equal,
                    Value = type.PriceMethodId
                });
            }
            #region 附加加载费率状态判断
            var paraObjectid = type.ObjectId;
            var paraContractType = type.TypeSC;
            // Rows with status 30 or 40 (生效 and 已过期) are both loaded, so a rate that has since
            // expired can still match an earlier bill date.
            List<decimal?> status = new List<decimal?>() { 生效,已过期 };
            // Fixed filters come first: same charge object and contract type, matching timing
            // "20", and an allowed status; then the optional QueryModel conditions; rows are read
            // without change tracking.
            var rateList = repository.GetQueryableByQuery<v_contract_rate_charge>(q =>
             q.CHARGE_OBJECT_ID == paraObjectid
             && q.CONTRACT_TYPE_SC == paraContractType
             &&q.CONTRACT_MATCHING_TIMING_SC== "20"//20:订单创建时
             &&status.Contains(q.STATUS)
             , false).Where(para.QueryModel, "").AsNoTracking().ToList();

            // The second view gets the same fixed and optional filters so both sources are
            // narrowed alike.
            var rateList2 = repository.GetQueryableByQuery<v_contract_rate_charge2>(q =>
            q.CHARGE_OBJECT_ID == paraObjectid
            && q.CONTRACT_TYPE_SC == paraContractType
                        && q.CONTRACT_MATCHING_TIMING_SC == "20"//20:订单创建时
&&status.Contains(q.STATUS)
            , false).Where(para.QueryModel, "").AsNoTracking().ToList();
            // Rows of the second view are mapped to v_contract_rate_charge and appended, so the
            // rest of the method handles one list.
            rateList.AddRange(WmsAutoMapper.Mapper.Map<List<v_contract_rate_charge2>, List<v_contract_rate_charge>>(rateList2));
            #endregion
            // Every call passes values from type, not from the row, and GetPaymentID fills pm by
            // ref; only its BILL_DATE_FIELD is copied onto the row.
            foreach (var item in rateList)
            {
                var pm = new PriceMethodPara();
                GetPaymentID(unity, type.TypeSC, type.ObjectId, type.BusinessType, ref pm);
                item.BILL_DATE_FIELD = pm.BILL_DATE_FIELD;
            }
            List<v_contract_rate_charge> result = new List<v_contract_rate_charge>();

            // Each group key is a property name looked up on T; that property's value on editDTO
            // is the bill date for the whole group.
            foreach (var group in rateList.GroupBy(g => g.BILL_DATE_FIELD))
            {
                // DateTime.MinValue marks "no usable date": a missing property, a non-DateTime
                // property, a null value or a MinValue value all leave it set and drop the whole
                // group.
                DateTime? billdatexx =DateTime.MinValue;
                var pp = ReflectionTool.GetPropertyInfosFromCache(typeof(T)).FirstOrDefault(f => f.Name == group.Key);
                if (pp != null)
                {
                    var value = pp.GetValue(editDTO);
                    if (pp.PropertyType == typeof(DateTime) || pp.PropertyType == typeof(DateTime?))
                    {
                        if (value != null && (DateTime)value != DateTime.MinValue)
                            billdatexx = (DateTime)value;
                    }
                }
                if (billdatexx != DateTime.MinValue)
                {

                    // Contract dates bound the bill date inclusively on both sides, while a null
                    // rate effective or expiration date leaves that side open; e.g. a rate with
                    // only RATE_EXPIRATION_DATE set passes for any bill date up to it inside the
                    // contract window.
                    result.AddRange(group.Where(w => w.EFFECTIVE_DATE <= billdatexx && w.EXPIRATION_DATE >= billdatexx
                    && (w.RATE_EFFECTIVE_DATE <= billdatexx || w.RATE_EFFECTIVE_DATE == null)
                    && (w.RATE_EXPIRATION_DATE >= billdatexx || w.RATE_EXPIRATION_DATE == null)
                    ));
                }
            }
            // Rows whose bill-date field could not be resolved on editDTO are not in the result.
            return result;
        }

        /// <summary>
        /// 插入计费日期: records now as the rent's last billing date (read by IsBillingRent) and saves it.
        /// </summary>
        public void SetLastBillingDate(Quantum.Framework.IWmsWorkContext unity, string rentId)
        {
            var repository = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            var rent = repository.GetByID<billing_rent>(rentId);
            // An unknown rentId returns without writing anything.
            if (rent == null)
            {
                return;
            }
            // The time is stored as local time in a "yyyy-MM-dd HH:mm:ss" string, not as a
            // DateTime.
            rent.LAST_BILLING_DATE = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            repository.Update(rent);
            // Commit persists the Update above; without it the new date is not saved.
            unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>().Commit(true);
        }

        /// <summary>
        /// 获取合同费率: with a document, the rates valid on its bill date (GetRaleDatasByBillDate)
        /// that its rate filters accept (the search check of FilterContactRateCharge unless
        /// bcParam.IsSearchCheck is off); without one, the effective rates of the contract object
        /// valid today, for the caller to filter. Newest contracts first when isOrderByContractDateDesc.
        /// </summary>
        public List<v_contract_rate_charge> GetRateByQueryString<T>(Quantum.Framework.IWmsWorkContext unity, RateContractType type, T editDTO, bool isOrderByContractDateDesc, BillingChargeParameters bcParam = null)
        {
            var repository = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            // Without a document there are no fields for rate filters to test, so the query is
            // built inline with status 30 only, no matching-timing condition, and validity checked
            // against the current time.
            if (editDTO == null)
            {
                var now = DateTime.Now;
                var contractId = bcParam?.ContractId;
                var rateId = bcParam?.RateId;
                var current = repository.GetQueryableByQuery<v_contract_rate_charge>(q => q.CHARGE_OBJECT_ID == type.ObjectId && q.CONTRACT_TYPE_SC == type.TypeSC && q.STATUS == 30
                    && (string.IsNullOrEmpty(type.BusinessType) || q.BILLING_BUSINESS_TYPE_SC == type.BusinessType)
                    && (string.IsNullOrEmpty(type.ChargeType) || q.CHARGE_TYPE_SC == type.ChargeType)
                    && (string.IsNullOrEmpty(type.ReceiveType) || q.RECEIVABLE_TYPE_SC == type.ReceiveType)
                    && (string.IsNullOrEmpty(type.PriceMethodId) || q.PRICE_METHOD_ID == type.PriceMethodId)
                    && (string.IsNullOrEmpty(contractId) || q.CONTRACT_ID == contractId)
                    && (string.IsNullOrEmpty(rateId) || q.RATE_ID == rateId)
                    && q.EFFECTIVE_DATE <= now && q.EXPIRATION_DATE >= now
                    && (q.RATE_EFFECTIVE_DATE == null || q.RATE_EFFECTIVE_DATE <= now)
                    && (q.RATE_EXPIRATION_DATE == null || q.RATE_EXPIRATION_DATE >= now), true).ToList();
                // Sorting by EFFECTIVE_DATE descending puts the most recently started contract
                // rates first.
                return isOrderByContractDateDesc ? current.OrderByDescending(r => r.EFFECTIVE_DATE).ToList() : current;
            }
            var rates = GetRaleDatasByBillDate(unity, type, editDTO, bcParam);
            var rateIds = rates.Select(r => r.RATE_ID).Distinct().ToList();
            // All filters for the candidate rates are loaded in one query, and the query is
            // skipped when there are no rates.
            var filters = rateIds.Count == 0 ? new List<billing_rate_filter>() : repository.GetByQuery<billing_rate_filter>(f => rateIds.Contains(f.RATE_ID));
            // Iteration runs over a copy because FilterContactRateCharge may remove the current
            // rate from rates.
            foreach (var rate in rates.ToList())
            {
                // Each rate gets only its own filter rows; search checking defaults to on when
                // bcParam or its flag is absent.
                FilterContactRateCharge(editDTO, rates, rate, filters.Where(f => f.RATE_ID == rate.RATE_ID).ToList(), bcParam?.IsSearchCheck ?? true);
            }
            return isOrderByContractDateDesc ? rates.OrderByDescending(r => r.EFFECTIVE_DATE).ToList() : rates;
        }

        /// <summary>
        /// Removes rate from rateList when editDTO fails the rate's filter conditions; a rate with
        /// no filter rows is always kept. Each billing_rate_filter row becomes a ConditionSetting
        /// ordered by its LINE_ID and grouped and joined by its GROUP and LOGIC. They are evaluated
        /// against a one-item list holding editDTO by a ConditionProcessor built from the _unity
        /// field rather than from a method argument.
        /// </summary>
        public void FilterContactRateCharge<T>(T editDTO, List<SCM.WMS7.Model.Models.v_contract_rate_charge> rateList, Model.Models.v_contract_rate_charge rate, List<Model.Models.billing_rate_filter> filterList, bool issearchcheck = true)
        {
            if (filterList.Count == 0)
            {
                return;
            }

            //筛选
            var baseData = new List<T>();
            baseData.Add(editDTO);
            if (baseData.Count == 0)
            {
                return;
            }
            var cp = new ConditionProcessor<T>(_unity);
            var filterSetting = new List<ConditionSetting>();
            foreach (var filter in filterList)
            {
                filterSetting.Add(new ConditionSetting
                {
                    SortId = Convert.ToInt32(filter.LINE_ID),
                    Table = filter.FILTER_TABLE,
                    Field = filter.FILTER_FIELD,
                    Op = filter.OPERATOR,
                    Val = filter.FILTER_VALUE,
                    Group = filter.GROUP,
                    Logic = filter.LOGIC
                });
            }
            // The conditions are applied to the single document; IsSatisfyCondition then decides
            // with issearchcheck whether the rate is kept.
            cp.SetRateFilter(filterSetting, baseData);
            if (cp.IsSatisfyCondition(issearchcheck))
            {
                return;
            }
            rateList.Remove(rate);
        }

    }
}
