/*
 * Stamps each received line with its receipt year and month, written into a receipt_detail_history
 * property. The property is named by the ReceivingStrategy system code row for this strategy.
 * Check reads that row, resolves the property by reflection, then overwrites the property on every
 * line in Data. A missing row, a blank UDF1 or an unknown property name each stop the receipt with
 * a BusinessException before any line is changed.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Reflection;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    public class ReceivingStrategyAnalysisReceipedDateByMonth : ReceivingStrategyValidation
    {
        public ReceivingStrategyAnalysisReceipedDateByMonth(IWmsWorkContext unity) : base(unity)
        {
            this._repo = unity.Resolve<CrudRepositoryBase>();
        }

        private CrudRepositoryBase _repo;

        public override DTO.Enum.ReceivingStrategy Strategy
        {
            get
            {
                return DTO.Enum.ReceivingStrategy.AnalysisReceipedDateByMonth;
            }
        }
        public override void Check()
        {
            // The system code detail is keyed by the strategy's integer enum value written as a
            // string, not by its name.
            int ReceivingStrategyKey = (int)Enum.Parse(typeof(DTO.Enum.ReceivingStrategy), (Strategy.ToString().ToString()), true);
            var data = this._repo.GetByID<sys_code_detail>("ReceivingStrategy", ReceivingStrategyKey.ToString());

            if (data == null)
            {
                throw new BusinessException("系统代码ReceivingStrategy,没有'按年月解析收货日期'数据");
            }
            if (string.IsNullOrEmpty(data.SCD_UDF1))
            {
                throw new BusinessException("系统代码ReceivingStrategy,没有'按年月解析收货日期'数据");
            }
            string prop = data.SCD_UDF1;
            // GetProperty matches the name case-sensitively, and SetValue later needs a
            // string-typed property.
            PropertyInfo pi = typeof(receipt_detail_history).GetProperty(prop);
            if (pi == null)
            {
                throw new BusinessException("系统代码ReceivingStrategy,'按年月解析收货日期'数据设置有误");
            }
            string value = string.Empty;
            foreach (var item in Data)
            {
                // A null RECEIPT_DATE becomes DateTime.MinValue here, so that line gets an empty
                // string.
                value = ConvertDate2Str(item.RECEIPT_DATE.GetValueOrDefault());
                pi.SetValue(item, value);
            }
        }
        private string ConvertDate2Str(DateTime dt)
        {
            if (dt == DateTime.MinValue)
            {
                return string.Empty;
            }
            // The year and a two-digit month are joined with no separator, for example 2024-03-05
            // gives "202403".
            return string.Format("{0}{1}", dt.Year, dt.Month.ToString("00"));
        }
    }
}
