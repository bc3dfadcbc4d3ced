using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess
{
    /// <summary>
    /// 分配过程库区信息
    /// </summary>
    public class AreaAllocateInfo
    {
        /// <summary>
        /// 库区id
        /// </summary>
        public string AreaId { get; set; }

        /// <summary>
        /// 库区内可分配的商品id
        /// </summary>
        public HashSet<string> SkuIds { get; set; }

        /// <summary>
        /// 库区内商品分配信息
        /// </summary>
        public List<AreaSkuAllocateInfo> SkuInfos { get; set; }
    }
}
