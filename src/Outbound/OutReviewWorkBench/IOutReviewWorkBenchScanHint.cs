/*
 * Hints shown when something is scanned at the outbound review workbench. A caller runs Init with
 * the scanned order info and SKU, then calls Hint. Hint asks the subclass's HintMsg for text and
 * wraps any non-empty message with the code of its hint type. Subclasses choose that type by
 * overriding the protected type property, which defaults to Normal.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.Service.Common.Cache;
using Quantum.Framework;

namespace SCM.WMS7.Service.Outbound.OutReviewWorkBench
{
    public interface IOutReviewWorkBenchScanHint
    {
        HintType Type { get; }

        void Init(OutReviewOrderIdInfo data, string skuId);

        HintInfo Hint();

        string HintMsg();
    }

    public enum HintType
    {
        /// <summary>
        /// 正常
        /// </summary>
        Normal,

        /// <summary>
        /// 提示
        /// </summary>
        Err
    }


    public class HintInfo
    {
        public string Msg { get; set; }

        public string Type { get; set; }
    }

    public abstract partial class OutReviewWorkBenchScanHintAbstract : IOutReviewWorkBenchScanHint
    {
        protected OutReviewOrderIdInfo data;
        protected string skuId;

        protected CrudRepositoryBase repo;
        protected CacheShippingOrderRelatedData relatedData;
        protected IWmsWorkContext unity;

        protected OutReviewWorkBenchScanHintAbstract(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
        }

        public abstract string HintMsg();

        protected virtual HintType type => HintType.Normal;

        public HintType Type => type;

        public void Init(OutReviewOrderIdInfo data, string skuId)
        {
            this.data = data;
            this.skuId = skuId;

            // Registers the shipping order with the related-data cache, which the shown subclasses
            // read in HintMsg through GetUdf and GetParter, so Init must come before Hint.
            relatedData.Register(data.ShippingOrderId);
        }

        public HintInfo Hint()
        {
            var hintMsg = HintMsg();

            if (string.IsNullOrEmpty(hintMsg))
            {
                // A null or empty message yields no hint at all rather than an empty one.
                return null;
            }

            return new HintInfo
            {
                Msg = hintMsg,
                Type = type.Code()
            };
        }
    }
}
