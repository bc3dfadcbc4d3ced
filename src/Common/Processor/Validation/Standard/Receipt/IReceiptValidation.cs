/*
 * An IValidation scoped to one receipt, which is identified only by the receipt id string passed
 * to Init.
 */
using SCM.WMS7.DTO.Other;
using Quantum.Framework;
using SCM.WMS7.Service.Common.BusinessFunctionData.Transfer;

namespace SCM.WMS7.Service.Common.Processor.Validation.Standard.Receipt
{
    public interface IReceiptValidation : IValidation
    {
        /// <summary>
        /// 初始化方法
        /// </summary>
        void Init(string receiptId);
    }
}
