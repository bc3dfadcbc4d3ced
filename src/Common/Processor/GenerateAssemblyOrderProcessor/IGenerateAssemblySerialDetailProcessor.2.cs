/*
 * Generates assembly serial detail edit DTOs grouped by assembly_pick_detail. The input is either
 * a list of pick details or a single AssemblyDetailList.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.AssemblyProcessor;

namespace SCM.WMS7.Service.Common.Processor.GenerateAssemblyOrderProcessor
{
    public interface IGenerateAssemblySerialDetailProcessor
    {
        Dictionary<assembly_pick_detail, List<AssemblySerialDetailEditDTO>> GenerateDatas(List<assembly_pick_detail> assemblyPickDetails);

        /// <summary>
        /// The result has the same dictionary shape as the list-based overload.
        /// </summary>
        Dictionary<assembly_pick_detail, List<AssemblySerialDetailEditDTO>> GenerateDatas(
            AssemblyDetailList assemblyDetail);
    }
}
