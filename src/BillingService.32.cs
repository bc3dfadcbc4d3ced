/*
 * Builds one BillingCharge from a list of contract rate rows: header fields come from the first
 * rate, then each rate is priced in turn and its lines and amount are added to the result. For
 * each rate, the price method picks one of two paths. If it has a constraint field or the rate has
 * a time frame, quantities are built as grouped rows and priced by CalChargeByGroupDic. Otherwise
 * a single quantity is priced by CaclChargeLines. Quantities come from para.AmountQty when set,
 * else from the entity in bcParam, else from a query narrowed by a filter fragment built by
 * GetDataFilterSql. Trace text is appended to busList throughout.
 */
using SCM.WMS7.Service.Common.Processor.BillingPriceMethodGroup;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.StandardLib.PythonEngine;
using Quantum.Framework.WebBase;
using SCM.Configration.DTO.Query;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Billing;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.RuleEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common.Processor.BillingPriceMethodGroup;

namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService, IAppService
    {
        /// <summary>
        /// 计算费用
        /// </summary>
        /// <param name="busList"></param>
        /// <param name="contractRateList">合约费率列表</param>
        /// <param name="para">param 计费函数参数</param>
        /// <param name="bcParam">业务类计算费用参数对象(业务类实体对象)</param>
        /// <returns></returns>
        public BillingCharge CalculationOfBillCharge(Quantum.Framework.IWmsWorkContext unity,List<string> busList, List<v_contract_rate_charge> contractRateList, List<string> serviceTypes, PriceMethodPara para, BillingChargeParameters bcParam = null, SCM.RoleManage.DTO.WHConfigQueryDTO whconfig = null)
        {

            // A null serviceTypes is treated as empty, so no rate is skipped by the charge type
            // check below and Contains is never called on null.
            if(serviceTypes==null)
            {
                serviceTypes = new List<string>();
            }

            BillingCharge billingCharge = new BillingCharge();
            // Header fields are taken from the first rate only. An empty contractRateList makes
            // this indexer throw ArgumentOutOfRangeException before anything is computed.
            billingCharge.RECEIVABLE_TYPE_SC = contractRateList[0].RECEIVABLE_TYPE_SC;//合约应收类型
            billingCharge.CONTRACT_TYPE_SC = contractRateList[0].CONTRACT_TYPE_SC;
            billingCharge.CONTRACT_ID = contractRateList[0].CONTRACT_ID;
            billingCharge.CONTRACT_NAME = contractRateList[0].CONTRACT_NAME;
            billingCharge.CHARGE_OBJECT_ID = contractRateList[0].CHARGE_OBJECT_ID;
            billingCharge.CHARGE_OBJECT_NAME = contractRateList[0].CHARGE_OBJECT_NAME;
            billingCharge.CONTRAST_TYPE = contractRateList[0].CONTRAST_TYPE_SC;
            billingCharge.CONTRAST_CHARGE_TYPE = contractRateList[0].CONTRAST_CHARGE_TYPE_SC;
            billingCharge.BILLING_BUSINESS_TYPE_SC = contractRateList[0].BILLING_BUSINESS_TYPE_SC;
            //业务类型
            decimal totalValue = 0;//总费用

            // Repositories and services are resolved from the passed work context on every call
            // and shared by all rates in the loop.
            UnitOfWork<scmwmsContext> unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            CrudRepository<billing_price_method> _price_method_service = unity.Resolve<CrudRepository<billing_price_method>>();
            CrudRepository<billing_rate_detail> _rate_detail_service = unity.Resolve<CrudRepository<billing_rate_detail>>();
            var crudRespo = unity.Resolve<CrudRepositoryBase>();

            BillingTableConstraintService _billingTableConstraintService = unity.Resolve<BillingTableConstraintService>();
            List<BillingChargeLine> fchls = new List<BillingChargeLine>();//费用明细

            string payment = "30";//默认用内部账户

            // When no payment ID is found (null or empty), the fixed code "30" set just above is
            // used instead.
            string paymentID = GetPaymentID(unity, billingCharge, para);

            //更改最新的账户没有付款ID的解决方法
            if (string.IsNullOrEmpty(paymentID))
            {
                paymentID = payment;
            }
            busList.Add(C.R("BillingService_000143:") + JsonConvert.JsonSerializer(para, false));

            // The bill date is set only when para.BILL_DATE is non-empty. DateTime.Parse throws
            // FormatException if the text cannot be parsed.
            if (!string.IsNullOrEmpty(para.BILL_DATE))
            {
                billingCharge.CONTRAST_DATE = System.DateTime.Parse(para.BILL_DATE);
            }
            busList.Add(C.R("BillingService_000144:") + JsonConvert.JsonSerializer(serviceTypes, false));

            #region 构造日期区间字典

            // Gets the distinct non-empty time frame IDs so that the remote lookup below asks for
            // each one only once.
            var timeFramIds = contractRateList.Where(n => !string.IsNullOrEmpty(n.TIME_FRAME_ID)).Select(n => n.TIME_FRAME_ID).ToList().Distinct().ToList();

            // The time frame details are fetched only when at least one rate has a time frame, and
            // only rows with IS_ACTIVE "Y" are kept.
            var timeFramDetails = timeFramIds.Count > 0 ? SCMConfigrationClinet.GetInstance().GetTimeFrameDetails(timeFramIds).Where(n => n.IS_ACTIVE == "Y").ToList() : new List<TimeFrameDetailQueryDTO>();
            // Cache of CalcTimePeriod per time frame ID. It is filled lazily the first time a rate
            // with that ID reaches the grouped path, and reused by later rates.
            Dictionary<string, CalcTimePeriod> timeFramRanges = new Dictionary<string, CalcTimePeriod>();

            #endregion

            var rateids = contractRateList.Select(s => s.RATE_ID).ToList().Distinct().ToList();

            // Data filter rows for all rates are loaded in one query. Each rate's own rows are
            // picked out of this list inside the loop.
            var dataFilter = crudRespo.GetByQuery<billing_rate_data_filter>(q => rateids.Contains(q.RATE_ID), true, false);

            foreach (var contractRate in contractRateList)//费用条款环节
            {
                List<BillingChargeLine> bcls = new List<BillingChargeLine>();//每一条费用条款对应的费用明细表(同一条费用条款可能包含有多条阶梯费用明细)
                busList.Add(C.R("BillingService_000145:") + contractRate.CHARGE_TYPE_SC);
                // Rates whose charge type appears in serviceTypes are not priced. They only get a
                // trace line with the charge type name in the else branch.
                if (!serviceTypes.Contains(contractRate.CHARGE_TYPE_SC))//判断费用类型是否在服务传入的费用类型范围内,如果在才计算相应的费用
                {
                    busList.Add(C.R("BillingService_000146:") + contractRate.RATE_ID);
                    var priceMethod = _price_method_service.GetByID(contractRate.PRICE_METHOD_ID);//根据费率条款获取计价方式
                    // When para.TableName is set, the rate is kept only if the value table
                    // resolved for its price method is a substring of para.TableName. For example,
                    // "A,B" accepts a resolved table "B".
                    if (!string.IsNullOrEmpty(para.TableName))
                    {
                        _billingTableConstraintService.SetValueTable(priceMethod.VALUE_TABLE);
                        var mVALUE_TABLE = _billingTableConstraintService.GetTableByBillingPriceMethod();
                        busList.Add(string.Format(C.R("BillingService_000147"), para.TableName, mVALUE_TABLE));
                        if (!para.TableName.Contains(mVALUE_TABLE))
                        {
                            continue;
                        }
                    }
                    // The same substring test is applied to the value field. A price method whose
                    // VALUE_FIELD does not occur in para.TableField is skipped.
                    if (!string.IsNullOrEmpty(para.TableField))
                    {
                        busList.Add(string.Format(C.R("BillingService_000148"), para.TableField, priceMethod.VALUE_FIELD));
                        if (!para.TableField.Contains(priceMethod.VALUE_FIELD))
                        {
                            continue;
                        }
                    }

                    // para is shared across iterations, so this overwrites the free storage days
                    // with the current rate's value. A null value becomes 0.
                    para.FreeStorageDays = contractRate.FREE_STORAGE_DAYS ?? 0;

                    var rateDetail = GetRateDetails(bcParam, _rate_detail_service, para, contractRate.RATE_ID);//资费条款明细从缓存中取
                    // A rate with no rate detail rows is skipped only when its LOW_CHARGE is null
                    // or 0. A non-zero low charge still goes on to be priced with an empty detail
                    // list.
                    if (rateDetail.Count == 0)
                    {
                        if (contractRate.LOW_CHARGE.GetValueOrDefault() == 0)
                        {
                            busList.Add(C.R("BillingService_000149"));
                            continue;
                        }
                    }

                    List<billing_rate_data_filter> dataRuleFilters = null;
                    string dataFilterSql = string.Empty;

                    // An attached search in bcParam, keyed by this rate object, takes precedence
                    // over stored filters and is used verbatim. Stored filters are wrapped as "
                    // AND (...)" instead.
                    if (bcParam != null && bcParam.attachSearch.Any() && bcParam.attachSearch.ContainsKey(contractRate))
                    {
                        dataFilterSql = bcParam.attachSearch[contractRate];
                    }
                    else
                    {
                        if (dataFilter.Any())
                        {
                            dataRuleFilters = dataFilter.Where(w => w.RATE_ID == contractRate.RATE_ID).OrderBy(o => o.LINE_ID).ToList();
                            if (dataRuleFilters != null && dataRuleFilters.Any())
                            {
                                // The table-qualified form is requested, so each field becomes
                                // "table.field" in the fragment appended to the value query.
                                dataFilterSql = $" AND ({GetDataFilterSql(dataRuleFilters,true)})";
                            }
                        }
                    }

                    busList.Add(C.R("BillingService_000003:") + contractRate.RATE_ID + C.R(",BillingService_000108:") + C.R(contractRate.PRICE_METHOD_ID));

                    // The grouped path is used when either a rate constraint field or a time frame
                    // is present.
                    if (!string.IsNullOrEmpty(priceMethod.RATE_CONSTRAINT_FIELD)
                        || !string.IsNullOrEmpty(contractRate.TIME_FRAME_ID)
                        )
                    {
                        // The price method is mapped to a separate DTO, so the TIME_PERIOD_FIELD
                        // changes below do not alter the loaded billing_price_method entity.
                        var priceMethodInfo = WmsAutoMapper.Mapper.Map<billing_price_method, BillingPriceMethodDTO>(priceMethod);
                        if (!string.IsNullOrEmpty(contractRate.TIME_FRAME_ID))
                        {
                            if (string.IsNullOrEmpty(priceMethodInfo.TIME_PERIOD_FIELD))
                            {
                                // A rate with a time frame but no time period field falls back to
                                // grouping by CREATED_DATE.
                                priceMethodInfo.TIME_PERIOD_FIELD = "CREATED_DATE";
                            }
                        }
                        else
                        {
                            // Without a time frame, any stored time period field is cleared, so it
                            // is ignored for this rate.
                            priceMethodInfo.TIME_PERIOD_FIELD = null;
                        }

                        if (!string.IsNullOrEmpty(priceMethodInfo.RATE_CONSTRAINT_FIELD))
                        {
                            busList.Add(C.R("BillingService_000150:") + C.R(priceMethodInfo.RATE_CONSTRAINT_FIELD));
                        }
                        else
                        {
                            busList.Add(C.R("BillingService_000151:") + C.R(priceMethodInfo.TIME_PERIOD_FIELD));
                        }

                        List<PriceMethodGroup> sqldt = null;
                        // A preset quantity is turned into one synthetic group from para. This
                        // only happens when the price method's constraint and group fields match
                        // para.ConstraintID and para.GroupID; a null and an empty group count as
                        // equal.
                        if (para.AmountQty > 0)
                        {
                            if (priceMethod.RATE_CONSTRAINT_FIELD != para.ConstraintID || (string.IsNullOrEmpty(priceMethod.GROUP_FILED) ? "" : priceMethod.GROUP_FILED) != (string.IsNullOrEmpty(para.GroupID) ? "" : para.GroupID))
                            {
                                // A constraint field list such as "A,B" splits into 2 parts, and a
                                // rate like that cannot be recomputed from a single preset value,
                                // so it is skipped.
                                if (!string.IsNullOrEmpty(priceMethod.RATE_CONSTRAINT_FIELD) && priceMethod.RATE_CONSTRAINT_FIELD.Split(',', StringSplitOptions.None).Length > 1)
                                {
                                    busList.Add($"费率分级约束字段[{priceMethod.RATE_CONSTRAINT_FIELD}]超过一个时不能重新计算");
                                    continue;
                                }
                                busList.Add(string.Format(C.R("BillingService_000152"), para.ConstraintID, para.GroupID, priceMethod.RATE_CONSTRAINT_FIELD, priceMethod.GROUP_FILED));
                                continue;
                            }

                            sqldt = new List<PriceMethodGroup>()
                        {
                           new PriceMethodGroup()
                           {
                               Group=para.GroupValue,
                               Qty=para.AmountQty,
                               Constraint=para.ConstraintValue,
                               TimePeriod = para.TimePeriod
                           }
                        };
                        }
                        else
                        {
                            if (bcParam != null && bcParam.objBillingEntityDB != null)//业务实体类传递
                            {
                                busList.Add(C.R("BillingService_000153:") + JsonConvert.JsonSerializer(bcParam, false));
                                // The entity path groups quantities from the entity in bcParam,
                                // while the query path below applies the data filter fragment
                                // built above.
                                sqldt = CalGroupValueByPriceMethodByentityDb(unitOfWork.DataContext, priceMethodInfo, para, bcParam, unity.Resolve<CrudRepositoryBase>(), _billingTableConstraintService);
                            }
                            else
                            {
                                sqldt = CalDicValueByPriceMethod(unitOfWork.DataContext, priceMethodInfo, para, busList, dataFilterSql, _billingTableConstraintService);
                            }
                        }
                        // For time-framed rates, each row's TimeFrame value is mapped to a period
                        // through the cached CalcTimePeriod for that frame ID.
                        if (!string.IsNullOrEmpty(contractRate.TIME_FRAME_ID))
                        {
                            if (!timeFramRanges.ContainsKey(contractRate.TIME_FRAME_ID))
                            {
                                timeFramRanges.Add(contractRate.TIME_FRAME_ID
                                    , new CalcTimePeriod(timeFramDetails.Where(n => n.TIME_FRAME_ID == contractRate.TIME_FRAME_ID).Select(n => n.TIME_FRAME).ToList()));
                            }

                            var timeFramRange = timeFramRanges[contractRate.TIME_FRAME_ID];
                            foreach (var item in sqldt)
                            {
                                item.TimePeriod = timeFramRange.Calc(item.TimeFrame);
                            }
                            // When not using the current time period, every row must map to a
                            // period. Otherwise a BusinessException names the time frame ID and
                            // the first unmatched TimeFrame.
                            if (!priceMethodInfo.IS_CURRENT_TIME_PERIOD)
                            {
                                var firstEmpty = sqldt.FirstOrDefault(n => string.IsNullOrEmpty(n.TimePeriod));
                                if (firstEmpty != null)
                                {
                                    throw new BusinessException(C.R("BillingService_000154") + contractRate.TIME_FRAME_ID + "," + C.R("BillingService_000155") + ":" + firstEmpty.TimeFrame);
                                }

                                // Rows are merged by the five constraints, the group and the
                                // period, with their Qty summed. For example, two rows with the
                                // same keys whose frames fall in one period, with Qty 3 and 4,
                                // become one row with Qty 7.
                                var groupData = sqldt.GroupBy(n => new { n.Constraint, n.Constraint2, n.Constraint3, n.Constraint4, n.Constraint5, n.Group, n.TimePeriod });
                                var newSqlData = new List<PriceMethodGroup>();
                                foreach (var item in groupData)
                                {
                                    newSqlData.Add(new PriceMethodGroup()
                                    {
                                        Constraint = item.Key.Constraint,
                                        Constraint2 = item.Key.Constraint2,
                                        Constraint3 = item.Key.Constraint3,
                                        Constraint4 = item.Key.Constraint4,
                                        Constraint5 = item.Key.Constraint5,
                                        Group = item.Key.Group,
                                        TimePeriod = item.Key.TimePeriod,
                                        Qty = item.Sum(n => n.Qty)
                                    });
                                }
                                sqldt = newSqlData;
                            }
                            else
                            {
                                // With the current time period option, rows keep their own periods
                                // and are not merged. Only TimeFrame is cleared.
                                foreach (var item in sqldt)
                                {
                                    item.TimeFrame = null;
                                }
                            }
                        }

                        busList.Add(C.R("BillingService_000156:") + JsonConvert.JsonSerializer(sqldt, false));

                        // Null or empty grouped data adds no charge and leaves bcls empty, so the
                        // rate is not recorded at the bottom of the loop.
                        if (sqldt != null && sqldt.Any())
                        {

                            if (bcParam != null)
                            {
                                foreach (var item in sqldt)
                                {
                                    // Take-one lifts a fraction between 0 and 1 up to 1: 0.3
                                    // becomes 1, while 1.3 stays. It runs before integer rounding,
                                    // so 0.4 ends as 1 rather than 0.
                                    if (bcParam.IsTakeOne && item.Qty > 0 && item.Qty < 1)
                                    {
                                        item.Qty = 1;
                                    }
                                    if (bcParam.IsShippingEquipmentFomatQty)
                                    {
                                        // Rounds to a whole number with midpoints away from zero,
                                        // so 2.5 becomes 3.
                                        item.Qty = Math.Round(item.Qty, 0, MidpointRounding.AwayFromZero);
                                    }
                                }
                            }
                            // bcls is passed in, so the lines it holds afterwards are what gets
                            // collected below. The returned amount is added to the running total.
                            var charge = CalChargeByGroupDic(busList, rateDetail, contractRate, priceMethodInfo, sqldt, bcls, unity);
                            totalValue += charge;
                        }

                    }
                    else
                    {
                        decimal qty = 0;
                        // Unlike the grouped path, which tests AmountQty > 0, any non-zero preset
                        // amount is used here, including a negative one.
                        if (para.AmountQty != 0)
                        {
                            qty = para.AmountQty;
                        }
                        else
                        {
                            if (bcParam != null && bcParam.objBillingEntityDB != null)//业务实体类传递
                            {
                                busList.Add(C.R("BillingService_000160") + bcParam.objBillingEntityDB.ToJson());
                                qty = CalValueByPriceMethodByentityDb(unitOfWork.DataContext, priceMethod, para, bcParam);
                            }
                            else
                            {
                                busList.Add(C.R("BillingService_000161"));
                                qty = CalValueByPriceMethod(unitOfWork.DataContext, priceMethod, para, dataFilterSql, busList,unity);
                            }
                        }

                        // Take-one is applied before decimal disposal so that a fraction such as
                        // 0.2 is lifted to 1 before it can be disposed of.
                        if (bcParam != null && bcParam.IsTakeOne && qty > 0 && qty < 1)
                        {
                            qty = 1;
                        }

                        busList.Add(C.R("BillingService_000107：") + qty.ToString());
                        // qty is passed by ref and may be changed according to the price method's
                        // DECIMAL_DISPOSE_SC, with the user setting passed as the third argument.
                        ConvertChargeByDecimalDispose(priceMethod.DECIMAL_DISPOSE_SC, ref qty, UserSetting.行站某日资费数量小数点取舍方式);
                        // The take-one and rounding rules run again because disposal may have
                        // produced a new fraction.
                        if (bcParam != null)
                        {
                            if (bcParam.IsTakeOne && qty > 0 && qty < 1)
                            {
                                qty = 1;
                            }
                            if (bcParam.IsShippingEquipmentFomatQty)
                            {
                                qty = Math.Round(qty, 0, MidpointRounding.AwayFromZero);
                            }
                        }

                        // bcls is replaced by the lines computed for this single quantity, and
                        // their CHARGE values are added to the total.
                        bcls = CaclChargeLines(busList, rateDetail, contractRate, priceMethod, qty, unity, false);
                        totalValue += bcls.Sum(n => n.CHARGE);
                    }

                    // Only rates that produced lines are added to BillingRates and contribute
                    // lines to the result.
                    if (bcls.Any())
                    {
                        fchls.AddRange(bcls);
                        billingCharge.BillingRates.Add(contractRate);
                    }
                }
                else
                {
                    // The charge type name is looked up only to make the trace line readable.
                    string chargeName = GetSysCodeNameByID("ChargeType", contractRate.CHARGE_TYPE_SC, unity, whconfig);
                    busList.Add(chargeName + C.R("BillingService_000157"));
                }
            }

            // PaymentMode is written back to bcParam, trimmed, only when a caller object exists
            // and at least one charge line was produced.
            if (bcParam != null && fchls.Any())//时候计算费用并且有费用数据生成
            {
                bcParam.PaymentMode = paymentID.Trim();
            }
            billingCharge.TOTAL_CHARGE = totalValue;
            billingCharge.BillingChargeLines = fchls;

            return billingCharge;
        }

        /// <summary>
        /// Turns filter rows into rule values ordered by LINE_ID through SortId and returns the
        /// built WHERE text. A null or empty list returns an empty string.
        /// </summary>
        public string GetDataFilterSql(List<billing_rate_data_filter> dataFilter,bool isRenSql=false)
        {
            if (dataFilter == null || dataFilter.Count ==0)
            {
                return string.Empty;
            }
            if(isRenSql)
            {
                // The table-qualified variant joins FILTER_TABLE and FILTER_FIELD, so table "t"
                // and field "f" give "t.f", and it uses the DB-specific builder.
                return dataFilter.Select(ruleItem => new Quantum.FrameWorkCore.WebUI.RuleSetValue()
                {
                    FiledValue = $"{ruleItem.FILTER_TABLE}.{ruleItem.FILTER_FIELD}",
                    Group = ruleItem.GROUP,
                    Logic = ruleItem.LOGIC,
                    Op = ruleItem.OPERATOR,
                    Val = ruleItem.FILTER_VALUE,
                    SortId =ruleItem.LINE_ID.GetInt()
                })
                 .ToList().BuildSqlWhereByRuleForDB().ToString();
            }
            else
            {
                // The unqualified variant uses the bare field name and the plain rule builder.
                return dataFilter.Select(ruleItem => new Quantum.FrameWorkCore.WebUI.RuleSetValue()
                {
                    FiledValue = ruleItem.FILTER_FIELD,
                    Group = ruleItem.GROUP,
                    Logic = ruleItem.LOGIC,
                    Op = ruleItem.OPERATOR,
                    Val = ruleItem.FILTER_VALUE,
                    SortId = ruleItem.LINE_ID.GetInt()
                })
                    .ToList().BuildSqlWhereByRule().ToString();
            }
        }
    }
}
