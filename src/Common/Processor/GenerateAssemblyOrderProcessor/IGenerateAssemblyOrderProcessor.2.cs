/*
 * Produces a list of assembly order edit DTOs from a single parameterless call.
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
