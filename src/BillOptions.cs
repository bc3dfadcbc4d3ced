using SCM.WMS7.DTO.Other.Billing;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 计费参数配置
    /// </summary>
    public class BillOptions
    {
        /// <summary>
        /// 单据通知计费时，单据删除计费数据是否限制发票类型，配置文件 IsNotLimitInvoiceTypeWhenDelete 若为true。该值为true
        /// </summary>
        public bool IsNotLimitInvoiceTypeWhenDelete { get; set; }
    }
}
