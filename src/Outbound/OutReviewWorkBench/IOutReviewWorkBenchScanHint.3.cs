/*
 * Declares the scan hint for the outbound review workbench. Init takes order id info and a SKU,
 * Hint and HintMsg return the hint data and its text, and Type reports it as Normal (0) or Err
 * (1).
 */
using SCM.WMS7.DTO.Api.Request;
using System;

namespace SCM.WMS7.Service.Outbound.OutReviewWorkBench
{
    public enum HintType
    {
        Normal = 0,
        Err = 1
    }

    /// <summary>
    ///  出库复核工作台-扫描提示接口
    /// </summary>
    public interface IOutReviewWorkBenchScanHint
    {
        void Init(OutReviewOrderIdInfo data, string skuId);
        HintInfo Hint();
        string HintMsg();
        //是否有提示
        HintType Type { get; }
    }
}
