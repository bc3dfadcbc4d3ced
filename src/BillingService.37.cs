/*
 * Helper methods of the billing service for rate tiers, rounding, contrast charges, rent periods
 * and payable adjustments. Rate tiers can be filtered by a time-of-day window, and one tier is
 * picked by comparing a value with each tier's BREAK. CalChargeByStep turns a quantity into a
 * count of steps, rounds it with ConvertChargeByDecimalDispose and multiplies it by the price.
 * BuildContrastCharge keeps the highest charge among competing price methods, recomputes the total
 * and uses GetSysCodeNameByID for readable names. IsBillingRent works out the current rent period
 * and whether billing is due, and SaveBillingPayable stores an adjustment with its detail rows.
 */
using AutoMapper.QueryableExtensions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DTransaction;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.QuantumAttribute;
using Quantum.FrameWorkCore.Serialize;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Service.Common;
using SCM.WMS7.DTO.Common.CommonService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.SystemManage;
using SCM.WMS7.DTO.ESModel;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.SystemManage;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.LogService;
using SCM.WMS7.Service.Common.LogService.ImpLog;
using SCM.WMS7.Service.Extensions;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Tools.SystemManage;
using SCM.WMS7.Service.Validator;
using System;
using System.Collections.Generic;
using System.DynamicEx;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService, IAppService
    {
        /// <summary>
        /// 获取使用的充电区间
        /// </summary>
        /// <param name="rateLevels"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public billing_rate_detail GetUsedRateLevel(List<billing_rate_detail> rateLevels, decimal value, string isContainBreak)
        {
            // An empty tier list yields a new, unfilled detail rather than null, so callers get
            // default field values.
            if (!rateLevels.Any())
                return new billing_rate_detail();
            // With "Y" a value equal to a break reaches that tier. With breaks 0, 10 and 20 and
            // value 10, this branch returns the tier at 10, while the other branch returns the
            // tier at 0.
            if (isContainBreak== "Y")
            {
                // The value is at or above every break, so the top tier applies.
                if (!rateLevels.Any(w => value < w.BREAK))
                    return rateLevels.OrderByDescending(o => o.BREAK).First();

                // The value is below every break, so the lowest tier is used as a fallback.
                if (!rateLevels.Any(w => value >= w.BREAK))
                    return rateLevels.OrderBy(o => o.BREAK).First();

                // Otherwise the tier with the largest break not above the value is chosen.
                return rateLevels.Where(w => value >= w.BREAK).OrderByDescending(o => o.BREAK).First();
            }
            // Without "Y" the value must strictly exceed a break. A value above all breaks takes
            // the top tier, and one at or below all breaks takes the lowest.
            if (!rateLevels.Any(w => value <= w.BREAK))
                return rateLevels.OrderByDescending(o => o.BREAK).First();
            if (!rateLevels.Any(w => value > w.BREAK))
                return rateLevels.OrderBy(o => o.BREAK).First();
            return rateLevels.Where(w => value > w.BREAK).OrderByDescending(o => o.BREAK).First();
        }

        /// <summary>
        /// 根据有效时间 过滤费率阶
        /// </summary>
        /// <param name="rateLevels">费率阶集合</param>
        /// <param name="bcParam"></param>
        private List<billing_rate_detail> GetbrDetailList(List<billing_rate_detail> rateLevels, BillingChargeParameters bcParam)
        {
            // A null or empty input yields an empty list, never null.
            List<billing_rate_detail> brDetails = new List<billing_rate_detail>();
            var timePeriod = bcParam.TimePeriod;
            if (rateLevels != null && rateLevels.Count > 0)
            {
                foreach (var m in rateLevels)
                {
                    if (!string.IsNullOrEmpty(m.TIME_PERIOD))
                    {
                        // TIME_PERIOD is split on '-' into start and end times, and only the first
                        // two parts are read. Both times are placed on today's date, so a tier's
                        // window is matched against bcParam.TimePeriod as a time of today.
                        var dd = DateTime.Now.ToShortDateString();
                        var tps = m.TIME_PERIOD.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        var sTime = tps[0];
                        var eTime = tps[1];
                        var sTimes = Convert.ToDateTime(dd + " " + sTime);
                        var eTimes = Convert.ToDateTime(dd + " " + eTime);
                        var eTimes2 = Convert.ToDateTime(dd + " 23:59:59.999");
                        if (sTimes < eTimes) //开始时间小于结束时间：如：sTime=08:00:00,eTime=17:00:00
                        {
                            // A normal window excludes its start and includes its end. For
                            // 08:00:00-17:00:00, a time of exactly 08:00 is left out and a time of
                            // 17:00 is kept.
                            if (sTimes < timePeriod && timePeriod <= eTimes)
                            {
                                brDetails.Add(m);
                            }
                        }
                        else if ((sTimes < timePeriod && timePeriod <= eTimes2) || (timePeriod <= eTimes))//开始时间大于结束时间：如：sTime=20:00:00,eTime=07:00:00
                        {
                            // A window that crosses midnight, or whose start equals its end,
                            // matches after the start up to the end of the day or at or before the
                            // end time. For 20:00:00-07:00:00, both 23:00 and 06:00 match.
                            brDetails.Add(m);
                        }
                    }
                    else
                    {
                        // A tier without a time period applies at every time.
                        brDetails.Add(m);
                    }
                }
            }
            return brDetails;
        }
        /// <summary>
        /// 按 step 计费
        /// </summary>
        /// <param name="value"></param>
        /// <param name="rateLevel"></param>
        /// <returns></returns>
        private decimal CalChargeByStep(ref decimal value, decimal price, decimal step, billing_price_method priceMethodModel)
        {
            // charge stays zero when there is no step, but value is then left unchanged below.
            decimal charge = new decimal();
            if (step != 0)
            {
                // For example, value 25 with step 10 gives 2.5, which rounding code "20" makes 3,
                // so the result is 3 * price.
                charge = value / step;
                ConvertChargeByDecimalDispose(priceMethodModel.DECIMAL_DISPOSE_SC, ref charge);
            }
            // Because value is passed by ref, the caller afterwards sees the rounded step count
            // instead of the raw quantity.
            value = step != 0 ? charge : value;

            // With step 0 the raw quantity is multiplied by the price directly.
            return value * price;// VALUE*PRICE;
        }

        /// <summary>
        ///按小数处理方式对费用进行处理
        /// </summary>
        /// <param name="decimalDisposeSC"></param>
        /// <param name="charge"></param>
        private void ConvertChargeByDecimalDispose(string decimalDisposeSC, ref decimal charge, UserSetting ussetting = UserSetting.大于0小于1的数的取值)
        {

            // The charge is logged before and after rounding so both figures appear in the
            // business log.
            LogEx.LogInfo("BillingService_000172：".R() + charge.ToString("0.000000"));
            switch (decimalDisposeSC)
            {
                case "20"://进一位
                    charge = Math.Ceiling(charge);
                    LogEx.LogInfo("BillingService_000173".R());
                    break;

                case "30"://去尾数
                    charge = Math.Floor(charge);
                    LogEx.LogInfo("BillingService_000174".R());
                    break;

                // Code "15" lifts any fraction between 0 and 1 up to 1 and otherwise rounds to a
                // whole number away from zero. For example, 0.3 becomes 1, 2.5 becomes 3 and 2.4
                // becomes 2.
                case "15":
                    LogEx.LogInfo("BillingService_000175".R());
                    if (charge > 0 && charge < 1)
                    {
                        charge = 1;
                    }
                    else
                    {
                        charge = Math.Round(charge, 0, MidpointRounding.AwayFromZero);
                    }
                    break;
                // Code "10" and any unknown code round to the number of decimals read from the
                // ussetting user setting, with halves rounded away from zero.
                case "10":
                default:
                    LogEx.LogInfo("BillingService_000176".R());
                    int vd = CommonMethod.GetSettingValue(ussetting);
                    charge = Math.Round(charge, vd, MidpointRounding.AwayFromZero);
                    break;
            }
            LogEx.LogInfo(string.Format("BillingService_000177".R(), decimalDisposeSC, charge));
        }

        /// <summary>
        /// 通过系统代码ID 获取系统代码 名字
        /// </summary>
        /// <param name="codeType"></param>
        /// <param name="codeID"></param>
        /// <param name="unity"></param>
        /// <param name="whconfig"></param>
        /// <returns></returns>
        public string GetSysCodeNameByID(string codeType, string codeID, IWmsWorkContext unity = null, WHConfigQueryDTO whconfig = null)
        {
            // An empty codeType returns an empty string without any lookup.
            string codeName = string.Empty;
            if (!string.IsNullOrEmpty(codeType))
            {
                // A work context is resolved only when the caller did not pass one, so callers in
                // a loop can reuse theirs.
                if (unity == null)
                {
                    unity = UnityTool.GetUnityContainer(ref whconfig);
                }
                var data = CommonMethod.GetSysCodeDictonary(codeType, unity);
                // An unknown code ID does not throw. It falls back to a localized message that
                // carries the code ID.
                codeName = data.ContainsKey(codeID) ? data[codeID] : ("BillingService_000178（" + codeID + "）").R();
            }

            return codeName;
        }

        /// <summary>
        /// 记录业务日志
        /// </summary>
        /// <param name="dicLogBusinessList"></param>
        private void LogBusiness(Dictionary<string, List<string>> dicLogBusinessList)
        {
            // Each dictionary key is a transaction ID, and every string in its list is logged as a
            // separate entry under that ID.
            foreach (var businessList in dicLogBusinessList)
            {
                foreach (var business in businessList.Value)
                {
                    LogEx.LogInfoByTransactionId(business, businessList.Key, false, true);
                }
            }
        }

        /// <summary>
        /// Writes the business log lines of one billing run under its transaction id, each
        /// headed by the billing business type and the billed order.
        /// </summary>
        private void SaveLog(string billingBusinessType, string billingOrderId, string transactionId, List<string> logLines)
        {
            foreach (var line in logLines)
            {
                LogEx.LogInfoByTransactionId(billingBusinessType + " " + billingOrderId + ": " + line, transactionId, false, true);
            }
        }

        /// <summary>
        /// 构建对比费用
        /// </summary>
        /// <param name="billingCharge"></param>
        /// <returns></returns>
        private string BuildContrastCharge(BillingCharge billingCharge, IWmsWorkContext unity = null, WHConfigQueryDTO whconfig = null)
        {
            StringBuilder sb = new StringBuilder();
            // Nothing changes unless there are charge lines and both contrast settings are filled.
            // Otherwise the lines and total stay as they were and an empty string is returned.
            if (billingCharge.BillingChargeLines != null && billingCharge.BillingChargeLines.Any() && !string.IsNullOrEmpty(billingCharge.CONTRAST_TYPE) && !string.IsNullOrEmpty(billingCharge.CONTRAST_CHARGE_TYPE))
            {
                //加款对比类型
                sb.Append("BillingService_000179:".R() + billingCharge.CONTRAST_TYPE);
                Dictionary<string, BillingChargeLine> dicByLines = new Dictionary<string, BillingChargeLine>();
                // CONTRAST_TYPE is a comma-separated list of price method IDs that compete, and
                // CONTRAST_CHARGE_TYPE is a comma-separated list of charge types to compare.
                List<string> contrastTypes = billingCharge.CONTRAST_TYPE.Split(',').ToList();
                //加款对比费用项
                foreach (string contrastChargeType in billingCharge.CONTRAST_CHARGE_TYPE.Split(',').ToList())
                {
                    //加款对比费用项
                    var ctChargeType = GetSysCodeNameByID("ChargeType", contrastChargeType, unity, whconfig);
                    sb.Append(",BillingService_000180:".R() + ctChargeType);

                    // Only the lines of this charge type that were produced by one of the contrast
                    // price methods compete.
                    List<BillingChargeLine> chargeLines = billingCharge.BillingChargeLines.FindAll(scl => scl.CHARGE_TYPE_SC == contrastChargeType && contrastTypes.Contains(scl.PRICE_METHOD_ID));
                    // A winner is chosen only when more than one line competes. A single line is
                    // left to the general pass below.
                    if (chargeLines != null && chargeLines.Any() && chargeLines.Count > 1)
                    {
                        BillingChargeLine chargeLine = new BillingChargeLine();
                        //取最大的金额
                        chargeLine = chargeLines.OrderByDescending(ccl => ccl.CHARGE).First();
                        sb.Append(",BillingService_000181:".R() + chargeLine.CHARGE.ToString());
                        dicByLines.Add(chargeLine.CHARGE_TYPE_SC, chargeLine);
                    }
                    else
                    {
                        sb.Append("BillingService_000182".R());
                    }
                }

                // Every charge type without a contrast winner is added here, and for each such
                // type only the first line met is kept.
                List<BillingChargeLine> validList = billingCharge.BillingChargeLines.FindAll(scl => !dicByLines.Keys.Contains(scl.CHARGE_TYPE_SC));
                if (validList != null && validList.Any())
                {
                    foreach (BillingChargeLine bcLine in validList)
                    {
                        if (!dicByLines.ContainsKey(bcLine.CHARGE_TYPE_SC))
                        {
                            dicByLines.Add(bcLine.CHARGE_TYPE_SC, bcLine);
                        }
                    }
                }
                billingCharge.BillingChargeLines = dicByLines.Values.ToList();
                decimal totalCharge = billingCharge.BillingChargeLines.Select(scl => scl.CHARGE).Sum();
                billingCharge.TOTAL_CHARGE = totalCharge;
            }
            return sb.ToString();
        }

        /// <summary>
        /// 判断这个时间应不应该计费
        /// </summary>
        /// <param name="editDTO"></param>
        /// <param name="isDelBilling"></param>
        /// <returns></returns>
        private bool IsBillingRent(BillingRentEditDTO editDTO, out bool isDelBilling, out DateTime sDate, out DateTime eDate)
        {
            DateTime time = DateTime.Now;
            isDelBilling = false;
            sDate = time;
            eDate = time;
            // Without a last billing date the rent is billed now, and both period bounds are the
            // current moment.
            if (string.IsNullOrEmpty(editDTO.LAST_BILLING_DATE))
                return true;
            bool result = false;
            int beignPeriod = 1;
            // The start offset defaults to 1. Depending on the method it is read as a weekday
            // number, a day of the month or a month number.
            if (editDTO.RENT_BEGIN_PERIOD != 0)
                beignPeriod = Convert.ToInt16(editDTO.RENT_BEGIN_PERIOD.ToString());//开始间隔天数
            DateTime begainDate = time;
            DateTime endDate = time;
            switch (editDTO.BILLING_METHOD_SC)
            {
                case "Week":
                    #region 周
                    // The numeric DayOfWeek runs from 0 for Sunday to 6 for Saturday, so
                    // begainDate becomes Monday of the current week, or the following Monday when
                    // today is Sunday.
                    int count = Convert.ToInt32(time.DayOfWeek.ToString("d"));
                    begainDate = time.AddDays(1 - count);
                    // For example, on a Wednesday (3) with offset 2, the period runs from Tuesday
                    // for seven days. With offset 5 it would instead start on the previous week's
                    // Friday.
                    if (count >= beignPeriod)//如果是大于今天配置的时间 则第一天为 开始日期
                    {
                        begainDate = begainDate.AddDays(beignPeriod - 1);
                        endDate = begainDate.AddDays(6);
                    }
                    else//如果是小于今天配置的时间 则取上一周的开始日期
                    {
                        begainDate = begainDate.AddDays(beignPeriod - 1).AddDays(-7);
                        endDate = begainDate.AddDays(6);
                    }
                    #endregion
                    break;
                case "Month-Day"://固定天
                case "Month":
                    #region 月
                    // This clamps the start day to 28 in February and to the month's last day in
                    // other short months.
                    if (beignPeriod > 28 && time.Month == 2)
                    {
                        beignPeriod = 28;
                    }
                    // A start day past the month's length is clamped to the month's last day.
                    if (beignPeriod > DateTime.DaysInMonth(time.Year, time.Month))
                        beignPeriod = DateTime.DaysInMonth(time.Year, time.Month);
                    // The time of day is dropped so that the comparisons below work on whole
                    // dates.
                    time = new DateTime(time.Year, time.Month, time.Day);
                    DateTime beginDate = Convert.ToDateTime(time.Year + "-" + time.Month + "-" + beignPeriod);
                    DateTime endDate1 = beginDate.AddMonths(1).AddDays(-1);

                    //上个月的日期
                    DateTime beginDate2 = beginDate.AddMonths(-1);
                    DateTime endDate2 = beginDate2.AddMonths(1).AddDays(-1);
                    // If today is on or after this month's start day, the period runs from that
                    // day to the day before the same day next month.
                    if (time >= beginDate && time <= endDate1)
                    {
                        begainDate = beginDate;
                        endDate = endDate1;
                    }
                    // Otherwise today falls in the period that began on the start day of last
                    // month. For example, on the 10th with start day 15, the period is last
                    // month's 15th to this month's 14th.
                    if (time >= beginDate2 && time <= endDate2)
                    {
                        begainDate = beginDate2;
                        endDate = endDate2;
                    }
                    #endregion
                    break;
                case "Quarter":
                    #region 季度
                    time = new DateTime(time.Year, time.Month, time.Day);
                    // The quarter blocks are counted from the configured starting month. A date
                    // before that month this year counts from the previous year's start.
                    begainDate = new DateTime(time.Year, beignPeriod, 1);
                    // The offset is used as a month number here, so a value outside 1 to 12 makes
                    // the DateTime constructor throw.
                    if (time < begainDate)
                        begainDate = begainDate.AddYears(-1);
                    // For example, with start month 4 and today 10 August, the blocks end on 30
                    // June, 30 September, 31 December and 31 March, so the period is 1 July to 30
                    // September.
                    DateTime quarter1 = begainDate.AddMonths(3).AddDays(-1);
                    DateTime quarter2 = begainDate.AddMonths(6).AddDays(-1);
                    DateTime quarter3 = begainDate.AddMonths(9).AddDays(-1);
                    DateTime quarter4 = begainDate.AddMonths(12).AddDays(-1);
                    if (time >= begainDate && time <= quarter1)
                        endDate = quarter1;
                    if (time > quarter1 && time <= quarter2)
                    {
                        begainDate = quarter1.AddDays(1);
                        endDate = quarter2;
                    }
                    if (time > quarter2 && time <= quarter3)
                    {
                        begainDate = quarter2.AddDays(1);
                        endDate = quarter3;
                    }
                    if (time > quarter3 && time <= quarter4)
                    {
                        begainDate = quarter3.AddDays(1);
                        endDate = quarter4;
                    }
                    #endregion
                    break;
                case "HalfYear":
                    #region 半年
                    var halfYear1 = time.Year;
                    begainDate = Convert.ToDateTime(halfYear1.ToString() + "-" + beignPeriod + "-" + "1");
                    // For example, start month 1 gives a first half of 1 January to 30 June. In
                    // August, month 8 is after 6, so the second half from 1 July to 31 December is
                    // chosen.
                    endDate = begainDate.AddMonths(6).AddDays(-1);
                    DateTime halfYear2 = begainDate.AddMonths(12).AddDays(-1);
                    // The month is taken directly from the current date.
                    if (time.Month > endDate.Month)
                    {
                        begainDate = endDate.AddDays(1);
                        endDate = halfYear2;
                    }
                    #endregion
                    break;
                case "Year":
                    #region 年度
                    // A yearly period always starts on the first of the start month of the current
                    // year.
                    begainDate = new DateTime(time.Year, beignPeriod, 1);
                    endDate = begainDate.AddYears(1).AddDays(-1);
                    #endregion
                    break;
                // Daily billing keeps today as both the start and the end, widened to the whole
                // day below.
                default://每天
                    break;
            }
            // The bounds are widened to 00:00:00 on the first day and 23:59:59 on the last day.
            begainDate = Convert.ToDateTime(begainDate.ToString("yyyy-MM-dd") + " 00:00:00");
            endDate = Convert.ToDateTime(endDate.ToString("yyyy-MM-dd") + " 23:59:59");
            sDate = begainDate;
            eDate = endDate;
            // When billing at the start time, rent is due once the period start is not earlier
            // than the last billing date.
            if (editDTO.BILLING_TIME_SC == "BeginTime")//按开始时间
            {
                //执行时间 大于或等于该开始日期的开始时间
                if (DateTime.Compare(begainDate, DateTime.Parse(editDTO.LAST_BILLING_DATE)) >= 0)
                    return true;
            }
            // When billing at the end time, the period end is compared instead, and isDelBilling
            // is set to report this mode to the caller.
            if (editDTO.BILLING_TIME_SC == "EndTime")//按结束时间
            {
                //执行时间 大于或等于该结束日期的结束时间
                if (DateTime.Compare(endDate, DateTime.Parse(editDTO.LAST_BILLING_DATE)) >= 0)
                {
                    isDelBilling = true;
                    return true;
                }

            }
            // Any other BILLING_TIME_SC value, or a last billing date later than the compared
            // bound, means no billing now.
            return result;
        }
        /// <summary>
        /// 获取费用计算方式
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<billing_price_method> GetBillingPriceMethods(SearchParameters searchParameters)
        {
            // The search parameters decide the filter and page, and the page is returned as a
            // list.
            return _repo.GetByPage<billing_price_method>(searchParameters).ToList();
        }
        /// <summary>
        /// 保存 加款调整
        /// </summary>
        /// <param name="billingPayableDto"></param>
        public string SaveBillingPayable(BillingPayableAdjustDTO billingPayableDto)
        {
            // The adjustment header is saved first because its returned number keys the detail
            // rows. The explicit Commit follows both saves.
            SetIsCommit(false);
            string adjustNo = SavePayableAjust(billingPayableDto);
            SaveBillingPayableDetail(adjustNo, billingPayableDto.BillingPayableDetailList);
            UnitOfWorkWrap.Commit();
            return adjustNo;
        }
    }
}
