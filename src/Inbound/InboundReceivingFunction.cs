using Quantum.Framework.Util;
using SCM.Contract.Common.Util;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound.Processor.Helper;

namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    /// Holds the receipt options for this instance; only the setter is shown, so options stay null
    /// until it is called.
    /// </summary>
    public class InboundReceivingFunction : IInboundReceivingFunction
    {
        private ReceiptOptions options;

        /// <summary>
        /// 设置单据处理选项参数
        /// </summary>
        public void SetRecevingOptions(ReceiptOptions options)
        {
            // Stores the reference as given, replacing any earlier options; null is accepted.
            this.options = options;
        }
    }
}
