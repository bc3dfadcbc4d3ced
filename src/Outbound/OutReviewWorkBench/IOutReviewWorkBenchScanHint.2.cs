/*
 * Scan hint for the out-review workbench: Init takes order id info and a sku id, then Hint,
 * HintMsg and Type report the result, with HintType separating Normal from Err.
 */
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.Model.Models;
using System;

namespace SCM.WMS7.Service.Outbound.OutReviewWorkBench
{
    /// <summary>
    /// 出库单扫描提示接口
    /// </summary>
    public interface IOutReviewWorkBenchScanHint
    {
        void Init(OutReviewOrderIdInfo data, string skuId);

        HintInfo Hint();

        string HintMsg();

        /// <summary>
        /// 提示类型
        /// </summary>
        HintType Type { get; }
    }

    public enum HintType
    {
        Normal=0,
        Err=1
    }

}
