using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.AssemblyProcessor;

namespace SCM.WMS7.Service.Common.Processor.GenerateAssemblyOrderProcessor
{
    /// <summary>
    /// 生成组装订单明细处理器
    /// </summary>
    public interface IGenerateAssemblyDetailListProcessor
    {
        /// <summary>
        /// 生成组装订单明细，等于的部件的数目
        /// </summary>
        List<AssemblyDetailList> GenerateDatas(List<assembly_pick_detail> assemblyPickDetails);


        /// <summary>
        /// 生成组装订单明细
        /// </summary>
        /// <returns></returns>
        AssemblyDetailList GenerateData();
    }
}
