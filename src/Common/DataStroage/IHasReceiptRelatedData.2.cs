/*
 * Setter contract through which an implementer is handed a ReceiptRelatedData instance.
 */
using Quantum.Infrastructure.Unity;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.DataStroage
{
    public interface IHasReceiptRelatedData
    {
        /// <summary>
        /// 设置数据
        /// </summary>
        void SetRelatedData(ReceiptRelatedData relatedData);
    }
}
