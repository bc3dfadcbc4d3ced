/*
 * Produces the assembly order edit DTOs as a list, with no input at call time.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Common.Processor.GenerateAssemblyOrderProcessor
{
    public interface IGenerateAssemblyOrderProcessor
    {
        List<AssemblyOrderEditDTO> GenerateData();
    }
}
