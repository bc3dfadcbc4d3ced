/*
 * Stamps each received line with its receipt year and week number, written into a
 * receipt_detail_history property. The property is named by UDF1 of the ReceivingStrategy system
 * code row for this strategy. Check looks up that row, resolves the property by reflection and
 * overwrites it on every line in Data. A missing row or blank UDF1 raises one BusinessException,
 * and an unknown property name raises another, both before any line is written. The skuPackService
 * resolved in the constructor is not used by the methods here.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using SCM.WMS7.Service.SkuManage;
using Panda.DynamicWebApi.Attributes;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    public class ReceivingStrategyAnalysisReceipedDateByWeek : ReceivingStrategyValidation
    {
        public ReceivingStrategyAnalysisReceipedDateByWeek(IWmsWorkContext unity) : base(unity)
        {
            this._repo = unity.Resolve<CrudRepositoryBase>();
            this.skuPackService = unity.Resolve<SkuPackService>();
        }

        private CrudRepositoryBase _repo;

        public override DTO.Enum.ReceivingStrategy Strategy
        {
            get
            {
                return DTO.Enum.ReceivingStrategy.AnalysisReceipedDateByWeek;
            }
        }
        SkuPackService skuPackService;
        public override void Check()
        {
            // The lookup key is the strategy's integer enum value as a string.
            int ReceivingStrategyKey = (int)Enum.Parse(typeof(DTO.Enum.ReceivingStrategy), (Strategy.ToString().ToString()), true);
            var data = this._repo.GetByID<sys_code_detail>("ReceivingStrategy", ReceivingStrategyKey.ToString());
            if (data == null || string.IsNullOrEmpty(data.SCD_UDF1))
            {
                throw new BusinessException("系统代码ReceivingStrategy,没有'按周解析收货日期'数据");
            }
            string prop = data.SCD_UDF1;
            PropertyInfo pi = typeof(receipt_detail_history).GetProperty(prop);
            if (pi == null)
            {
                throw new BusinessException("系统代码ReceivingStrategy,'按周解析收货日期'数据设置有误");
            }
            string value = string.Empty;
            foreach (var item in Data)
            {
                value = ConvertDate2Str(item.RECEIPT_DATE.GetValueOrDefault());
                // SetValue assigns a string, so the configured property must be string-typed.
                pi.SetValue(item, value);
            }
        }
        private string ConvertDate2Str(DateTime dt)
        {
            // A null RECEIPT_DATE arrives as DateTime.MinValue and yields an empty string.
            if (dt == DateTime.MinValue)
            {
                return string.Empty;
            }
            // For example, 2024-01-08 is week 2, giving "202402".
            return string.Format("{0}{1}", dt.Year, GetWeekOfYear(dt).ToString("00"));
        }
        private int GetWeekOfYear(DateTime dt)
        {
            GregorianCalendar gc = new GregorianCalendar();
            // With CalendarWeekRule.FirstDay, week 1 is the partial week holding January 1, and
            // weeks start on Monday. Late December can therefore fall in week 53 or 54, so the
            // result is not an ISO week.
            return gc.GetWeekOfYear(dt, CalendarWeekRule.FirstDay, DayOfWeek.Monday);
        }
    }
}
