using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.DecideSelectAreaProcess
{
    public class SelectAreaResult
    {
        /// <summary>
        /// 获取或设置主要分组信息
        /// </summary>
        public List<AreaGroupResult> Groups { get; set; }

        /// <summary>
        /// 分配的SKU数量
        /// </summary>
        public int Count { get; set; }
    }

    public class AreaGroupResult
    {
        /// <summary>
        /// 获取或设置主要分组信息的库存数据
        /// </summary>
        public List<string> AreaIds { get; set; }

        /// <summary>
        /// 获取或设置附加数据库区号
        /// </summary>
        public List<string> AppendAreaIds { get; set; }

        /// <summary>
        /// 获取或设置所有库位
        /// </summary>
        public List<string> AllAreaIds { get; set; }

        /// <summary>
        /// 获取或设置分组权重
        /// </summary>
        public decimal Weights { get; set; }

        /// <summary>
        /// 获取或设置库位SKU库存解构
        /// </summary>
        public Dictionary<string, AreaAllocateInfo> AreaInfos { get; set; }

        /// <summary>
        /// 存储其它库位数据
        /// </summary>
        public Dictionary<string, AreaAllocateInfo> OtherAreaInfos { get; set; }
    }
}
