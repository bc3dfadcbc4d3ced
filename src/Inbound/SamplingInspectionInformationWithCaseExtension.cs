/*
 * Builds case-level sampling figures for one inspection. Case and SKU counts are distinct values
 * across all receipt details, the completed count is parsed from the QC record, and the planned
 * count comes from the vendor's examine rate.
 */
using Quantum.Applications;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Output;
using SCM.WMS7.Model.Models;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    /// 收货统计数据计算相关的扩展方法
    /// </summary>
    static class SamplingInspectionInformationWithCaseExtension 
    {
        /// <summary>
        /// 计算 CaseStatistics 相关的统计信息
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        internal static CaseSamplingInspectionStatisticalDTO StatisticalData(this SamplingInspectionInformationWithCase info)
        {
            var statisticalInfo = new CaseSamplingInspectionStatisticalDTO()
            {
                SSCCTotal = info.AllReceiptDetails.Select(r => r.CASE_ID).Distinct().Count(),
                SKU_COUNT = info.AllReceiptDetails.Select(r => r.SKU_ID).Distinct().Count(),
                CompletedInspectionNumber= info.Qc != null ? Convert.ToInt32(info.Qc.QC_UDF2) : 0,
            };
            // The rate is a percentage and the result is rounded up: 7 cases at rate 30 give 2.1,
            // so 3 are planned. A vendor with a non-null rate is required.
            statisticalInfo.EstimatedInspectionNumber = (int)Math.Ceiling(statisticalInfo.SSCCTotal * (info.Vendor.EXAMINE_RATE.Value / 100));
            return statisticalInfo;
        }
    }
}
