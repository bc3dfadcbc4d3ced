/*
 * Order scan hint: when the order's UDF record has SO_UDF30 equal to "Y", it returns the
 * special-delivery message; otherwise it returns an empty string, which Hint turns into no hint.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Api.Request;

namespace SCM.WMS7.Service.Outbound.OutReviewWorkBench
{
    /// <summary>
    /// QUARETOR 出库复核台：扫描订单，提示
    /// Sku类型   提示内容
    /// 所有货品     订单设置了特殊送货时提示：此单有特殊送货需求
    /// </summary>
    public class QuaretorOutReviewWorkBenchScanOrderHint : OutReviewWorkBenchScanHintAbstract
    {
        public QuaretorOutReviewWorkBenchScanOrderHint(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override HintType type => HintType.Err;

        public override string HintMsg()
        {
            var hintMsg = string.Empty;
            if (relatedData.GetUdf()?.SO_UDF30 == "Y")
            {
                hintMsg = "此单有特殊送货需求";
            }

            return hintMsg;
        }
    }
}
