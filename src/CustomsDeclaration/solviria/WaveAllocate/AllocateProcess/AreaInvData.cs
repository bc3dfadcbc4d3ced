using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess
{
    /// <summary>
    /// 库区库存数据信息
    /// </summary>
    public class AreaInvData
    {
        /// <summary>
        /// 库区id （按照id排序 可以按照这个查看算法选择过程）
        /// </summary>
        public List<string> AreaIds { get; set; }

        /// <summary>
        /// 库区对应数据
        /// </summary>
        public Dictionary<string, ProductDateInvData> AreaData { get; set; }
    }
}
