/*
 * Creates assembly_serial_detail rows for one assembly id. The serial input is set either as edit
 * DTOs or as plain serial strings, grouped by assembly_pick_detail in both cases.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.AssemblyProcessor;

namespace SCM.WMS7.Service.Common.Processor.Serial
{
    /// <summary>
    /// 组装序列号处理器
    /// </summary>
    public interface IAssemblySerialProcessor
    {
        void Init(string assemblyId);

        void SetProcessData(Dictionary<assembly_pick_detail,List<AssemblySerialDetailEditDTO>> data);
        
        /// <summary>
        /// This overload takes raw serial strings instead of edit DTOs, with the same
        /// assembly_pick_detail keys.
        /// </summary>
        void SetProcessData(Dictionary<assembly_pick_detail, List<string>> serials);

        /// <summary>
        /// 生成序列号
        /// </summary>
        /// <returns></returns>
        List<assembly_serial_detail> CreateSerials();
    }
}
