/*
 * Fails a receipt operation when the receipt cannot be found. Init registers the receipt id with
 * the related-data cache. Valid then asks that cache for the order and throws a BusinessException
 * with code IN000005, naming the registered id, when none comes back.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Processor.Validation.Standard.Receipt
{
   public class ReceiptExistsValidation: IReceiptValidation
    {
        private CacheReceiptRelatedData relatedData;

        public ReceiptExistsValidation(CacheReceiptRelatedData shippingOrderRelatedData)
        {
            relatedData = shippingOrderRelatedData;
        }

        public void Init(string receiptId)
        {
            relatedData.Register(receiptId);
        }

        public void Valid(object data)
        {
            if (relatedData.GetOrder() == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"),
                    C.R("RECEIPT_ID"), relatedData.OrderId), "IN000005");
            }
        }
    }
}
