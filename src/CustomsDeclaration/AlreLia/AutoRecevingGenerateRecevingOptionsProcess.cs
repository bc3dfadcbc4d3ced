/*
 * Builds auto-receiving options from the receipt's UDF record. It returns null when the receipt
 * has none. Otherwise it returns options with IsSkipLocValidate set only when R_UDF2 equals "是".
 */
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.OptionsProcess;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia
{
    /// <summary>
    /// 拆装组装-自动收货生成选择参数
    /// </summary>
    public class AutoRecevingGenerateRecevingOptionsProcess : IGenerateRecevingOptionsProcess
    {
        private CacheReceiptRelatedData cacheReceiptRelated;

        public AutoRecevingGenerateRecevingOptionsProcess(CacheReceiptRelatedData cacheReceiptRelated)
        {
            this.cacheReceiptRelated = cacheReceiptRelated;
        }

        public ReceiptOptions Generate(string id)
        {
            this.cacheReceiptRelated.Register(id);
            var udf = cacheReceiptRelated.GetUdf();
            if (udf == null)
            {
                // Callers get null, not default options, when no UDF record exists.
                return null;
            }

            var options = new ReceiptOptions();
            options.IsSkipLocValidate = udf.R_UDF2 == "是";
            return options;
        }
    }
}
