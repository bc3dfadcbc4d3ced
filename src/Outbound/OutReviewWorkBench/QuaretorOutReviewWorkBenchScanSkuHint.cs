using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Outbound.OutReviewWorkBench
{
    /// <summary>
    /// QUARETOR 出库复核台：扫描货品，提示
    /// </summary>
    public partial class QuaretorOutReviewWorkBenchScanSkuHint : OutReviewWorkBenchScanHintAbstract
    {
        private CacheParterData cacheParterData;

        public QuaretorOutReviewWorkBenchScanSkuHint(IWmsWorkContext unity) : base(unity)
        {
            this.cacheParterData = unity.Resolve<CacheParterData>();
        }

        /// <summary>
        /// Every hint here reports as Err; the message text alone decides whether anything shows.
        /// </summary>
        protected override HintType type => HintType.Err;

        /// <summary>
        /// The customer's hint on a scanned SKU (read through the partner data); which partner setting and which message
        /// are shown nowhere in the tree.
        /// </summary>
        public override string HintMsg()
        {
            throw new System.NotSupportedException("QuaretorOutReviewWorkBenchScanSkuHint.HintMsg is not in this tree.");
        }
    }
}
