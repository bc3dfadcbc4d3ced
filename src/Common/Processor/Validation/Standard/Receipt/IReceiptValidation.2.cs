/*
 * Validation for a receipt, set up by its id.
 */
using Quantum.Framework.EFEx.PolicyCheck;

namespace SCM.WMS7.Service.Common.Processor.Validation.Standard.Receipt
{
    public interface IReceiptValidation : IValidation
    {
        void Init(string receiptId);
    }
}
