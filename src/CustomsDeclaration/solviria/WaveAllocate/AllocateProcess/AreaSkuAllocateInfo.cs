using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess
{
    /// <summary>
    /// 库区商品分配信息
    /// </summary>
    public class AreaSkuAllocateInfo
    {
        /// <summary>
        /// 商品id
        /// </summary>
        public string SkuId { get; set; }

        /// <summary>
        /// 最小生产日期
        /// </summary>
        public DateTime MinProductDate { get; set; }

        /// <summary>
        /// 生产日期
        /// </summary>
        public List<DateTime> ProductDates { get; set; }
    }
}
